/*
 * Code-behind for a ContentView whose content comes from compiled XAML, built by
 * InitializeComponent when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PickFromMapSection : ContentView
    {
        public PickFromMapSection()
        {
            InitializeComponent();
        }
    }
}

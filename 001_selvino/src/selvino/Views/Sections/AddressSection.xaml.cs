/*
 * ContentView code-behind whose constructor loads the controls its compiled XAML declares.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressSection : ContentView
    {
        public AddressSection()
        {
            InitializeComponent();
        }
    }
}

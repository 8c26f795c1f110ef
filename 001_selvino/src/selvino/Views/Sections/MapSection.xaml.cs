/*
 * Builds this ContentView's XAML-declared content on construction; nothing else happens in code.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapSection : ContentView
    {
        public MapSection()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a reusable XAML content view whose markup is compiled at build time.
 */
using selvino.Helpers;
using selvino.ViewModels;
using Newtonsoft.Json;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FromToAddressSection : ContentView
    {
        public FromToAddressSection()
        {
            // Builds the view's elements from the XAML, so named elements stay null until this
            // call.
            InitializeComponent();
        }
    }
}

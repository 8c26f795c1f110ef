/*
 * Code-behind for a Xamarin.Forms page whose layout is declared in XAML, compiled ahead of time
 * and built on construction.
 */
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Driver
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DriverSelectServicePage : ContentPage
    {
        protected INavigationService NavigationService { get; }

        public DriverSelectServicePage()
        {
            // Creates the XAML-declared controls; named elements are null until this runs.
            InitializeComponent();
        }
    }
}

/*
 * Shows a XAML-compiled page that ignores the hardware back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Driver
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DriverDashboardPage : ContentPage
    {

        public DriverDashboardPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so no navigation happens.
            return true;
        }

    }
}

using Xamarin.Forms;

namespace selvino.Views.Driver
{
    public partial class DriverDashboardPage : ContentPage
    {

        public DriverDashboardPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page never pops.
            return true;
        }

    }
}

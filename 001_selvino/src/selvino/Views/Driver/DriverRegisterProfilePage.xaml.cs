using Xamarin.Forms;

namespace selvino.Views.Driver
{
    public partial class DriverRegisterProfilePage : ContentPage
    {

        public DriverRegisterProfilePage()
        {
            // Loads the XAML layout; named elements are unset before this call.
            InitializeComponent();
        }

    }

}

/*
 * Shows a XAML-compiled page whose constructor only builds the controls defined in markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Driver
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DriverRegisterProfilePage : ContentPage
    {

        public DriverRegisterProfilePage()
        {
            InitializeComponent();
        }

    }

}

/*
 * Builds the page from its XAML on construction; XamlCompilation makes markup errors fail the
 * build.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneNumberPage : ContentPage
    {
        public PhoneNumberPage()
        {
            InitializeComponent();
        }
    }
}

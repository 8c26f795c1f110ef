/*
 * Code-behind only: InitializeComponent builds the XAML-declared page when it is created.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RatingPage : ContentPage
    {
        public RatingPage()
        {
            InitializeComponent();
        }
    }
}

/*
 * Page code-behind whose only work is loading the XAML-declared controls on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PaymentCardsPage : ContentPage
    {
        public PaymentCardsPage()
        {
            InitializeComponent();
        }
    }
}

using Shared.Forms;
using Shared.Forms.Events;
using SharedForms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DibsPaymentWindowPage : ContentPage
    {
        public DibsPaymentWindowPage()
        {
            InitializeComponent();
            PaymentView.NavigatedOverride += PaymentView_Navigated;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Set once the renderer is attached, so it loads the page with the auth header.
            if (PaymentView.Source == null)
            {
                SharedApp.EventAggregator.GetEvent<DibsIsBusyEvent>().Publish(true);
                PaymentView.Source = PaymentWebView.StartPage;
            }
        }

        /// <summary>
        /// The card page ends on ".../paymentView/done" (card added) or ".../paymentView/cancel";
        /// either closes the window.
        /// </summary>
        private void PaymentView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            SharedApp.EventAggregator.GetEvent<DibsIsBusyEvent>().Publish(false);

            if (e.Url != null && (e.Url.Contains("/paymentView/done") || e.Url.Contains("/paymentView/cancel")))
            {
                PaymentView.NavigatedOverride -= PaymentView_Navigated;
                SharedApp.EventAggregator.GetEvent<ClosePaymentWindowEvent>().Publish();
            }
        }
    }
}

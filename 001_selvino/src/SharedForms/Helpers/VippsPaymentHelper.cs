using System;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Events;
using SharedForms.Resources;

namespace SharedForms.Helpers
{
    /// <summary>
    /// Opens Vipps for a payment URL and reports the outcome when Vipps sends the app back through
    /// the brand's callback link with "?status=success" or any other status.
    /// </summary>
    public class VippsPaymentHelper
    {
        private readonly IPageDialogService pageDialogService;
        private bool isPaymentPending;

        public event EventHandler PaymentSucceeded;

        public event EventHandler PaymentFailed;

        public VippsPaymentHelper(IPageDialogService pageDialogService)
        {
            this.pageDialogService = pageDialogService;
            SharedApp.EventAggregator.GetEvent<VippsPaymentResultEvent>().Subscribe(OnVippsPaymentResult);
        }

        public void BeginVippsPayment(string vippsUrl)
        {
            isPaymentPending = true;
            SharedApp.NativePlatformService.BeginVippsPayment(vippsUrl);
        }

        /// <summary>
        /// Only the first result after BeginVippsPayment counts; results for other pages' payments
        /// are ignored.
        /// </summary>
        private async void OnVippsPaymentResult(string status)
        {
            if (!isPaymentPending)
                return;

            isPaymentPending = false;
            if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            {
                PaymentSucceeded?.Invoke(this, EventArgs.Empty);
                return;
            }

            await pageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Failed"), "", "Ok");
            PaymentFailed?.Invoke(this, EventArgs.Empty);
        }
    }
}

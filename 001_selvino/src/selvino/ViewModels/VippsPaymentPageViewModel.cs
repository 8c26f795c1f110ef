/*
 * Runs a Vipps payment for one of two kinds of order and reports the outcome to the page that
 * opened it. On arrival it asks the payment API for a payment URL, either by OrderId or, for
 * Pelvenix, by order number, and hands it to VippsPaymentHelper after subscribing to its success
 * and failure events. Success goes back modally with "VippsSuccess" and the order key, while
 * failure, a missing URL or missing parameters go back with a cancel key. The handlers are removed
 * when the page is left so a later helper event cannot navigate from a page that is gone.
 */
using SharedForms.Helpers;
using SharedForms.ViewModels;
using Shared.Forms;
using System;
using Xamarin.Essentials;
using Prism.Services;
using Prism.Navigation;
using Prism.Commands;

namespace selvino.ViewModels
{
    public class VippsPaymentPageViewModel : ViewModelBase
    {
        bool showCancelOption;

        public DelegateCommand CancelCommand { get; }

        public Guid OrderId { get; set; }
        public string OrderNumber { get; set; }        

        /// <summary>
        /// Kept only to hand back to the caller on cancel in the OrderId path; it stays null if no
        /// OrderViewModel parameter was passed.
        /// </summary>
        OrderViewModel orderViewModel;

        bool isPelvenix;
        public bool IsPelvenix
        {
            get { return isPelvenix; }
            set
            {
                SetProperty(ref isPelvenix, value);
            }
        }

        public bool ShowCancelOption
        {
            get { return showCancelOption; }
            set
            {
                SetProperty(ref showCancelOption, value);
            }
        }

        public VippsPaymentHelper VippsPaymentHelper { get; }

        public VippsPaymentPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            VippsPaymentHelper = new VippsPaymentHelper(pageDialogService);
            CancelCommand = new DelegateCommand(Cancel);
            // The cancel option is visible from the start and this class never hides it.
            ShowCancelOption = true;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            // Removing the handlers here pairs with the subscription in BeginVippsPayment.
            VippsPaymentHelper.PaymentSucceeded -= VippsSuccessHandler;
            VippsPaymentHelper.PaymentFailed -= VippsErrorHandler;
        }

        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            IsLoading = true;

            // The OrderViewModel parameter is optional and only used for the cancel reply.
            if (parameters.TryGetValue(nameof(OrderViewModel), out OrderViewModel order))
            {
                orderViewModel = order;
            }

            // An OrderId parameter takes priority; the Pelvenix path is used only when no OrderId
            // was passed, and with neither the page closes at once.
            if (parameters.TryGetValue(nameof(OrderId), out Guid orderId))
            {
                OrderId = orderId;
                string paymentUrl = await SharedApp.PaymentApiService.InitiateVippsPayment(orderId);

                BeginVippsPayment(paymentUrl);
            }
            else if (parameters.TryGetValue(nameof(IsPelvenix), out bool isPelvenix))
            {
                // Only the presence of the IsPelvenix key selects this path; the flag is set to
                // true whatever value was passed.
                IsPelvenix = true;
                // The OrderNumber parameter is read without a check, so the Pelvenix caller has to
                // pass it together with IsPelvenix.
                OrderNumber = parameters.GetValue<string>(nameof(OrderNumber));
                string pelvenixPaymentUrl = await SharedApp.PaymentApiService.InitiatePelvenixVippsPayment(OrderNumber);
                BeginVippsPayment(pelvenixPaymentUrl);
            }
            else
            {
                // With IsPelvenix still false, this replies on the order view model path.
                Cancel();
            }

            // IsLoading is cleared once the payment has been handed to the helper or cancel has
            // started, not when the payment ends.
            IsLoading = false;
        }

        private void BeginVippsPayment(string vippsUrl)
        {
            // A null, empty or whitespace URL from the payment API cancels instead of starting the
            // helper.
            if (!string.IsNullOrWhiteSpace(vippsUrl))
            {
                VippsPaymentHelper.PaymentSucceeded += VippsSuccessHandler;
                VippsPaymentHelper.PaymentFailed += VippsErrorHandler;
                VippsPaymentHelper.BeginVippsPayment(vippsUrl);
            }
            else
            {
                Cancel();
            }
        }

        async void Cancel()
        {
            // The reply key tells the caller which kind of order was cancelled: the order number
            // for Pelvenix, otherwise the stored order view model.
            if (IsPelvenix)
            {
                _ = await NavigationService.GoBackAsync(new NavigationParameters
                {
                    { "OrderNumberReturnedFromVippsCancel", OrderNumber }
                },
                useModalNavigation: true,
                animated: true);
            }
            else
            {
                _ = await NavigationService.GoBackAsync(new NavigationParameters
                {
                    { "OrderViewModelReturnedFromVippsCancel", orderViewModel }
                },
                useModalNavigation: true,
                animated: true);

            }
        }

        /// <summary>
        /// A failed payment is reported to the caller exactly like a user cancel.
        /// </summary>
        private void VippsErrorHandler(object sender, EventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// On success the caller gets VippsSuccess set to true, plus either the order number
        /// (Pelvenix) or the order id.
        /// </summary>
        private async void VippsSuccessHandler(object sender, EventArgs e)
        {
            if (IsPelvenix)
            {
                _ = await NavigationService.GoBackAsync(new NavigationParameters
                {
                    { "OrderNumber", OrderNumber },
                    { "VippsSuccess", true }
                },
                useModalNavigation: true,
                animated: true);
            }
            else
            {
                _ = await NavigationService.GoBackAsync(new NavigationParameters
                {
                    { "OrderId", OrderId },
                    { "VippsSuccess", true }
                },
                useModalNavigation: true,
                animated: true);
            }
        }
    }
}

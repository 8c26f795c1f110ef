/*
 * Shows the price of a chosen departure, lets the user pick Vipps or a saved payment card,
 * validates the booking and places the order through PelvenixService. The departure, place and
 * counts arrive as navigation parameters. The card list is loaded in OnNavigatedTo from the
 * account service when it returns one, and otherwise from the cards kept on SharedApp.User.
 * SelectPaymentOption sets SelectedPaymentMethod and SelectedPaymentId, which PlaceOrder reads
 * after validateOrder passes; a Vipps order then opens the Vipps payment page, while an in-app
 * order fetches the receipt and opens the order page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using selvino.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Events;
using SharedForms.Models;

namespace selvino.ViewModels
{
    public class PelvenixOfferPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Sent with a Vipps order as the "IsPelvenix" navigation parameter.
        /// </summary>
        public bool IsPelvenix = true;

        private bool isVippsSelected;
        private bool isPayInAppVisible;
        private int totalPrice;
        private int numberOfPassengerSeats;
        private int numberOfWheelchairs;
        private PelvenixDepartures selectedDeparture;

        private AppWhitelistedCompanies selectedDeparturePlace;
        private ConfirmPelvenixOrder pelvenixOrder;

        private List<PaymentCards> paymentCardList;
        public DelegateCommand GoBackCommand { get; }

        public int? SelectedPaymentId { get; set; }
        public DelegateCommand<object> SelectPaymentMethodCommand { get; }
        public DelegateCommand AddPaymentCardCommand { get; }
        public DelegateCommand PlaceOrderCommand { get; }


        public PelvenixOfferPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            SelectPaymentMethodCommand = new DelegateCommand<object>(SelectPaymentOption).ObservesCanExecute(() => CanExecuteCommand);
            AddPaymentCardCommand = new DelegateCommand(AddPaymentCard).ObservesCanExecute(() => CanExecuteCommand);
            PlaceOrderCommand = new DelegateCommand(PlaceOrder).ObservesCanExecute(() => CanExecuteCommand);
            GoBackCommand = new DelegateCommand(GoBack).ObservesCanExecute(() => CanExecuteCommand);
            // Set explicitly so all four commands, which observe this flag, start enabled.
            CanExecuteCommand = true;

            // Raises the computed values once so the view reads them before any parameter arrives.
            NotifyPropertyChangedManual();
        }

        private async void GoBack()
        {
            await NavigationService.GoBackAsync();
        }

        /// <summary>
        /// Alert-category errors open a modal dialog with an empty title. Any other error is
        /// published as a toast event, with IsDeveloper taken from the current profile and false
        /// when there is no user or profile. Because this method is async void, callers continue
        /// without waiting for the dialog to close.
        /// </summary>
        private async void ShowMessage(ErrorModel errorModel)
        {
            if (errorModel == null)
            {
                return;
            }

            if (errorModel.Categories?.Count > 0 && errorModel.Categories.Contains(ErrorCategory.Alert))
            {
                await PageDialogService.DisplayAlertAsync("", errorModel.DisplayError, "OK");
            }
            else
            {
                errorModel.IsDeveloper = Shared.Forms.SharedApp.User?.Profile?.IsDeveloper ?? false;
                Shared.Forms.SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Publish(errorModel);
            }
        }

        public async void PlaceOrder()
        {
            // Both flags are reset at the end on every path, including a failed validation or a
            // null order; in the null-order case nothing further is shown here.
            CanExecuteCommand = false;
            IsLoading = true;

            //Validate order
            if (validateOrder())
            {
                //Place Order

                PelvenixBooking order = await PelvenixService.PlaceOrder(SelectedDeparturePlace.Id, this.SelectedPaymentMethod, this.NumberOfPassengerSeats, this.NumberOfWheelchairs, this.SelectedDeparture.DepartureDate, this.SelectedPaymentId);

                //After success, route to correct view depending on the selected payment option
                if (order != null)
                {
                    // Vipps opens the payment page modally, since the third NavigateAsync argument
                    // is useModalNavigation, and passes the order number along.
                    if (this.SelectedPaymentMethod == PaymentMethod.Vipps)
                    {
                        NavigationParameters np = new NavigationParameters();
                        np.Add("IsPelvenix", IsPelvenix);
                        np.Add("OrderNumber", order.OrderNumber);
                        await this.NavigationService.NavigateAsync("VippsPaymentPage", np, true);
                    }
                    else if (this.SelectedPaymentMethod == PaymentMethod.InApp)
                    {
                        // The card path fetches the receipt right away and navigates with an
                        // absolute URI, which replaces the navigation stack with MasterPage and
                        // the order page.
                        PelvenixReceipt rec = await PelvenixService.GetReceipt(order.OrderNumber);
                        NavigationParameters np = new NavigationParameters();
                        np.Add("SelectedReceipt", rec);
                        await this.NavigationService.NavigateAsync("selvino:///MasterPage/PelvenixOrderPage", np);
                    }
                }
            }
            IsLoading = false;
            CanExecuteCommand = true;
        }


        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, each showing one alert: no
        /// payment method, then an order deadline already past, then too few free places. For
        /// example, a departure with 3 free seats and 0 wheelchair places fails a request for 2
        /// seats and 1 wheelchair on the wheelchair check. It reads SelectedDeparture directly, so
        /// a departure must already have been passed in.
        /// </summary>
        public bool validateOrder()
        {
            if (SelectedPaymentMethod == PaymentMethod.NotSelected)
            {
                ShowMessage(new ErrorModel()
                {
                    DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_NoSelectedPaymentMethod"),
                    AutoHideMessage = false,
                    Categories = new System.Collections.Generic.List<ErrorCategory>()
                    { ErrorCategory.Alert }
                });
                return false;
            }

            // A result below zero means the deadline lies before the current local time.
            if (DateTime.Compare(this.SelectedDeparture.OrderDeadLine, DateTime.Now) < 0)
            {
                ShowMessage(new ErrorModel()
                {
                    DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_OrderDeadlineExceeded"),
                    AutoHideMessage = false,
                    Categories = new System.Collections.Generic.List<ErrorCategory>()
                    { ErrorCategory.Alert }
                });
                return false;
            }

            if (this.SelectedDeparture.AvailableNoOfPassengerSeats < this.NumberOfPassengerSeats || this.SelectedDeparture.AvailableNoOfWheelChairs < this.NumberOfWheelchairs)
            {
                ShowMessage(new ErrorModel()
                {
                    DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_NotEnoughSeats"),
                    AutoHideMessage = false,
                    Categories = new System.Collections.Generic.List<ErrorCategory>()
                    { ErrorCategory.Alert }
                });
                return false;
            }

            return true;
        }

        private async void AddPaymentCard()
        {
            CanExecuteCommand = false;
            // Opens the card page modally inside its own navigation page; cards added there are
            // picked up when OnNavigatedTo reloads the list.
            await NavigationService.NavigateAsync("PrismNavigationPage/PaymentCardsPage", null, true);
            CanExecuteCommand = true;

        }

        /// <summary>
        /// Resets every selection marker before a new one is applied, so at most one card is
        /// flagged IsDefault and Vipps is unflagged.
        /// </summary>
        private void ClearSelectedPaymentOption()
        {
            SelectedPaymentId = null;
            // The list is null until the saved cards have loaded.
            foreach (PaymentCards pmt in PaymentCardList ?? new List<PaymentCards>())
            {
                pmt.IsDefault = false;
            }
            IsVippsSelected = false;
            RaisePropertyChanged(nameof(IsVippsSelected));
        }

        /// <summary>
        /// The parameter is turned into text and parsed, so both an int and a numeric string are
        /// accepted. A value that does not parse is reported to App Center Crashes with the user
        /// id, and the current selection is left as it was. Vipps is recognised by comparing
        /// against the integer value of PaymentMethod.Vipps, so it shares one number range with the
        /// card ids.
        /// </summary>
        private void SelectPaymentOption(object paymentMethodId)
        {
            CanExecuteCommand = false;
            if (!int.TryParse(paymentMethodId.ToString(), out int pId))
            {
                var properties = new Dictionary<string, string> { { "Selected payment method was not of type int", $"userid: {SharedApp.User.Profile.Id}" } };
                Crashes.TrackError(null, properties);
                CanExecuteCommand = true;
                return;
            }

            ClearSelectedPaymentOption();
            if (pId == (int)PaymentMethod.Vipps)
            {
                IsVippsSelected = true;
                SelectedPaymentMethod = PaymentMethod.Vipps;
            }
            else
            {
                // A card id switches the method to InApp only when that card exists in the loaded
                // list.
                var paymentMthd = PaymentCardList?.Find(x => x.Id == pId);
                if (paymentMthd != null)
                {
                    var item = PaymentCardList.Find(x => x.Id == pId) ?? PaymentCardList.FirstOrDefault();
                    if (item != null)
                    {
                        item.IsDefault = true;
                        SelectedPaymentMethod = PaymentMethod.InApp;
                    }
                }
            }
            // Recorded for every parsed id, Vipps included, and later passed to
            // PelvenixService.PlaceOrder.
            SelectedPaymentId = pId;
            CanExecuteCommand = true;
        }

        /// <summary>
        /// The getter is computed from the card list, so the view picks up a change only through
        /// the explicit notification raised after the cards load.
        /// </summary>
        public bool IsPayInAppVisible { get => PaymentCardList?.Count > 0; set => this.SetProperty(ref isPayInAppVisible, value); }
        public bool IsVippsSelected { get => isVippsSelected; set => this.SetProperty(ref isVippsSelected, value); }

        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            IsLoading = true;
            base.OnNavigatedTo(parameters);
            // GetValue yields false when the key is absent, so this branch runs only when a page
            // navigates back here with VippsSuccess set and an order number supplied.
            if (parameters.GetValue<bool>("VippsSuccess"))
            {
                PelvenixReceipt rec = await PelvenixService.GetReceipt(parameters.GetValue<string>("OrderNumber"));
                NavigationParameters np = new NavigationParameters();
                np.Add("SelectedReceipt", rec);
                await NavigationService.NavigateAsync("selvino:///MasterPage/PelvenixOrderPage", np);
            }

            // A null result keeps the cards already saved on the user; a non-null result replaces
            // them with a copy of the list.
            PaymentCards = await SharedApp.AccountsService.GetUserPaymentCards();
            // Check that backend has result on user saved cards - if not use saved value
            if (PaymentCards != null)
            {
                // Set total list of cards
                SharedApp.User.PaymentCardList = new List<PaymentCards>(PaymentCards);
            }
            PaymentCardList = SharedApp.User.PaymentCardList;
            RaisePropertyChanged(nameof(PaymentCardList));
            RaisePropertyChanged("IsPayInAppVisible");

            IsLoading = false;
        }

        /// <summary>
        /// Multiplication binds before ??, so a missing departure makes the lifted product null and
        /// the total 0. For example, 2 seats plus 1 wheelchair at a ticket price of 150 gives 3 ×
        /// 150 = 450.
        /// </summary>
        public int TotalPrice
        {
            get
            {
                int numberOfPlaces = NumberOfPassengerSeats + NumberOfWheelchairs;
                return numberOfPlaces * SelectedDeparture?.TicketPrice ?? 0;
            }
            set => this.SetProperty(ref totalPrice, value);
        }

        [AutoInitialize("NumberOfPassengerSeats")]
        public int NumberOfPassengerSeats { get => numberOfPassengerSeats; set => this.SetProperty(ref numberOfPassengerSeats, value); }

        [AutoInitialize("NumberOfWheelchairs")]
        public int NumberOfWheelchairs { get => numberOfWheelchairs; set => this.SetProperty(ref numberOfWheelchairs, value); }

        [AutoInitialize("SelectedDeparture", true)]
        public PelvenixDepartures SelectedDeparture
        {
            get => selectedDeparture;
            set
            {
                this.SetProperty(ref selectedDeparture, value);
                // TotalPrice and IsWheelchairVisible depend on the departure and the counts but
                // raise no change of their own, so they are refreshed here.
                NotifyPropertyChangedManual();
            }
        }

        /// <summary>
        /// True for any non-zero wheelchair count.
        /// </summary>
        public bool IsWheelchairVisible
        {
            get
            {
                if (this.NumberOfWheelchairs == 0)
                {
                    return false;
                }
                return true;
            }
        }

        [AutoInitialize("SelectedDeparturePlace", true)]
        public AppWhitelistedCompanies SelectedDeparturePlace
        {
            get => selectedDeparturePlace;
            set => this.SetProperty(ref selectedDeparturePlace, value);
        }

        public ConfirmPelvenixOrder PelvenixOrder
        {
            get => pelvenixOrder;
            set => this.SetProperty(ref pelvenixOrder, value);
        }

        public List<PaymentCards> PaymentCardList { get => paymentCardList; set => this.SetProperty(ref paymentCardList, value); }
        public PaymentMethod SelectedPaymentMethod { get; private set; }
        public List<PaymentCards> PaymentCards { get; private set; }

        /// <summary>
        /// Shared refresh for the values derived from the counts and the departure; it is called
        /// from the constructor and whenever SelectedDeparture is set.
        /// </summary>
        public void NotifyPropertyChangedManual()
        {
            RaisePropertyChanged(nameof(NumberOfPassengerSeats));
            RaisePropertyChanged(nameof(NumberOfWheelchairs));
            RaisePropertyChanged(nameof(TotalPrice));
            RaisePropertyChanged(nameof(IsWheelchairVisible));
        }
    }
}

/*
 * Holds one order's state for binding: addresses, coordinates, times, company, status, payment and
 * rating. Each stored field raises its own change event through Prism's SetProperty. Several
 * setters also raise changes for properties computed from them, such as status and payment labels,
 * local time strings and delay flags, so views stay in step when a single value changes. Status is
 * a plain string matched against fixed values, and times are displayed through ToLocalTime.
 * NotifyPropertyChangedManual refreshes the computed properties and a set of stored ones in one
 * pass, then passes the refresh on to the address view models and the attached OfferViewModel.
 */
using System;
using Prism.Mvvm;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using SharedForms.Resources;
using GeoJSON.Net.Geometry;
using GeoJSON.Net.Feature;

namespace SharedForms.ViewModels
{
    public class OrderViewModel : BindableBase
    {
        private decimal amount;
        private string bookingNumber;
        private bool canCancel;
        private string carName;
        private string companyLogoUrl;
        private string companyName;
        private double companyRating;
        private string currencyText;
        private AddressViewModel destinationAddress;
        private string fromAddress;
        private double fromLatitude;
        private double fromLongitude;
        private bool isFixedPrice;
        private string orderStatus;
        private AddressViewModel originAddress;
        private Shared.Forms.Models.PaymentMethod paymentMethod;
        private DateTime pickupTime;
        private DateTime? arrivalTime;
        /// <summary>
        /// Old pickup and arrival times default to DateTime.MinValue. The delay checks read that
        /// value as not set, so no delay is reported until a real earlier time is assigned.
        /// </summary>
        private DateTime oldPickUpTime;
        private DateTime oldArrivalTime;

        private string toAddress;
        private double toLatitude;
        private double toLongitude;
        private Shared.Forms.Models.PaymentStatus paymentStatus;
        private string ratingText;
        private double rating;
        private bool isRatingEnabled;
        private Guid companyId;
        private string waitingTimeInMinutes;
        private bool isWaitingTimeVisible;
        private int noOfPassengers;
        private bool isPricingDetailsVisible;
        private FeatureCollection tripRoute;
        private bool hasReceipt;

        /// <summary>
        /// CanResetOrderParameters and CanFlipAddresses read DestinationAddress.Address without a
        /// null check, so both addresses start as empty AddressViewModel instances; rating starts
        /// enabled.
        /// </summary>
        public OrderViewModel()
        {
            originAddress = new AddressViewModel();
            destinationAddress = new AddressViewModel();
            isRatingEnabled = true;
        }

        /// <summary>
        /// Plain auto-property with no change event. It may stay null, and
        /// NotifyPropertyChangedManual skips it in that case.
        /// </summary>
        public OfferViewModel OfferViewModel { get; set; }

        public bool IsPricingDetailsVisible
        {
            get
            {
                return isPricingDetailsVisible;
            }
            set
            {
                SetProperty(ref isPricingDetailsVisible, value);
            }
        }

        public bool IsArrivalTimeVisible
        {
            get
            {
                // True exactly when ArrivalTime has a value, because ArrivalTimeLocalString
                // returns null only for a missing arrival time.
                return ArrivalTimeLocalString != null;
            }
        }

        public DateTime? ArrivalTime
        {
            get
            {
                return arrivalTime;
            }
            set
            {
                SetProperty(ref arrivalTime, value);
                // The arrival string, its visibility and the drop-off delay flag are all computed
                // from ArrivalTime, so bindings on them refresh here.
                RaisePropertyChanged(nameof(ArrivalTimeLocalString));
                RaisePropertyChanged(nameof(IsArrivalTimeVisible));
                RaisePropertyChanged(nameof(HasDelayedDropOff));
            }
        }

        public int NoOfPassengers
        {
            get
            {
                return noOfPassengers;
            }
            set
            {
                SetProperty(ref noOfPassengers, value);
            }
        }

        public string WaitingTimeInMinutes
        {
            get
            {
                return waitingTimeInMinutes;
            }
            set
            {
                SetProperty(ref waitingTimeInMinutes, value);
            }
        }

        public bool IsWaitingTimeVisible
        {
            get
            {
                return isWaitingTimeVisible;
            }
            set
            {
                SetProperty(ref isWaitingTimeVisible, value);
            }
        }

        public double CompanyRating
        {
            get
            {
                return companyRating;
            }
            set
            {
                SetProperty(ref companyRating, value);
            }
        }

        public Guid CompanyId
        {
            get
            {
                return companyId;
            }
            set
            {
                SetProperty(ref companyId, value);
            }
        }
        public decimal Amount
        {
            get
            {
                return amount;
            }
            set
            {
                SetProperty(ref amount, value);
            }
        }

        public string BookingNumber
        {
            get
            {
                return bookingNumber;
            }
            set
            {
                SetProperty(ref bookingNumber, value);
            }
        }

        public bool CanCancel
        {
            get
            {
                return canCancel;
            }
            set
            {
                SetProperty(ref canCancel, value);
            }
        }

        public string CarName
        {
            get
            {
                return carName;
            }
            set
            {
                SetProperty(ref carName, value);
            }
        }
        public string CompanyLogoUrl
        {
            get
            {
                return companyLogoUrl;
            }
            set
            {
                SetProperty(ref companyLogoUrl, value);
            }
        }

        public string CompanyName
        {
            get
            {
                return companyName;
            }
            set
            {
                SetProperty(ref companyName, value);
            }
        }

        public string CurrencyText
        {
            get
            {
                return currencyText;
            }
            set
            {
                SetProperty(ref currencyText, value);
            }
        }

        public bool IsCarOnItsWay
        {
            get
            {
                // Ordinal, case-sensitive string comparison; the OrderStatus setter raises this
                // property when the status changes.
                return OrderStatus == "OnItsWay";
            }
        }

        public string DateLabelString
        {
            get
            {
                // Converts PickupTime to local time and compares it with the local clock. A future
                // pickup shows as day, short month name, hours and minutes; a pickup at or before
                // now shows the text for the Label_travel_later key. ToLocalTime treats a value of
                // unspecified kind as UTC.
                if (PickupTime.ToLocalTime() > DateTime.Now)
                {
                    return PickupTime.ToLocalTime().ToString("dd.MMM HH':'mm");
                }
                else
                {
                    return LocalizationHelper.GetLocalizedString("Label_travel_later");
                }
            }
        }

        public string RatingHelpText
        {
            get
            {
                // Matches the exact double values 1 through 5 to feedback texts. A rating of 0, a
                // fractional rating such as 2.5, or any value out of range returns a single space
                // rather than null or an empty string.
                if (Rating == 1)
                {
                    return LocalizationHelper.GetLocalizedString("Order_Feedback_1");
                }
                else if (Rating == 2)
                {
                    return LocalizationHelper.GetLocalizedString("Order_Feedback_2");
                }
                else if (Rating == 3)
                {
                    return LocalizationHelper.GetLocalizedString("Order_Feedback_3");
                }
                else if (Rating == 4)
                {
                    return LocalizationHelper.GetLocalizedString("Order_Feedback_4");
                }
                else if (Rating == 5)
                {
                    return LocalizationHelper.GetLocalizedString("Order_Feedback_5");
                }
                else
                    return " ";
            }
        }

        public bool ShowRatingComment
        {
            get
            {
                // Any positive rating, fractional ones included, shows the comment; the Rating
                // setter raises this property.
                return Rating > 0;
            }
        }

        public AddressViewModel DestinationAddress
        {
            get
            {
                return destinationAddress;
            }
            set

            {
                SetProperty(ref destinationAddress, value);
                // Only the destination setter refreshes CanResetOrderParameters and
                // CanFlipAddresses. Both read DestinationAddress.Address, so the value assigned
                // here must not be null.
                RaisePropertyChanged(nameof(CanResetOrderParameters));
                RaisePropertyChanged(nameof(CanFlipAddresses));
            }
        }

        public string FromAddress
        {
            get
            {
                return fromAddress;
            }
            set
            {
                SetProperty(ref fromAddress, value);
            }
        }

        public double FromLatitude
        {
            get
            {
                return fromLatitude;
            }
            set
            {
                SetProperty(ref fromLatitude, value);
            }
        }

        public double FromLongitude
        {
            get
            {
                return fromLongitude;
            }
            set
            {
                SetProperty(ref fromLongitude, value);
            }
        }

        public string Id { get; set; }

        public bool IsFixedPrice
        {
            get
            {
                return isFixedPrice;
            }
            set
            {
                SetProperty(ref isFixedPrice, value);
            }
        }

        public string OrderStatus
        {
            get
            {
                return orderStatus;
            }
            set
            {
                SetProperty(ref orderStatus, value);
                // Refreshes each label and flag below that reads OrderStatus.
                RaisePropertyChanged(nameof(OrderStatusLabel));
                RaisePropertyChanged(nameof(OrderStatusDescriptionLabel));
                RaisePropertyChanged(nameof(IsRatingVisible));
                RaisePropertyChanged(nameof(PaymentLabel));
                RaisePropertyChanged(nameof(IsCarOnItsWay));
            }
        }

        public DateTime OldPickUpTime
        {
            get
            {
                return oldPickUpTime;
            }
            set
            {
                SetProperty(ref oldPickUpTime, value);
                // PickupTimeLocalString is raised too, because its format depends on
                // HasDelayedPickUp.
                RaisePropertyChanged(nameof(OldPickUpTimeLocalString));
                RaisePropertyChanged(nameof(HasDelayedPickUp));
                RaisePropertyChanged(nameof(PickupTimeLocalString));
            }
        }

        public DateTime OldArrivalTime
        {
            get
            {
                return oldArrivalTime;
            }
            set
            {
                SetProperty(ref oldArrivalTime, value);
                // ArrivalTimeLocalString is raised too, because its format depends on
                // HasDelayedDropOff.
                RaisePropertyChanged(nameof(OldArrivalTimeLocalString));
                RaisePropertyChanged(nameof(HasDelayedDropOff));
                RaisePropertyChanged(nameof(ArrivalTimeLocalString));
            }
        }

        public string OldPickUpTimeLocalString
        {
            get
            {

                // Formats in local time with day, short month name, four-digit year, hours and
                // minutes. The quoted colon is written literally instead of using the culture's
                // time separator.
                return OldPickUpTime.ToLocalTime().ToString("dd.MMM.yyyy HH':'mm");
            }
        }

        public string OldArrivalTimeLocalString
        {
            get
            {
                return OldArrivalTime.ToLocalTime().ToString("dd.MMM.yyyy HH':'mm");
            }
        }

        public bool HasDelayedPickUp
        {
            get
            {
                // A time still at DateTime.MinValue counts as not set, so no delay is reported.
                // Otherwise the pickup counts as delayed only when it is more than two minutes
                // after the old time: old 10:00 with new 10:02 gives false, and new 10:03 gives
                // true.
                if ((PickupTime == DateTime.MinValue) || (OldPickUpTime == DateTime.MinValue))
                    return false;
                return (OldPickUpTime.AddMinutes(2) < PickupTime);
            }
        }

        public bool HasDelayedDropOff
        {
            get
            {
                // Same rule as HasDelayedPickUp, with a null ArrivalTime also counting as not set;
                // this guard returns before the lifted comparison below is reached.
                if ((ArrivalTime == null || ArrivalTime == DateTime.MinValue) || (OldArrivalTime == DateTime.MinValue))
                    return false;
                return (OldArrivalTime.AddMinutes(2) < ArrivalTime);
            }
        }

        public string OrderStatusLabel
        {
            get
            {

                // An Unassigned order whose pickup is more than 30 minutes after the current UTC
                // time is labelled as a pre-order before the switch runs. PickupTime is compared
                // against UtcNow here, whereas DateLabelString converts it to local time and
                // TravelLater compares it with DateTime.Now.
                if (PickupTime > DateTime.UtcNow.AddMinutes(30) && OrderStatus == "Unassigned")
                {
                    return LocalizationHelper.GetLocalizedString("Label_PreOrder");
                }

                switch (OrderStatus)
                {
                    case "Unassigned":
                        return LocalizationHelper.GetLocalizedString("Label_Unassigned");
                    case "OnItsWay":
                        return LocalizationHelper.GetLocalizedString("Label_OnItsWay");
                    case "Finished":
                        return LocalizationHelper.GetLocalizedString("Label_Finished");
                    case "Canceled":
                        return LocalizationHelper.GetLocalizedString("Label_Canceled");
                    case "Cancel_Pending":
                        return LocalizationHelper.GetLocalizedString("Label_Cancel_Pending");
                    case "Arrived":
                        return LocalizationHelper.GetLocalizedString("Label_Arrived");
                    case "PassengerOnBoard":
                        return LocalizationHelper.GetLocalizedString("Label_PassengerOnBoard");
                    case "AtDestination":
                        return LocalizationHelper.GetLocalizedString("Label_AtDestination");
                    case "Assigned":
                        return LocalizationHelper.GetLocalizedString("Label_Assigned");
                    case "NoShow":
                        return LocalizationHelper.GetLocalizedString("Label_NoShow");
                    case "BookingServiceFailed":
                        return LocalizationHelper.GetLocalizedString("Label_BookingServiceFailed");
                    case "PrePayOrder":
                        return LocalizationHelper.GetLocalizedString("Label_PrePayOrder");
                    // Any status not listed, null included, gives null.
                    default:
                        return null;
                }
            }
        }

        public string OrderStatusDescriptionLabel
        {
            get
            {
                // A pre-order gets an empty description rather than null. Only Unassigned,
                // OnItsWay and Arrived have descriptions; every other status gives null.
                if (PickupTime > DateTime.UtcNow.AddMinutes(30) && OrderStatus == "Unassigned")
                {
                    return "";
                }

                switch (OrderStatus)
                {
                    case "Unassigned":
                        return LocalizationHelper.GetLocalizedString("Label_UnassignedDescription");
                    case "OnItsWay":
                        return LocalizationHelper.GetLocalizedString("Label_CarIsOnItsWayDescription");
                    case "Arrived":
                        return LocalizationHelper.GetLocalizedString("Label_ArrivedDescription");
                    default:
                        return null;
                }
            }
        }

        public Shared.Forms.Models.PaymentStatus PaymentStatus
        {
            get
            {
                return paymentStatus;
            }
            set
            {
                SetProperty(ref paymentStatus, value);
                RaisePropertyChanged(nameof(PaymentLabel));
            }
        }

        public AddressViewModel OriginAddress
        {
            get
            {
                return originAddress;
            }
            set
            {
                SetProperty(ref originAddress, value);
            }
        }

        public Shared.Forms.Models.PaymentMethod PaymentMethod
        {
            get
            {
                return paymentMethod;
            }
            set
            {
                SetProperty(ref paymentMethod, value);
                RaisePropertyChanged(nameof(PaymentLabel));
            }
        }

        public string PaymentLabel
        {
            get
            {
                string paymentLabel = null;

                // Refunded is checked first, so a refunded order gets the refunded label even when
                // its status is one of the cancellation statuses below.
                if (PaymentStatus == Shared.Forms.Models.PaymentStatus.Refunded)
                {
                    return LocalizationHelper.GetLocalizedString("Label_Refunded");
                }

                if (OrderStatus == "Canceled" ||
                    OrderStatus == "NoShow" ||
                    OrderStatus == "Cancel_Pending" ||
                    OrderStatus == "BookingServiceFailed")
                {
                    return paymentLabel; //no paymetn for cancled orders
                }

                // InCar and InCarTaxameter share the paid-in-car text; a method without a case
                // here leaves the label null.
                switch (PaymentMethod)
                {
                    case Shared.Forms.Models.PaymentMethod.InCar:
                        paymentLabel = LocalizationHelper.GetLocalizedString("Label_PaidInCar");
                        break;
                    case Shared.Forms.Models.PaymentMethod.InApp:
                        paymentLabel = LocalizationHelper.GetLocalizedString("Label_PaidInApp");
                        break;
                    case Shared.Forms.Models.PaymentMethod.Vipps:
                        paymentLabel = LocalizationHelper.GetLocalizedString("Label_PaidInVipps");
                        break;
                    case Shared.Forms.Models.PaymentMethod.InCarTaxameter:
                        paymentLabel = LocalizationHelper.GetLocalizedString("Label_PaidInCar");
                        break;
                    case Shared.Forms.Models.PaymentMethod.CompanyBilling:
                        paymentLabel = LocalizationHelper.GetLocalizedString("Label_PayUsingCompanyBilling");
                        break;
                    default:
                        break;
                }
                return paymentLabel;
            }
        }

        public bool HasReceipt
        {
            get
            {
                return hasReceipt;
            }
            set
            {
                SetProperty(ref hasReceipt, value);
            }
        }

        public DateTime PickupTime
        {
            get
            {
                return pickupTime;
            }
            set
            {
                SetProperty(ref pickupTime, value);
                // The pickup time feeds the travel-later flag, the date label, the reset flag, the
                // local string, both status labels and the pickup delay flag, so all seven are
                // raised here.
                RaisePropertyChanged(nameof(TravelLater));
                RaisePropertyChanged(nameof(DateLabelString));
                RaisePropertyChanged(nameof(CanResetOrderParameters));
                RaisePropertyChanged(nameof(PickupTimeLocalString));
                RaisePropertyChanged(nameof(OrderStatusLabel));
                RaisePropertyChanged(nameof(OrderStatusDescriptionLabel));
                RaisePropertyChanged(nameof(HasDelayedPickUp));
            }
        }

        public string PickupTimeLocalString
        {
            get
            {
                // A delayed pickup shows only hours and minutes; otherwise the full local date and
                // time is shown.
                if (HasDelayedPickUp == false)
                {
                    return PickupTime.ToLocalTime().ToString("dd.MMM.yyyy HH':'mm");
                }
                else
                {
                    return PickupTime.ToLocalTime().ToString("HH':'mm");
                }

            }
        }

        public string ArrivalTimeLocalString
        {
            get
            {
                // Null when no arrival time is known, which also hides it through
                // IsArrivalTimeVisible. Otherwise it is formatted like PickupTimeLocalString, and
                // the drop-off delay flag chooses the short form.
                if (ArrivalTime == null)
                    return null;
                if (HasDelayedDropOff == false)
                {
                    return ArrivalTime.Value.ToLocalTime().ToString("dd.MMM.yyyy HH':'mm");
                }
                else
                {
                    return ArrivalTime.Value.ToLocalTime().ToString("HH':'mm");
                }

            }
        }

        public bool CanResetOrderParameters
        {
            get
            {
                // Reset is offered when a destination address is set, or when the pickup lies in
                // the future by the local clock.
                return DestinationAddress.Address != null || PickupTime > DateTime.Now;
            }
        }

        public bool CanFlipAddresses
        {
            get
            {
                // Depends only on the destination being set; the origin is not checked.
                return DestinationAddress.Address != null;
            }
        }

        public string ToAddress
        {
            get
            {
                return toAddress;
            }
            set
            {
                SetProperty(ref toAddress, value);
            }
        }

        public FeatureCollection TripRoute
        {
            get
            {
                return tripRoute;
            }
            set
            {
                SetProperty(ref tripRoute, value);
            }
        }

        public double ToLatitude
        {
            get
            {
                return toLatitude;
            }
            set
            {
                SetProperty(ref toLatitude, value);
            }
        }

        public double ToLongitude
        {
            get
            {
                return toLongitude;
            }
            set
            {
                SetProperty(ref toLongitude, value);
            }
        }

        public bool TravelLater
        {
            get
            {
                // True only when the pickup is strictly more than five minutes after the current
                // local time; a pickup exactly five minutes out gives false.
                return PickupTime > DateTime.Now + TimeSpan.FromMinutes(5);
            }
        }

        public double Rating
        {
            get
            {
                return rating;
            }
            set
            {
                SetProperty(ref rating, value);
                // The help text and comment visibility are derived from Rating, so they are raised
                // with it.
                RaisePropertyChanged(nameof(RatingHelpText));
                RaisePropertyChanged(nameof(ShowRatingComment));
            }
        }

        public string RatingText
        {
            get
            {
                return ratingText;
            }
            set
            {
                SetProperty(ref ratingText, value);
            }
        }

        public bool IsRatingEnabled
        {
            get
            {
                return isRatingEnabled;
            }
            set
            {
                SetProperty(ref isRatingEnabled, value);
            }
        }

        public bool IsRatingVisible
        {
            get
            {
                // The rating is shown only for the Finished status.
                return OrderStatus == "Finished";
            }
        }

        /// <summary>
        /// Raises the computed labels and flags, plus several stored properties, so bindings
        /// re-read them in one pass. It then calls NotifyPropertyChangedManual on the origin,
        /// destination and offer view models, skipping any of them that is null.
        /// </summary>
        internal void NotifyPropertyChangedManual()
        {
            RaisePropertyChanged(nameof(TravelLater));
            RaisePropertyChanged(nameof(DateLabelString));
            RaisePropertyChanged(nameof(OrderStatusLabel));
            RaisePropertyChanged(nameof(OrderStatusDescriptionLabel));
            RaisePropertyChanged(nameof(PaymentLabel));
            RaisePropertyChanged(nameof(CanResetOrderParameters));
            RaisePropertyChanged(nameof(IsRatingVisible));
            RaisePropertyChanged(nameof(CompanyLogoUrl));
            RaisePropertyChanged(nameof(CompanyName));
            RaisePropertyChanged(nameof(IsRatingEnabled));
            RaisePropertyChanged(nameof(Rating));
            RaisePropertyChanged(nameof(RatingText));
            RaisePropertyChanged(nameof(FromAddress));
            RaisePropertyChanged(nameof(ToAddress));
            RaisePropertyChanged(nameof(DestinationAddress));
            RaisePropertyChanged(nameof(OriginAddress));
            OriginAddress?.NotifyPropertyChangedManual();
            DestinationAddress?.NotifyPropertyChangedManual();
            OfferViewModel?.NotifyPropertyChangedManual();
        }

        /// <summary>
        /// Narrower refresh that covers only the rating visibility, enabled state, value and text.
        /// </summary>
        internal void NotifyRatingChangedManual()
        {
            RaisePropertyChanged(nameof(IsRatingVisible));
            RaisePropertyChanged(nameof(IsRatingEnabled));
            RaisePropertyChanged(nameof(Rating));
            RaisePropertyChanged(nameof(RatingText));
        }
    }
}

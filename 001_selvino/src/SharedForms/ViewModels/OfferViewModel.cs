/*
 * Wraps a PriceOffer for binding and adds payment and campaign flags that views toggle. Each flag
 * raises its own change event through Prism's SetProperty when its value differs. The other
 * properties are computed on each read from Offer, its CompanyDetails and OfferDataTemplate, and
 * none of them raises anything by itself. After Offer or OfferDataTemplate is replaced, or after a
 * flag that ShowPaymentOption reads changes, call NotifyPropertyChangedManual so bindings re-read
 * the computed values.
 */
using System;
using System.Linq;
using Prism.Mvvm;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using SharedForms.Resources;
using Shared.Forms.Models;

namespace SharedForms.ViewModels
{
    public class OfferViewModel : BindableBase
    {
        /// <summary>
        /// Starts as an empty PriceOffer, so Offer is not null before the first assignment.
        /// IsDirectOrderEnabled and ShowCompanyLogo read its CompanyDetails without a null check,
        /// so CompanyDetails must be set before those are read.
        /// </summary>
        PriceOffer offer = new PriceOffer();
        /// <summary>
        /// Campaign code entry is the only flag that starts true; every other flag field here
        /// starts false until a caller sets it.
        /// </summary>
        bool isCampaignCodeEntryEnabled = true;
        bool isOfferPrePaidTicketOptionEnabled;
        bool isOfferPrePaidTicketDefaultOption;

        //Payment option
        bool isPayInAppPaymentOptionEnabled;
        bool isPayInCarDefaultPaymentOption;
        bool isPayInCarPaymentOptionEnabled;
        bool isPayTaxameterPriceInCarDefaultPaymentOption;
        bool isPayTaxameterPriceInCarPaymentOptionEnabled;
        bool isFreePaymentOptionEnabled;
        bool isOfferFreeDefaultOption;
        bool isVippsDefaultPaymentOption;
        bool isVippsPaymentOptionEnabled;
        bool isVerifyCampaignButtonVisible;
        bool isCheckingCampaignCode;
        bool isCompanyBillingDefaultOption;
        bool isCompanyBillingPaymentOptionEnabled;

        /// <summary>
        /// Each flag property below only stores its value and raises a change for itself. None of
        /// them raises ShowPaymentOption, although that property reads six of the enabled flags, so
        /// it refreshes only through NotifyPropertyChangedManual.
        /// </summary>
        public bool IsPayInAppPaymentOptionEnabled
        {
            get
            {

                return isPayInAppPaymentOptionEnabled;
            }
            set
            {
                SetProperty(ref isPayInAppPaymentOptionEnabled, value);
            }
        }

        public bool IsPayInCarDefaultPaymentOption
        {
            get
            {
                return isPayInCarDefaultPaymentOption;
            }
            set
            {
                SetProperty(ref isPayInCarDefaultPaymentOption, value);
            }
        }

        public bool IsPayInCarPaymentOptionEnabled
        {
            get
            {
                return isPayInCarPaymentOptionEnabled;

            }
            set
            {
                SetProperty(ref isPayInCarPaymentOptionEnabled, value);
            }
        }

        public bool IsPayTaxameterPriceInCarDefaultPaymentOption
        {
            get
            {
                return isPayTaxameterPriceInCarDefaultPaymentOption;
            }
            set
            {
                SetProperty(ref isPayTaxameterPriceInCarDefaultPaymentOption, value);
            }
        }

        public bool IsPayTaxameterPriceInCarPaymentOptionEnabled
        {
            get
            {
                return isPayTaxameterPriceInCarPaymentOptionEnabled;
            }
            set
            {
                SetProperty(ref isPayTaxameterPriceInCarPaymentOptionEnabled, value);
            }
        }

        /// <summary>
        /// Backed by isOfferPrePaidTicketDefaultOption; the public name and the field name differ,
        /// as they also do for IsFreeDefaultPaymentOption.
        /// </summary>
        public bool IsOfferPrePaidTicketDefaultPaymentOption
        {
            get
            {
                return isOfferPrePaidTicketDefaultOption;
            }
            set
            {
                SetProperty(ref isOfferPrePaidTicketDefaultOption, value);
            }
        }


        public bool IsOfferPrePaidTicketOptionEnabled
        {
            get
            {
                return isOfferPrePaidTicketOptionEnabled;
            }
            set
            {
                SetProperty(ref isOfferPrePaidTicketOptionEnabled, value);
            }
        }

        public bool IsFreeDefaultPaymentOption
        {
            get
            {
                return isOfferFreeDefaultOption;
            }
            set
            {
                SetProperty(ref isOfferFreeDefaultOption, value);
            }
        }
        public bool IsFreePaymentOptionEnabled
        {
            get
            {
                return isFreePaymentOptionEnabled;
            }
            set
            {
                SetProperty(ref isFreePaymentOptionEnabled, value);
            }
        }

        public bool IsCompanyBillingDefaultPaymentOption
        {
            get
            {
                return isCompanyBillingDefaultOption;
            }
            set
            {
                SetProperty(ref isCompanyBillingDefaultOption, value);
            }
        }
        public bool IsCompanyBillingPaymentOptionEnabled
        {
            get
            {
                return isCompanyBillingPaymentOptionEnabled;
            }
            set
            {
                SetProperty(ref isCompanyBillingPaymentOptionEnabled, value);
            }
        }

        public bool IsCampaignCodeEntryEnabled
        {
            get
            {
                return isCampaignCodeEntryEnabled;
            }
            set
            {
                SetProperty(ref isCampaignCodeEntryEnabled, value);
            }
        }
        public bool IsVippsDefaultPaymentOption
        {
            get
            {
                return isVippsDefaultPaymentOption;
            }
            set
            {
                SetProperty(ref isVippsDefaultPaymentOption, value);
            }
        }
        public bool IsVippsPaymentOptionEnabled
        {
            get
            {
                return isVippsPaymentOptionEnabled;
            }
            set
            {
                SetProperty(ref isVippsPaymentOptionEnabled, value);
            }
        }


        public bool IsCheckingCampaignCode
        {
            get
            {
                return isCheckingCampaignCode;
            }
            set
            {
                SetProperty(ref isCheckingCampaignCode, value);
            }
        }

        public bool IsVerifyCampaignButtonVisible
        {
            get
            {
                return isVerifyCampaignButtonVisible;
            }
            set
            {
                SetProperty(ref isVerifyCampaignButtonVisible, value);
            }
        }

        /// <summary>
        /// Reads CanOrderInApp straight from Offer.CompanyDetails with no null guard.
        /// ShowPaymentOption calls it first, while ShowCampaignCodeOption and
        /// ShowMessageToCarOption reach it only after their own null-checked test passes.
        /// </summary>
        public bool IsDirectOrderEnabled
        {
            get
            {
                return Offer.CompanyDetails.CanOrderInApp;
            }
        }

        /// <summary>
        /// Percentage discounts come off the amount. For example, Amount 200 with Discount 10 gives
        /// 200 - 20 = 180. A fixed-amount discount of 10 gives 190. Any other discount type gives 0.
        /// </summary>
        public double PriceBeforeDiscount
        {
            get
            {
                if (Offer.DiscountType == DiscountType.Percentage)
                    return Offer.Amount - (Offer.Amount * Offer.Discount / 100);
                else if (Offer.DiscountType == DiscountType.Amount)
                    return Offer.Amount - (Offer.Discount);
                else
                    return 0;
            }
        }

        /// <summary>
        /// Multiplies Amount by TaxPercentage as stored, without the division by 100 that
        /// PriceBeforeDiscount applies to a percentage Discount: Amount 200 with TaxPercentage 0.25
        /// gives 50, while 25 would give 5000.
        /// </summary>
        public double TaxAmount
        {
            get
            {
                return Offer.Amount * Offer.TaxPercentage;
            }

        }

        /// <summary>
        /// Replacing the offer raises a change for Offer only; the values computed from it refresh
        /// in bindings once NotifyPropertyChangedManual runs.
        /// </summary>
        public PriceOffer Offer
        {
            get
            {

                return offer;
            }
            set
            {
                SetProperty(ref offer, value);
            }
        }

        public bool ShowCompanyLogo
        {
            get
            {
                // True when the company has any non-empty logo URL; a null Offer or CompanyDetails
                // is not handled here.
                return !string.IsNullOrEmpty(Offer.CompanyDetails.LogoUrl);
            }
        }

        public string OfferMessages
        {
            get
            {
                string msg = string.Empty;
                // Joins the messages with two Environment.NewLine sequences between them, so
                // messages A and B become A, a blank line, then B. A null Offer, null Messages or
                // an empty list makes the lifted comparison false and leaves the empty string,
                // which ShowMessages reads as nothing to show.
                if (Offer?.Messages?.Count > 0)
                    msg = string.Join(string.Concat(Enumerable.Range(0, 2).Select(_ => Environment.NewLine)), Offer.Messages.Select(x => $"{x}"));

                return msg;
            }
        }

        public bool ShowCampaignCodeOption
        {
            get
            {
                // A missing Offer or CompanyDetails makes the null-conditional chain yield false,
                // and && then stops before IsDirectOrderEnabled, which would otherwise dereference
                // CompanyDetails.
                return Offer?.CompanyDetails?.CanAddCampaignCode == true && IsDirectOrderEnabled;
            }
        }

        public bool ShowMessageToCarOption
        {
            get
            {
                // Same guard as ShowCampaignCodeOption, keyed on CanAddMessageToCar.
                return Offer?.CompanyDetails?.CanAddMessageToCar == true && IsDirectOrderEnabled;
            }
        }

        public bool ShowPaymentOption
        {
            get
            {
                // True only when in-app ordering is allowed and at least one of the six listed
                // enabled flags is set.
                return IsDirectOrderEnabled &&
                    (
                    IsPayInAppPaymentOptionEnabled ||
                    IsPayInCarPaymentOptionEnabled ||
                    IsPayTaxameterPriceInCarPaymentOptionEnabled ||
                    IsOfferPrePaidTicketOptionEnabled ||
                    IsFreePaymentOptionEnabled ||
                    IsCompanyBillingPaymentOptionEnabled
                    );
            }
        }

        public bool ShowMessages
        {
            get
            {
                return !string.IsNullOrEmpty(OfferMessages);
            }
        }

        /// <summary>
        /// A plain auto-property that raises no change event. Bindings on it, and on
        /// IsNorviriaOfferTemplateSelected, update only through NotifyPropertyChangedManual.
        /// </summary>
        public OfferDataTemplate OfferDataTemplate { get; set; }

        public bool IsNorviriaOfferTemplateSelected
        {
            get
            {
                // Compares the enum value directly; any other template gives false.
                return OfferDataTemplate == OfferDataTemplate.NorviRia;
            }
        }

        /// <summary>
        /// Raises a change for each computed property, and also for OfferDataTemplate, so bound
        /// views re-read them. The flag properties are left out because their own setters already
        /// notify.
        /// </summary>
        public void NotifyPropertyChangedManual()
        {
            RaisePropertyChanged(nameof(IsDirectOrderEnabled));
            RaisePropertyChanged(nameof(IsNorviriaOfferTemplateSelected));
            RaisePropertyChanged(nameof(OfferDataTemplate));
            RaisePropertyChanged(nameof(OfferMessages));
            RaisePropertyChanged(nameof(PriceBeforeDiscount));
            RaisePropertyChanged(nameof(ShowCampaignCodeOption));
            RaisePropertyChanged(nameof(ShowCompanyLogo));
            RaisePropertyChanged(nameof(ShowMessages));
            RaisePropertyChanged(nameof(ShowMessageToCarOption));
            RaisePropertyChanged(nameof(ShowPaymentOption));
            RaisePropertyChanged(nameof(TaxAmount));
        }
    }


}

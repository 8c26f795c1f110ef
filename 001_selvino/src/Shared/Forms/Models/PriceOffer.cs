/*
 * Carries one priced offer and turns its raw numbers into display text: the total as a
 * FormattedString, a signed discount with its unit, and pickup and arrival split into a date and a
 * time. Each time label converts to the device's local time every time it is read.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A company's price for a trip. Times are UTC and shown in local time.
    /// </summary>
    public class PriceOffer
    {
        public CompanyDetails CompanyDetails { get; set; }
        public double Amount { get; set; }
        public string Currency { get; set; }
        public double TaxPercentage { get; set; }
        public double Discount { get; set; }
        public DiscountType DiscountType { get; set; }
        public List<string> Messages { get; set; }
        public DateTime EstimatedPickup { get; set; }
        public DateTime? EstimatedArrival { get; set; }

        /// <summary>
        /// Amount is rounded to no decimals and only Currency is added, so 149.6 with "NOK" reads
        /// "150 NOK"; tax and discount are not applied here.
        /// </summary>
        public FormattedString TotalPriceLabel => new FormattedString { Spans = { new Span { Text = $"{Amount:0} {Currency}" } } };

        /// <summary>
        /// A zero or negative Discount counts as no discount.
        /// </summary>
        public bool HasDiscount => Discount > 0;

        /// <summary>
        /// For example "-10%" or "-50 NOK".
        /// </summary>
        public string DiscountLabel => DiscountType == DiscountType.Percentage ? $"-{Discount}%" : $"-{Discount} {Currency}";

        public string PickupTimeLabel => EstimatedPickup.ToLocalTime().ToString("dd.MMM HH':'mm");
        public string PickupDate => EstimatedPickup.ToLocalTime().ToString("dd.MMM");
        public string PickupTime => EstimatedPickup.ToLocalTime().ToString("HH':'mm");
        /// <summary>
        /// Null when EstimatedArrival has no value, so a bound label stays empty.
        /// </summary>
        public string ArrivalDate => EstimatedArrival?.ToLocalTime().ToString("dd.MMM");
        public string ArrivalTime => EstimatedArrival?.ToLocalTime().ToString("HH':'mm");
    }
}

using System;

namespace Shared.Forms.Models
{
    /// <summary>
    /// One order as returned by GET orders/{id}. FromAddress and ToAddress are single lines with
    /// the parts separated by commas, street first.
    /// </summary>
    public class OrderDetails
    {
        public Guid Id { get; set; }

        public string BookingNumber { get; set; }

        public string OrderStatus { get; set; }

        public string FromAddress { get; set; }

        public string ToAddress { get; set; }

        public DateTime PickupTime { get; set; }

        public DateTime? ArrivalTime { get; set; }

        public string CarName { get; set; }

        public string CompanyName { get; set; }

        public string CompanyLogoUrl { get; set; }

        public decimal Amount { get; set; }

        public string CurrencyText { get; set; }

        public PaymentMethod PaymentMethod { get; set; }

        public PaymentStatus PaymentStatus { get; set; }

        public bool CanCancel { get; set; }

        public bool HasReceipt { get; set; }

        /// <summary>
        /// Null until the passenger has rated the trip.
        /// </summary>
        public Ratings Rating { get; set; }
    }
}

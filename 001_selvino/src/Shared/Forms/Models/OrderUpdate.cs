/*
 * Groups the state of a single order: identifiers and status text, estimated times, cancellation
 * deadline, payment, rating and car tracking, plus flags for cancelling and receipts.
 */
using System;
using Newtonsoft.Json;

namespace Shared.Forms.Models
{
    public class OrderUpdate
    {
        public Guid Id { get; set; }

        public string BookingNumber { get; set; }

        public string OrderStatus { get; set; }

        public DateTime EstimatedPickup { get; set; }

        public DateTime EstimatedDropoff { get; set; }

        public TimeSpan OrderCancellationDeadline { get; set; }

        public PaymentStatus PaymentStatus { get; set; }

        public Ratings Rating { get; set; }

        public OrderUpdateCarTracking CarTracking { get; set; }

        public bool CanCancel { get; set; }

        public bool HasReceipt { get; set; }
    }
}

using System;

namespace SharedForms.Models
{
    /// <summary>
    /// An order in the user's history ("orders/historyList").
    /// </summary>
    public class SelvinoOrder
    {
        public Guid Id { get; set; }
        public string BookingNumber { get; set; }
        public DateTime PickupTime { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
    }
}

using System;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Car tracking details sent with an order update.
    /// </summary>
    public class OrderUpdateCarTracking
    {
        /// <summary>
        /// Gets or sets the estimated waiting time for the identified vehicle.
        /// </summary>
        public TimeSpan WaitingTime { get; set; }
    }
}

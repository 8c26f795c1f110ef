using System;

namespace Shared.Forms.Models
{
    /// <summary>
    /// One point on a route. StopDuration defaults to zero when the point is not a stop.
    /// </summary>
    public class Leg
    {
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public SegmentedOffersAddress Address { get; set; }

        /// <summary>
        /// Gets or sets the arrive at time, if any.
        /// </summary>
        public DateTime? ArriveAt { get; set; }

        /// <summary>
        /// Gets or sets the amount of time that the taxi will stop for, if this is a stop.
        /// </summary>
        public TimeSpan StopDuration { get; set; }
    }
}

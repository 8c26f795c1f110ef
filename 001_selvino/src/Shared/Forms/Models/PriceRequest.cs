using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A price request.
    /// </summary>
    public class PriceRequest
    {
        /// <summary>
        /// Gets or sets the passenger count.
        /// </summary>
        public int PassengerCount { get; set; }

        /// <summary>
        /// Gets or sets the business id.
        /// </summary>
        public Guid? BusinessId { get; set; }

        /// <summary>
        /// Gets or sets the discount code, if any.
        /// </summary>
        public string DiscountCode { get; set; }

        /// <summary>
        /// Gets or sets the list of legs.
        /// </summary>
        public List<Leg> Legs { get; set; }
    }
}

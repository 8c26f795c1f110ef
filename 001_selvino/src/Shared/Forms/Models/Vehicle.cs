/*
 * Describes a vehicle's registration, name, make, model year and seat count, and lists the drivers
 * linked to it.
 */
using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    public class Vehicle
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public virtual List<DriverProfile> Drivers { get; set; }
        public string RegistrationNumber { get; set; }
        public string Name { get; set; }
        public string MakeAndModel { get; set; }
        /// <summary>
        /// Stored as text, not a number.
        /// </summary>
        public string ModelYear { get; set; }
        public int Passengers { get; set; }
    }
}

/*
 * Describes a driver by name and developer flag, plus the vehicles linked to them.
 */
using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    public class DriverProfile
    {
        public bool IsDeveloper { get; set; }
        /// <summary>
        /// Each new instance gets a fresh identifier unless one is assigned.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public virtual List<Vehicle> Vehicles { get; set; }
    }
}

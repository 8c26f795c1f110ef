/*
 * Wraps a list of zones so it travels as one object.
 */
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    public class NearbyZones
    {
        public List<Zone> Zones { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The zones of a service, and the sets of zone ids between which trips are allowed.
    /// </summary>
    public class NearbyCoverageAndStationsResult
    {
        public List<Zone> Zones { get; set; }
        public List<List<Guid>> ZoneSets { get; set; }
    }
}

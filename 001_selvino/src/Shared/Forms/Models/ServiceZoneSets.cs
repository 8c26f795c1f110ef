using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Sets of zone ids between which trips are allowed.
    /// </summary>
    public class ServiceZoneSets
    {
        public List<List<Guid>> ZoneSets { get; set; }
    }
}

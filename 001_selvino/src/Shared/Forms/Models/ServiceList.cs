using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The services near a point.
    /// </summary>
    public class ServiceList
    {
        public List<ServiceModel> Services { get; set; }
    }
}

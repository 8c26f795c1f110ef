using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The services (with their shift slots) and the vehicles a driver may choose from.
    /// </summary>
    public class DriverServiceList
    {
        public List<AvailableServiceModel> Services { get; set; }
        public List<VehicleModel> Vehicles { get; set; }
    }
}

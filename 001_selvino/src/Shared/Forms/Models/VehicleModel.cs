using System;
using PropertyChanged;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A vehicle the driver may take. Notifies changes, so the rows follow IsSelected.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VehicleModel
    {
        public Guid Id { get; set; }
        public bool IsAvailable { get; set; }
        public string IsAvailableLabel { get; set; }
        public string MakeAndModel { get; set; }
        public string RegistrationNumber { get; set; }
        public string VehicleDescription { get; set; }
        public bool IsSelected { get; set; }
    }
}

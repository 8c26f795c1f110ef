using System;
using PropertyChanged;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A shift slot of a service. Notifies changes, so the rows follow IsSelected.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class SlotModel
    {
        public Guid Id { get; set; }
        public bool IsAvailable { get; set; }
        public string IsAvailableLabel { get; set; }
        public string OpeningHoursSummary { get; set; }
        public string MinimumCapacityLabel { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Set on the client to the service the slot belongs to.
        /// </summary>
        public ServiceModel ParentService { get; set; }
    }
}

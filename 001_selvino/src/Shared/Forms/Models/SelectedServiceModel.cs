namespace Shared.Forms.Models
{
    /// <summary>
    /// The service, shift slot and vehicle the driver works with.
    /// </summary>
    public class SelectedServiceModel
    {
        public ServiceModel Service { get; set; }
        public SlotModel Slot { get; set; }
        public VehicleModel Vehicle { get; set; }
    }
}

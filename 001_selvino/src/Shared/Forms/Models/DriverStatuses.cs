namespace Shared.Forms.Models
{
    /// <summary>
    /// The vehicle's status, and the status the driver asked for that waits for the orders to end.
    /// </summary>
    public class DriverStatuses
    {
        public DriverStatus CurrentStatus { get; set; }
        public DriverStatus RequestedStatus { get; set; }
    }
}

/*
 * Lists a driver's duty states; Unknown comes first, so it is the default value 0.
 */
namespace Shared.Forms.Models
{
    public enum DriverStatus
    {
        Unknown, OffDuty, OnBreak, OnDuty
    }
}

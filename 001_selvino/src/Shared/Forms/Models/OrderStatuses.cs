/*
 * Gives each order status a fixed integer code from 0 to 13. The numbers do not follow the order
 * of a trip, for example Assigned is 8 while OnItsWay is 1.
 */
using Shared.Forms.Services;

namespace Shared.Forms.Models
{
    public enum OrderStatuses
    {
        Unassigned = 0,
        OnItsWay = 1,
        Finished = 2,
        Canceled = 3,
        Cancel_Pending = 4,
        Arrived = 5,
        PassengerOnBoard = 6,
        AtDestination = 7,
        Assigned = 8,
        NoShow = 9,
        Finished_NoPayment = 10,
        BookingServiceFailed = 11,
        PrePayOrder = 12,
        DeletedByAdminOrBooking = 13
    }
}

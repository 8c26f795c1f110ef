/*
 * Lists events in an order's life; Unknown comes first, so it is the default value 0.
 */
namespace Shared.Forms.Models
{
    public enum OrderEvent
    {
        Unknown, OnItsWay, PassengerPickup, PassengerDropoff, PassengerNoshow, OrderCanceled
    }
}

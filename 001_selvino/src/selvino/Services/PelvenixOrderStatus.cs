/*
 * Gives order outcome states fixed codes, from None as 0 through PaymentFailed as 4.
 */
namespace selvino.Services
{
    public enum PelvenixOrderStatus
    {
        None = 0,
        Booked = 1,
        Finished = 2,
        Cancelled = 3,
        PaymentFailed = 4
    }
}

/*
 * Lists payment outcomes; NotPaid comes first, so it is the default value 0.
 */
namespace Shared.Forms.Models
{
    public enum PaymentStatus
    {
        NotPaid,
        Paid,
        Refunded,
        Declined
    }
}

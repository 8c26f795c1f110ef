/*
 * Lists payment methods and push notification providers as plain enums.
 */
namespace Shared.Forms.Models
{
    public enum PaymentMethod
    {
        Unknown,
        InCar,
        InApp,
        MobilePay,
        Vipps,
        mCash,
        Strex,
        InCarTaxameter,
        CompanyBilling,
        PrepaidTicket,
        Free,
        InExternalApp,
        /// <summary>
        /// Alias of Unknown: both are 0, so they compare equal and either name may be printed for
        /// 0.
        /// </summary>
        NotSelected = Unknown
    }

    public enum PushProvider
    {
        NONE,
        URBANAIRSHIP,
        FIREBASE
    }
}

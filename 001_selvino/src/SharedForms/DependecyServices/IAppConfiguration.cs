/*
 * Exposes app settings: Vipps identifiers and switch, sharing URL, default locale and background
 * location flag.
 */
namespace SharedForms.DependecyServices
{
    public interface IAppConfiguration
    {
        string GetVippsMerchantID();
        string GetVippsAppID();
        bool IsVippsEnabled();
        string GetSharingURL();
        string GetDefaultLocale();
        bool IsBackgroundLocationEnabled();
    }
}

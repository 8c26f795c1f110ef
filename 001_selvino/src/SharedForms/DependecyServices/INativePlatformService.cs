/*
 * Declares the platform services that shared code calls: screen brightness, locale, app name and
 * version, phone calls, Vipps payment start, SDK limits and safe area.
 */
using System.Globalization;

namespace SharedForms.DependecyServices
{
    public interface INativePlatformService
    {
        void SetBrightness(float factor);

        void ResetBrightness();

        CultureInfo GetLocale();

        string GetAppName();

        void SetLocale(CultureInfo ci);

        void CallCompany(string phoneNumber);

        string GetAppVersion();

        string GetUserAgent();

        void BeginVippsPayment(string vippsUrl);

        void LimitFacebookSDK(bool value);
        void LimitGoogleSDK(bool value);
        /// <summary>
        /// Returns the device's safe-area insets as a Xamarin.Forms Thickness.
        /// </summary>
        Xamarin.Forms.Thickness GetDeviceSafeArea();
    }
}

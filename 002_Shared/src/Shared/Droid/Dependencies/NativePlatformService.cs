/*
 * Supplies Android implementations of the shared platform service: window brightness, culture
 * selection, package name, version and a device description string. It also converts .NET dates
 * and cultures to their Java counterparts. The brightness calls share the static
 * previousBrightness, so ResetBrightness restores something meaningful only after SetBrightness
 * has run. Package details come from one lazily cached PackageInfo, which both the version and
 * user-agent methods read. Phone calls and payments are not started here; they are published as
 * events through the shared event aggregator.
 */
using System;
using System.Text;
using Xamarin.Forms;
using Android.Content.PM;
using Android.Views;
using System.Globalization;
using Application = Android.App.Application;
using System.Threading;

namespace Shared.Droid.Dependencies
{
    public class NativePlatformService : SharedForms.DependecyServices.INativePlatformService
    {
        /// <summary>
        /// Brightness read from the window just before the latest SetBrightness; static, so every
        /// instance shares it.
        /// </summary>
        public static float previousBrightness;

        public void SetBrightness(float brightness)
        {
            Window window = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;
            WindowManagerLayoutParams layout = new WindowManagerLayoutParams();
            // Copies the current attributes so that only the brightness changes when the whole set
            // is written back.
            layout.CopyFrom(window.Attributes);
            previousBrightness = layout.ScreenBrightness;
            layout.ScreenBrightness = brightness;
            window.Attributes = layout;
        }

        public void ResetBrightness()
        {
            //If previously modified, set it back
            var brightness = previousBrightness;
            // SetBrightness overwrites previousBrightness with the value it replaces, so the saved
            // value is put back afterwards; repeated resets keep restoring the same value.
            SetBrightness(brightness);
            previousBrightness = brightness;
        }

        public static Java.Util.Locale GetNativeLocale(System.Globalization.CultureInfo locale)
        {
            string localeName = locale.Name;
            // Splits on hyphens: "en-US" gives language "en" and country "US", "en" gives a
            // language-only locale, and a three-part name such as "sr-Latn-RS" falls through to
            // null.
            string[] localeComponents = localeName.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);

            if (localeComponents.Length == 2)
            {
                return new Java.Util.Locale(localeComponents[0], localeComponents[1]);
            }
            else if (localeComponents.Length == 1)
            {
                return new Java.Util.Locale(localeComponents[0]);
            }

            return null;
        }

        public static class DateHelper
        {
            public static readonly DateTime DistantPastUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            public static readonly DateTime DistantFutureUTC = new DateTime(2099, 12, 31, 0, 0, 0, DateTimeKind.Utc);

            public static DateTime GetValidUtcDate(DateTime date)
            {
                // Unspecified dates are treated as already UTC and only relabelled, with no shift;
                // local dates are converted using the device time zone.
                if (date.Kind == DateTimeKind.Unspecified)
                {
                    return DateTime.SpecifyKind(date, DateTimeKind.Utc);
                }
                else if (date.Kind == DateTimeKind.Local)
                {
                    return date.ToUniversalTime();
                }
                else
                {
                    return date;
                }
            }

            public static DateTime GetValidUtcDate(DateTime? date, DateTime oldestValidUTC, DateTime fallbackUTC)
            {
                // A null date uses the fallback, and any date earlier than oldestValidUTC is also
                // replaced by the fallback.
                DateTime coalesced = date ?? fallbackUTC;
                coalesced = GetValidUtcDate(coalesced);
                if (coalesced < oldestValidUTC)
                {
                    return fallbackUTC;
                }
                return coalesced;
            }

            public static DateTimeOffset GetDateWithUTCOffset(DateTime date)
            {
                // Local dates keep their own offset; UTC and unspecified dates are paired with the
                // device's current offset taken from DateTimeOffset.Now.
                if (date.Kind == DateTimeKind.Local)
                {
                    return new DateTimeOffset(date);
                }
                var localOffset = DateTimeOffset.Now;
                return new DateTimeOffset(date, localOffset.Offset);
            }
        }

        public static Java.Util.Date GetAndroidDate(DateTime date, out Java.Util.Calendar calendar)
        {
            DateTime validDate = DateHelper.GetValidUtcDate(date);

            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch: one second after the epoch differs by 10,000,000
            // ticks, and dividing by 10,000 ticks per millisecond gives 1000.
            long elapsedTicks = validDate.Ticks - start.Ticks;
            long elapsedMilliSec = elapsedTicks / TimeSpan.TicksPerMillisecond;

            // The calendar goes back to the caller through the out parameter and also supplies the
            // returned Date.
            calendar = Java.Util.Calendar.GetInstance(Java.Util.Locale.Default);
            calendar.TimeInMillis = elapsedMilliSec;
            return calendar.Time;
        }

        public string GetAppName()
        {
            return Application.Context.PackageName;
        }

        private static PackageInfo packageInfo;
        public static PackageInfo PackageInfo
        {
            get
            {
                // Fetched once with no extra flags and cached for later calls.
                if (packageInfo == null)
                {
                    packageInfo = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0);
                }
                return packageInfo;
            }
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        public CultureInfo GetLocale()
        {
            CultureInfo ci = new CultureInfo("en-US");

            var locale = Java.Util.Locale.Default;
            // Java locales print as language_COUNTRY, so the underscore is swapped for a hyphen to
            // match .NET names such as nb-NO.
            string Lang = locale.ToString().Replace("_", "-");
            if (!string.IsNullOrEmpty(Lang))
            {
                // Both Norwegian written forms map to nb-NO; every other locale keeps the en-US
                // default.
                switch (Lang)
                {
                    case "nb-NO":
                    case "nn-NO":
                        ci = new CultureInfo("nb-NO");
                        break;
                }
            }

            return ci;
        }

        public string GetAppVersion()
        {
            return PackageInfo.VersionName;
        }

        public string GetUserAgent()
        {
            var builder = new StringBuilder();
            builder.AppendFormat("Android {0}", Android.OS.Build.VERSION.Release);
            builder.AppendFormat("; {0} {1}; {2}, {3}", Android.OS.Build.Manufacturer, Android.OS.Build.Model, Android.OS.Build.Product, Android.OS.Build.Hardware);

            var info = PackageInfo;
            // Produces text shaped like "Android <release>; <manufacturer> <model>; <product>,
            // <hardware>; <package> (<version>)".
            return string.Format("{0}; {1} ({2})", builder.ToString(), info.PackageName, info.VersionName);
        }

        public void CallCompany(string phoneNumber)
        {
            // Removes every space, so " 22 33 44 " becomes "223344"; a null number stays null and
            // is still published.
            phoneNumber = phoneNumber?.Trim();
            phoneNumber = phoneNumber?.Replace(" ", "");
            Shared.Forms.SharedApp.EventAggregator.GetEvent<SharedForms.Events.AndroidCallCompanyEvent>().Publish(phoneNumber);
        }

        public void BeginVippsPayment(string vippsUrl)
        {
            // Subscribers receive the URL together with whether the installed app meets the
            // minimum version.
            Shared.Forms.SharedApp.EventAggregator.GetEvent<SharedForms.Events.BeginAndroidVippsPayment>().Publish(Tuple.Create(vippsUrl, HasVippsInstalled()));
        }

        private bool HasVippsInstalled()
        {
            try
            {
                var minimumVippsVersion = new Version(1, 8, 0);
                var packageManager = Application.Context.PackageManager;
                var vippsPackageInfo = packageManager.GetPackageInfo("no.dnb.vipps", PackageInfoFlags.Activities);
                var installedVippsVersion = new Version(vippsPackageInfo.VersionName); // Should be at least {Major}.{Minor}. Might include {Build} and {Revision}.
                // System.Version compares part by part: "1.10.2" passes and "1.7.9" fails. A
                // two-part "1.8" also fails, because its absent build number ranks below 0.
                return installedVippsVersion >= minimumVippsVersion;
            }
            catch (PackageManager.NameNotFoundException)
            {
                // We failed to find the package with {"no.dnb.vipps"}, assume Vipps is not installed.
                return false;
            }
            catch (Exception)
            {
                // Something went wrong when parsing version number or something else we did not anticipate. Lets assume that Vipps is installed.
                return true;
            }
        }

        public void LimitFacebookSDK(bool value)
        {
        }

        public void LimitGoogleSDK(bool value)
        {
        }

        public Thickness GetDeviceSafeArea()
        {
            return new Thickness(0, 0, 0, 0);
        }
    }
}

// Stand-in for the Android parts of Xamarin.Essentials, ZXing.Net.Mobile, Plugin.CurrentActivity, Plugin.Permissions and FFImageLoading: the start-up and permission hooks, which have nothing to do here.
using Android.Content.PM;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing here, unlike Xamarin.Essentials, whose Init registers lifecycle callbacks
        /// to follow the current activity.
        /// </summary>
        public static void Init(global::Android.App.Application application)
        {
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        global::Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        private sealed class CurrentActivityImplementation : ICurrentActivity
        {
            /// <summary>
            /// Holds only what is assigned; nothing here tracks activities.
            /// </summary>
            public global::Android.App.Activity Activity { get; set; }
        }
    }
}

namespace Plugin.Permissions
{
    // The Android-only part; CrossPermissions lives with the other plugins (stubs/Libraries).
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        public static void Init(bool? enableFastRenderer)
        {
        }
    }
}

/*
 * Hosts the Android entry point of the Xamarin.Forms app. MainApplication keeps the
 * current-activity plugin pointed at the live activity. MainActivity starts the platform
 * libraries, loads the shared App with the services AndroidInitializer registers, and subscribes
 * to shared events that ask for native actions: dialling, opening a payment link or starting
 * navigation. Screen, status bar and navigation bar sizes go into shared static state in
 * density-independent units. Resume and pause start and stop background jobs and location
 * listening, destroy resets the shared session flags, and deep-link intents reaching the
 * single-instance activity are published as a payment result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Microsoft.AppCenter.Crashes;
using selvino.Core;
using selvino.Helpers;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Prism;
using Prism.Events;
using Prism.Ioc;
using Shared.Droid.Dependencies;
using SharedForms;
using SharedForms.Controls;
using SharedForms.DependecyServices;
using SharedForms.Events;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZXing.Net.Mobile.Android;
using ZXing.Net.Mobile.Forms.Android;

namespace Shared.Droid
{
    [Activity(Label = "@string/app_name", Theme = "@style/splashscreen", Icon = "@mipmap/ic_launcher", RoundIcon = "@mipmap/ic_launcher_round",
        MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait,
        LaunchMode = LaunchMode.SingleInstance)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
        DataScheme = "@string/data_scheme_name")]
    public class MainActivity : FormsAppCompatActivity
    {
        // Passes every permission result to the base activity and to both permission helpers, so
        // each helper sees the result whichever one made the request.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The window feature, the main theme (replacing the splash theme declared on the
            // activity) and the tab and toolbar layouts are all set before base.OnCreate, so they
            // are in place when the Forms activity builds its views.
            Window.RequestFeature(WindowFeatures.ActionBar);
            SetTheme(Resource.Style.MainTheme);
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            // Initialize all.
            Xamarin.Essentials.Platform.Init(Application);
            global::ZXing.Net.Mobile.Forms.Android.Platform.Init();
            // The map SDK instance is created with the access token from string resources before
            // any Forms page is loaded.
            string accessToken = Resources.GetString(Resource.String.mapbox_access_token);
            Com.Mapbox.Mapboxsdk.Mapbox.GetInstance(this, accessToken);
            FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);
            var ignore = typeof(FFImageLoading.Svg.Forms.SvgCachedImage); //Be sure core package is referenced in HostApp platform

            Firebase.FirebaseApp.InitializeApp(this);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // The shared App receives AndroidInitializer, so its Prism container gets the platform
            // services registered below. The event subscriptions that follow are made only after
            // LoadApplication, through SharedApp.EventAggregator.
            LoadApplication(new selvino.Core.App(new AndroidInitializer()));

            //Subscribe to event
            Shared.Forms.SharedApp.EventAggregator.GetEvent<BeginAndroidVippsPayment>().Subscribe(BeginVippsPayment);
            Shared.Forms.SharedApp.EventAggregator.GetEvent<AndroidCallCompanyEvent>().Subscribe(CallCompany);
            Shared.Forms.SharedApp.EventAggregator.GetEvent<NavigateToPositionEvent>().Subscribe(BeginGoogleNavigation);


            // Stored in density-independent units: 1920 pixels at density 3.0 gives 640. The int
            // cast truncates any fraction.
            Shared.Forms.SharedApp.ScreenHeight =
                (int) (Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            var statusbarHeight = 0;
            var navigationbarHeight = 0;
            // GetIdentifier returns 0 when the platform dimension is missing, and the shared value
            // is then left unchanged. The pixel height is divided by density and rounded up, so 64
            // pixels at density 2.625 gives 24.38, stored as 25.
            int statusBarHeigthId = Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (statusBarHeigthId > 0)
            {
                statusbarHeight = Resources.GetDimensionPixelSize(statusBarHeigthId);
                Shared.Forms.SharedApp.AndroidStatusBarHeight =
                    (int)Math.Ceiling(statusbarHeight / Resources.DisplayMetrics.Density);
            }

            // Same lookup and rounding as for the status bar, applied to the navigation bar
            // height.
            int navBarHeigthId = Resources.GetIdentifier("navigation_bar_height", "dimen", "android");
            if (navBarHeigthId > 0)
            {
                navigationbarHeight = Resources.GetDimensionPixelSize(navBarHeigthId);
                Shared.Forms.SharedApp.AndroidNavigationBarHeight = (int)Math.Ceiling(navigationbarHeight / Resources.DisplayMetrics.Density);
            }
        }

        // The activity declares screen size and orientation changes as handled, so it is not
        // recreated when they change. Instead, the new width in dp is published to subscribers of
        // AppOrientationChangedEvent.
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            Shared.Forms.SharedApp.EventAggregator.GetEvent<AppOrientationChangedEvent>().Publish(newConfig.ScreenWidthDp);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Jobs and location listening restart only when at least one section is on the stack
            // and the user holds an access token. On a fresh launch, or after OnDestroy cleared
            // the stack, nothing starts. The location task is not awaited, so OnResume returns
            // without waiting for it.
            if (Shared.Forms.SharedApp.SectionController.SectionStack.Count > 0)
            {
                if (Shared.Forms.SharedApp.User?.AccessToken != null)
                {
                    // Resume jobs
                    JobHelper.ResumeAllJobs();

                    // Start location listening.
                    Task.Run(async () => await GeoLocatorHelper.StartLocationListeningAsync());
                }
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Called on every pause. StopCheckInServices itself decides whether anything is
            // stopped.
            StopCheckInServices();
        }

        // Clears the section stack, the initialization flags and business mode, so the next
        // OnResume finds an empty stack and does not restart jobs until the shared code sets up a
        // session again.
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Shared.Forms.SharedApp.SectionController.SectionStack.Clear();
            Shared.Forms.SharedApp.IsUserDataInitialized = false;
            Shared.Forms.SharedApp.IsMapInitialized = false;
            if (Shared.Forms.SharedApp.User != null)
            {
                Shared.Forms.SharedApp.User.IsBusinessModeActive = false;
            }

            StopCheckInServices();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // With LaunchMode SingleInstance, a link matching the intent filter's scheme reaches
            // the running activity here instead of creating a new one. The whole data URI is
            // URL-decoded before parsing. Its status query parameter, null when absent, is
            // published as the payment result. Any failure is reported to App Center Crashes with
            // a tag and otherwise ignored.
            if (intent?.Data != null)
            {
                try
                {
                    string uri = Java.Net.URLDecoder.Decode(intent.Data.ToString(), "UTF-8");
                    var androidUri = Android.Net.Uri.Parse(uri);

                    var result = androidUri.GetQueryParameter("status");
                    Shared.Forms.SharedApp.EventAggregator.GetEvent<Shared.Forms.Events.VippsPaymentResultEvent>().Publish(result);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string>
                    {
                        {"VIPPS", "AppSwitch Intent error"}
                    });
                }
            }
        }

        // Returns at once when AppName equals AppNameNorviriaDriver, so pausing or destroying the
        // activity leaves that app's jobs and location listening as they are. For other apps it
        // pauses jobs and stops location listening on an unawaited task.
        private void StopCheckInServices()
        {
            if (Shared.Forms.SharedApp.AppName == Shared.Forms.SharedApp.AppNameNorviriaDriver)
            {
                return;
            }

            // Pause jobs
            JobHelper.PauseAllJobs();

            // Stop live location.
            Task.Run(async () => await GeoLocatorHelper.StopLocationListeningAsync());
        }

        private void CallCompany(string phoneNumber)
        {
            // ACTION_DIAL only opens the dialer with the number filled in from the tel: URI; it
            // does not place the call.
            Intent dialCallIntent = new Intent(Intent.ActionDial);
            dialCallIntent.SetData(Android.Net.Uri.FromParts("tel", phoneNumber, null));
            StartActivity(dialCallIntent);
        }

        // When Item2 is true, the URI in Item1 is opened. When it is false, Item1 is ignored and a
        // fixed store page URI is opened instead.
        private void BeginVippsPayment(Tuple<string, bool> tuple)
        {
            if (tuple.Item2)
            {
                var intent = new Intent(Intent.ActionView);
                intent.SetData(global::Android.Net.Uri.Parse(tuple.Item1));
                StartActivity(intent);
            }
            else
            {
                var intent = new Intent(Intent.ActionView);
                intent.SetData(global::Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=no.dnb.vipps"));
                StartActivity(intent);
            }
        }

        private void BeginGoogleNavigation(Position position)
        {
            // Coordinates use the invariant culture, so a locale with decimal commas cannot turn
            // 59.91,10.75 into 59,91,10,75. SetPackage limits the intent to the Google Maps app.
            var uri = "google.navigation:q=" + position.Lat.ToString(CultureInfo.InvariantCulture) + "," + position.Long.ToString(CultureInfo.InvariantCulture);
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri));
            intent.SetPackage("com.google.android.apps.maps");
            StartActivity(intent);
        }
    }

    /// <summary>
    /// Hands the Android implementations of IPushService and INativePlatformService to the Prism
    /// container when MainActivity creates the shared App. Register, unlike RegisterSingleton,
    /// gives a new instance on each resolve.
    /// </summary>
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Register any platform specific implementations
            containerRegistry.Register<IPushService, Shared.Droid.Dependencies.PushService>();
            containerRegistry.Register<INativePlatformService, Shared.Droid.Dependencies.NativePlatformService>();
        }
    }

    /// <summary>
    /// Registers itself for activity lifecycle callbacks, so CrossCurrentActivity points at
    /// whichever activity was last created, started or resumed. The other callbacks do nothing.
    /// </summary>
    [Application]
    public class MainApplication : Android.App.Application, Android.App.Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// The Xamarin.Android runtime uses this constructor to wrap the Java-side application
        /// instance.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer)
            : base(handle, transer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();

            UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}

// Stand-in for Mono.Android's Android.App: the manifest attributes, the application, activities and services of the phone.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Theme { get; set; }

        public string Icon { get; set; }

        public string RoundIcon { get; set; }

        public bool MainLauncher { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }

        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        public string DataScheme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class Application : Context
    {
        private readonly List<IActivityLifecycleCallbacks> lifecycleCallbacks = new List<IActivityLifecycleCallbacks>();

        // The system creates the application first; it is then the context everything else reaches through Application.Context.
        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            Context = this;
            // As the Xamarin.Android runtime does at start, .NET threads take the phone's language.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Java.Util.Locale.Default.Culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Java.Util.Locale.Default.Culture;
        }

        public static Context Context { get; private set; }

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lifecycleCallbacks.Add(callback);
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lifecycleCallbacks.Remove(callback);
        }

        internal void DispatchActivityLifecycle(Action<IActivityLifecycleCallbacks> call)
        {
            foreach (var callback in lifecycleCallbacks.ToArray())
            {
                call(callback);
            }
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);

            void OnActivityDestroyed(Activity activity);

            void OnActivityPaused(Activity activity);

            void OnActivityResumed(Activity activity);

            void OnActivitySaveInstanceState(Activity activity, Bundle outState);

            void OnActivityStarted(Activity activity);

            void OnActivityStopped(Activity activity);
        }
    }

    // The lifecycle methods are protected as on Android; the host plays the system's part through the Perform* methods.
    public class Activity : Context
    {
        public Window Window { get; } = new Window();

        public Application Application => (Application)Android.App.Application.Context;

        /// <summary>
        /// The theme id is ignored in this stub, unlike Android, where SetTheme changes the theme
        /// the activity's views are inflated with.
        /// </summary>
        public void SetTheme(int resid)
        {
        }

        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            OnStart();
        }

        public void PerformResume()
        {
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        public void PerformDestroy()
        {
            OnDestroy();
        }

        public void PerformNewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            Application?.DispatchActivityLifecycle(c => c.OnActivityCreated(this, savedInstanceState));
        }

        protected virtual void OnStart()
        {
            Application?.DispatchActivityLifecycle(c => c.OnActivityStarted(this));
        }

        protected virtual void OnResume()
        {
            Application?.DispatchActivityLifecycle(c => c.OnActivityResumed(this));
        }

        protected virtual void OnPause()
        {
            Application?.DispatchActivityLifecycle(c => c.OnActivityPaused(this));
        }

        protected virtual void OnDestroy()
        {
            Application?.DispatchActivityLifecycle(c => c.OnActivityDestroyed(this));
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }
    }

    public class Service : Context
    {
    }
}

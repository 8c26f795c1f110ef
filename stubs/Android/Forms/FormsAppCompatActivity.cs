// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: the activity that shows a Xamarin.Forms application.
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application application;
        private bool sleeping;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        // Makes the application current, starts it and shows its pages (on the UI loop).
        protected void LoadApplication(Application application)
        {
            this.application = application;
            Xamarin.Forms.Application.SetCurrentApplication(application);
            FormsPlatform.Attach(this, application);
            application.SendStart();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (sleeping)
            {
                sleeping = false;
                application?.SendResume();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (application != null)
            {
                sleeping = true;
                application.SendSleep();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnNewIntent(global::Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
        }

        public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }
    }
}

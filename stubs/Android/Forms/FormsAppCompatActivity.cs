// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: the activity that shows a Xamarin.Forms application.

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
    }
}

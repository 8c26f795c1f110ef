using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Runtime;
using Android.StandIn;
using selvino.Helpers;
using selvino.ViewModels;
using selvino.Views;
using Shared.Droid;
using Shared.Forms;
using Shared.Forms.Services;
using SharedForms.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// The app started on the stand-in phone as the host launcher starts it: the Android head's
    /// MainApplication and MainActivity, the brand chosen by the package name, the booking API
    /// stand-in stored as the developer endpoint. The test is the phone's user.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        private readonly string preferencesFile = Path.Combine(Path.GetTempPath(), "selvino-tests-" + Guid.NewGuid() + ".json");
        private readonly MainActivity activity;

        public PhoneSession(BookingApiServer server, string packageName = SharedApp.AppNameSelvino, Action<PhoneSession> beforeStart = null)
        {
            Server = server;
            Environment.SetEnvironmentVariable("SELVINO_PREFERENCES_FILE", preferencesFile);
            Preferences.Set("IsDeveloperPreference", "True");
            Preferences.Set("DeveloperEndpointPreference", server.ApiAddress);
            Preferences.Set("MapboxEndpointPreference", server.BaseAddress);
            // What a previous app in this process left behind is gone on a fresh phone.
            JobHelper.PauseAllJobs();
            ((System.Collections.IDictionary)typeof(JobHelper).GetField("jobs", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            foreach (var listeners in typeof(SectionController).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                listeners.SetValue(SharedApp.SectionController, null);
            SharedApp.SectionController.SectionStack.Clear();
            SharedApp.User = null;
            SharedApp.AppConfiguration = null;
            OauthHttpClient.ClearHttpClientInstance();
            while (Phone.DialogAnswers.TryDequeue(out _))
            {
            }
            Phone.Dialogs.Clear();
            Phone.StartedActivities.Clear();
            Phone.PackageName = packageName;
            beforeStart?.Invoke(this);

            new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            activity = new MainActivity();
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            Run();
        }

        public BookingApiServer Server { get; }

        public MainActivity Activity => activity;

        public Page Page => Phone.ShownPage;

        /// <summary>
        /// Lets the app work until nothing is left for it to do.
        /// </summary>
        public void Run() => Phone.Loop.RunUntilIdle(200);

        /// <summary>
        /// Lets the app work until the condition holds.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            Assert.True(Phone.Loop.RunUntil(condition, TimeSpan.FromSeconds(seconds)), "Waited in vain for " + what + "; shown: " + Page?.GetType().Name);
        }

        /// <summary>
        /// Waits until the page shown is a T and returns its view model.
        /// </summary>
        public TViewModel WaitForPage<TPage, TViewModel>() where TPage : Page
        {
            WaitFor(() => Page is TPage && Page.BindingContext is TViewModel, typeof(TPage).Name);
            Run();
            return (TViewModel)Page.BindingContext;
        }

        /// <summary>
        /// Everything shown on the page, depth first.
        /// </summary>
        public IEnumerable<Element> Elements(Element root = null)
        {
            foreach (var child in ((IElementController)(root ?? Page)).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Elements(child))
                    yield return descendant;
            }
        }

        public void Tap(string text)
        {
            Button button = null;
            Assert.True(Phone.Loop.RunUntil(() => (button = Elements().OfType<Button>().FirstOrDefault(b => b.IsVisible && b.Text == text)) != null, TimeSpan.FromSeconds(60)),
                "No button '" + text + "' on " + Page.GetType().Name + ": " + string.Join(", ", Elements().OfType<Button>().Select(b => b.Text)));
            button.SendClicked();
            Run();
        }

        public void Type(string placeholder, string text)
        {
            Entry entry = null;
            Assert.True(Phone.Loop.RunUntil(() => (entry = Elements().OfType<Entry>().FirstOrDefault(e => e.Placeholder == placeholder)) != null, TimeSpan.FromSeconds(60)),
                "No entry '" + placeholder + "' on " + Page.GetType().Name);
            entry.Text = text;
            Run();
        }

        /// <summary>
        /// Agrees to the terms and signs the number in with the SMS code the server sent it.
        /// </summary>
        public void SignInWithSms(string number)
        {
            WaitForPage<MainPage, MainPageViewModel>();
            Tap(LocalizationHelper.GetLocalizedString("Label_Agree"));
            WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            Type(LocalizationHelper.GetLocalizedString("Placeholder_PhoneNumber"), number);
            Tap(LocalizationHelper.GetLocalizedString("Next"));
            WaitForPage<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            Type(LocalizationHelper.GetLocalizedString("Placeholder_SmsCode"), Server.SmsCodeFor("+47" + number));
            Tap(LocalizationHelper.GetLocalizedString("Label_Confirm"));
        }

        /// <summary>
        /// Runs the job with the phone, and the servers it starts, in the time zone.
        /// </summary>
        public static void InTimeZone(string zone, Action job)
        {
            var before = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.NotEqual(TimeSpan.Zero, TimeZoneInfo.Local.BaseUtcOffset);
                job();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", before);
                TimeZoneInfo.ClearCachedData();
            }
        }

        public void Dispose()
        {
            JobHelper.PauseAllJobs();
            activity.PerformPause();
            activity.PerformDestroy();
            Phone.Loop.RunUntilIdle();
            File.Delete(preferencesFile);
        }
    }
}

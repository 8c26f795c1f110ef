// Stand-in for the phone itself (what the Android system knows and does): the installed app's package, the screen, the UI loop, the user's answers to dialogs, and what is shown.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;

namespace Android.StandIn
{
    public static class Phone
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly Lazy<XElement> Manifest = new Lazy<XElement>(() =>
            File.Exists(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"))
                ? XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root
                : new XElement("manifest"));

        private static string packageName;

        // The installed app's package name (which chooses the brand); by default the manifest's.
        public static string PackageName
        {
            get => packageName ?? (string)Manifest.Value.Attribute("package");
            set => packageName = value;
        }

        public static string VersionName => (string)Manifest.Value.Attribute(AndroidNs + "versionName");

        // Other installed apps: package name → version name.
        public static Dictionary<string, string> InstalledPackages { get; } = new Dictionary<string, string>();

        // The head's res folder (values/, layout/), copied beside the assemblies.
        public static string ResourceDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        // A 1080x2160 screen at 420 dpi: 411x823 in density-independent units.
        public static int WidthPixels { get; set; } = 1080;

        public static int HeightPixels { get; set; } = 2160;

        public static float Density { get; set; } = 2.625f;

        public static UiLoop Loop { get; } = new UiLoop();

        // Activities the app asked the system to open (dialer, browser, Vipps, maps).
        public static List<global::Android.Content.Intent> StartedActivities { get; } = new List<global::Android.Content.Intent>();

        public static event Action<global::Android.Content.Intent> ActivityStarted;

        // The user's next answers to alerts and action sheets: the text of the button to press. When empty, the cancel
        // button is pressed (an action sheet without one: its first button), unless dialogs wait for the user.
        public static ConcurrentQueue<string> DialogAnswers { get; } = new ConcurrentQueue<string>();

        public static List<ShownDialog> Dialogs { get; } = new List<ShownDialog>();

        // While set, a dialog with no answer queued stays open until the user answers it (Answer).
        public static bool DialogsWaitForUser { get; set; }

        // The dialogs shown and not answered yet, the last one on top.
        public static List<ShownDialog> OpenDialogs { get; } = new List<ShownDialog>();

        public static event Action<ShownDialog> DialogShown;

        // The page on top: the top modal page, else the main page, followed down through navigation, tabbed and flyout
        // pages (the flyout while it is presented, else the detail).
        public static Page ShownPage { get; internal set; }

        public static event Action<Page> PageShown;

        // The native view the head's renderer made for an element, if one is registered for its type.
        public static global::Android.Views.View RendererFor(VisualElement element)
        {
            return Xamarin.Forms.Platform.Android.FormsPlatform.RendererFor(element);
        }

        internal static void OnPageShown(Page page)
        {
            ShownPage = page;
            PageShown?.Invoke(page);
        }

        internal static void OnActivityStarted(global::Android.Content.Intent intent)
        {
            lock (StartedActivities)
            {
                StartedActivities.Add(intent);
            }
            ActivityStarted?.Invoke(intent);
        }

        internal static void Show(ShownDialog dialog, string fallback, Action<string> answered)
        {
            dialog.Answered = answered;
            Dialogs.Add(dialog);
            if (DialogAnswers.TryDequeue(out var answer) || !DialogsWaitForUser)
            {
                dialog.Answer = answer ?? fallback;
                answered(dialog.Answer);
            }
            else
            {
                OpenDialogs.Add(dialog);
            }
            DialogShown?.Invoke(dialog);
        }

        // The user presses a button of the dialog on top.
        public static void Answer(string button)
        {
            var dialog = OpenDialogs[OpenDialogs.Count - 1];
            OpenDialogs.Remove(dialog);
            dialog.Answer = button;
            dialog.Answered(button);
        }
    }

    public sealed class ShownDialog
    {
        internal ShownDialog(string title, string message, IEnumerable<string> buttons)
        {
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
        }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        public string Answer { get; internal set; }

        internal Action<string> Answered { get; set; }

        public override string ToString()
        {
            return $"[{Title}] {Message} ({string.Join(" | ", Buttons)})" + (Answer != null ? " → " + Answer : "");
        }
    }
}

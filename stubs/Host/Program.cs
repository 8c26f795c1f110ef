// Stand-in for the Android system that launches the app: it starts MainApplication and MainActivity on the stand-in phone, shows each page as text and passes the user's input on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Runtime;
using Android.StandIn;
using Shared.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Host
{
    public static class Program
    {
        private static bool printed;

        // Usage: Host [--package <name>] --api <booking API address> [--mapbox <address>]
        // Input lines: tap <button text> | type <entry placeholder or index> <text> | answer <button text> | back | show
        public static int Main(string[] args)
        {
            string Option(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            var api = Option("--api");
            if (api == null)
            {
                Console.Error.WriteLine("Usage: Host [--package <name>] --api <booking API address> [--mapbox <address>]");
                return 2;
            }
            Phone.PackageName = Option("--package") ?? Phone.PackageName;
            Preferences.Set("IsDeveloperPreference", "True");
            Preferences.Set("DeveloperEndpointPreference", api);
            Preferences.Set("MapboxEndpointPreference", Option("--mapbox") ?? new Uri(new Uri(api), "/").ToString());

            Phone.PageShown += Print;
            Phone.DialogShown += dialog => Console.WriteLine("dialog: " + dialog);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };

            MainActivity activity = null;
            Pump(() =>
            {
                Phone.Loop.Attach();
                new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
                activity = new MainActivity();
                activity.PerformCreate(null);
                activity.PerformStart();
                activity.PerformResume();
            });
            reader.Start();
            while (true)
            {
                string line = null;
                Pump(() => Phone.Loop.RunUntil(() => lines.TryTake(out line) || lines.IsCompleted, TimeSpan.MaxValue));
                if (line == null)
                {
                    break;
                }
                printed = false;
                Pump(() => Handle(line.Trim()));
                Pump(() => Phone.Loop.RunUntilIdle(200));
                if (!printed)
                {
                    Print(Phone.ShownPage);
                }
            }
            Pump(() =>
            {
                activity?.PerformPause();
                activity?.PerformDestroy();
                Phone.Loop.RunUntilIdle();
            });
            return 0;
        }

        // What the app throws would crash it on a phone; here it is printed and the phone goes on.
        private static void Pump(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("app crashed: " + ex);
            }
        }

        private static void Handle(string line)
        {
            var parts = line.Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "tap":
                    Tap(rest);
                    break;
                case "type":
                    var entries = Shown(Phone.ShownPage).OfType<Entry>().ToList();
                    var match = entries.Select((e, i) => (Entry: e, Key: i.ToString())).Concat(entries.Select(e => (Entry: e, Key: e.Placeholder)))
                        .FirstOrDefault(m => m.Key != null && rest.StartsWith(m.Key + " "));
                    if (match.Entry == null)
                    {
                        Console.WriteLine("no such entry");
                        break;
                    }
                    match.Entry.Text = rest.Substring(match.Key.Length + 1);
                    break;
                case "answer":
                    Phone.DialogAnswers.Enqueue(rest);
                    break;
                case "back":
                    var modals = Application.Current.MainPage.Navigation.ModalStack;
                    var page = modals.Count > 0 ? modals[modals.Count - 1] : Application.Current.MainPage;
                    if (!page.SendBackButtonPressed())
                    {
                        if (modals.Count > 0)
                        {
                            Application.Current.MainPage.Navigation.PopModalAsync();
                        }
                        else
                        {
                            Console.WriteLine("back not handled: Android would close the activity");
                        }
                    }
                    break;
                case "show":
                    break;
                default:
                    Console.WriteLine("commands: tap <button text> | type <entry placeholder or index> <text> | answer <button text> | back | show");
                    break;
            }
        }

        // A button with the text, else the first element with a tap gesture that shows a label with the text.
        private static void Tap(string text)
        {
            var shown = Shown(Phone.ShownPage).ToList();
            if (shown.OfType<Button>().FirstOrDefault(b => b.Text == text) is Button button)
            {
                button.SendClicked();
                return;
            }
            foreach (var view in shown.OfType<View>().Reverse())
            {
                var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null && Shown(view).Prepend(view).OfType<Label>().Any(l => TextOf(l) == text))
                {
                    tap.SendTapped(view);
                    return;
                }
            }
            Console.WriteLine("nothing to tap: " + text);
        }

        private static void Print(Page page)
        {
            printed = true;
            Console.WriteLine("== " + page?.GetType().Name + (string.IsNullOrEmpty(page?.Title) ? "" : " \"" + page.Title + "\""));
            int index = 0;
            foreach (var element in Shown(page))
            {
                switch (element)
                {
                    case Label label when !string.IsNullOrWhiteSpace(TextOf(label)):
                        Console.WriteLine("  " + TextOf(label).Replace("\n", " "));
                        break;
                    case Button button:
                        Console.WriteLine("  [" + button.Text + "]");
                        break;
                    case Entry entry:
                        Console.WriteLine("  entry " + index++ + ": " + entry.Text + " (" + entry.Placeholder + ")");
                        break;
                }
            }
        }

        private static string TextOf(Label label) => label.Text ?? label.FormattedText?.ToString();

        // The visible elements under the root, depth first, in order.
        private static IEnumerable<Element> Shown(Element root)
        {
            if (root == null)
            {
                yield break;
            }
            foreach (var child in ((IElementController)root).LogicalChildren)
            {
                if (child is VisualElement visual && !visual.IsVisible)
                {
                    continue;
                }
                yield return child;
                foreach (var descendant in Shown(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}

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
        // Input lines: tap <button, row or label text> | type <entry placeholder or index> <text> | answer <button text of the next dialog> | back | show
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
                while (!Pump(() => Phone.Loop.RunUntil(() => lines.TryTake(out line) || lines.IsCompleted, TimeSpan.MaxValue)))
                {
                }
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
        private static bool Pump(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("app crashed: " + ex);
                return false;
            }
        }

        private static void Handle(string line)
        {
            var parts = line.Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "tap":
                    Tap(rest);
                    break;
                case "type":
                    var entries = Shown(Phone.ShownPage).Where(e => !InCell(e)).OfType<InputView>().ToList();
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
                    Console.WriteLine("commands: tap <button, row or label text> | type <entry placeholder or index> <text> | answer <button text> | back | show");
                    break;
            }
        }

        // A button with the text, else the innermost element with a tap gesture that shows a label with the text, else a list row with the text.
        private static void Tap(string text)
        {
            var shown = Shown(Phone.ShownPage).ToList();
            if (shown.OfType<Button>().FirstOrDefault(b => b.Text?.Trim() == text) is Button button)
            {
                button.SendClicked();
                return;
            }
            foreach (var view in shown.OfType<View>().Reverse())
            {
                var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null && Shown(view).Prepend(view).OfType<Label>().Any(l => TextOf(l)?.Trim() == text))
                {
                    tap.SendTapped(view);
                    return;
                }
            }
            foreach (var list in shown.OfType<ListView>())
            {
                var cell = Cells(list).FirstOrDefault(c => TextOf(c)?.Trim() == text || Shown(c).OfType<Label>().Any(l => TextOf(l)?.Trim() == text));
                if (cell == null)
                {
                    continue;
                }
                // The finger lands on the row's own tap gesture if it has one, else on the row.
                if (Shown(cell).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) is View rowView)
                {
                    rowView.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(rowView);
                }
                else if (!list.IsGroupingEnabled)
                {
                    list.NotifyRowTapped(list.TemplatedItems.ToList().IndexOf(cell), cell);
                }
                else if (list.TemplatedItems.GetGroupAndIndexOfItem(cell.BindingContext) is var (group, index) && index >= 0)
                {
                    list.NotifyRowTapped(group, index, cell);
                }
                return;
            }
            Console.WriteLine("nothing to tap: " + text);
        }

        private static void Print(Page page)
        {
            printed = true;
            Console.WriteLine("== " + page?.GetType().Name + (string.IsNullOrEmpty(page?.Title) ? "" : " \"" + page.Title + "\""));
            int index = 0;
            foreach (var element in Shown(page).Where(e => !InCell(e)))
            {
                switch (element)
                {
                    case Label label when !string.IsNullOrWhiteSpace(TextOf(label)):
                        Console.WriteLine("  " + TextOf(label).Trim().Replace("\n", " "));
                        break;
                    case Button button:
                        Console.WriteLine("  [" + button.Text?.Trim() + "]");
                        break;
                    case InputView entry:
                        Console.WriteLine("  entry " + index++ + ": " + entry.Text + " (" + entry.Placeholder + ")");
                        break;
                    case Cell cell:
                        Console.WriteLine("  - " + TextOf(cell));
                        break;
                }
            }
        }

        // A row's own labels print as the row.
        private static bool InCell(Element element)
        {
            for (var parent = element.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is Cell)
                {
                    return true;
                }
            }
            return false;
        }

        // A grouped list's rows follow their group's header row.
        private static IEnumerable<Cell> Cells(ListView list)
        {
            return list.IsGroupingEnabled
                ? Enumerable.Range(0, list.TemplatedItems.Count).Select(((ITemplatedItemsList<Cell>)list.TemplatedItems).GetGroup)
                    .SelectMany(g => ((IEnumerable<Cell>)g).Prepend(g.HeaderContent)).Where(c => c != null)
                : list.TemplatedItems;
        }

        private static string TextOf(Label label) => label.Text ?? label.FormattedText?.ToString();

        // A list row as tapped by its text: a text cell's text, else the labels in the cell joined.
        private static string TextOf(Cell cell) => cell is TextCell textCell
            ? textCell.Text
            : string.Join(" ", Shown(cell).OfType<Label>().Select(TextOf).Where(t => !string.IsNullOrWhiteSpace(t)));

        // Hidden, transparent and laid-out-off-screen elements (the sections slide in and out) are not shown; what is in a scroll view counts as shown.
        private static bool OnScreen(VisualElement visual)
        {
            if (!visual.IsVisible || visual.Opacity == 0)
            {
                return false;
            }
            if (visual.Width <= 0 || visual.Height <= 0)
            {
                return true;
            }
            double x = 0, y = 0;
            for (Element element = visual; element is VisualElement v && !(element is Page); element = element.Parent)
            {
                if (element != visual && element is ScrollView)
                {
                    return true;
                }
                x += v.X + v.TranslationX;
                y += v.Y + v.TranslationY;
            }
            return x < Phone.WidthPixels / Phone.Density && x + visual.Width > 0 && y < Phone.HeightPixels / Phone.Density && y + visual.Height > 0;
        }

        // The elements shown under the root, depth first, in order; a list's rows after the list.
        private static IEnumerable<Element> Shown(Element root)
        {
            if (root == null)
            {
                yield break;
            }
            foreach (var child in ((IElementController)root).LogicalChildren)
            {
                if (child is VisualElement visual && !OnScreen(visual))
                {
                    continue;
                }
                yield return child;
                foreach (var descendant in Shown(child))
                {
                    yield return descendant;
                }
            }
            if (root is ListView list)
            {
                foreach (var cell in Cells(list))
                {
                    yield return cell;
                    foreach (var descendant in Shown(cell))
                    {
                        yield return descendant;
                    }
                }
            }
        }
    }
}

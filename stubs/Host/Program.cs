// Stand-in for the Android system that launches the app: it starts MainApplication and MainActivity on the stand-in phone, shows each screen as text and passes the user's input on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;
using Android.StandIn;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Services;
using Shared.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Host
{
    public static class Program
    {
        private const string Commands = "commands: tap <text, image name or #n> | type <entry number or placeholder> <text> | set <number> <value> | answer <button text of the next dialog> | back | show"
            + " | open [link] | push <message> | network on|off | install <package> [version] | uninstall <package>";

        private static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly Dictionary<object, (string Html, Dictionary<string, string> Values)> Forms = new Dictionary<object, (string, Dictionary<string, string>)>();
        private static string printed;
        private static MainActivity activity;

        // The page shown outside the app (a browser, the Vipps app) since the user opened a link; null while the app is in front.
        private static (string Url, string Html)? outside;

        // Usage: Host [--package <name>] --api <booking API address> [--mapbox <address>]
        public static int Main(string[] args)
        {
            string Option(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            var api = Option("--api");
            if (api == null)
            {
                Console.Error.WriteLine("Usage: Host [--package <name>] --api <booking API address> [--mapbox <address>]");
                return 2;
            }
            HttpClient.DefaultProxy = new Network();
            Phone.DialogsWaitForUser = true;
            Phone.DialogShown += dialog =>
            {
                if (dialog.Answer != null)
                {
                    Console.WriteLine("dialog: " + dialog);
                }
            };
            Phone.PackageName = Option("--package") ?? Phone.PackageName;
            Preferences.Set("IsDeveloperPreference", "True");
            Preferences.Set("DeveloperEndpointPreference", api);
            Preferences.Set("MapboxEndpointPreference", Option("--mapbox") ?? new Uri(new Uri(api), "/").ToString());

            Phone.ActivityStarted += intent => Console.WriteLine("activity: " + intent);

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
                // While the user reads, the screen prints again each time it has changed.
                string line = null;
                var waiting = true;
                while (!Pump(() => waiting = !Phone.Loop.RunUntil(() => lines.TryTake(out line) || lines.IsCompleted, TimeSpan.FromMilliseconds(500))) || waiting)
                {
                    Pump(() => Print(false));
                }
                if (line == null)
                {
                    break;
                }
                Pump(() => Handle(line.Trim()));
                Pump(() => Phone.Loop.RunUntilIdle(200));
                Pump(() => Print(true));
            }
            Pump(() =>
            {
                // Android calls onStop between onPause and onDestroy; here the activity is paused
                // and then destroyed with no stop between.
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
            var rest = parts.Length > 1 ? Clean(parts[1]) : "";
            switch (parts[0])
            {
                case "tap":
                    var target = Screen().FirstOrDefault(i => i.Tap != null && i.Name == rest);
                    if (target == null)
                    {
                        Console.WriteLine("nothing to tap: " + rest);
                        break;
                    }
                    target.Tap();
                    break;
                case "type":
                case "set":
                    // Typing nothing after the field empties it.
                    var input = Screen().Where(i => i.Set != null).SelectMany(i => new[] { (Item: i, Key: i.Name), (Item: i, Key: i.Placeholder) })
                        .FirstOrDefault(m => !string.IsNullOrEmpty(m.Key) && (rest.StartsWith(m.Key + " ") || (parts[0] == "type" && rest == m.Key)));
                    if (input.Item == null)
                    {
                        Console.WriteLine("no such input");
                        break;
                    }
                    input.Item.Set(rest == input.Key ? "" : rest.Substring(input.Key.Length + 1));
                    break;
                case "answer":
                    if (Phone.OpenDialogs.Count > 0)
                    {
                        Phone.Answer(rest);
                    }
                    else
                    {
                        Phone.DialogAnswers.Enqueue(rest);
                    }
                    break;
                case "back":
                    Back();
                    break;
                case "show":
                    break;
                case "open":
                    var link = rest.Length > 0 ? rest : Phone.StartedActivities.LastOrDefault()?.Data?.ToString();
                    if (link != null)
                    {
                        Open(HttpMethod.Get, link, null);
                    }
                    break;
                case "push":
                    new selvino.Droid.Services.SelvinoFirebaseMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage(rest));
                    break;
                case "network":
                    ((ConnectivityImplementation)CrossConnectivity.Current).IsConnected = Network.IsOn = rest != "off";
                    break;
                case "install":
                    var package = rest.Split(' ', 2);
                    Phone.InstalledPackages[package[0]] = package.Length > 1 ? package[1] : "1.0";
                    break;
                case "uninstall":
                    Phone.InstalledPackages.Remove(rest);
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }

        // The back key: it leaves a page opened outside the app, closes the top popup, else goes to the app's page.
        private static void Back()
        {
            if (outside != null)
            {
                outside = null;
                activity.PerformResume();
                return;
            }
            var popups = PopupNavigation.Instance.PopupStack;
            if (popups.Count > 0)
            {
                if (!popups[popups.Count - 1].SendBackButtonPressed())
                {
                    PopupNavigation.Instance.PopAsync();
                }
                return;
            }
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
        }

        // A link the user opens: fetched as the phone's browser (or the app the link belongs to) would, its redirects followed;
        // one to the app's own scheme brings the app back with it as a new intent.
        private static void Open(HttpMethod method, string url, string form)
        {
            if (outside == null)
            {
                // Only a pause here: Android would usually also stop the activity while another
                // app covers it, and restart it before resuming.
                activity.PerformPause();
                outside = (url, null);
            }
            var scheme = (string)typeof(MainActivity).GetCustomAttribute<Android.App.IntentFilterAttribute>().DataScheme;
            scheme = activity.Resources.GetString(activity.Resources.GetIdentifier(scheme.Substring("@string/".Length), "string", null));
            for (int redirects = 0; redirects < 10; redirects++)
            {
                var uri = new Uri(url);
                if (uri.Scheme == scheme)
                {
                    outside = null;
                    activity.PerformNewIntent(new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(url)));
                    activity.PerformResume();
                    return;
                }
                if (uri.Scheme != "http" && uri.Scheme != "https")
                {
                    Console.WriteLine("no app on this phone opens " + url);
                    break;
                }
                try
                {
                    var request = new HttpRequestMessage(method, uri);
                    if (form != null)
                    {
                        request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                    }
                    using var response = Browser.Send(request);
                    // A Location header is followed whatever the response status, whereas a
                    // browser follows it only on redirect statuses.
                    if (response.Headers.Location != null)
                    {
                        url = new Uri(uri, response.Headers.Location).ToString();
                        // Every redirect here turns into a GET that drops the form, unlike
                        // browsers, which keep the method and body on 307 and 308.
                        method = HttpMethod.Get;
                        form = null;
                        continue;
                    }
                    outside = (url, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    Console.WriteLine("could not load " + url + ": " + ex.Message);
                    break;
                }
            }
            if (outside?.Html == null)
            {
                outside = null;
                activity.PerformResume();
            }
        }

        private static void Print(bool always)
        {
            var screen = string.Join(Environment.NewLine, Screen().Select(i => i.Line));
            if (always || screen != printed)
            {
                Console.WriteLine(screen);
            }
            printed = screen;
        }

        // One thing on the screen: its line, and what tap or set does with it.
        private sealed class Item
        {
            public string Line;
            public string Name;
            public string Placeholder;
            public Action Tap;
            public Action<string> Set;
        }

        // What the screen shows: the page opened outside the app, else the app's page (its toolbar first) with its popups on top.
        // A popup covers what is under it, so only the top one takes taps; names shown twice get a number.
        private static List<Item> Screen()
        {
            var items = new List<Item>();
            if (outside is var (url, html))
            {
                items.Add(new Item { Line = "== " + url });
                AddWebPage(items, Browser, url, html ?? "", (method, link, form) => Open(method, link, form));
                return items;
            }
            var page = Phone.ShownPage;
            items.Add(new Item { Line = "== " + page?.GetType().Name + (string.IsNullOrEmpty(page?.Title) ? "" : " \"" + page.Title + "\"") });
            foreach (var toolbarItem in page?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>())
            {
                items.Add(new Item { Line = "  toolbar [" + toolbarItem.Text + "]", Name = toolbarItem.Text, Tap = ((IMenuItemController)toolbarItem).Activate });
            }
            var inputs = 0;
            AddElements(items, page, ref inputs);
            foreach (var popup in PopupNavigation.Instance.PopupStack)
            {
                items.ForEach(i => { i.Tap = null; i.Set = null; });
                items.Add(new Item { Line = "-- " + popup.GetType().Name });
                AddElements(items, popup, ref inputs);
            }
            foreach (var dialog in Phone.OpenDialogs)
            {
                items.ForEach(i => { i.Tap = null; i.Set = null; });
                items.Add(new Item { Line = "-- dialog " + dialog });
                items.AddRange(dialog.Buttons.Select(button => new Item { Line = "  [" + button + "]", Name = button, Tap = () => Phone.Answer(button) }));
            }
            var seen = new Dictionary<string, int>();
            foreach (var item in items.Where(i => i.Name != null && i.Tap != null))
            {
                var count = seen[item.Name] = seen.GetValueOrDefault(item.Name) + 1;
                if (count > 1)
                {
                    item.Name += " #" + count;
                    item.Line += " #" + count;
                }
            }
            return items;
        }

        private static void AddElements(List<Item> items, Element root, ref int inputs)
        {
            int untitled = 0;
            foreach (var element in Shown(root))
            {
                var inCell = InCell(element);
                switch (element)
                {
                    case Label label when !inCell && TextOf(label).Length > 0:
                        var tapped = TappedBy(label);
                        items.Add(new Item { Line = "  " + TextOf(label), Name = TextOf(label), Tap = tapped });
                        break;
                    case Button button:
                        items.Add(new Item { Line = (inCell ? "    [" : "  [") + Clean(button.Text) + "]" + (button.IsEnabled ? "" : " (disabled)"), Name = Clean(button.Text), Tap = button.SendClicked });
                        break;
                    case ImageButton imageButton:
                        items.Add(new Item { Line = "  [" + (ImageName(imageButton.Source) ?? "#" + ++untitled) + "]", Name = ImageName(imageButton.Source) ?? "#" + untitled, Tap = ((IButtonController)imageButton).SendClicked });
                        break;
                    case View view when !inCell && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap
                        && !Shown(view).Any(e => e is Button || (e is Label l && !string.IsNullOrWhiteSpace(TextOf(l)))):
                        // A view with no image shows the colours of its boxes.
                        var name = Shown(view).Prepend(view).Select(ImageName).FirstOrDefault(n => n != null) ?? "#" + ++untitled;
                        var colours = string.Concat(Shown(view).OfType<BoxView>().Select(b => " " + b.Color.ToHex()));
                        items.Add(new Item { Line = "  [" + name + "]" + colours, Name = name, Tap = () => tap.SendTapped(view) });
                        break;
                    case View picture when Source(picture) is UriImageSource uriSource:
                        items.Add(new Item { Line = "  image " + uriSource.Uri });
                        break;
                    // A row holding several views that take taps (a list of choices) shows each as a row.
                    case Cell cell when Shown(cell).OfType<View>().Where(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToList() is var parts && parts.Count > 1:
                        foreach (var part in parts)
                        {
                            var partText = string.Join(" ", Shown(part).OfType<Label>().Select(TextOf).Where(t => !string.IsNullOrWhiteSpace(t)));
                            items.Add(new Item { Line = "  - " + partText, Name = partText, Tap = () => part.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(part) });
                        }
                        break;
                    // A text cell's detail line follows its text; the row is tapped by its text.
                    case Cell cell:
                        var detail = cell is TextCell { Detail: { Length: > 0 } } textCell ? "  " + Clean(textCell.Detail) : "";
                        items.Add(new Item { Line = "  - " + TextOf(cell) + detail, Name = TextOf(cell), Tap = () => TapRow(cell) });
                        break;
                    case InputView entry:
                        var number = inputs++;
                        items.Add(new Item
                        {
                            Line = "  entry " + number + ": " + entry.Text + " (" + entry.Placeholder + ")",
                            Name = number.ToString(),
                            Placeholder = entry.Placeholder,
                            Set = text =>
                            {
                                // The finger lands on the field first.
                                if (Phone.RendererFor(entry) is Android.Views.ViewGroup field && Native<Android.Widget.EditText>(field).FirstOrDefault() is Android.Widget.EditText editText)
                                {
                                    editText.RequestFocus();
                                    editText.PerformClick();
                                }
                                // The whole text is set in one step, so TextChanged fires once and
                                // Completed never fires, unlike typing on a phone's keyboard,
                                // which changes the text one key at a time.
                                entry.Text = text;
                            }
                        });
                        break;
                    case Switch toggle:
                        AddInput(items, ref inputs, "switch", toggle.IsToggled ? "on" : "off", value => toggle.IsToggled = value == "on");
                        break;
                    case Picker picker:
                        AddInput(items, ref inputs, "picker", picker.SelectedItem != null ? picker.Items[picker.SelectedIndex] + " (of " + string.Join(" | ", picker.Items) + ")" : "(of " + string.Join(" | ", picker.Items) + ")",
                            value => picker.SelectedIndex = picker.Items.IndexOf(value));
                        break;
                    case DatePicker datePicker:
                        // The date is set directly with no date dialog; text that does not match
                        // yyyy-MM-dd throws, and Pump then prints it as a crash.
                        AddInput(items, ref inputs, "date", datePicker.Date.ToString("yyyy-MM-dd"), value => datePicker.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                        break;
                    case Stepper stepper:
                        AddInput(items, ref inputs, "stepper", stepper.Value + " (" + stepper.Minimum + ".." + stepper.Maximum + ")", value => stepper.Value = double.Parse(value, CultureInfo.InvariantCulture));
                        break;
                    case WebView webView:
                        if (Phone.RendererFor(webView) is Android.Views.ViewGroup rendered && Native<Android.Webkit.WebView>(rendered).FirstOrDefault() is Android.Webkit.WebView native)
                        {
                            AddWebPage(items, native, native.Url, native.Html ?? "", (method, link, form) =>
                            {
                                if (method == HttpMethod.Post)
                                {
                                    native.PostUrl(link, Encoding.UTF8.GetBytes(form));
                                }
                                else
                                {
                                    native.Navigate(link);
                                }
                            });
                        }
                        else
                        {
                            AddWebPage(items, webView, null, (webView.Source as HtmlWebViewSource)?.Html ?? "", null);
                        }
                        break;
                }
                // The wheels of a native picker (the date and time picker's day, hour and minute).
                if (element is VisualElement visual && !(element is WebView) && Phone.RendererFor(visual) is Android.Views.ViewGroup group)
                {
                    foreach (var wheel in Native<Android.Widget.NumberPicker>(group))
                    {
                        var shown = wheel.DisplayedValues ?? Enumerable.Range(wheel.MinValue, wheel.MaxValue - wheel.MinValue + 1).Select(v => v.ToString()).ToArray();
                        AddInput(items, ref inputs, "wheel", shown.ElementAtOrDefault(wheel.Value - wheel.MinValue) + " (" + shown.FirstOrDefault() + " .. " + shown.LastOrDefault() + ")",
                            value => wheel.Value = wheel.MinValue + Array.IndexOf(shown, value));
                    }
                }
            }
        }

        private static void AddInput(List<Item> items, ref int inputs, string kind, string value, Action<string> set)
        {
            var number = inputs++;
            items.Add(new Item { Line = "  " + kind + " " + number + ": " + value, Name = number.ToString(), Set = set });
        }

        // A web page as text: its text, its links and its form's fields and buttons. Links and the form go to load.
        private static void AddWebPage(List<Item> items, object view, string url, string html, Action<HttpMethod, string, string> load)
        {
            if (!Forms.TryGetValue(view, out var form) || form.Html != html)
            {
                form = Forms[view] = (html, new Dictionary<string, string>());
            }
            var values = form.Values;
            var baseUri = url != null ? new Uri(url) : null;
            string Absolute(string href) => baseUri != null ? new Uri(baseUri, WebUtility.HtmlDecode(href)).ToString() : WebUtility.HtmlDecode(href);
            string Attribute(string tag, string name) => Regex.Match(tag, name + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase) is var m && m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
            // Head, script and style elements are removed and no script runs, unlike a browser, so
            // a page that builds its content or sends its form by script shows only its static
            // HTML.
            var body = Regex.Replace(html, "<(head|script|style)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var text = new StringBuilder();
            string formTag = null;
            var fields = new List<string>();
            void Flush()
            {
                var line = Regex.Replace(WebUtility.HtmlDecode(text.ToString()), "\\s+", " ").Trim();
                if (line.Length > 0)
                {
                    items.Add(new Item { Line = "  " + line });
                }
                text.Clear();
            }
            var skipTo = -1;
            foreach (Match token in Regex.Matches(body, "<(/?)(\\w+)([^>]*)>|<[^>]*>|([^<]+)", RegexOptions.Singleline))
            {
                // The caption of a link or button is shown with it.
                if (token.Index < skipTo)
                {
                    continue;
                }
                var tag = token.Groups[2].Value.ToLowerInvariant();
                var closing = token.Groups[1].Value == "/";
                if (token.Groups[4].Success)
                {
                    text.Append(token.Groups[4].Value);
                }
                else if ((tag == "a" || tag == "button") && !closing)
                {
                    Flush();
                    var end = body.IndexOf("</" + tag, token.Index + token.Length, StringComparison.OrdinalIgnoreCase);
                    var caption = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(end < 0 ? "" : body.Substring(token.Index + token.Length, end - token.Index - token.Length), "<[^>]*>", "")), "\\s+", " ").Trim();
                    var href = Attribute(token.Value, "href");
                    var submit = formTag;
                    var submitted = fields.ToList();
                    Action tap = load == null ? null
                        : tag == "a" ? (href != null ? () => load(HttpMethod.Get, Absolute(href), null) : null)
                        : submit != null ? () =>
                        {
                            // Only the named input fields found before this button are sent,
                            // unchecked checkboxes included, and select and textarea fields are
                            // left out, whereas a browser sends the whole form's successful
                            // controls.
                            var data = string.Join("&", submitted.Select(f => WebUtility.UrlEncode(f) + "=" + WebUtility.UrlEncode(values.GetValueOrDefault(f, ""))));
                            var action = Absolute(Attribute(submit, "action") ?? url);
                            if (string.Equals(Attribute(submit, "method"), "post", StringComparison.OrdinalIgnoreCase))
                            {
                                load(HttpMethod.Post, action, data);
                            }
                            else
                            {
                                load(HttpMethod.Get, action.Split('?')[0] + "?" + data, null);
                            }
                        } : null;
                    items.Add(new Item { Line = "  [" + caption + "]", Name = caption, Tap = tap });
                    skipTo = end;
                }
                else if (tag == "form")
                {
                    Flush();
                    formTag = closing ? null : token.Value;
                    fields = new List<string>();
                }
                else if (tag == "input" && Attribute(token.Value, "name") is string field)
                {
                    fields.Add(field);
                    if (!values.ContainsKey(field))
                    {
                        values[field] = Attribute(token.Value, "value") ?? "";
                    }
                    if (!string.Equals(Attribute(token.Value, "type"), "hidden", StringComparison.OrdinalIgnoreCase))
                    {
                        Flush();
                        items.Add(new Item { Line = "  field " + field + ": " + values[field], Name = field, Set = value => values[field] = value });
                    }
                }
                else if (Regex.IsMatch(tag, "^(p|div|br|h[1-6]|li|tr|label|ul|ol|table|title)$"))
                {
                    Flush();
                }
            }
            Flush();
        }

        // The innermost view around the element with a tap gesture, as the finger lands on it.
        private static Action TappedBy(Element element)
        {
            // The tap goes to the nearest tap gesture on the label or its parents rather than to
            // whatever lies under a touch point, so overlapping views are not hit-tested and
            // gestures on a label's spans are never reached.
            for (var parent = element; parent != null && !(parent is Page) && !(parent is Cell); parent = parent.Parent)
            {
                if (parent is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                {
                    return () => tap.SendTapped(view);
                }
            }
            return null;
        }

        // The finger lands on the row's own tap gesture if it has one, else on the row.
        private static void TapRow(Cell cell)
        {
            var list = (ListView)cell.Parent;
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
        }

        // An image's file name: its file, the last part of its address, or an embedded image's name after its folders.
        private static string ImageName(Element element) => element is Image || element is FFImageLoading.Forms.CachedImage ? ImageName(Source(element)) : null;

        private static string ImageName(ImageSource source) => source is FileImageSource file
            ? file.File
            : source?.GetType().GetProperty("Uri")?.GetValue(source) is Uri uri
                ? uri.Scheme == "resource" ? string.Join(".", uri.OriginalString.Split('.').TakeLast(2)) : uri.Segments.Last()
                : null;

        private static ImageSource Source(Element element) => element is Image image ? image.Source : (element as FFImageLoading.Forms.CachedImage)?.Source;

        // The native views under a renderer's view, depth first.
        private static IEnumerable<T> Native<T>(Android.Views.ViewGroup group)
        {
            for (int i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                if (child is T found)
                {
                    yield return found;
                }
                else if (child is Android.Views.ViewGroup inner)
                {
                    foreach (var descendant in Native<T>(inner))
                    {
                        yield return descendant;
                    }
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

        // Text as the screen shows it, its line breaks and runs of spaces as one space.
        private static string Clean(string text) => Regex.Replace(text ?? "", "\\s+", " ").Trim();

        private static string TextOf(Label label) => Clean(label.Text ?? label.FormattedText?.ToString());

        // A list row as tapped by its text: a text cell's text, else the labels in the cell joined.
        private static string TextOf(Cell cell) => cell is TextCell textCell
            ? Clean(textCell.Text)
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

        // The phone's network: while it is off, every connection the phone makes is refused.
        private sealed class Network : IWebProxy
        {
            public static bool IsOn = true;

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:9/");

            public bool IsBypassed(Uri host) => IsOn;
        }
    }
}

// Stand-in for the Xamarin.Forms Android platform's page handling: shows the application's pages at the phone's size, sends appearing
// and disappearing, creates the renderers exported for the elements shown, and answers alerts and action sheets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class FormsPlatform
    {
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static readonly HashSet<Page> Attached = new HashSet<Page>();
        private static global::Android.Content.Context context;
        private static Application application;
        private static List<Page> shown = new List<Page>();

        public static void Attach(global::Android.Content.Context activity, Application app)
        {
            if (application == null)
            {
                MessagingCenter.Subscribe<Page, AlertArguments>(typeof(FormsPlatform), Page.AlertSignalName, (page, args) =>
                {
                    var answer = Phone.Answer(new ShownDialog(args.Title, args.Message, new[] { args.Accept, args.Cancel }), args.Cancel ?? args.Accept);
                    Phone.Loop.Post(_ => args.SetResult(answer != null && answer == args.Accept), null);
                });
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(FormsPlatform), Page.ActionSheetSignalName, (page, args) =>
                {
                    var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Append(args.Cancel);
                    var answer = Phone.Answer(new ShownDialog(args.Title, null, buttons), args.Cancel ?? args.Buttons?.FirstOrDefault() ?? args.Destruction);
                    Phone.Loop.Post(_ => args.SetResult(answer), null);
                });
                Phone.Loop.Idle += Refresh;
            }
            context = activity;
            application = app;
        }

        public static global::Android.Views.View RendererFor(VisualElement element)
        {
            return Renderers.TryGetValue(element, out var renderer) ? (global::Android.Views.View)renderer : null;
        }

        // Runs when the UI loop has nothing else to do: compares the pages on screen with those shown before.
        private static void Refresh()
        {
            var now = new List<Page>();
            var modals = application?.MainPage?.Navigation.ModalStack;
            Collect(modals != null && modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage, now);
            if (now.SequenceEqual(shown))
            {
                return;
            }
            var before = shown;
            shown = now;
            foreach (var page in before.Except(now).Reverse())
            {
                page.SendDisappearing();
            }
            var width = Phone.WidthPixels / Phone.Density;
            var height = Phone.HeightPixels / Phone.Density;
            foreach (var page in now.Except(before))
            {
                if (Attached.Add(page))
                {
                    // Views added later are attached on the next turn of the loop, as Android attaches them on its next layout pass.
                    page.DescendantAdded += (sender, e) => Phone.Loop.Post(_ => Enable(e.Element), null);
                }
                Enable(page);
                page.Layout(new Rectangle(0, 0, width, height));
            }
            foreach (var page in now.Except(before))
            {
                page.SendAppearing();
            }
            Phone.OnPageShown(now.LastOrDefault(p => !(p is FlyoutPage) && !(p is IPageContainer<Page>)) ?? now.LastOrDefault());
        }

        private static void Collect(Page page, List<Page> pages)
        {
            if (page == null)
            {
                return;
            }
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Detail, pages);
                if (flyout.IsPresented)
                {
                    Collect(flyout.Flyout, pages);
                }
            }
            else if (page is IPageContainer<Page> container)
            {
                Collect(container.CurrentPage, pages);
            }
        }

        // Every element needs IsPlatformEnabled, or Xamarin.Forms lays nothing out; those with an exported renderer get it.
        private static void Enable(Element element)
        {
            foreach (var visual in new[] { element }.Concat(element.Descendants()).OfType<VisualElement>())
            {
                visual.IsPlatformEnabled = true;
                if (!Renderers.TryGetValue(visual, out _) && Registrar.Registered.GetHandlerType(visual.GetType()) is System.Type type
                    && typeof(IVisualElementRenderer).IsAssignableFrom(type))
                {
                    var renderer = (IVisualElementRenderer)System.Activator.CreateInstance(type, context);
                    Renderers.Add(visual, renderer);
                    renderer.SetElement(visual);
                }
            }
        }
    }
}

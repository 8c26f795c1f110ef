// Stand-in for the Xamarin.Forms Android platform's page handling: lays out the pages shown, sends appearing/disappearing, creates exported renderers, answers dialogs.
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
                // The dialog shows (and is answered) on the UI loop.
                MessagingCenter.Subscribe<Page, AlertArguments>(typeof(FormsPlatform), Page.AlertSignalName, (page, args) => Phone.Loop.Post(_ =>
                {
                    Phone.Show(new ShownDialog(args.Title, args.Message, new[] { args.Accept, args.Cancel }), args.Cancel ?? args.Accept, answer => args.SetResult(answer != null && answer == args.Accept));
                }, null));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(FormsPlatform), Page.ActionSheetSignalName, (page, args) => Phone.Loop.Post(_ =>
                {
                    var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Append(args.Cancel);
                    Phone.Show(new ShownDialog(args.Title, null, buttons), args.Cancel ?? args.Buttons?.FirstOrDefault() ?? args.Destruction, args.SetResult);
                }, null));
                Phone.Loop.Idle += Refresh;
            }
            context = activity;
            application = app;
            shown = new List<Page>();
        }

        public static global::Android.Views.View RendererFor(VisualElement element)
        {
            return Renderers.TryGetValue(element, out var renderer) ? (global::Android.Views.View)renderer : null;
        }

        // Runs when the UI loop has nothing else to do: compares the pages on screen with those shown before.
        private static void Refresh()
        {
            var modals = application?.MainPage?.Navigation.ModalStack;
            var root = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage;
            var now = new List<Page>();
            Collect(root, now);
            var top = Top(root);
            if (now.SequenceEqual(shown) && top == Phone.ShownPage)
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
                    // Views added later get their renderer as they are added, as the platform's packager gives them one.
                    page.DescendantAdded += (sender, e) => Enable(e.Element);
                    // The back key closes an open flyout (the drawer) first.
                    if (page is FlyoutPage flyout)
                    {
                        flyout.BackButtonPressed += (sender, e) => e.Handled = flyout.IsPresented && !(flyout.IsPresented = false);
                    }
                }
                Enable(page);
                page.Layout(new Rectangle(0, 0, width, height));
            }
            foreach (var page in now.Except(before))
            {
                page.SendAppearing();
            }
            if (top != Phone.ShownPage)
            {
                Phone.OnPageShown(top);
            }
        }

        // The pages attached to the window: a flyout page's flyout and detail, a navigation or tabbed page's current page.
        private static void Collect(Page page, List<Page> pages)
        {
            if (page == null)
            {
                return;
            }
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Flyout, pages);
                Collect(flyout.Detail, pages);
            }
            else if (page is IPageContainer<Page> container)
            {
                Collect(container.CurrentPage, pages);
            }
        }

        private static Page Top(Page page)
        {
            if (page is FlyoutPage flyout)
            {
                return Top(flyout.IsPresented ? flyout.Flyout : flyout.Detail) ?? flyout;
            }
            return page is IPageContainer<Page> container && container.CurrentPage != null ? Top(container.CurrentPage) : page;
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

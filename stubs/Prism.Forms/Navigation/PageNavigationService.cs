// Stands in for Prism.Forms: navigation over Xamarin.Forms pages, one service per page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Prism.AppModel;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public class PageNavigationService : INavigationService
    {
        private readonly IContainerProvider container;

        public PageNavigationService(IContainerProvider container)
        {
            this.container = container;
        }

        // The page whose view model holds this service; null for the application's own service.
        internal Page Page { get; set; }

        public Task<INavigationResult> NavigateAsync(string name) => NavigateAsync(name, null, null, true);

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters) => NavigateAsync(name, parameters, null, true);

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null, null, true);

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters) => GoBackAsync(parameters, null, true);

        // "scheme:///A/B" replaces the main page (closing every modal); "A/B" pushes A from this page,
        // modally when asked or when this page is not inside a NavigationPage. Later segments go inside the one before.
        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var application = Application.Current;
                var absolute = name.Contains("://");
                var path = absolute ? name.Substring(name.IndexOf("://", StringComparison.Ordinal) + 3) : name;
                var pages = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(segment => CreatePage(segment, parameters)).ToList();
                for (var i = 1; i < pages.Count; i++)
                {
                    await AddChild(pages[i - 1], pages[i]);
                }

                if (application.MainPage != null)
                {
                    // No IConfirmNavigation check comes before this, so the current page cannot
                    // refuse to be left, unlike Prism, which asks the page and its view model
                    // first.
                    Invoke<INavigatedAware>(Leaf(TopPage(application)), aware => aware.OnNavigatedFrom(parameters));
                }

                var navigationPage = Page as NavigationPage ?? Page?.Parent as NavigationPage;
                if (absolute || application.MainPage == null)
                {
                    var removed = new List<Page>();
                    if (application.MainPage != null)
                    {
                        var navigation = application.MainPage.Navigation;
                        while (navigation.ModalStack.Count > 0)
                        {
                            removed.Add(await navigation.PopModalAsync(false));
                        }

                        removed.Add(application.MainPage);
                    }

                    application.MainPage = pages[0];
                    removed.ForEach(Destroy);
                }
                else if (useModalNavigation ?? navigationPage == null)
                {
                    await application.MainPage.Navigation.PushModalAsync(pages[0], animated);
                }
                else
                {
                    await navigationPage.PushAsync(pages[0], animated);
                }

                foreach (var page in pages)
                {
                    Invoke<INavigatedAware>(page, aware => aware.OnNavigatedTo(parameters));
                }

                return new NavigationResult(true, null);
            }
            catch (Exception e)
            {
                return new NavigationResult(false, e);
            }
        }

        // Pops this page from its NavigationPage, or closes the top modal when asked or when the page is
        // at the root of a modal; the page shown afterwards receives the parameters.
        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters, bool? useModalNavigation, bool animated)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var application = Application.Current;
                var page = Page ?? Leaf(TopPage(application));
                var navigationPage = page.Parent as NavigationPage;
                var modalStack = application.MainPage.Navigation.ModalStack;
                var canPop = navigationPage != null && navigationPage.Navigation.NavigationStack.Count > 1;
                var modal = useModalNavigation ?? (!canPop && modalStack.Contains((Page)navigationPage ?? page));
                if (modal ? modalStack.Count == 0 : !canPop)
                {
                    return new NavigationResult(false, null);
                }

                var popped = modal ? modalStack[modalStack.Count - 1] : navigationPage.CurrentPage;
                Invoke<INavigatedAware>(Leaf(popped), aware => aware.OnNavigatedFrom(parameters));
                if (modal)
                {
                    await application.MainPage.Navigation.PopModalAsync(animated);
                }
                else
                {
                    await navigationPage.PopAsync(animated);
                }

                Invoke<INavigatedAware>(Leaf(TopPage(application)), aware => aware.OnNavigatedTo(parameters));
                Destroy(popped);
                return new NavigationResult(true, null);
            }
            catch (Exception e)
            {
                return new NavigationResult(false, e);
            }
        }

        private Page CreatePage(string name, INavigationParameters parameters)
        {
            // The segment is looked up whole, so a name carrying a query such as ViewA?id=3 fails
            // here with KeyNotFoundException, whereas Prism splits a segment's query into
            // navigation parameters.
            if (!NavigationRegistry.Views.TryGetValue(name, out var viewType))
            {
                throw new KeyNotFoundException($"No page is registered for navigation as '{name}'.");
            }

            var navigationService = new PageNavigationService(container);
            var page = (Page)container.Resolve(viewType, (typeof(INavigationService), navigationService));
            navigationService.Page = page;
            if (NavigationRegistry.ViewModels.TryGetValue(viewType, out var viewModelType))
            {
                page.BindingContext = container.Resolve(viewModelType, (typeof(INavigationService), navigationService));
            }

            if (page.BindingContext is IAutoInitialize target)
            {
                AutoInitialize(target, parameters);
            }

            return page;
        }

        // Fills every settable public property whose name (or AutoInitialize name) matches a key, ignoring case.
        private static void AutoInitialize(object target, INavigationParameters parameters)
        {
            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var setter = property.GetSetMethod(true);
                if (setter == null || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var attribute = property.GetCustomAttribute<AutoInitializeAttribute>();
                var key = attribute?.Name ?? property.Name;
                var entry = parameters.FirstOrDefault(parameter => string.Equals(parameter.Key, key, StringComparison.OrdinalIgnoreCase));
                if (entry.Key != null)
                {
                    if (!NavigationParameters.TryConvert(entry.Value, property.PropertyType, out var value))
                    {
                        throw new InvalidCastException($"Navigation parameter '{key}' cannot be converted to {property.PropertyType}.");
                    }

                    setter.Invoke(target, new[] { value });
                }
                else if (attribute != null && attribute.IsRequired)
                {
                    throw new ArgumentNullException(key);
                }
            }
        }

        // A flyout page shows the child as its detail, inside a NavigationPage unless it is one; otherwise
        // the child is pushed inside the parent's NavigationPage.
        private static async Task AddChild(Page parent, Page child)
        {
            if (parent is FlyoutPage flyoutPage)
            {
                flyoutPage.Detail = child is NavigationPage ? child : new NavigationPage(child);
                return;
            }

            var navigationPage = parent as NavigationPage ?? parent.Parent as NavigationPage;
            if (navigationPage == null)
            {
                throw new NotSupportedException($"Cannot navigate to '{child.GetType().Name}' inside '{parent.GetType().Name}'.");
            }

            await navigationPage.PushAsync(child, false);
        }

        private static Page TopPage(Application application)
        {
            var modalStack = application.MainPage.Navigation.ModalStack;
            return modalStack.Count > 0 ? modalStack[modalStack.Count - 1] : application.MainPage;
        }

        // The page actually shown inside flyout and navigation pages.
        private static Page Leaf(Page page)
        {
            while (true)
            {
                if (page is FlyoutPage flyoutPage && flyoutPage.Detail != null)
                {
                    page = flyoutPage.Detail;
                }
                else if (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                {
                    page = navigationPage.CurrentPage;
                }
                else
                {
                    return page;
                }
            }
        }

        private static void Destroy(Page page)
        {
            if (page is NavigationPage navigationPage)
            {
                foreach (var child in navigationPage.Navigation.NavigationStack.Reverse())
                {
                    Destroy(child);
                }
            }
            else if (page is FlyoutPage flyoutPage)
            {
                if (flyoutPage.Detail != null)
                {
                    Destroy(flyoutPage.Detail);
                }

                if (flyoutPage.Flyout != null)
                {
                    Destroy(flyoutPage.Flyout);
                }
            }

            Invoke<IDestructible>(page, destructible => destructible.Destroy());
        }

        // Calls the page and its own view model (not one inherited from the parent page) when they implement T.
        private static void Invoke<T>(Page page, Action<T> action)
        {
            if (page is T view)
            {
                action(view);
            }

            var inherited = page.Parent is Page parent && ReferenceEquals(parent.BindingContext, page.BindingContext);
            if (page.BindingContext is T viewModel && !ReferenceEquals(viewModel, page) && !inherited)
            {
                action(viewModel);
            }
        }
    }
}

// Stands in for Prism.DryIoc.Forms: the Prism application with its container.
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        // Registers Prism's services, then the platform's and the app's types, then calls OnInitialized.
        protected PrismApplication(IPlatformInitializer initializer)
        {
            // Only these three services are registered here; Prism registers more, such as
            // IDeviceService, so resolving those needs an app registration.
            var container = new Container();
            container.RegisterInstance(typeof(IContainerProvider), container);
            container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
            container.Register(typeof(INavigationService), typeof(PageNavigationService));
            container.Register(typeof(IPageDialogService), typeof(PageDialogService));
            Container = container;
            initializer?.RegisterTypes(container);
            RegisterTypes(container);
            NavigationService = Container.Resolve<INavigationService>();
            OnInitialized();
        }

        public IContainerProvider Container { get; }

        protected INavigationService NavigationService { get; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}

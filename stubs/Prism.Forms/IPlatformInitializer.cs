// Stands in for Prism.Forms: the platform's hook to add its own registrations.
using Prism.Ioc;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}

namespace Prism.Common
{
    // Stands in for Prism.Forms: the app imports this namespace but uses none of its members.
    internal static class NamespacePlaceholder
    {
    }
}

namespace Prism.Navigation.Xaml
{
    // Stands in for Prism.Forms: the app imports this namespace but uses none of its members.
    internal static class NamespacePlaceholder
    {
    }
}

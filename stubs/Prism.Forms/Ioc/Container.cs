// Stands in for Prism.Core/Prism.Forms: the container interfaces and their registration helpers.
using System;
using System.Collections.Generic;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);
    }

    public interface IContainerProvider
    {
        // Parameters give instances for constructor arguments of their type (the page's own navigation service).
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry containerRegistry) where TTo : TFrom
        {
            return containerRegistry.Register(typeof(TFrom), typeof(TTo));
        }

        // The page is registered under its type name, the name navigation URIs use.
        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry)
        {
            lock (NavigationRegistry.Views)
            {
                NavigationRegistry.Views[typeof(TView).Name] = typeof(TView);
                NavigationRegistry.ViewModels[typeof(TView)] = typeof(TViewModel);
            }

            return containerRegistry;
        }
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider containerProvider)
        {
            return (T)containerProvider.Resolve(typeof(T));
        }
    }

    internal static class NavigationRegistry
    {
        public static readonly Dictionary<string, Type> Views = new Dictionary<string, Type>();
        public static readonly Dictionary<Type, Type> ViewModels = new Dictionary<Type, Type>();
    }
}

// Stand-in for Prism.Ioc (Prism is not served by the registry): the static ContainerLocator that
// the view models resolve their services from; App points it at its Unity container.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public static class ContainerLocator
    {
        private static Func<IContainerProvider> _factory;
        private static IContainerProvider _container;

        public static IContainerProvider Container => _container ?? (_container = _factory?.Invoke());

        public static void SetContainerExtension(Func<IContainerProvider> factory)
        {
            _factory = factory;
            _container = null;
        }
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }
}

// Stand-in for UnityServiceLocator (the Unity.ServiceLocation package is not served by the
// registry): the service locator over a Unity container that App hands to ServiceLocator, and the
// container provider that it hands to Prism's ContainerLocator, so both resolve from one container.
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Prism.Ioc;

namespace Unity
{
    public class UnityServiceLocator : ServiceLocatorImplBase, IContainerProvider
    {
        private readonly IUnityContainer _container;

        public UnityServiceLocator(IUnityContainer container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return _container.Resolve(serviceType, key);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return _container.ResolveAll(serviceType);
        }

        public object Resolve(Type type)
        {
            return _container.Resolve(type);
        }
    }
}

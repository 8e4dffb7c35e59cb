// Stand-in for the service registry of Cirrious.MvvmCross vNext: IMvxServiceConsumer<T>, IMvxServiceProducer<T>
// and the GetService/RegisterServiceInstance extension methods; plus one placeholder type for each
// imported namespace whose types the project never uses.
using System;
using System.Collections.Concurrent;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;

namespace Cirrious.MvvmCross.Interfaces.ServiceProvider
{
    public interface IMvxServiceConsumer<TService> where TService : class
    {
    }

    public interface IMvxServiceProducer<TService> where TService : class
    {
    }
}

namespace Cirrious.MvvmCross.ExtensionMethods
{
    public static class MvxServiceProviderExtensions
    {
        public static TService GetService<TService>(this IMvxServiceConsumer<TService> consumer) where TService : class
        {
            return MvxServices.Get<TService>();
        }

        public static void RegisterServiceInstance<TService>(this IMvxServiceProducer<TService> producer, TService service)
            where TService : class
        {
            MvxServices.Register(service);
        }
    }

    /// <summary>One registry for the whole process; registering a type again replaces its instance.</summary>
    internal static class MvxServices
    {
        private static readonly ConcurrentDictionary<Type, object> Services = new ConcurrentDictionary<Type, object>();

        internal static TService Get<TService>()
        {
            object service;
            if (!Services.TryGetValue(typeof(TService), out service))
                throw new InvalidOperationException("No service registered for " + typeof(TService).FullName);
            return (TService)service;
        }

        internal static void Register<TService>(TService service)
        {
            Services[typeof(TService)] = service;
        }
    }
}

namespace Cirrious.MvvmCross
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class NamespacePlaceholder
    {
    }
}

namespace Cirrious.MvvmCross.Exceptions
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class NamespacePlaceholder
    {
    }
}

namespace Cirrious.MvvmCross.IoC
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class NamespacePlaceholder
    {
    }
}

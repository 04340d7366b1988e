// Stand-in for XLabs (not served): the service resolver the start sets up, the device facts the
// licence requests read (IDevice) and the generic EventArgs.
using System;
using System.Collections.Generic;

namespace XLabs
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value) => Value = value;
        public T Value { get; }
    }
}

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>Registers one instance a type; the start hands its resolver to Resolver.</summary>
    public class SimpleContainer : IResolver
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public SimpleContainer Register<T>(T instance) where T : class
        {
            services[typeof(T)] = instance;
            return this;
        }

        public IResolver GetResolver() => this;

        public T Resolve<T>() where T : class => services.TryGetValue(typeof(T), out object o) ? (T)o : null;
    }

    public static class Resolver
    {
        static IResolver current;

        public static void SetResolver(IResolver resolver) => current = resolver;

        public static T Resolve<T>() where T : class =>
            (current ?? throw new InvalidOperationException("The resolver has not been set.")).Resolve<T>();
    }
}

namespace XLabs.Platform.Device
{
    public interface IDevice
    {
        string Id { get; }
        string Manufacturer { get; }
        string FirmwareVersion { get; }
    }
}

/*
 * Provides the app's service lookup. It holds a container of lazily built singletons and a static
 * Resolver that exposes the last built container to code that cannot receive it through a
 * constructor. A builder registers the shared services and then the platform's. The builder must
 * run before any Resolver.Resolve call, or those calls return null. Loggers write to the console,
 * each tagged with the name of the type it was requested for.
 */
using System;
using System.Collections.Generic;

namespace DORMEVEX
{
    /// <summary>
    /// The app's services. Each is made on its first resolve and then kept; a logger is made for
    /// any T asked as IVIKILogger&lt;T&gt;. Anything not registered resolves to null.
    /// </summary>
    public class CYDAVIADependencyContainer : IVIKIResolver
    {
        /// <summary>
        /// Entries are keyed by the exact requested type, so asking for a concrete class that is
        /// registered only under its interface gives null.
        /// </summary>
        private readonly Dictionary<Type, Func<IVIKIResolver, object>> _factories = new Dictionary<Type, Func<IVIKIResolver, object>>();
        /// <summary>
        /// The lock on this dictionary guards both dictionaries.
        /// </summary>
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void RegisterSingle<T>(Func<IVIKIResolver, T> factory) where T : class
        {
            lock (_instances)
            {
                _factories[typeof(T)] = factory;
                // Re-registering a type drops any instance already built, so the next resolve uses
                // the new factory.
                _instances.Remove(typeof(T));
            }
        }

        public T Resolve<T>() where T : class
        {
            // Factories run while the lock is held. Monitor locks are reentrant, so a factory may
            // resolve other services on the same thread, but other threads wait until it returns.
            lock (_instances)
            {
                if (_instances.TryGetValue(typeof(T), out var instance))
                    return (T)instance;

                // A factory that returns null has that null cached, so TryGetValue then succeeds
                // with null and the factory is never run again.
                if (_factories.TryGetValue(typeof(T), out var factory))
                    instance = factory(this);
                else if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(IVIKILogger<>))
                    instance = Activator.CreateInstance(typeof(CYDAVIALogger<>).MakeGenericType(typeof(T).GetGenericArguments()));
                else
                    return null;

                _instances[typeof(T)] = instance;
                return (T)instance;
            }
        }
    }

    public static class Resolver
    {
        private static IVIKIResolver _resolver;

        public static void SetResolver(IVIKIResolver resolver)
        {
            _resolver = resolver;
        }

        /// <summary>
        /// Null while no container is built.
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            // Returns null until SetResolver has been given a container.
            return _resolver?.Resolve<T>();
        }
    }

    public static class CYDAVIADependencyContainerBuilder
    {
        /// <summary>
        /// Registers the shared services, then the platform's, and points Resolver at the result.
        /// </summary>
        public static CYDAVIADependencyContainer BuildDependencyContainer(IVIKIAppConfiguration configuration, Action<CYDAVIADependencyContainer> registerPlatformServices)
        {
            var container = new CYDAVIADependencyContainer();
            // The configuration passed in is captured and returned as is; it is never rebuilt.
            container.RegisterSingle<IVIKIAppConfiguration>(resolver => configuration);
            container.RegisterSingle<IVIKIAppSettings>(resolver => new CYDAVIAAppSettings());
            container.RegisterSingle<IVIKIDevice>(resolver => new CYDAVIADevice());
            container.RegisterSingle<IVIKIApp>(resolver => new CYDAVIAApp());
            container.RegisterSingle<IVIKINfcControlService>(resolver => new CYDAVIANfcControlService());
            container.RegisterSingle<IVIKIClientDeviceControlService>(resolver => new CYDAVIAClientDeviceControlService());
            // Platform registrations run after the shared ones, so registering one of the same
            // interfaces replaces the shared factory.
            registerPlatformServices(container);
            // Replaces any container set earlier, so Resolver always points at the last one built.
            Resolver.SetResolver(container);
            return container;
        }
    }

    /// <summary>
    /// Writes to the console, one line a message.
    /// </summary>
    public class CYDAVIALogger<T> : IVIKILogger<T>
    {
        private static void _Write(string level, string message, Exception exception = null)
        {
            // A warning with an exception prints, for example, "WARN [MainActivity] text
            // InvalidOperationException: message"; stack traces and inner exceptions are not
            // written.
            Console.WriteLine($"{level} [{typeof(T).Name}] {message}" + (exception == null ? "" : $" {exception.GetType().Name}: {exception.Message}"));
        }

        public void Trace(string message) => _Write("TRACE", message);
        public void Debug(string message) => _Write("DEBUG", message);
        public void Info(string message) => _Write("INFO", message);
        public void Warn(string message, Exception exception = null) => _Write("WARN", message, exception);
        public void Warn(Exception exception, string message) => _Write("WARN", message, exception);
        public void Error(string message, Exception exception = null) => _Write("ERROR", message, exception);
        public void Fatal(string message) => _Write("FATAL", message);
    }
}

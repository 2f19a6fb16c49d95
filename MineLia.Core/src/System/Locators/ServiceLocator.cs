/*
 * Gives static code access to the dependency-injection container set by Initialize, and lets
 * RegisterConnectionProvider install one ConnectionProvider that GetService returns ahead of the
 * container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MineLia.Providers.Connection.Interfaces;

namespace MineLia.System.Locators
{
    /// <summary>
    /// Static access to the application's service provider, with an optional
    /// override for the currently active connection provider.
    /// </summary>
    public static class ServiceLocator
    {
        private static IServiceProvider? _serviceProvider;
        private static ConnectionProvider? _activeConnectionProvider;

        public static void Initialize(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static T GetService<T>()
        {
            // The override applies only when T is exactly ConnectionProvider; each
            // RegisterConnectionProvider call replaces the previous instance, and it works even
            // before Initialize.
            if (typeof(T) == typeof(ConnectionProvider) && _activeConnectionProvider != null)
            {
                return (T)(object)_activeConnectionProvider;
            }

            if (_serviceProvider != null)
            {
                return _serviceProvider.GetRequiredService<T>();
            }

            // Reached only when no override matched and Initialize was never called.
            throw new InvalidOperationException("ServiceLocator not initialized");
        }

        public static void RegisterConnectionProvider(ConnectionProvider provider)
        {
            _activeConnectionProvider = provider;
        }
    }
}

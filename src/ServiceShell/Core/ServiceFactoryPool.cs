/*
 * Hands out WCF client channels over two levels of cache. Get keeps one ServiceFactory per service
 * name, under a lock. Each ServiceFactory keeps one ChannelFactory<T> per contract type and opens
 * a fresh channel on every Create. The service host uses Address and CreateBinding as well, so
 * both ends agree on the address and binding.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Torritix.Asimov.ServiceShell.Core
{
    /// <summary>
    /// Keeps one IServiceFactory per service name. A service listens over net.tcp at BaseAddress
    /// followed by its name.
    /// </summary>
    public static class ServiceFactoryPool
    {
        /// <summary>
        /// The setting that says where the services listen: this machine.
        /// </summary>
        public static string BaseAddress = "net.tcp://localhost:8737/";

        /// <summary>
        /// A factory keeps the address it was built with. A later change to BaseAddress only
        /// reaches names that have not been asked for yet.
        /// </summary>
        private static readonly Dictionary<string, IServiceFactory> _Factories = new Dictionary<string, IServiceFactory>();

        public static IServiceFactory Get(string serviceName)
        {
            lock (_Factories)
            {
                IServiceFactory factory;
                // Asking again for the same name returns the cached factory, not a new one.
                if (!_Factories.TryGetValue(serviceName, out factory))
                {
                    factory = new ServiceFactory(Address(serviceName));
                    _Factories.Add(serviceName, factory);
                }
                return factory;
            }
        }

        public static Uri Address(string serviceName)
        {
            return new Uri(BaseAddress + serviceName);
        }

        /// <summary>
        /// The binding that the services and their callers share.
        /// </summary>
        public static Binding CreateBinding()
        {
            // Both sides use the default NetTcpBinding settings, so they must not be changed on
            // one side only.
            return new NetTcpBinding();
        }

        private sealed class ServiceFactory : IServiceFactory
        {
            private readonly Uri _Address;
            private readonly Dictionary<Type, ChannelFactory> _ChannelFactories = new Dictionary<Type, ChannelFactory>();

            public ServiceFactory(Uri address)
            {
                _Address = address;
            }

            public IDisposable Create<T>(out T service)
            {
                ChannelFactory channelFactory;
                // The lock covers only the dictionary. Opening the channel happens outside it, so
                // callers do not wait on one another.
                lock (_ChannelFactories)
                {
                    if (!_ChannelFactories.TryGetValue(typeof(T), out channelFactory))
                    {
                        channelFactory = new ChannelFactory<T>(CreateBinding(), new EndpointAddress(_Address));
                        _ChannelFactories.Add(typeof(T), channelFactory);
                    }
                }
                // The cast holds because each entry under typeof(T) is a ChannelFactory<T>.
                service = ((ChannelFactory<T>)channelFactory).CreateChannel();
                IClientChannel channel = (IClientChannel)service;
                // Opening here makes an unreachable endpoint throw from Create, not from the first
                // call on the service.
                channel.Open();
                return channel;
            }
        }
    }
}

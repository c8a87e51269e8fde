using System;
using System.IO;
using System.ServiceModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerAPI.Tests
{
    /// <summary>
    /// The one gateway of the test run (the services are singletons), started in-process with the
    /// example system definition, and the net.tcp clients the tests call it with.
    /// </summary>
    public static class TestGateway
    {
        public const int FirstPort = 46100;

        private static readonly Lazy<Gateway.Gateway> _gateway = new Lazy<Gateway.Gateway>(() =>
        {
            var gateway = new Gateway.Gateway();
            string error = gateway.Start(ExampleFile("SystemDefinition.xml"), FirstPort);
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }
            AppDomain.CurrentDomain.ProcessExit += (s, e) => gateway.Stop();
            return gateway;
        });

        /// <summary>The started gateway.</summary>
        public static Gateway.Gateway Instance => _gateway.Value;

        /// <summary>The path of a file shipped in the gateway's Example folder.</summary>
        public static string ExampleFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example", name);
        }

        /// <summary>The address the gateway printed for a service.</summary>
        public static string Address(string service)
        {
            return Instance.Addresses.Find(a => a.Key == service).Value;
        }

        /// <summary>A net.tcp binding like the services'.</summary>
        public static NetTcpBinding Binding()
        {
            return new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = 64 * 1024 * 1024,
                SendTimeout = TimeSpan.FromSeconds(30),
                ReceiveTimeout = TimeSpan.FromMinutes(5),
            };
        }

        /// <summary>Opens a client of a service without callbacks.</summary>
        public static T Client<T>(string service)
        {
            return new ChannelFactory<T>(Binding(), new EndpointAddress(Address(service))).CreateChannel();
        }

        /// <summary>Opens a duplex client of a service whose callbacks go to <paramref name="callback"/>.</summary>
        public static T Client<T>(string service, object callback)
        {
            return new DuplexChannelFactory<T>(new InstanceContext(callback), Binding(), new EndpointAddress(Address(service))).CreateChannel();
        }
    }
}

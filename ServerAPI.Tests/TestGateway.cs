using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerAPI.Tests
{
    /// <summary>A callback for clients that expect no pushes; it serves every status contract.</summary>
    public class QuietCallback : IDataServicesCallback
    {
        public void MaintainServiceConnection() { }
        public virtual void OnServiceClosing() { }
        public void OnSystemStateChange(byte state) { }
        public void OnGatewayStatusNotification(string status) { }
        public void OnGatewayErrorNotification(Error error) { }
        public void OnTargetStateChange(string target, byte state) { }
    }

    /// <summary>A serializable type that is no part of a specification; it counts the objects of it built.</summary>
    [Serializable]
    public class Foreign
    {
        public static int Built;

        [OnDeserialized]
        private void Count(StreamingContext context) => Interlocked.Increment(ref Built);
    }

    /// <summary>
    /// The one gateway of the test run (the services are singletons), started in-process with the
    /// example system definition, and the net.tcp clients the tests call it with.
    /// </summary>
    public static class TestGateway
    {
        /// <summary>The first of the gateway's ports: the first run of free ports from 46100 on.</summary>
        private static readonly int FirstPort = FreePorts(46100, 20);

        private static readonly Lazy<Gateway.Gateway> _gateway = new Lazy<Gateway.Gateway>(() =>
        {
            var gateway = new Gateway.Gateway();
            string error = gateway.Start(ExampleFile("SystemDefinition.xml"), FirstPort);
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }
            // The run's clients stay connected to the end, so the services are not closed one by
            // one (each would wait for its sessions); the process ends at once.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Gateway.Gateway.Exit(0);
            return gateway;
        });

        /// <summary>The started gateway.</summary>
        public static Gateway.Gateway Instance => _gateway.Value;

        private static int FreePorts(int from, int count)
        {
            for (int first = from; ; first += count)
            {
                try
                {
                    for (int port = first; port < first + count; port++)
                    {
                        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
                        listener.Start();
                        listener.Stop();
                    }
                    return first;
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
        }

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

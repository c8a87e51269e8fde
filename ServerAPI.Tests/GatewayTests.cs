/*
 * Checks gateway services reached over net.tcp. The data service must report the engine state with
 * the deployed system definition and its targets, and list the channels of a target section. It
 * must return ChannelNotFound for an unknown node path. A client subscribed to the custom device
 * service must be told when that service stops. Clients come from TestGateway.Client with a
 * ClosingCallback. The last test stops the service through the gateway's factory and restarts it
 * in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The gateway's start: services reached over net.tcp at the addresses it prints.
    /// </summary>
    public class GatewayTests
    {
        /// <summary>Records the closing notice of a service.</summary>
        private class ClosingCallback : QuietCallback
        {
            /// <summary>
            /// Set by the closing notice on a callback thread; the test waits on it with a timeout
            /// instead of polling.
            /// </summary>
            public readonly ManualResetEventSlim Closing = new ManualResetEventSlim();
            public override void OnServiceClosing() { Closing.Set(); }
        }

        [Fact]
        public void GetEngineStateReturnsTheDeployedFileAndItsTargets()
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", new ClosingCallback());

            Error error = data.GetEngineState(out byte state, out string file, out string[] targets);

            Assert.False(error.IsError, error.ToString());
            Assert.Equal(1, state);
            Assert.Equal(TestGateway.ExampleFile("SystemDefinition.xml"), file);
            Assert.Contains("Controller", targets);
        }

        [Fact]
        public void GetSystemNodeChildrenListsTheChannelsOfATargetSection()
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", new ClosingCallback());

            Error error = data.GetSystemNodeChildren("Targets/Controller/User Channels", out NodeInfoType[] nodes);

            Assert.False(error.IsError, error.ToString());
            Assert.Contains(nodes, n => n.Name == "Speed" && n.IsChannel && n.FullPath == "Targets/Controller/User Channels/Speed");
            Assert.Contains(nodes, n => n.Name == "Setpoints" && n.ChannelColumnDimension == 4);
        }

        [Fact]
        public void AnUnknownNodePathGivesChannelNotFound()
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", new ClosingCallback());

            Error error = data.GetSystemNodeChildren("Targets/Nowhere", out NodeInfoType[] nodes);

            // An unknown path comes back as an Error value, not a fault, together with an empty
            // and non-null node array.
            Assert.Equal(new Error(VeriStandGatewayErrors.ChannelNotFound), error);
            Assert.Empty(nodes);
        }

        [Fact]
        public void ASubscribedClientHearsThatTheServiceCloses()
        {
            // A service whose clients no other test keeps: stopping it drops their sessions.
            var callback = new ClosingCallback();
            var devices = TestGateway.Client<ICustomDeviceServices>("CustomDeviceServer", callback);
            // Subscribing is what makes the service send its closing notice to this client's
            // callback.
            devices.SubscribeServiceClosingEvt();

            // Reaches the service host through the gateway's own factory rather than through the
            // client channel.
            var service = TestGateway.Instance.Factory.GetICustomDeviceServiceCallbacks();
            service.StopService();
            try
            {
                // Waits at most ten seconds; if the notice does not arrive in time, Wait returns
                // false and the assertion fails.
                Assert.True(callback.Closing.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Sets the port from this service's address before StartService, so the restarted
                // service listens where TestGateway.Address points. This runs even if the wait
                // fails, which lets later tests still connect.
                ServiceConfiguration.Singleton.ServerPortNumber = new Uri(TestGateway.Address("CustomDeviceServer")).Port;
                service.StartService();
            }
        }
    }
}

/*
 * Tests of channel value monitors registered through the channel service and of UDP channel
 * streams deployed through the data service. Values are written with the data client and awaited
 * on the Monitor callback. Deployed streams are compared with the entry that the test engine keeps
 * in its Streams table. One monitor and one client of each service, created on first use, serve
 * every test in the class. Monitor's Saw therefore has to skip batches left over from earlier
 * tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// Channel value monitors (channel service) and UDP channel streams (data service).
    /// </summary>
    public class ChannelServiceTests
    {
        private const string Monitored = "Targets/Controller/User Channels/Monitored";
        private const string Level = "Targets/Controller/User Channels/Level";

        /// <summary>Records the values of monitored channels a client is sent.</summary>
        private class Monitor : IChannelServiceStatusCallback
        {
            /// <summary>
            /// Each push is a whole batch of channel values, queued until Saw looks at it.
            /// </summary>
            private readonly BlockingCollection<Dictionary<string, DataArray>> _values = new BlockingCollection<Dictionary<string, DataArray>>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            public void OnChannelValueChangeNotification(Dictionary<string, DataArray> values) { _values.Add(values); }

            /// <summary>Waits for the channel's value, or gives up after the time.</summary>
            public bool Saw(string channel, double value, TimeSpan wait)
            {
                // The wait starts again for each batch taken. Batches without the wanted value are
                // dropped.
                while (_values.TryTake(out var values, wait))
                {
                    // Compares only the first element of the channel's data, using exact equality.
                    if (values.TryGetValue(channel, out DataArray data) && data.Value[0] == value)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Static, so the shared channel client and every test in the class report to this one
        /// recorder.
        /// </summary>
        private static readonly Monitor _monitor = new Monitor();
        private static readonly Lazy<IChannelServices> _client = new Lazy<IChannelServices>(() => TestGateway.Client<IChannelServices>("ChannelServer", _monitor));
        /// <summary>
        /// The data client uses the recorder callback defined in DataServiceTests.
        /// </summary>
        private static readonly Lazy<IDataServices2> _dataClient = new Lazy<IDataServices2>(() => TestGateway.Client<IDataServices2>("DataServer", new DataServiceTests.Recorder()));

        /// <summary>One client of each service for all the tests: under Mono each session a test leaves open holds threads.</summary>
        private static IChannelServices _channels => _client.Value;
        private static IDataServices2 _data => _dataClient.Value;

        [Fact]
        public void AMonitorGetsTheValueAnotherClientWritesUntilItUnregisters()
        {
            Assert.False(_channels.RegisterChannelValueMonitor(Monitored).IsError);
            Assert.False(_data.SetMultipleChannelValues(new[] { Monitored }, new[] { 12.5 }).IsError);
            // A second client's write reaches the monitor, which registered first.
            Assert.True(_monitor.Saw(Monitored, 12.5, TimeSpan.FromSeconds(10)));

            Assert.False(_channels.UnRegisterChannelValueMonitor(Monitored).IsError);
            Assert.False(_data.SetMultipleChannelValues(new[] { Monitored }, new[] { 13.0 }).IsError);
            // Only 1 s is spent here, because this check passes only by waiting out its full
            // timeout.
            Assert.False(_monitor.Saw(Monitored, 13.0, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void AMonitorWhoseClientWentAwayIsDroppedAndTheOthersStillGetTheirValues()
        {
            // This client registers a monitor on Level and is then aborted without unregistering,
            // so the service is left with a dead callback.
            var gone = TestGateway.Client<IChannelServices>("ChannelServer", new Monitor());
            var other = new Monitor();
            var client = TestGateway.Client<IChannelServices>("ChannelServer", other);
            Assert.False(gone.RegisterChannelValueMonitor(Level).IsError);
            Assert.False(client.RegisterChannelValueMonitor(Level).IsError);
            ((ICommunicationObject)gone).Abort();
            try
            {
                // Two writes are made. The second shows that the service keeps pushing to the live
                // client after the first write met the dead one.
                foreach (double value in new[] { 11.25, 12.75 })
                {
                    Assert.False(_data.SetMultipleChannelValues(new[] { Level }, new[] { value }).IsError);
                    Assert.True(other.Saw(Level, value, TimeSpan.FromSeconds(10)));
                }
            }
            finally
            {
                client.UnRegisterChannelValueMonitor(Level);
                ((ICommunicationObject)client).Abort();
            }
        }

        [Fact]
        public void UnknownAndWriteOnlyChannelsCannotBeMonitored()
        {
            // An unknown channel and a write-only channel are refused with their own errors.
            Assert.Equal(new Error(ErrorCode.ChannelNotFound), _channels.RegisterChannelValueMonitor("Targets/Nowhere"));
            Assert.Equal(new Error(ErrorCode.ChannelWriteOnly), _channels.RegisterChannelValueMonitor("Targets/Controller/User Channels/Command Out"));
        }

        [Fact]
        public void AStreamDeploysWithIdsTheEngineIssuedAndUndeploys()
        {
            var engine = TestGateway.Instance.Engine;

            // Asks for Level and Monitored at rate 10, without multicast, sent to localhost:47000.
            Error error = _data.DeployUDPChannelStreamSession(new[] { Level, Monitored }, 10, false, "localhost", 47000, 0,
                out string address, out ushort port, out int size, out int[] ids, out int[] packets, out long[] streams);

            Assert.False(error.IsError, error.ToString());
            Assert.Equal(("localhost", (ushort)47000), (address, port));
            // Expected size is 40 + 4·3 + 8·3 = 76 bytes.
            Assert.Equal(40 + 4 * 3 + 8 * 3, size);
            // Exactly one stream handle comes back, and it keys the engine's record of the stream.
            var kept = engine.Streams[Assert.Single(streams)];
            // The engine's record has one entry ahead of the two requested channels, so offsets
            // and ids are compared from the second entry on.
            Assert.Equal(new[] { 40, 50 }, kept.Offsets.Skip(1));
            Assert.Equal(kept.Ids.Skip(1), ids);
            Assert.Equal(new[] { kept.PacketId, kept.PacketId }, packets);

            Assert.False(_data.UndeployUDPChannelStreamSession(streams).IsError);
            Assert.False(engine.Streams.ContainsKey(streams[0]));
            // Undeploying the same handle a second time fails with DataServiceFailed.
            Assert.Equal(new Error(VeriStandGatewayErrors.DataServiceFailed), _data.UndeployUDPChannelStreamSession(streams));
        }

        [Fact]
        public void AMulticastStreamGoesToTheEnginesGroupAndUnknownChannelsAreRefused()
        {

            Assert.False(_data.DeployUDPChannelStreamSession(new[] { Level }, double.PositiveInfinity, true, "localhost", 47000, 0,
                out string address, out ushort port, out int size, out int[] ids, out int[] packets, out long[] streams).IsError);
            // Undeployed before the assertions, so a failed check does not leave the stream
            // deployed.
            _data.UndeployUDPChannelStreamSession(streams);
            Assert.Equal("127.0.0.1", address);
            Assert.NotEqual(0, port);

            // A channel of an unknown target is refused with ChannelNotFound.
            Assert.Equal(new Error(VeriStandGatewayErrors.ChannelNotFound), _data.DeployUDPChannelStreamSession(new[] { "Targets/Nowhere" }, 10, false, "localhost", 47000, 0,
                out address, out port, out size, out ids, out packets, out streams));
        }

        [Fact]
        public void AStreamThatFailsOnTheFirstOfTwoTargetsReportsTheFailure()
        {
            // The disabled target Bench comes first, so its failure is followed by the controller's success.
            Error error = _data.DeployUDPChannelStreamSession(new[] { "Targets/Bench/System Channels/System Time", Level }, double.PositiveInfinity, false, "localhost", 47000, 0,
                out string address, out ushort port, out int size, out int[] ids, out int[] packets, out long[] streams);
            // The handles returned are undeployed, so whatever was set up for the controller does
            // not linger.
            _data.UndeployUDPChannelStreamSession(streams);

            // The first target's failure is what the call returns, even though the target after it
            // deploys.
            Assert.Equal(new Error(VeriStandGatewayErrors.TargetNotFound), error);
        }
    }
}

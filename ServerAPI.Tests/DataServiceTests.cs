/*
 * Exercises the data-service client end to end against a running gateway, with all tests sharing
 * one lazily created client and one Recorder that collects the notices the server pushes back.
 * Each test asserts the Error each call returns and waits on the Recorder for the notices the call
 * should cause. Because the client and recorder are static, every test starts from the deployment
 * the previous test left behind. The constructor therefore drains old notices. Tests that
 * disconnect, lock or undeploy restore the deployment in a finally block, so later tests still
 * find Controller active.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The data service: connecting, target states, reading and writing channels, browsing.
    /// </summary>
    public class DataServiceTests
    {
        /// <summary>
        /// Channel paths used across the tests. Level is also reachable through the alias
        /// TankLevel, and Pressure can be read but refuses writes.
        /// </summary>
        private const string Level = "Targets/Controller/User Channels/Level";
        private const string Matrix = "Targets/Controller/User Channels/Matrix";
        private const string Pressure = "Targets/Controller/User Channels/Pressure";

        /// <summary>Records the notifications a client receives, as text.</summary>
        public class Recorder : IDataServicesCallback
        {
            /// <summary>
            /// Thread-safe queue of notices, taken in arrival order. Each notice is consumed at
            /// most once, by either Forget or Saw.
            /// </summary>
            private readonly BlockingCollection<string> _seen = new BlockingCollection<string>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            public void OnSystemStateChange(byte state) { _seen.Add("system " + state); }
            public void OnGatewayStatusNotification(string status) { _seen.Add("status " + status); }
            public void OnGatewayErrorNotification(Error error) { _seen.Add("error " + error.Code); }
            /// <summary>
            /// The state byte is cast to the TargetState enum, so notices read like "Controller
            /// Active". A byte outside the enum prints as its number.
            /// </summary>
            public void OnTargetStateChange(string target, byte state) { _seen.Add(target + " " + (TargetState)state); }

            public void Forget()
            {
                // TryTake with no timeout returns false as soon as the queue is empty, so this
                // drains without waiting.
                while (_seen.TryTake(out string notice)) { }
            }

            /// <summary>Waits for a notice that starts with the text, dropping the ones before it.</summary>
            public bool Saw(string start)
            {
                // Each TryTake waits up to 10 seconds for the next notice, and the wait restarts
                // after every non-matching notice, which is dropped. False comes back only after
                // 10 seconds with nothing new.
                while (_seen.TryTake(out string notice, TimeSpan.FromSeconds(10)))
                {
                    // Ordinal comparison keeps the prefix match independent of culture.
                    if (notice.StartsWith(start, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The example system definition, recomputed on each access. It serves as the file to
        /// deploy, the expected file name and the input of the checksum check.
        /// </summary>
        private static string File => TestGateway.ExampleFile("SystemDefinition.xml");

        /// <summary>
        /// Passed to the client as its callback, so notices from every test land in this one queue.
        /// </summary>
        private static readonly Recorder _recorder = new Recorder();
        /// <summary>
        /// Lazy's default mode runs this factory once, on the first use of _data. The closing-event
        /// subscription is therefore made once, not once per test.
        /// </summary>
        private static readonly Lazy<IDataServices2> _client = new Lazy<IDataServices2>(() =>
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", _recorder);
            data.SubscribeServiceClosingEvt();
            return data;
        });

        /// <summary>One client for all the tests: under Mono each session a test leaves open holds threads.</summary>
        private static IDataServices2 _data => _client.Value;

        public DataServiceTests()
        {
            // xUnit builds a new instance for each test, so this clears notices left by earlier
            // tests. Otherwise Saw could match a stale notice.
            _recorder.Forget();
        }

        private void AssertState(string target, TargetState expected)
        {
            // Checks both that the state query succeeds and that the state matches.
            Assert.False(_data.GetTargetState(target, out byte state).IsError);
            Assert.Equal(expected, (TargetState)state);
        }

        [Fact]
        public void ConnectToSystemDeploysTheFileAndConnectsItsTargets()
        {
            // Connecting redeploys the already deployed example. The three Saw calls must stay in
            // this order, because each one drops every notice before its match.
            Assert.False(_data.ConnectToSystem(File, true, 1000, string.Empty, new string[0], false).IsError);
            Assert.True(_recorder.Saw("system 1"));
            Assert.True(_recorder.Saw("Controller Active"));
            Assert.True(_recorder.Saw("status Connected to " + File));

            // The previous Saw consumed the first Active notice, so this one must wait for a new
            // notice caused by running the workspace file.
            Assert.False(_data.RunWorkspaceFile(File, false, false, 1000, "user", "password").IsError);
            Assert.True(_recorder.Saw("Controller Active"));
        }

        [Fact]
        public void AConnectToAMissingFileFailsAndReportsAGatewayError()
        {
            // Only the appended suffix differs from a valid connect call.
            Error error = _data.ConnectToSystem(File + ".missing", true, 1000, string.Empty, new string[0], false);

            Assert.Equal(new Error(VeriStandGatewayErrors.DataServiceFailed), error);
            Assert.True(_recorder.Saw("error " + (int)VeriStandGatewayErrors.DataServiceFailed));
            // The failed connect leaves the earlier deployment in place. The engine state stays 1,
            // the same value the system notice carries after a successful connect.
            Assert.False(_data.GetEngineState(out byte state, out string file, out string[] targets).IsError);
            Assert.Equal(1, state);
        }

        [Fact]
        public void DisconnectWithUndeployUndeploysAndCallsThenReportNotDeployed()
        {
            // The finally block redeploys even if an assertion fails, because later tests rely on
            // a deployed system with Controller active.
            try
            {
                Assert.False(_data.DisconnectFromSystem(string.Empty, true).IsError);
                Assert.True(_recorder.Saw("system 0"));
                Assert.False(_data.GetEngineState(out byte state, out string file, out string[] targets).IsError);
                Assert.Equal(0, state);

                var notDeployed = new Error(VeriStandGatewayErrors.NotDeployed);
                // With nothing deployed, every data, node, checksum, reconnect and alias call
                // returns the same NotDeployed error, and so does a second disconnect.
                Assert.Equal(notDeployed, _data.GetChannelValues(new[] { Level }, out DataArray[] values));
                Assert.Equal(notDeployed, _data.GetMultipleSystemNodesData(new[] { Level }, out NodeInfoType[] infos));
                Assert.Equal(notDeployed, _data.GetSystemDefinitionMD5Checksum(out string md5));
                Assert.Equal(notDeployed, _data.ReconnectToSystem("Controller", false, 1000, string.Empty));
                Assert.Equal(notDeployed, _data.GetAliasList(out string[] aliases, out string[] channels));
                Assert.Equal(notDeployed, _data.DisconnectFromSystem(string.Empty, true));
            }
            finally
            {
                // The result is not asserted here; the AssertState after the block checks that the
                // redeploy worked.
                _data.ConnectToSystem(File, true, 1000, string.Empty, new string[0], false);
            }
            AssertState("Controller", TargetState.Active);
        }

        [Fact]
        public void DisconnectWithoutUndeployLeavesTheTargetsUnconnected()
        {
            try
            {
                // The async variant returns no Error to check, so the test waits for the
                // Unconnected notice before querying the state.
                _data.AsyncDisconnectFromSystem(string.Empty, false);
                Assert.True(_recorder.Saw("Controller Unconnected"));
                AssertState("Controller", TargetState.Unconnected);
                // Running the workspace file reconnects the targets, which are still deployed.
                _data.RunWorkspaceFile(File, false, false, 1000, string.Empty, string.Empty);
                AssertState("Controller", TargetState.Active);

                // Stopping the workspace returns Controller to Unconnected, the same state that a
                // disconnect without undeploy leaves.
                Assert.False(_data.StopWorkspaceFile(string.Empty).IsError);
                AssertState("Controller", TargetState.Unconnected);
            }
            finally
            {
                _data.RunWorkspaceFile(File, false, false, 1000, string.Empty, string.Empty);
            }
        }

        [Fact]
        public void ALockedConnectionDisconnectsOnlyWithItsPassword()
        {
            try
            {
                // From the calls in this test, the first argument is the current password and the
                // second is the new one. The wrong-password calls below must fail and leave
                // Controller active.
                Assert.False(_data.LockConnection(string.Empty, "secret").IsError);
                Assert.Equal(new Error(VeriStandGatewayErrors.DataServiceFailed), _data.LockWorkspaceFile("wrong", "other"));
                Assert.Equal(new Error(VeriStandGatewayErrors.DataServiceFailed), _data.DisconnectFromSystem("wrong", false));
                AssertState("Controller", TargetState.Active);

                Assert.False(_data.DisconnectFromSystem("secret", false).IsError);
                AssertState("Controller", TargetState.Unconnected);
            }
            finally
            {
                // Resets the password to empty before reconnecting, so later tests can disconnect
                // with an empty password as the undeploy test does.
                _data.LockWorkspaceFile("secret", string.Empty);
                _data.RunWorkspaceFile(File, false, false, 1000, string.Empty, string.Empty);
            }
        }

        [Fact]
        public void ATargetDisconnectsAndReconnects()
        {
            try
            {
                // Disconnecting one target leaves the system deployed, so ReconnectToSystem with
                // the same target name can bring it back.
                Assert.False(_data.DisconnectTarget("Controller", false).IsError);
                Assert.True(_recorder.Saw("Controller Unconnected"));
                AssertState("Controller", TargetState.Unconnected);
            }
            finally
            {
                // Runs in finally so Controller is reconnected even if an assertion above fails.
                // The Active notice is awaited after the block.
                Assert.False(_data.ReconnectToSystem("Controller", false, 1000, string.Empty).IsError);
            }
            Assert.True(_recorder.Saw("Controller Active"));
            AssertState("Controller", TargetState.Active);
        }

        [Fact]
        public void UnknownAndDisabledTargetsAreRefused()
        {
            // Bench is part of the deployment, as the target-state test shows, yet it is refused
            // as disabled. A name absent from the deployment gives TargetNotFound, and so does a
            // restart for an unknown host.
            Assert.Equal(new Error(VeriStandGatewayErrors.DisabledTarget), _data.ReconnectToSystem("Bench", false, 1000, string.Empty));
            Assert.Equal(new Error(VeriStandGatewayErrors.TargetNotFound), _data.ReconnectToSystem("Nowhere", false, 1000, string.Empty));
            Assert.Equal(new Error(VeriStandGatewayErrors.TargetNotFound), _data.DisconnectTarget("Nowhere", false));
            Assert.Equal(new Error(VeriStandGatewayErrors.TargetNotFound), _data.GetTargetState("Nowhere", out byte state));
            Assert.Equal(new Error(VeriStandGatewayErrors.TargetNotFound), _data.RestartEngine("nohost", "Linux"));
        }

        [Fact]
        public void TheStatesOfTheEngineAndTargetsAndTheChecksumDescribeTheDeployment()
        {
            // Targets come back in deployment order, with parallel arrays of states and systems;
            // Bench reports Stopped.
            Assert.False(_data.GetTargetStates(out string[] targets, out TargetState[] states, out string[] systems).IsError);
            Assert.Equal(new[] { "Controller", "Bench" }, targets);
            Assert.Equal(new[] { TargetState.Active, TargetState.Stopped }, states);
            Assert.Equal(new[] { "Linux", "Linux" }, systems);
#pragma warning disable CS0618
            Assert.False(_data.GetEngineState(out byte state, out string workspace, out string file, out string ip).IsError);
#pragma warning restore CS0618
            Assert.Equal(File, file);
            Assert.Equal("localhost", ip);
            Assert.False(_data.GetSystemDefinitionMD5Checksum(out string md5).IsError);
            using (var hash = MD5.Create())
            {
                // The checksum is compared as lowercase hex without separators. For example,
                // BitConverter's "AB-CD" becomes "abcd".
                Assert.Equal(BitConverter.ToString(hash.ComputeHash(System.IO.File.ReadAllBytes(File))).Replace("-", "").ToLowerInvariant(), md5);
            }
        }

        [Fact]
        public void RestartEngineStopsAndStartsTheTargetAtTheAddress()
        {
            // A restart for the Controller's address produces the notices below in this order;
            // each Saw skips anything between them.
            Assert.False(_data.RestartEngine("localhost", "Linux").IsError);

            Assert.True(_recorder.Saw("system 0"));
            Assert.True(_recorder.Saw("Controller Starting"));
            Assert.True(_recorder.Saw("Controller Active"));
            Assert.True(_recorder.Saw("system 1"));
        }

        [Fact]
        public void ScalarsWrittenAreReadBackThroughPathsAndAliases()
        {
            // The write goes by path. The read then asks for the alias and the path in one call
            // and gets one value for each, in request order.
            Assert.False(_data.SetMultipleChannelValues(new[] { Level }, new[] { 4.5 }).IsError);

            Assert.False(_data.GetMultipleChannelValues(new[] { "TankLevel", Level }, out double[] values).IsError);
            Assert.Equal(new[] { 4.5, 4.5 }, values);
            Assert.False(_data.GetChannelValues(new[] { Level }, out DataArray[] arrays).IsError);
            // A scalar channel comes back with a null Dim and a one-element Value.
            Assert.Null(arrays[0].Dim);
            Assert.Equal(new[] { 4.5 }, arrays[0].Value);
        }

        [Fact]
        public void VectorsWrittenAreReadBackWithTheirDimensions()
        {
            // Four values fill the 2x2 Matrix. The read reports rows and cols separately and
            // returns the values in the order they were written.
            Assert.False(_data.SetChannelVectorValues(Matrix, new[] { 1.0, 2, 3, 4 }).IsError);
            Assert.False(_data.GetChannelVectorValues(Matrix, out uint rows, out uint cols, out double[] values).IsError);
            Assert.Equal(new uint[] { 2, 2 }, new[] { rows, cols });
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, values);

            var matrix = new DataArray { Dim = new uint[] { 2, 2 }, Value = new[] { 5.0, 6, 7, 8 } };
            // Scalar and matrix writes can mix in one call, and the scalar's DataArray needs no
            // Dim.
            Assert.False(_data.SetChannelValues(new[] { Level, Matrix }, new[] { new DataArray { Value = new[] { 9.0 } }, matrix }).IsError);
            Assert.False(_data.GetChannelValues(new[] { "TankLevel", Matrix }, out DataArray[] arrays).IsError);
            Assert.Equal(new[] { 9.0 }, arrays[0].Value);
            Assert.Equal(matrix.Value, arrays[1].Value);
            Assert.Equal(matrix.Dim, arrays[1].Dim);
        }

        [Fact]
        public void BadChannelsGiveTheirErrorsAndWriteNothing()
        {
            // Seeds Matrix with known values so the end of the test can show that the refused
            // writes changed nothing.
            _data.SetChannelVectorValues(Matrix, new[] { 1.0, 2, 3, 4 });

            // One bad path fails the whole call, yet the array is still filled position by
            // position: null for the bad path and a value for Level.
            Assert.Equal(new Error(VeriStandGatewayErrors.ChannelNotFound), _data.GetChannelValues(new[] { "Targets/Nowhere", Level }, out DataArray[] arrays));
            Assert.Null(arrays[0]);
            Assert.NotNull(arrays[1]);
            // Reads through an unmapped alias give UnmappedAlias, while a write to one gives a
            // different code, AliasNotMapped.
            Assert.Equal(new Error(VeriStandGatewayErrors.UnmappedAlias), _data.GetChannelVectorValues("Unmapped", out uint rows, out uint cols, out double[] values));
            Assert.Equal(new Error(VeriStandGatewayErrors.UnmappedAlias), _data.GetChannelVectorValues("PressureTrace", out rows, out cols, out values));
            Assert.Equal(new Error(VeriStandGatewayErrors.ChannelNotFound), _data.GetMultipleChannelValues(new[] { "Targets/Nowhere" }, out values));
            Assert.Equal(new Error(VeriStandGatewayErrors.AliasNotMapped), _data.SetMultipleChannelValues(new[] { "Unmapped" }, new[] { 1.0 }));
            Assert.Equal(new Error(VeriStandGatewayErrors.NoWritableChannels), _data.SetMultipleChannelValues(new[] { Pressure }, new[] { 1.0 }));
            // Size is checked against the channel's shape. Three values for a 2x2 channel fail,
            // and so does a 1x4 shape even though it carries the right count of four values.
            Assert.Equal(new Error(VeriStandGatewayErrors.IncorrectChannelSize), _data.SetChannelVectorValues(Matrix, new[] { 9.0, 9, 9 }));
            Assert.Equal(new Error(VeriStandGatewayErrors.IncorrectChannelSize), _data.SetChannelValues(new[] { Matrix }, new[] { new DataArray { Dim = new uint[] { 1, 4 }, Value = new[] { 9.0, 9, 9, 9 } } }));

            // Pressure still reads 0 and Matrix still holds the seeded values, showing that none
            // of the refused writes took effect.
            _data.GetMultipleChannelValues(new[] { Pressure }, out values);
            Assert.Equal(new[] { 0.0 }, values);
            _data.GetChannelVectorValues(Matrix, out rows, out cols, out values);
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, values);
        }

        [Fact]
        public void NodesAndAliasesAreListedAndDataOffsetsNameTheirChannels()
        {
            // A bad path does not fail the node query; its entry comes back with a null Name while
            // the others are filled. An alias reports itself as a channel under its Aliases/ path.
            Assert.False(_data.GetMultipleSystemNodesData(new[] { Matrix, "TankLevel", "Targets/Nowhere" }, out NodeInfoType[] infos).IsError);
            Assert.Equal(2u, infos[0].ChannelRowDimension);
            Assert.True(infos[1].IsChannel);
            Assert.Equal("Aliases/TankLevel", infos[1].FullPath);
            Assert.Null(infos[2].Name);

            Assert.False(_data.GetAliasList(out string[] aliases, out string[] channels).IsError);
            // The two lists are parallel, so the alias's index selects its channel.
            Assert.Equal(Level, channels[Array.IndexOf(aliases, "TankLevel")]);
            Assert.Contains("Unmapped", aliases);

            // These are the host-side callbacks, which map a target's data offsets to channel
            // names.
            var host = TestGateway.Instance.Factory.GetIDataServiceCallbacks();
            Assert.Equal(Pressure, host.LookupChannelNameFromId("Controller", 45));
            // An element of the matrix asked for first names no channel (the lookup throws), and
            // takes the matrix's name once the matrix's own offset was asked for.
            try
            {
                host.LookupChannelNameFromId("Controller", 43);
            }
            catch (NullReferenceException)
            {
            }
            Assert.Equal(Matrix, host.LookupChannelNameFromId("Controller", 41));
            Assert.Equal(Matrix, host.LookupChannelNameFromId("Controller", 43));
        }

        [Fact]
        public void TheDeployedRootHandedOverAgainKeepsItsTargetsAndTheirStates()
        {
            var engine = TestGateway.Instance.Engine;

            // Hands the already deployed root to the factory again, with a new compiler built from
            // it. The target list and Controller's state must be unaffected.
            TestGateway.Instance.Factory.SetSystemDefinitionLookupTable(engine.Root, new SystemStorageCompiler(engine.Root));

            Assert.False(_data.GetTargetStates(out string[] targets, out TargetState[] states, out string[] systems).IsError);
            Assert.Equal(new[] { "Controller", "Bench" }, targets);
            Assert.Equal(TargetState.Active, states[0]);
        }
    }
}

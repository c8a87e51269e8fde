/*
 * Tests the waveform streaming service through a duplex net.tcp client. Its callback deserializes
 * each pushed block's specification and records path, dt, offset and samples. A stream is
 * described by an array of WaveformStreamSpecification serialized with BinaryFormatter, pairing a
 * path with a condition object; blocks arrive only once a stream is both started and registered.
 * Samples are checked against the cosine and sine of the engine's frequency at the block's sample
 * index, so the offset must count samples from a common origin. Further tests cover start
 * counting, undeploying, dt lookups, data-type checks, refusals, a service hook that can refuse
 * starts, and foreign types in a specification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using NationalInstruments.VeriStand.Contracts.WaveformStreaming;
using NationalInstruments.VeriStand.ServerAPI.WaveformStreaming;
using NationalInstruments.VeriStand.SystemDefinitionAPI;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The waveform streaming service: streams of the engine's waveform samples pushed to registered clients.
    /// </summary>
    public class WaveformStreamingServiceTests
    {
        private const string Waveforms = "Targets/Controller/Waveforms/";
        /// <summary>
        /// Vibration and Pressure Trace are real (DBL) waveforms and Spectrum is complex (CDB), as
        /// the spec checks further down assert.
        /// </summary>
        private const string Vibration = Waveforms + "Vibration", Trace = Waveforms + "Pressure Trace", Spectrum = Waveforms + "Spectrum";

        /// <summary>A block of samples as a client receives it.</summary>
        private class Block
        {
            public string Path;
            public double Dt;
            public ulong Offset;
            /// <summary>
            /// Imaginary stays null for blocks of real streams.
            /// </summary>
            public double[] Real, Imaginary;
        }

        private class Callback : IWaveformStreamingServiceStatusCallback
        {
            /// <summary>
            /// Service callbacks add to this list while the test thread reads it, so every access
            /// takes the lock on it.
            /// </summary>
            public readonly List<Block> Blocks = new List<Block>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            /// <summary>
            /// The timestamp (seconds and fractions) is dropped; only dt, offset and samples are
            /// kept.
            /// </summary>
            public void NotifyDBLWaveformData(byte[] spec, long seconds, ulong fractions, double dt, ulong offset, double[] data) => Add(spec, dt, offset, data, null);
            public void NotifyCDBWaveformData(byte[] spec, long seconds, ulong fractions, double dt, ulong offset, double[] real, double[] imaginary) => Add(spec, dt, offset, real, imaginary);

            private void Add(byte[] spec, double dt, ulong offset, double[] real, double[] imaginary)
            {
                // Each push carries one serialized specification, unlike the arrays Specs sends,
                // so it is cast to a single object.
                var specification = (WaveformStreamSpecification)new BinaryFormatter().Deserialize(new MemoryStream(spec));
                lock (Blocks)
                {
                    Blocks.Add(new Block { Path = specification.WaveformPath, Dt = dt, Offset = offset, Real = real, Imaginary = imaginary });
                }
            }

            /// <summary>Waits for a block of a path, or gives null.</summary>
            public Block Wait(string path, int milliseconds = 3000)
            {
                // Polls every 20 ms until the deadline; it returns the first recorded block of the
                // path, even one that arrived before the call, so tests Drain before waiting for
                // silence.
                for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(20))
                {
                    lock (Blocks)
                    {
                        Block block = Blocks.FirstOrDefault(b => b.Path == path);
                        if (block != null)
                        {
                            return block;
                        }
                    }
                }
                return null;
            }

            /// <summary>Lets blocks under way arrive, then forgets every block.</summary>
            public void Drain()
            {
                // The half-second pause lets callbacks already in flight land before the list is
                // cleared, so a later null from Wait means no new block came.
                Thread.Sleep(500);
                lock (Blocks)
                {
                    Blocks.Clear();
                }
            }
        }

        private static byte[] Specs(object condition, params string[] paths)
        {
            var stream = new MemoryStream();
            // Every path gets its own specification sharing the one condition object, and the
            // whole array is sent in one call.
            new BinaryFormatter().Serialize(stream, paths.Select(p => new WaveformStreamSpecification(p, condition)).ToArray());
            return stream.ToArray();
        }

        /// <summary>
        /// Each call opens its own channel; pushes for that client reach only the given callback.
        /// </summary>
        private static IWaveformStreamingServices Client(Callback callback) => TestGateway.Client<IWaveformStreamingServices>("WaveformStreamingServer", callback);

        /// <summary>
        /// The error's text becomes the failure message.
        /// </summary>
        private static void AssertNoError(Error error) => Assert.False(error.IsError, error.ToString());

        private static double Expected(ulong k, double dt, bool imaginary = false)
        {
            // The phase is 2π·f·k·dt for global sample index k: with dt 0.01, offset 200 and i 3,
            // k is 203 and the phase is 2π·f·2.03.
            double phase = 2 * Math.PI * Gateway.WaveformEngine.Frequency * k * dt;
            // Cosine for the real part and sine for the imaginary part, so a complex sample is the
            // unit phasor at that phase.
            return imaginary ? Math.Sin(phase) : Math.Cos(phase);
        }

        [Fact]
        public void AStartedAndRegisteredStreamDeliversTheEnginesSamplesWithTheirDtUntilUnregistered()
        {
            var callback = new Callback();
            var waveforms = Client(callback);
            byte[] specs = Specs(new StreamAllData(), Trace);
            AssertNoError(waveforms.StartWaveformStreams(specs));
            try
            {
                AssertNoError(waveforms.RegisterForWaveformData(specs));
                Block block = callback.Wait(Trace);

                Assert.NotNull(block);
                Assert.Equal(0.01, block.Dt);
                Assert.NotEmpty(block.Real);
                // Each sample is compared at its global index offset + i, within 1e-9.
                Assert.Equal(block.Real.Select((v, i) => Expected(block.Offset + (ulong)i, 0.01)), block.Real, new Tolerance());

                AssertNoError(waveforms.UnregisterForWaveformData(specs));
                callback.Drain();
                Assert.Null(callback.Wait(Trace, 500));
                // After unregistering, no block arrives, and unregistering the same specs again
                // fails with UnknownCoreError.
                Assert.Equal(new Error(ErrorCode.UnknownCoreError), waveforms.UnregisterForWaveformData(specs));
            }
            finally
            {
                waveforms.StopWaveformStreams(specs);
            }
        }

        [Fact]
        public void AComplexStreamDeliversRealAndImaginaryParts()
        {
            var callback = new Callback();
            var waveforms = Client(callback);
            // Sixty seconds of stream outlasts the test, so blocks are still flowing when it
            // waits.
            byte[] specs = Specs(new StreamFirstNSeconds(60), Spectrum);
            AssertNoError(waveforms.StartWaveformStreams(specs));
            try
            {
                AssertNoError(waveforms.RegisterForWaveformData(specs));
                Block block = callback.Wait(Spectrum);

                Assert.NotNull(block);
                Assert.Equal(0.005, block.Dt);
                Assert.Equal(block.Real.Select((v, i) => Expected(block.Offset + (ulong)i, 0.005)), block.Real, new Tolerance());
                // Real.Select supplies only the indices; the imaginary part is compared with the
                // sine at the same indices.
                Assert.Equal(block.Real.Select((v, i) => Expected(block.Offset + (ulong)i, 0.005, true)), block.Imaginary, new Tolerance());
            }
            finally
            {
                waveforms.UnregisterForWaveformData(specs);
                waveforms.StopWaveformStreams(specs);
            }
        }

        [Fact]
        public void AStreamStartedTwiceStopsAtTheSecondStop()
        {
            var callback = new Callback();
            var waveforms = Client(callback);
            byte[] specs = Specs(new StreamNOfMSeconds(1, 1), Vibration);
            AssertNoError(waveforms.StartWaveformStreams(specs));
            // Starting the same stream twice makes it count two starts.
            AssertNoError(waveforms.StartWaveformStreams(specs));
            AssertNoError(waveforms.RegisterForWaveformData(specs));
            try
            {
                // After the first stop blocks keep arriving; only the second stop ends the stream.
                AssertNoError(waveforms.StopWaveformStreams(specs));
                callback.Drain();
                Assert.NotNull(callback.Wait(Vibration));

                AssertNoError(waveforms.StopWaveformStreams(specs));
                callback.Drain();
                Assert.Null(callback.Wait(Vibration, 500));
            }
            finally
            {
                waveforms.UnregisterForWaveformData(specs);
            }
        }

        [Fact]
        public void UndeployingClearsTheActiveStreams()
        {
            var callback = new Callback();
            var waveforms = Client(callback);
            var engine = TestGateway.Instance.Engine;
            string file = engine.FilePath;
            // The in-range condition passes on only samples between -0.5 and 0.5, as the block
            // check below asserts.
            byte[] specs = Specs(new StreamInRangeDBL(-0.5, 0.5), Trace);
            AssertNoError(waveforms.StartWaveformStreams(specs));
            AssertNoError(waveforms.RegisterForWaveformData(specs));
            try
            {
                // Redeploying drops the active streams: the registration alone brings no block
                // afterwards.
                engine.Undeploy();
                Assert.Null(engine.Deploy(file));
                callback.Drain();
                Assert.Null(callback.Wait(Trace, 500));

                // Only a new start brings blocks back, without registering again, so the
                // registration outlived the redeploy.
                AssertNoError(waveforms.StartWaveformStreams(specs));
                Block block = callback.Wait(Trace);
                Assert.NotNull(block);
                Assert.All(block.Real, v => Assert.InRange(v, -0.5, 0.5));
            }
            finally
            {
                // A null FilePath means no definition is deployed; redeploying keeps the engine
                // usable for later tests.
                if (engine.FilePath == null)
                {
                    engine.Deploy(file);
                }
                waveforms.UnregisterForWaveformData(specs);
                waveforms.StopWaveformStreams(specs);
            }
        }

        [Fact]
        public void EachDtIsPlacedAtItsOwnQueryWhateverThePathsForm()
        {
            var waveforms = Client(new Callback());

            AssertNoError(waveforms.GetWaveformDtValues(new[] { Spectrum, Vibration, Trace, Spectrum }, out double[] dt));
            // Results follow the query order, one per entry, and a path asked twice gets its dt
            // twice.
            Assert.Equal(new[] { 0.005, 0.001, 0.01, 0.005 }, dt);
            // A path without the leading "Targets/" resolves to the same waveform.
            AssertNoError(waveforms.GetWaveformDtValues(new[] { "Controller/Waveforms/Pressure Trace" }, out dt));
            Assert.Equal(new[] { 0.01 }, dt);
        }

        [Fact]
        public void TheSpecChecksAcceptTheirDataTypeOnly()
        {
            var waveforms = Client(new Callback());
            var mismatch = new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingDataTypeMismatchError);

            AssertNoError(waveforms.CheckDBLStreamSpecs(Specs(new StreamAllData(), Vibration, Trace)));
            AssertNoError(waveforms.CheckCDBStreamSpecs(Specs(new StreamAllData(), Spectrum)));
            // A single spec of the other data type fails the whole list.
            Assert.Equal(mismatch, waveforms.CheckDBLStreamSpecs(Specs(new StreamAllData(), Vibration, Spectrum)));
            Assert.Equal(mismatch, waveforms.CheckCDBStreamSpecs(Specs(new StreamAllData(), Trace)));
        }

        [Fact]
        public void AnUnknownPathAPathThatIsNoWaveformAndAnInRangeComplexStreamAreRefused()
        {
            var waveforms = Client(new Callback());
            var unknown = new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingPathDoesNotExist);
            var noWaveform = new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingWaveformMetaDataNotFoundError);

            Assert.Equal(unknown, waveforms.StartWaveformStreams(Specs(new StreamAllData(), Waveforms + "Nothing")));
            Assert.Equal(unknown, waveforms.GetWaveformDtValues(new[] { Waveforms + "Nothing" }, out double[] dt));
            // An existing channel that is no waveform gets a different error from a path that does
            // not exist.
            Assert.Equal(noWaveform, waveforms.RegisterForWaveformData(Specs(new StreamAllData(), "Targets/Controller/User Channels/Speed")));
            Assert.Equal(noWaveform, waveforms.GetWaveformDtValues(new[] { "Targets/Controller/User Channels/Speed" }, out dt));
            // An in-range condition is refused for a complex stream.
            Assert.Equal(new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingInvalidStreamCondition),
                waveforms.StartWaveformStreams(Specs(new StreamInRangeDBL(0, 1), Spectrum)));
        }

        [Fact]
        public void AStreamWhoseStartTheEngineRefusedStartsAtTheNextStart()
        {
            var waveforms = Client(new Callback());
            // Server-side event raised on each start or stop; handlers added here decide the
            // result the client gets.
            var service = TestGateway.Instance.Factory.GetIWaveformStreamingServiceCallbacks();
            byte[] specs = Specs(new StreamFirstNSeconds(30), Vibration);
            var refused = new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingPathDoesNotExist);
            DStartStopWaveformStreamSpecifications refuse = (streams, start) => refused;
            int starts = 0;
            // Counts only starts (start true), and lets them through.
            DStartStopWaveformStreamSpecifications count = (streams, start) => { starts += start ? 1 : 0; return Error.NoError; };

            service.EStartStopWaveformStreams += refuse;
            Error error = waveforms.StartWaveformStreams(specs);
            service.EStartStopWaveformStreams -= refuse;
            service.EStartStopWaveformStreams += count;
            try
            {
                Assert.Equal(refused, error);
                // The refused first start was not counted, so this start really starts the stream,
                // and the handler sees it exactly once.
                AssertNoError(waveforms.StartWaveformStreams(specs));
                Assert.Equal(1, starts);
            }
            finally
            {
                service.EStartStopWaveformStreams -= count;
                waveforms.StopWaveformStreams(specs);
            }
        }

        [Fact]
        public void ASpecificationHoldingAnotherTypeIsRefusedAndNothingOfItIsBuilt()
        {
            var waveforms = Client(new Callback());
            // Built is static and shared by every test, so the baseline is taken first.
            int built = Foreign.Built;

            Error error = waveforms.StartWaveformStreams(Specs(new Foreign(), Trace));

            Assert.Equal(new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingDeserializationError), error);
            // The gateway runs in this process, so an unchanged count shows the server built no
            // Foreign object while refusing the specification.
            Assert.Equal(built, Foreign.Built);
        }

        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;
            /// <summary>
            /// A constant hash keeps the hash consistent with an equality that only asks for
            /// closeness.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}

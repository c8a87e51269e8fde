/*
 * Checks the fault service against the data service: a channel faulted to a value must read that
 * value through a data client until the fault is cleared. Each test opens its own fault client,
 * but all of them read through the one shared data client. Every test that sets faults clears them
 * in a finally block. This matters because the last test expects an empty fault list.
 */
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The fault service: channels faulted to values, read through the data service, listed and cleared.
    /// </summary>
    public class FaultServiceTests
    {
        /// <summary>
        /// Channels that accept faults. Pressure is also reachable through the alias InletPressure.
        /// </summary>
        private const string Pressure = "Targets/Controller/Fault Channels/Pressure";
        private const string Flow = "Targets/Controller/Fault Channels/Flow";

        /// <summary>One data service client for these tests (each new client takes Mono's WCF a while).</summary>
        internal static readonly System.Lazy<IDataServices2> Data =
            new System.Lazy<IDataServices2>(() => TestGateway.Client<IDataServices2>("DataServer", new QuietCallback()));

        private static double ReadThroughDataService(string channel)
        {
            // Reads through the data service, not the fault service, so the test sees a fault the
            // way any client sees the channel.
            Error error = Data.Value.GetMultipleChannelValues(new[] { channel }, out double[] values);
            Assert.False(error.IsError, error.ToString());
            return values[0];
        }

        [Fact]
        public void AFaultedChannelReadsItsFaultValueUntilCleared()
        {
            var faults = TestGateway.Client<IFaultServices>("FaultServer", new QuietCallback());
            // The value before faulting is kept to show that clearing restores it.
            double before = ReadThroughDataService(Pressure);
            try
            {
                // A fault set through the alias is then read back under the channel's path.
                Assert.False(faults.SetFaultValue("InletPressure", 42.5).IsError);

                Assert.False(faults.GetFaultValue(Pressure, out bool faulted, out double value).IsError);
                Assert.True(faulted);
                Assert.Equal(42.5, value);
                Assert.Equal(42.5, ReadThroughDataService(Pressure));
            }
            finally
            {
                Assert.False(faults.ClearFault(Pressure).IsError);
            }
            // The call's result is unchecked; the assert below checks the flag.
            faults.GetFaultValue(Pressure, out bool still, out double _);
            Assert.False(still);
            Assert.Equal(before, ReadThroughDataService(Pressure));
        }

        [Fact]
        public void TheFaultListNamesFaultedChannelsByAliasAndClearingEmptiesIt()
        {
            var faults = TestGateway.Client<IFaultServices>("FaultServer", new QuietCallback());
            try
            {
                Assert.False(faults.SetMultipleFaults(new[] { Pressure, Flow }, new[] { 1.5, 2.5 }).IsError);

                // An alias is named by its path in the alias section, which the services accept as a name.
                Assert.False(faults.GetFaultList(out string[] channels, out double[] values).IsError);
                // Joining and sorting the pairs makes the check independent of list order.
                // Pressure appears under its alias path, and Flow under its own path.
                Assert.Equal(new[] { "Aliases/InletPressure:1.5", Flow + ":2.5" },
                    channels.Zip(values, (c, v) => c + ":" + v).OrderBy(s => s).ToArray());

                // Clearing by the alias path removes Pressure only; Flow stays faulted and still
                // reads its fault value.
                Assert.False(faults.ClearMultipleFaults(new[] { "Aliases/InletPressure" }).IsError);
                faults.GetFaultList(out channels, out values);
                Assert.Equal(new[] { Flow }, channels);
                Assert.Equal(2.5, ReadThroughDataService(Flow));
            }
            finally
            {
                // Clears everything even when an assertion above fails.
                Assert.False(faults.ClearAllFaults().IsError);
            }
            faults.GetFaultList(out string[] left, out double[] _);
            Assert.Empty(left);
        }

        [Fact]
        public void UnknownAndUnfaultableChannelsAreRefusedAndABadBatchFaultsNothing()
        {
            var faults = TestGateway.Client<IFaultServices>("FaultServer", new QuietCallback());

            // An unknown path fails at ID translation, while a known channel that cannot be
            // faulted gives NotFaultable.
            Assert.Equal((int)ErrorCode.VSFEErrorIDTranslationMissing, faults.SetFaultValue("Targets/Controller/Nowhere", 1).Code);
            Assert.Equal((int)ErrorCode.VSFEErrorChannelNotFaultable, faults.GetFaultValue("Targets/Controller/User Channels/Switch", out bool _, out double _).Code);
            // One unfaultable channel refuses the whole batch, so Pressure is not faulted either
            // and the list stays empty.
            Assert.Equal((int)ErrorCode.VSFEErrorChannelNotFaultable,
                faults.SetMultipleFaults(new[] { Pressure, "Targets/Controller/User Channels/Switch" }, new[] { 1.0, 2.0 }).Code);
            faults.GetFaultList(out string[] channels, out double[] _);
            Assert.Empty(channels);
        }
    }
}

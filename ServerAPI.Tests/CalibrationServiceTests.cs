/*
 * Tests of the first and second calibration interfaces on the Load channel. The channel is named
 * either by its node path or as "LoadCell". The channel's value is written through
 * FaultServiceTests' data client, and raw values are then read back to check how they follow the
 * scale. Updates pushed to a second-interface client collect in an Updates recorder. Every test
 * that sets a scale removes it in finally through the second interface, with remove set to true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SharedUtilities;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// Both calibration services: scales set and read back, raw values that follow them, updates pushed.
    /// </summary>
    public class CalibrationServiceTests
    {
        /// <summary>
        /// The scaled channel. The tests also reach it as "LoadCell" and expect the same
        /// calibration either way.
        /// </summary>
        private const string Load = "Targets/Controller/Calibration Channels/Load";
        /// <summary>
        /// A channel both interfaces refuse to scale.
        /// </summary>
        private const string Switch = "Targets/Controller/User Channels/Switch";

        /// <summary>Records the calibration updates pushed to a subscribed client.</summary>
        private class Updates : QuietCallback, ICalibrationServicesStatusCallback
        {
            /// <summary>
            /// Updates arrive on callback threads and wait here until Next takes them.
            /// </summary>
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

            public void OnCalibrationUpdate(string channel, double[] coefficients, bool remove)
            {
                // A null coefficient array becomes empty, so a removal records "LoadCell  True"
                // with two spaces.
                _received.Add(channel + " " + string.Join(",", coefficients ?? new double[0]) + " " + remove);
            }

            public string Next()
            {
                // Fails the test on the spot when no update comes within 10 s, instead of
                // returning null.
                Assert.True(_received.TryTake(out string update, TimeSpan.FromSeconds(10)), "no update pushed");
                return update;
            }
        }

        /// <summary>
        /// Compares raw values computed by inverting a polynomial, which need not be exact.
        /// </summary>
        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-9; }
            /// <summary>
            /// A constant hash sends every value to Equals, so the 1e-9 tolerance is not bypassed
            /// by differing hashes.
            /// </summary>
            public int GetHashCode(double value) { return 0; }
        }

        private static void WriteLoad(double value)
        {
            Assert.False(FaultServiceTests.Data.Value.SetMultipleChannelValues(new[] { Load }, new[] { value }).IsError);
        }

        [Fact]
        public void ACalibrationSetThroughAnAliasIsReadBackThroughTheNodePathAndPushed()
        {
            var calibration = TestGateway.Client<ICalibrationServices>("CalibrationServer", new QuietCallback());
            var updates = new Updates();
            var calibration2 = TestGateway.Client<ICalibrationServices2>("CalibrationServer2", updates);
            calibration2.SubscribeServiceClosingEvt();
            try
            {
                // Sets the scale through "LoadCell" with scale type 1, coefficients 1 and 2, type
                // 3, units 4, CJC type 5, CJC channel "CJC", offset 0.5 and scale 2.
                Assert.False(calibration.SetCalibration("LoadCell", 1, new[] { 1.0, 2.0 }, 3, 4, 5, "CJC", 0.5, 2).IsError);

                Error error = calibration.GetCalibration(Load, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units,
                    out ushort cjcType, out string cjc, out double offset, out double scale);
                Assert.False(error.IsError, error.ToString());
                // All eight values read back through the node path as they were set.
                Assert.Equal(new object[] { (ushort)1, new[] { 1.0, 2.0 }, (ushort)3, (ushort)4, (ushort)5, "CJC", 0.5, 2.0 },
                    new object[] { scaleType, coefficients, type, units, cjcType, cjc, offset, scale });
                // The host tells clients of the second interface of a calibration set through the first.
                Assert.Equal(Load + " 1,2 False", updates.Next());
            }
            finally
            {
                // Empty coefficients with remove set to true take the calibration off, so other
                // tests start unscaled.
                calibration2.SetCalibration(Load, new double[0], true);
                calibration2.UnsubscribeServiceClosingEvt();
            }
        }

        [Fact]
        public void RawValuesFollowTheCalibration()
        {
            var calibration = TestGateway.Client<ICalibrationServices>("CalibrationServer", new QuietCallback());
            var calibration2 = TestGateway.Client<ICalibrationServices2>("CalibrationServer2", new Updates());
            try
            {
                WriteLoad(7);
                // The value 7 is written first, then coefficients 1 and 2 are set. The raw value
                // is the x with 1 + 2·x = 7, that is 3.
                Assert.False(calibration.SetCalibration(Load, 0, new[] { 1.0, 2.0 }, 0, 0, 0, string.Empty, 0, 1).IsError);
                Assert.False(calibration.GetRawValues(new[] { "LoadCell" }, out double[] values).IsError);
                Assert.Equal(new[] { 3.0 }, values);

                WriteLoad(9);
                // With coefficients 0, 0 and 1 and the value 9, the raw value solves x² = 9. The
                // expected 3 is compared with the tolerance.
                Assert.False(calibration2.SetCalibration("LoadCell", new[] { 0.0, 0.0, 1.0 }, false).IsError);
                Assert.False(calibration2.GetRawValues(new[] { Load }, out values).IsError);
                Assert.Equal(new[] { 3.0 }, values, new Tolerance());
            }
            finally
            {
                calibration2.SetCalibration(Load, new double[0], true);
            }
        }

        [Fact]
        public void Calibration2SetsAndRemovesCoefficientsAndTellsSubscribers()
        {
            var updates = new Updates();
            var calibration2 = TestGateway.Client<ICalibrationServices2>("CalibrationServer2", updates);
            calibration2.SubscribeServiceClosingEvt();
            try
            {
                // Set through the second interface under "LoadCell". The update at 337 carries
                // that name as given, whereas the first interface's set in the first test pushed
                // the node path.
                Assert.False(calibration2.SetCalibration("LoadCell", new[] { 0.5, 4.0 }, false).IsError);
                Assert.False(calibration2.GetCalibration(Load, out double[] coefficients).IsError);
                Assert.Equal(new[] { 0.5, 4.0 }, coefficients);
                Assert.Equal("LoadCell 0.5,4 False", updates.Next());

                Assert.False(calibration2.SetCalibration("LoadCell", new double[0], true).IsError);
                calibration2.GetCalibration(Load, out coefficients);
                // After removal the channel reads back the identity coefficients 0 and 1, not an
                // empty array.
                Assert.Equal(new[] { 0.0, 1.0 }, coefficients);
                Assert.Equal("LoadCell  True", updates.Next());

                Assert.False(calibration2.IsUsingLegacyCalibration(out bool isLegacy).IsError);
                Assert.False(isLegacy);
            }
            finally
            {
                calibration2.UnsubscribeServiceClosingEvt();
            }
        }

        [Fact]
        public void UnknownAndUnscalableChannelsAreRefused()
        {
            var calibration = TestGateway.Client<ICalibrationServices>("CalibrationServer", new QuietCallback());
            var calibration2 = TestGateway.Client<ICalibrationServices2>("CalibrationServer2", new Updates());

            // The first interface answers with ServerResources codes, while the second uses
            // ErrorCode values.
            Assert.Equal((int)ServerResources.ServerError_CouldNotFindX, calibration.SetCalibration("Nowhere", 0, new[] { 0.0, 1.0 }, 0, 0, 0, "", 0, 1).Code);
            Assert.Equal((int)ServerResources.ServerError_ChannelNotScalable,
                calibration.GetCalibration(Switch, out ushort _, out double[] _, out ushort _, out ushort _, out ushort _, out string _, out double _, out double _).Code);
            // One unscalable channel in the list fails the whole GetRawValues call, even though
            // Load can be scaled.
            Assert.Equal((int)ServerResources.ServerError_ChannelNotScalable, calibration.GetRawValues(new[] { Load, Switch }, out double[] _).Code);
            Assert.Equal((int)ErrorCode.ChannelWasNotFound, calibration2.GetCalibration("Nowhere", out double[] _).Code);
            Assert.Equal((int)ErrorCode.ChannelNotScaled, calibration2.SetCalibration(Switch, new[] { 0.0, 1.0 }, false).Code);
        }
    }
}

/*
 * Tests of commands sent to the Echo Device through the custom device service, using the byte
 * overload and the string overload, each with a 1000 timeout. Each call to Client opens a new
 * client with a QuietCallback. The refusal test undeploys the shared engine and redeploys the
 * example definition in finally.
 */
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The custom device service: commands sent to a device of the system definition and its answers.
    /// </summary>
    public class CustomDeviceServiceTests
    {
        private const string Device = "Targets/Controller/Custom Devices/Echo Device";

        private static ICustomDeviceServices Client()
        {
            return TestGateway.Client<ICustomDeviceServices>("CustomDeviceServer", new QuietCallback());
        }

        [Fact]
        public void ABinaryCommandGetsTheDevicesAnswer()
        {
            // "Reverse" answers with the sent bytes in reverse order.
            Error error = Client().SendMessage(Device, "Reverse", new byte[] { 1, 2, 3 }, 1000, out byte[] response);

            Assert.False(error.IsError, error.ToString());
            Assert.Equal(new byte[] { 3, 2, 1 }, response);
        }

        [Fact]
        public void ATextCommandGetsTheDevicesAnswer()
        {
            Error error = Client().SendMessage(Device, "Echo", "hello", 1000, out string response);

            Assert.False(error.IsError, error.ToString());
            Assert.Equal("hello", response);
        }

        [Fact]
        public void UnknownDevicesAndCommandsAndAnUndeployedSystemAreRefused()
        {
            var devices = Client();
            // A user channel that is not a custom device gives VSFEErrorIDTranslationMissing.
            Assert.Equal((int)ErrorCode.VSFEErrorIDTranslationMissing, devices.SendMessage("Targets/Controller/User Channels/Speed", "Echo", "x", 1000, out string _).Code);
            // A command the device does not register gives FunctionNotRegisteredError.
            Assert.Equal((int)ErrorCode.FunctionNotRegisteredError, devices.SendMessage(Device, "Explode", new byte[0], 1000, out byte[] _).Code);

            var engine = TestGateway.Instance.Engine;
            engine.Undeploy();
            try
            {
                Assert.Equal((int)ErrorCode.ConfigNotDeployed, devices.SendMessage(Device, "Echo", "x", 1000, out string response).Code);
                // On failure the text response is an empty string, not null.
                Assert.Equal(string.Empty, response);
            }
            finally
            {
                // Redeploys the example definition, so later tests find the device again.
                Assert.Null(engine.Deploy(TestGateway.ExampleFile("SystemDefinition.xml")));
            }
        }
    }
}

// Stand-in for the vendor's custom device service contract (absent assembly): messages to custom devices.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Custom device service: sends a command with data to a device and returns its response.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface ICustomDeviceServices : IServiceStatusSubscription
    {
        /// <summary>Sends a binary message.</summary>
        [OperationContract(Name = "SendMessageByteArray")]
        Error SendMessage(string device_path, string command, byte[] data, uint timeout, out byte[] response);

        /// <summary>Sends a text message.</summary>
        [OperationContract]
        Error SendMessage(string device_path, string command, string data, uint timeout, out string response);
    }
}

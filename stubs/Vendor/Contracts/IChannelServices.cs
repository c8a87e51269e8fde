// Stand-in for the vendor's channel service contract (absent assembly): monitoring of channel values.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Channel service: the client registers channels whose value changes it is sent.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IChannelServiceStatusCallback))]
    public interface IChannelServices : IServiceStatusSubscription
    {
        /// <summary>Starts sending the channel's value changes to the caller.</summary>
        [OperationContract]
        Error RegisterChannelValueMonitor(string channelName);

        /// <summary>Stops sending the channel's value changes to the caller.</summary>
        [OperationContract]
        Error UnRegisterChannelValueMonitor(string channelName);
    }
}

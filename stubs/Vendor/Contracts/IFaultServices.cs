// Stand-in for the vendor's fault service contract (absent assembly): faulting channels to fixed values.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Fault service: sets, reads and clears channel faults.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IFaultServices : IServiceStatusSubscription
    {
        /// <summary>Faulted channels and their fault values.</summary>
        [OperationContract]
        Error GetFaultList(out string[] channels, out double[] values);

        /// <summary>Faults a channel to a value.</summary>
        [OperationContract]
        Error SetFaultValue(string channelName, double value);

        /// <summary>Whether a channel is faulted, and to what.</summary>
        [OperationContract]
        Error GetFaultValue(string channelName, out bool faulted, out double value);

        /// <summary>Clears a channel's fault.</summary>
        [OperationContract]
        Error ClearFault(string ChannelName);

        /// <summary>Clears every fault.</summary>
        [OperationContract]
        Error ClearAllFaults();

        /// <summary>Faults several channels.</summary>
        [OperationContract]
        Error SetMultipleFaults(string[] channelNames, double[] values);

        /// <summary>Clears several channels' faults.</summary>
        [OperationContract]
        Error ClearMultipleFaults(string[] channelNames);
    }
}

// Stand-in for the vendor's service status contracts (absent assembly): subscription to, and callbacks about, a service's life.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Operations every duplex service offers so a client can be told when the service closes.
    /// Base of the service contracts; their callback contracts derive from
    /// <see cref="IServiceStatusCallback"/>.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IServiceStatusSubscription
    {
        /// <summary>
        /// Registers the caller's callback channel for service status notifications.
        /// </summary>
        [OperationContract]
        void SubscribeServiceClosingEvt();

        /// <summary>
        /// Removes the caller's callback channel.
        /// </summary>
        [OperationContract]
        void UnsubscribeServiceClosingEvt();
    }

    /// <summary>
    /// Notifications about the service's life; base of every callback contract.
    /// </summary>
    public interface IServiceStatusCallback
    {
        /// <summary>
        /// Keeps the client's connection alive (sent periodically).
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void MaintainServiceConnection();

        /// <summary>
        /// Tells the client that the service is closing.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnServiceClosing();
    }
}

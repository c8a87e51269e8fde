using System.Collections.Generic;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    #region Server Service
    /// <summary>
    /// A interface to register and unregister for services from the server
    /// </summary>
    internal interface IServiceServerConnection : IServiceStatusSubscription
    {
        /// <summary>
        /// Gets or sets the service host configuration used by the server's service hosts
        /// </summary>
        ServiceConfiguration ServiceConfiguration
        {
            // Services registered through this connection use this configuration for their hosts.
            get;
            set;
        }

        /// <summary>
        /// Gets the server address for the connection
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Register the service and its implementation with the server connection
        /// </summary>
        /// <param name="serviceName">The name of the service being registered</param>
        /// <param name="uriPostfix">The URI postfix for the service uri</param>
        /// <param name="location">The location where the service exists from the client's perspective</param>
        /// <returns></returns>
        Error RegisterService(string serviceName, string uriPostfix, ServerServiceLocation location);

        /// <summary>
        /// The callbacks associated with the service
        /// </summary>
        IReadOnlyDictionary<string, IServiceStatusCallback> Callbacks { get; }

        /// <summary>
        /// Tell the callback to unregister the service
        /// </summary>
        Error UnregisterService();
    }
    #endregion
}

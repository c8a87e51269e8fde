/*
 * Hosts one shared instance of the derived service on a named-pipe endpoint and, for server and
 * project services, a TCP endpoint, using settings read once at construction. RegisterService
 * builds the base URIs for the chosen location, configures each binding from those settings, opens
 * the host, may publish the TCP port to the HTTP service locator, and prepares a 60-second
 * watchdog timer. Clients subscribe by WCF session ID to hear when the service closes, and the
 * watchdog pings each subscriber's callback, dropping those whose channel has faulted, aborted or
 * been disposed. UnRegisterService stops the watchdog, tells and clears subscribers, closes the
 * host and deletes any locator entry. _synchronize guards starting and stopping, while the
 * Callbacks dictionary is its own lock.
 */
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Timers;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Single instance mode is required because the ServiceHost is built from this object rather
    /// than from a type, so one object serves every client and every session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class ServerWCFBase<Type> : IServiceStatusSubscription
    {
        #region VARIABLES
        /// <summary>
        /// Port "0" asks for any free port. It is matched by string equality later to decide on
        /// unique listen URIs and on reading back the real port.
        /// </summary>
        private const string _dynamicPortNumber = "0";
        private ServiceHost _host;
        private bool _started;
        private object _synchronize;
        private System.Timers.Timer _watchdog;
        /// <summary>
        /// Keyed by WCF session ID, so each session holds at most one callback. Every read or write
        /// locks this dictionary.
        /// </summary>
        protected Dictionary<string, IServiceStatusCallback> Callbacks = new Dictionary<string, IServiceStatusCallback>();
        internal NationalInstruments.VeriStand.Contracts.ServiceConfiguration _configuration;
        /// <summary>
        /// Stays empty unless a publish to the locator succeeded. UnRegisterService deletes the
        /// locator entry only when this is set.
        /// </summary>
        private string _serviceLocatorServiceName = string.Empty;
        #endregion

        /// <summary>
        /// Configuration is read only here, so settings changed later are not seen by this
        /// instance.
        /// </summary>
        protected ServerWCFBase()
        {
            _started = false;
            _synchronize = new object();
            _configuration = new NationalInstruments.VeriStand.Contracts.ServiceConfiguration();
            _configuration.ReadConfiguration();
        }

        protected Error RegisterService(string serviceName, ServerServiceLocation location)
        {
            return RegisterService(serviceName, string.Empty, location);
        }

        /// <summary>
        /// Does nothing and returns NoError if already started. An address conflict comes back as a
        /// PortAddressInUse error, and any other failure is rethrown after cleanup. For a location
        /// matching none of the three cases, no URI is built.
        /// </summary>
        protected Error RegisterService(string serviceName, string uriPostfix, ServerServiceLocation location)
        {
            Error retVal = Error.NoError;
            string baseAddress = string.Empty;
            string portNumber = string.Empty;
            string port = string.Empty;
            bool bPublishServices = false;
            bool bServerServices = (location == ServerServiceLocation.ServerServices);
            bool bProjectServices = (location == ServerServiceLocation.ProjectServices);
            bool bModelReferenceWrapperServices = (location == ServerServiceLocation.ModelReferenceWrapperServices);
            lock (_synchronize)
            {
                if (_started == false)
                {
                    try
                    {
                        _started = false;
                        bool createPipeUri = false;
                        bool createTcpUri = false;

                        if (bServerServices)
                        {
                            baseAddress = _configuration.ServerURIBase;
                            portNumber = _configuration.ServerPortNumber.ToString();
                            createPipeUri = createTcpUri = true;
                        }
                        else if (bProjectServices)
                        {
                            baseAddress = _configuration.ProjectURIBase;
                            portNumber = _configuration.ProjectPortNumber.ToString();
                            createPipeUri = createTcpUri = true;
                        }
                        else if (bModelReferenceWrapperServices)
                        {
                            baseAddress = _configuration.MdlWrapURIBase;
                            portNumber = _configuration.MdlWrapPortNumber.ToString();
                            createPipeUri = true;
                            createTcpUri = false;
                        }


                        // Key used with the HTTP service locator, the base address followed by the
                        // service name, e.g. "/A/" + "Svc" gives "/A/Svc".
                        string serviceBasePath = baseAddress + serviceName;
                        List<Uri> hostUris = new List<Uri>();
                        int pipeBindingIndex = -1;
                        int tcpBindingIndex = -1;
                        // First create our uris for the service
                        if (createPipeUri)
                        {
                            Uri pipeEP = new Uri("net.pipe://localhost" + baseAddress);
                            if (string.IsNullOrEmpty(uriPostfix) == false)
                            {
                                pipeEP = new Uri(pipeEP, uriPostfix);
                            }
                            hostUris.Add(pipeEP);
                            // The recorded index is later used to pick this endpoint from the host
                            // description, which relies on endpoints being added in the same order
                            // as these URIs.
                            pipeBindingIndex = hostUris.Count - 1;
                        }

                        if (createTcpUri)
                        {
                            // Start cleaning
                            HttpServiceLocatorUtils.TryDeleteService(serviceBasePath);

                            // Publishing needs both a setting that asks for the locator and a
                            // reachable locator server. The delete above first removes any earlier
                            // entry under the same path.
                            bPublishServices = (_configuration.UseServiceLocatorForStaticPortNumbers || _configuration.UseDynamicPortNumbers)
                                && HttpServiceLocatorUtils.IsServerAvailable();

                            if (_configuration.UseDynamicPortNumbers)
                            {
                                // Use the wild card port
                                port = _dynamicPortNumber;
                            }
                            else
                            {
                                // Use the configuration file provided port number
                                port = portNumber;
                            }

                            Uri tcpEP = new Uri("net.tcp://localhost:" + port + baseAddress);
                            if (string.IsNullOrEmpty(uriPostfix) == false)
                            {
                                tcpEP = new Uri(tcpEP, uriPostfix);
                            }
                            hostUris.Add(tcpEP);
                            tcpBindingIndex = hostUris.Count - 1;
                        }

                        // Create a ServiceHost for the Server Type and provide the base address.
                        _host = new ServiceHost(this, hostUris.ToArray());

                        // TimeSpan.Parse throws on a malformed timeout string. That lands in the
                        // general catch, which aborts, unregisters and rethrows.
                        if (createPipeUri)
                        {
                            // Bind the pipe
                            var pipeBinding = new NetNamedPipeBinding();
                            pipeBinding.CloseTimeout = TimeSpan.Parse(_configuration.PipeBinding.CloseTimeout);
                            pipeBinding.OpenTimeout = TimeSpan.Parse(_configuration.PipeBinding.OpenTimeout);
                            pipeBinding.ReceiveTimeout = TimeSpan.Parse(_configuration.PipeBinding.ReceiveTimeout);
                            pipeBinding.SendTimeout = TimeSpan.Parse(_configuration.PipeBinding.SendTimeout);
                            pipeBinding.TransactionFlow = _configuration.PipeBinding.TransactionFlow;
                            pipeBinding.TransferMode = _configuration.PipeBinding.TransferMode;
                            pipeBinding.MaxBufferPoolSize = _configuration.PipeBinding.MaxBufferPoolSize;
                            pipeBinding.MaxBufferSize = _configuration.PipeBinding.MaxBufferSize;
                            pipeBinding.MaxConnections = _configuration.PipeBinding.MaxConnections;
                            pipeBinding.MaxReceivedMessageSize = _configuration.PipeBinding.MaxReceivedMessageSize;
                            _configuration.PipeBinding.ReaderQuotas.CopyTo(pipeBinding.ReaderQuotas);
                            // The endpoint address is the service name, resolved against the pipe
                            // base URI.
                            _host.AddServiceEndpoint(typeof(Type), pipeBinding, serviceName);

                            // Note:
                            // MaxItemsInObject property don't exist in the Named Pipe Binding to set them we need to iterate every operation and set the behavior
                            foreach (OperationDescription op in _host.Description.Endpoints[pipeBindingIndex].Contract.Operations)
                            {
                                // This runs after AddServiceEndpoint, since the operations exist
                                // only once the endpoint's contract description has been added.
                                op.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = _configuration.PipeBinding.MaxItemsInObjectGraph;
                            }
                        }

                        if (createTcpUri)
                        {
                            // Bind to the tcp protocol (for web)
                            var tcpBinding = new NetTcpBinding(SecurityMode.None);
                            tcpBinding.CloseTimeout = TimeSpan.Parse(_configuration.TcpBinding.CloseTimeout);
                            tcpBinding.OpenTimeout = TimeSpan.Parse(_configuration.TcpBinding.OpenTimeout);
                            tcpBinding.ReceiveTimeout = TimeSpan.Parse(_configuration.TcpBinding.ReceiveTimeout);
                            tcpBinding.SendTimeout = TimeSpan.Parse(_configuration.TcpBinding.SendTimeout);
                            tcpBinding.TransactionFlow = _configuration.TcpBinding.TransactionFlow;
                            tcpBinding.TransferMode = _configuration.TcpBinding.TransferMode;
                            tcpBinding.MaxBufferPoolSize = _configuration.TcpBinding.MaxBufferPoolSize;
                            tcpBinding.MaxBufferSize = _configuration.TcpBinding.MaxBufferSize;
                            tcpBinding.MaxConnections = _configuration.TcpBinding.MaxConnections;
                            tcpBinding.MaxReceivedMessageSize = _configuration.TcpBinding.MaxReceivedMessageSize;
                            _configuration.TcpBinding.ReaderQuotas.CopyTo(tcpBinding.ReaderQuotas);
                            tcpBinding.ListenBacklog = _configuration.TcpBinding.ListenBackLog;
                            tcpBinding.PortSharingEnabled = _configuration.TcpBinding.PortSharingEnabled;
                            var endPoint = _host.AddServiceEndpoint(typeof(Type), tcpBinding, serviceName);

                            if (port == _dynamicPortNumber)
                            {
                                // Unique listen mode lets WCF take a free port for the "0" address
                                // when the host opens.
                                endPoint.ListenUriMode = ListenUriMode.Unique;
                            }

                            // Note:
                            // MaxItemsInObject property don't exist in the Tcp Binding to set them we need to iterate every operation and set the behavior
                            foreach (OperationDescription op in _host.Description.Endpoints[tcpBindingIndex].Contract.Operations)
                            {
                                op.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = _configuration.TcpBinding.MaxItemsInObjectGraph;
                            }
                        }


                        // Open the ServiceHost to start listening on the configured addresses.
                        _host.Open();
                        // Set only after Open succeeds, so a failed open leaves the service marked
                        // as stopped and a later RegisterService may retry.
                        _started = true;

                        if (bPublishServices)
                        {
                            if (port == _dynamicPortNumber)
                            {
                                // Reads the port the listener actually got, e.g. 50123, and
                                // publishes it next to the configured "0". The index assumes
                                // channel dispatchers follow the same order as the endpoints.
                                port = _host.ChannelDispatchers[tcpBindingIndex].Listener.Uri.Port.ToString();
                                HttpServiceLocatorUtils.PublishService(serviceBasePath, _dynamicPortNumber, port);
                            }
                            else
                            {
                                // With a static port, the configured port is given for both
                                // values.
                                HttpServiceLocatorUtils.PublishService(serviceBasePath, port, port);
                            }

                            // Remembered so UnRegisterService can delete exactly this locator
                            // entry.
                            _serviceLocatorServiceName = serviceBasePath;
                        }

                        // Start a timer to cover our connections with life
                        _watchdog = new System.Timers.Timer(60000);
                        // Created disabled. The first subscriber turns it on and removing the last
                        // one turns it off, so with no clients it never ticks. AutoReset repeats
                        // the tick every 60 seconds.
                        _watchdog.Enabled = false;
                        _watchdog.Elapsed += new ElapsedEventHandler(Watchdog_Elapsed);
                        _watchdog.AutoReset = true;
                    }
                    catch (AddressAlreadyInUseException exception)
                    {
                        // The host that failed to open is faulted; abort it so it holds no listener.
                        _host.Abort();
                        // Only ServerServices is named "Gateway Services Server"; any other
                        // location is reported as "Project Server".
                        retVal = new Error(ErrorCodes.PortAddressInUse, string.Format("Port address conflict in the {0}. {1}", bServerServices ? "Gateway Services Server" : "Project Server", exception.Message));
                    }
                    catch (Exception ex)
                    {
                        // _host can still be null if the failure came before the host was built,
                        // such as from a bad URI. UnRegisterService re-enters _synchronize, which
                        // the same thread may do.
                        _host?.Abort();
                        UnRegisterService();
                        throw ex;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Runs on a timer thread, so it locks Callbacks. Failed sessions are gathered first and
        /// removed after the loop because the dictionary cannot change while being enumerated.
        /// </summary>
        private void Watchdog_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<string> sessionToDelete = new List<string>();
            lock (Callbacks)
            {
                foreach (KeyValuePair<string, IServiceStatusCallback> item in Callbacks)
                {
                    try
                    {
                        // A ping sent from service to client; the client's channel error decides
                        // whether the session is dropped.
                        item.Value.MaintainServiceConnection();
                    }
                    catch (CommunicationObjectFaultedException)
                    {
                        sessionToDelete.Add(item.Key);
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        sessionToDelete.Add(item.Key);
                    }
                    catch (ObjectDisposedException)
                    {
                        sessionToDelete.Add(item.Key);
                    }
                    catch (Exception)
                    {
                    }
                }

                foreach (string session in sessionToDelete)
                {
                    // RemoveClientCallback takes the Callbacks lock again on the same thread,
                    // which Monitor allows. It may also disable the timer when no callbacks
                    // remain.
                    RemoveClientCallback(session);
                }
            }
        }

        /// <summary>
        /// Notifies the subscribed clients and closes the service host.
        /// </summary>
        protected Error UnRegisterService()
        {
            // The watchdog is stopped first so no tick runs against the callbacks about to be
            // cleared.
            if (_watchdog != null)
            {
                _watchdog.Enabled = false;
                _watchdog.Dispose();
                // A new watchdog is made when the service is registered again.
                _watchdog = null;
            }

            lock (Callbacks)
            {
                foreach (KeyValuePair<string, IServiceStatusCallback> item in Callbacks)
                {
                    try
                    {
                        // Each client is told on its own; a failure from one dead client does not
                        // stop the others from being told.
                        item.Value.OnServiceClosing();
                    }
                    catch (Exception)
                    {
                    }
                }
                // Cleared before closing the host, so later pings and removals find nothing.
                Callbacks.Clear();
            }

            lock (_synchronize)
            {
                if (_started == true)
                {
                    try
                    {
                        // A graceful close gets ten seconds, and communication or timeout failures
                        // fall back to Abort so the listeners are released.
                        _host.Close(TimeSpan.FromSeconds(10));
                    }
                    catch (CommunicationException)
                    {
                        _host.Abort();
                    }
                    catch (TimeoutException)
                    {
                        _host.Abort();
                    }

                    _started = false;
                }
                // Runs whether or not the host was started, so a locator entry published before a
                // failure is still removed.
                if (string.IsNullOrEmpty(_serviceLocatorServiceName) == false)
                {
                    HttpServiceLocatorUtils.TryDeleteService(_serviceLocatorServiceName);
                }
            }
            // Returns NoError whenever it completes; exceptions other than the two caught ones
            // propagate.
            return Error.NoError;
        }

        #region IServiceStatusSubscription Members

        /// <summary>
        /// Must be called inside a WCF operation on a sessionful channel, since it reads the
        /// session ID and callback channel from OperationContext.Current. A second call from the
        /// same session keeps the first callback.
        /// </summary>
        public void SubscribeServiceClosingEvt()
        {
            lock (Callbacks)
            {
                string sessionId = OperationContext.Current.SessionId;

                if (Callbacks.ContainsKey(sessionId) == false)
                {
                    Callbacks.Add(sessionId, OperationContext.Current.GetCallbackChannel<IServiceStatusCallback>());
                }
                // _watchdog is null before registration and after unregistration, so subscribing
                // then does not start pings.
                if (_watchdog != null)
                {
                    _watchdog.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Safe to call again or without a prior subscription, since removal checks for the key.
        /// </summary>
        public void UnsubscribeServiceClosingEvt()
        {
            string sessionId = OperationContext.Current.SessionId;
            RemoveClientCallback(sessionId);
        }

        /// <summary>
        /// Shared by unsubscribe and the watchdog. Turning the timer off at zero subscribers stops
        /// idle pings until someone subscribes again.
        /// </summary>
        private void RemoveClientCallback(string sessionId)
        {
            lock (Callbacks)
            {
                if (Callbacks.ContainsKey(sessionId))
                {
                    Callbacks.Remove(sessionId);
                }

                // Stop the watchdog if we don't have any connection left
                if (Callbacks.Count == 0 && _watchdog != null)
                {
                    _watchdog.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Maintains the service connection because no data has been sent "to the service" in over 60 seconds.
        /// </summary>
        public void MaintainServiceConnection()
        {
            // This method is intentionally left blank
            // The purpose of this callback is to verify that the channel is still open from the Service>>Client.
            // Since data is normally driven Client>>Service this keeps the connection alive when no
            // data is being transferred Client>>Service within 60 sec.
        }

        #endregion
    }
}

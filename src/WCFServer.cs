using System;
using System.Collections.Generic;
using System.Timers;
using WCF = System.ServiceModel;
using System.ServiceModel.Channels;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;
using NationalInstruments.VeriStand.ServerAPI.Implementation.Utility;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Represents a wrapper class for WCF functionalities.
    /// </summary>
    internal sealed class WCFServer<T> : IServiceStatusSubscription, IServiceServerConnection
    {
        /// <summary>
        /// Port "0" in a net.tcp URI lets the OS pick a free port at Open. The string is also
        /// compared against usedPortNumber later to tell dynamic mode apart.
        /// </summary>
        private const string DynamicPortNumber = "0";
        /// <summary>
        /// Only dynamic ports are retried; a fixed port would just fail the same way again.
        /// </summary>
        private const int MaxHostStartRetriesForDynamicPort = 10;

        private object _serviceInstance;
        private WCF.ServiceHost _host;
        private bool _started;
        private object _synchronize;

        /// <summary>
        /// WatchDog Timer used to try to send events to subscribers to verify the
        /// connection is still alive.
        /// </summary>
        private Timer _watchdog = null;

        /// <summary>
        /// This object stores the service configuration
        /// </summary>
        public NationalInstruments.VeriStand.Contracts.ServiceConfiguration ServiceConfiguration { get; set; } = NationalInstruments.VeriStand.Contracts.ServiceConfiguration.Singleton;

        /// <summary>
        /// Holds list of subscribers.  Those subscribers wanting to be notified
        /// of someone closing a service connection.
        /// </summary>
        private Dictionary<string, IServiceStatusCallback> _callbacks = new Dictionary<string, IServiceStatusCallback>();
        private string _serviceLocatorServiceName = string.Empty;

        /// <summary>
        /// Create a new instance of <see cref="WCFServer{T}"/> class based on the specified service instance
        /// </summary>
        public WCFServer(object serviceInstance)
        {
            this._serviceInstance = serviceInstance;
            this._started = false;
            this._synchronize = new object();
        }

        /// <summary>
        /// Register a WCF service on TCP and pipe so that the server could be discovered and used.
        /// </summary>
        public Error RegisterService(string serviceName, string uriPostfix, ServerServiceLocation location)
        {
            lock (this._synchronize)
            {
                Error retVal = Error.NoError;
                // Dynamic ports give 10 attempts in all, and a fixed port gives 1, so the first
                // failure is rethrown.
                int hostStartMaxRetries = ServiceConfiguration.UseDynamicPortNumbers ? MaxHostStartRetriesForDynamicPort : 1;
                int retryCount = 0;

                while (true)
                {
                    try
                    {
                        // A port conflict reported as AddressAlreadyInUseException comes back as
                        // an Error value, not an exception, so it never reaches the retry below.
                        retVal = this.RegisterServiceOnce(serviceName, uriPostfix, location);
                        break;
                    }
                    catch (WCF.CommunicationException ex)
                    {
                        bool retry = false;

                        // On Linux the port might already be used (no SocketException on Windows; https://github.com/dotnet/corefx/issues/10373)
                        if (ex.InnerException is System.Net.Sockets.SocketException && ((System.Net.Sockets.SocketException)ex.InnerException).ErrorCode == SocketErrorCodes.WSAEACCES)
                        {
                            // With 10 attempts, retryCount 0 to 8 may retry and retryCount 9
                            // rethrows, which makes exactly 10 tries.
                            retry = retryCount < hostStartMaxRetries - 1;
                        }

                        if (!retry)
                        {
                            // A bare throw keeps the original stack trace for the caller.
                            throw;
                        }
                    }

                    retryCount++;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Register a WCF service on TCP and pipe so that the server could be discovered and used. 
        /// This method will be invoked in the while(true) loop of the RegisterService method, which gets
        /// interrupted if the service port is already in use, but might retry to get a new unused port. 
        /// </summary>
        private Error RegisterServiceOnce(string serviceName, string uriPostfix, ServerServiceLocation location)
        {
            Error retVal = Error.NoError;

            string serviceURIBase = string.Empty;
            string servicePortNumber = string.Empty;
            string usedPortNumber = string.Empty;
            bool publicServiceViaHttpServiceLocator = false;

            bool isServerService = location == ServerServiceLocation.VeriStandServer;
            bool isProjectService = location == ServerServiceLocation.VeriStandProject;
            bool isMdlWrapService = location == ServerServiceLocation.VeriStandMdlWrap;

            NationalInstruments.VeriStand.Contracts.ServiceConfiguration currentConfiguration = this.ServiceConfiguration;

            // Once the host is running, a further registration does nothing and returns NoError.
            if (!this._started)
            {
                try
                {
                    this._started = false;
                    bool publicPipe = false;
                    bool publicTCP = false;

                    if (isServerService)
                    {
                        serviceURIBase = currentConfiguration.ServerURIBase;
                        servicePortNumber = currentConfiguration.ServerPortNumber.ToString();
                        publicPipe = publicTCP = true;
                    }
                    else if (isProjectService)
                    {
                        serviceURIBase = currentConfiguration.ProjectURIBase;
                        servicePortNumber = currentConfiguration.ProjectPortNumber.ToString();
                        publicPipe = publicTCP = true;
                    }
                    else if (isMdlWrapService)
                    {
                        serviceURIBase = currentConfiguration.MdlWrapURIBase;
                        servicePortNumber = currentConfiguration.MdlWrapPortNumber.ToString();
                        publicPipe = true;
                        publicTCP = false; //do not publicize the service; this is for CalModel64.dll (MDL Wrapper) internal use only!
                    }

                    // The service locator entry is keyed by this name, both for deletion and for
                    // publishing.
                    string fullServiceName = serviceURIBase + serviceName;

                    List<Uri> listBaseAddresses = new List<Uri>();
                    int indexBasePipe = -1;
                    int indexBaseTcp = -1;

                    if (publicPipe)
                    {
                        //pipe binding for local, inproc connection
                        Uri basePipeAddress = new Uri("net.pipe://localhost" + serviceURIBase);

                        if (!string.IsNullOrEmpty(uriPostfix))
                        {
                            basePipeAddress = new Uri(basePipeAddress, uriPostfix);
                        }

                        listBaseAddresses.Add(basePipeAddress);
                        // Host endpoints are later looked up by this index. It matches only
                        // because the pipe endpoint is also added before the TCP one, so keep that
                        // order.
                        indexBasePipe = listBaseAddresses.Count - 1;
                    }

                    if (publicTCP)
                    {
                        //TCP binding, for all local and remtoe connections
                        HttpServiceLocatorUtils.TryDeleteService(fullServiceName);

                        // Publishing also needs a reachable locator server. Without one, a dynamic
                        // port is opened but not advertised.
                        publicServiceViaHttpServiceLocator = (currentConfiguration.UseServiceLocatorForStaticPortNumbers || currentConfiguration.UseDynamicPortNumbers)
                            && HttpServiceLocatorUtils.IsServerAvailable();

                        if (currentConfiguration.UseDynamicPortNumbers)
                        {
                            usedPortNumber = WCFServer<T>.DynamicPortNumber;
                        }
                        else
                        {
                            usedPortNumber = servicePortNumber;
                        }

                        Uri baseTcpAddress = new Uri("net.tcp://localhost:" + usedPortNumber + serviceURIBase);
                        if (!string.IsNullOrEmpty(uriPostfix))
                        {
                            baseTcpAddress = new Uri(baseTcpAddress, uriPostfix);
                        }

                        listBaseAddresses.Add(baseTcpAddress);
                        indexBaseTcp = listBaseAddresses.Count - 1;
                    }
                    // Passing an instance means this one object serves every call on every
                    // endpoint.
                    _host = new WCF.ServiceHost(this._serviceInstance, listBaseAddresses.ToArray());

                    if (publicPipe)
                    {
                        //open the pipe server
                        WCF.NetNamedPipeBinding pipeBinding = new WCF.NetNamedPipeBinding();
                        // A malformed timeout string makes TimeSpan.Parse throw here. That lands
                        // in the general catch below and, not being a CommunicationException, is
                        // never retried.
                        pipeBinding.CloseTimeout = TimeSpan.Parse(currentConfiguration.PipeBinding.CloseTimeout);
                        pipeBinding.OpenTimeout = TimeSpan.Parse(currentConfiguration.PipeBinding.OpenTimeout);
                        pipeBinding.ReceiveTimeout = TimeSpan.Parse(currentConfiguration.PipeBinding.ReceiveTimeout);
                        pipeBinding.SendTimeout = TimeSpan.Parse(currentConfiguration.PipeBinding.SendTimeout);
                        pipeBinding.TransactionFlow = currentConfiguration.PipeBinding.TransactionFlow;
                        pipeBinding.TransferMode = currentConfiguration.PipeBinding.TransferMode;
                        pipeBinding.MaxBufferPoolSize = currentConfiguration.PipeBinding.MaxBufferPoolSize;
                        pipeBinding.MaxBufferSize = currentConfiguration.PipeBinding.MaxBufferSize;
                        pipeBinding.MaxConnections = currentConfiguration.PipeBinding.MaxConnections;
                        pipeBinding.MaxReceivedMessageSize = currentConfiguration.PipeBinding.MaxReceivedMessageSize;
                        currentConfiguration.PipeBinding.ReaderQuotas.CopyTo(pipeBinding.ReaderQuotas);

                        // The relative name "serviceName" is resolved against the base address
                        // whose scheme matches this binding.
                        _host.AddServiceEndpoint(typeof(T), pipeBinding, serviceName);
                        foreach (var operation in _host.Description.Endpoints[indexBasePipe].Contract.Operations)
                        {
                            // The behavior is added first when absent, so the Find on the next
                            // line never returns null.
                            if (operation.Behaviors.Find<WCF.Description.DataContractSerializerOperationBehavior>() == null) operation.Behaviors.Add(new WCF.Description.DataContractSerializerOperationBehavior(operation));
                            operation.Behaviors.Find<WCF.Description.DataContractSerializerOperationBehavior>()
                                .MaxItemsInObjectGraph = currentConfiguration.PipeBinding.MaxItemsInObjectGraph;
                        }
                    }

                    if (publicTCP)
                    {
                        //open the main service server
                        WCF.NetTcpBinding tcpBinding = new WCF.NetTcpBinding(WCF.SecurityMode.None);
                        tcpBinding.CloseTimeout = TimeSpan.Parse(currentConfiguration.TcpBinding.CloseTimeout);
                        tcpBinding.OpenTimeout = TimeSpan.Parse(currentConfiguration.TcpBinding.OpenTimeout);
                        tcpBinding.ReceiveTimeout = TimeSpan.Parse(currentConfiguration.TcpBinding.ReceiveTimeout);
                        tcpBinding.SendTimeout = TimeSpan.Parse(currentConfiguration.TcpBinding.SendTimeout);
                        tcpBinding.TransactionFlow = currentConfiguration.TcpBinding.TransactionFlow;
                        tcpBinding.TransferMode = currentConfiguration.TcpBinding.TransferMode;
                        tcpBinding.MaxBufferPoolSize = currentConfiguration.TcpBinding.MaxBufferPoolSize;
                        tcpBinding.MaxBufferSize = currentConfiguration.TcpBinding.MaxBufferSize;
                        tcpBinding.MaxConnections = currentConfiguration.TcpBinding.MaxConnections;
                        tcpBinding.MaxReceivedMessageSize = currentConfiguration.TcpBinding.MaxReceivedMessageSize;
                        currentConfiguration.TcpBinding.ReaderQuotas.CopyTo(tcpBinding.ReaderQuotas);

                        tcpBinding.ListenBacklog = currentConfiguration.TcpBinding.ListenBackLog;
                        tcpBinding.PortSharingEnabled = currentConfiguration.TcpBinding.PortSharingEnabled;

                        WCF.Description.ServiceEndpoint endpoint = _host.AddServiceEndpoint(typeof(T), tcpBinding, serviceName);

                        if (usedPortNumber == WCFServer<T>.DynamicPortNumber)
                        {
                            // Unique listen mode together with port 0 is what lets WCF take an
                            // OS-assigned port instead of binding port 0.
                            endpoint.ListenUriMode = WCF.Description.ListenUriMode.Unique;
                        }

                        foreach (var operation in _host.Description.Endpoints[indexBaseTcp].Contract.Operations)
                        {
                            if (operation.Behaviors.Find<WCF.Description.DataContractSerializerOperationBehavior>() == null) operation.Behaviors.Add(new WCF.Description.DataContractSerializerOperationBehavior(operation));
                            operation.Behaviors.Find<WCF.Description.DataContractSerializerOperationBehavior>()
                                .MaxItemsInObjectGraph = currentConfiguration.TcpBinding.MaxItemsInObjectGraph;
                        }
                    }

                    // Listeners bind here, so port conflicts surface on this call. _started is set
                    // only after Open succeeds.
                    _host.Open();
                    this._started = true;

                    if (publicServiceViaHttpServiceLocator)
                    {
                        if (usedPortNumber == WCFServer<T>.DynamicPortNumber)
                        {
                            // The real port is known only after Open; before it the URI still
                            // holds 0. This lookup relies on dispatcher order matching endpoint
                            // order.
                            usedPortNumber = _host.ChannelDispatchers[indexBaseTcp].Listener.Uri.Port.ToString();
                            // If it's a dynamic port, then we need to publish both static and dynamic ports in the service locator
                            // The static port is just used to locate the dynamic port number.
                            HttpServiceLocatorUtils.PublishService(fullServiceName, WCFServer<T>.DynamicPortNumber, usedPortNumber);
                        }
                        else
                        {
                            HttpServiceLocatorUtils.PublishService(fullServiceName, usedPortNumber, usedPortNumber);
                        }

                        // Recorded only when something was published, so UnregisterService deletes
                        // only locator entries this host created.
                        _serviceLocatorServiceName = fullServiceName;
                    }

                    // The watchdog pings subscribers every 60000 ms (one minute). It starts
                    // disabled and is switched on by the first subscription.
                    _watchdog = new Timer(60000);
                    _watchdog.Enabled = false;
                    _watchdog.Elapsed += Watchdog_Elapsed;
                    _watchdog.AutoReset = true;
                }
                catch (WCF.AddressAlreadyInUseException e)
                {
                    // The host that failed to open is faulted; abort it so it holds no listener.
                    _host.Abort();
                    // Returned instead of thrown, so RegisterService ends without retrying. Any
                    // location other than the server service is named "Project Server" in the
                    // message.
                    retVal = new NationalInstruments.VeriStand.Error(ErrorCode.ConfigurationBasedPortAlreadyInUse, String.Format("Port address conflict in the {0}. {1}", ((isServerService) ? "Gateway Services Server" : "Project Server"), e.Message));
                }
                catch (Exception e)
                {
                    // _host can still be null if the failure came before it was built.
                    // UnregisterService also drops subscribers and any locator entry before the
                    // rethrow lets RegisterService decide on a retry.
                    _host?.Abort();
                    UnregisterService();
                    throw e;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Hanldes the watchdog timer's Elapsed event.  If there are any subscribers still
        /// subscried, it will do a call back to determine if the client is still connected.
        /// Those that are not connected will be removed.
        /// </summary>
        private void Watchdog_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Callbacks is the same object as _callbacks, and every path that changes the
            // dictionary locks on it.
            lock (Callbacks)
            {
                List<string> cleanupList = new List<string>();
                foreach (KeyValuePair<string, IServiceStatusCallback> keyValuePair in Callbacks)
                {
                    try
                    {
                        keyValuePair.Value.MaintainServiceConnection();
                    }
                    catch (WCF.CommunicationObjectFaultedException)
                    {
                        // A faulted, aborted or disposed callback channel cannot recover, so that
                        // client is dropped.
                        cleanupList.Add(keyValuePair.Key);
                    }
                    catch (WCF.CommunicationObjectAbortedException)
                    {
                        cleanupList.Add(keyValuePair.Key);
                    }
                    catch (ObjectDisposedException)
                    {
                        cleanupList.Add(keyValuePair.Key);
                    }
                    catch (Exception)
                    {
                        // Not testing for WCF.CommunicationException as this is going to 
                        // throw if there is no one to talk with and we want to leave 
                        // the client connected for a while to give it a chance to reconnect
                        // if it just temperarily lost the connection.
                        //
                        // We don't want this thread to crash either so just keep trying.
                    }
                }

                // Removal waits until after enumeration, because changing the dictionary inside
                // the foreach would throw. The nested lock in RemoveClientCallback re-enters the
                // monitor already held.
                foreach (string clientKey in cleanupList)
                {
                    RemoveClientCallback(clientKey);
                }
            }
        }

        /// <summary>
        /// The read only property returning the list of callbacks
        /// </summary>
        public IReadOnlyDictionary<string, IServiceStatusCallback> Callbacks
        {
            get
            {
                return this._callbacks;
            }
        }

        /// <summary>
        /// Closes the service channel, called from client side.
        /// </summary>
        public Error UnregisterService()
        {
            if (_watchdog != null)
            {
                // The timer is stopped before subscribers are notified and cleared, so no ping
                // runs against clients that are being dropped.
                _watchdog.Enabled = false;
                _watchdog.Dispose();
                // A new watchdog is made when the service is registered again.
                _watchdog = null;
            }

            // Inform subscribers that the services are closing
            lock (Callbacks)
            {
                foreach (KeyValuePair<string, IServiceStatusCallback> keyValuePair in Callbacks)
                {
                    try
                    {
                        // Subscribers are told before the host closes, while their callback
                        // channels can still carry the call.
                        keyValuePair.Value.OnServiceClosing();
                    }
                    catch (Exception)
                    {
                        // We do not care if the callback fails as we are closing down all the services.
                        continue;
                    }
                }

                _callbacks.Clear();
            }

            lock (this._synchronize)
            {
                if (this._started)
                {
                    try
                    {
                        // A graceful close gets 10 seconds; if it fails or times out, the host is
                        // aborted instead.
                        this._host.Close(TimeSpan.FromSeconds(10));
                    }
                    // Abort() was not specific enough. Timeout exceptions were being thrown durring our tests for single threaded builds of the server.
                    // We saw no problems with closing by aborting the session if we could not close through the host.
                    catch (WCF.CommunicationException)
                    {
                        this._host.Abort();
                    }
                    catch (TimeoutException)
                    {
                        this._host.Abort();
                    }

                    // Cleared even after an abort, so a later RegisterService builds a fresh host.
                    this._started = false;
                }

                if (!string.IsNullOrEmpty(this._serviceLocatorServiceName))
                {
                    HttpServiceLocatorUtils.TryDeleteService(this._serviceLocatorServiceName);
                }
            }

            // The service client (caller) is closing the connect so this caller
            // can simply exit.
            return Error.NoError;
        }

        /// <summary>
        /// Gets the address in the current thread's execution context.
        /// </summary>
        public string Address
        {
            get
            {
                // OperationContext.Current exists only while a service operation runs, so this
                // property is valid only inside one.
                if (WCF.OperationContext.Current.Channel.LocalAddress.Uri.Scheme == Uri.UriSchemeNetTcp)
                {
                    return (WCF.OperationContext.Current.IncomingMessageProperties[WCF.Channels.RemoteEndpointMessageProperty.Name] as WCF.Channels.RemoteEndpointMessageProperty).Address;
                }
                else
                {
                    // Pipe connections are always local, so no remote address is looked up for
                    // them.
                    return "localhost";
                }
            }
        }

        /// <summary>
        /// Subscribe to be notified when the service is closing.
        /// </summary>
        public void SubscribeServiceClosingEvt()
        {
            lock (Callbacks)
            {
                // Subscribers are keyed by session, so a second subscribe from the same session
                // keeps the first callback channel.
                string sessionId = WCF.OperationContext.Current.SessionId;

                if (!Callbacks.ContainsKey(sessionId))
                {
                    _callbacks.Add(sessionId, WCF.OperationContext.Current.GetCallbackChannel<IServiceStatusCallback>());
                }

                // The watchdog exists only after a successful registration, so a subscription made
                // before that does not start it.
                if (_watchdog != null)
                {
                    _watchdog.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Unsubscribe for notification of a service closing.
        /// </summary>
        public void UnsubscribeServiceClosingEvt()
        {
            string sessionId = WCF.OperationContext.Current.SessionId;

            RemoveClientCallback(sessionId);
        }

        /// <summary>
        /// Remove a client's callback information
        /// </summary>
        /// <param name="sessionId">Client ID based on the Session id for the connection.</param>
        private void RemoveClientCallback(string sessionId)
        {
            lock (Callbacks)
            {
                _callbacks.Remove(sessionId);

                // Pinging stops once the last subscriber is gone and starts again on the next
                // subscription.
                if (Callbacks.Count == 0 && _watchdog != null)
                {
                    _watchdog.Enabled = false;
                }
            }
        }

        /// <summary>
        /// This is the of a persistant connection between the client and server.  
        /// The WCF Binding controls timeout or will drop if the client drops.
        /// For persistant connections, the binding will have to be changed from 
        /// Session to PerCall.
        /// </summary>
        public void MaintainServiceConnection()
        {
            //Do nothing
        }
    }
}

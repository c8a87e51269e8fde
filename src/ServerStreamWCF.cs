using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;
using NationalInstruments.VeriStand.ServerAPI.Implementation.Utility;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// An implementation of a server for dealing with WCF interfaces that provide streaming of large data over channels.
    /// </summary>
    /// <typeparam name="ProxyType">A CLR type that represents the WCF interface.</typeparam>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    internal class ServerStreamWCF<ProxyType>
    {
        /// <summary>
        /// Guards host start and stop. Monitor is re-entrant, so RegisterServiceOnce can call
        /// UnRegisterService while the lock is held.
        /// </summary>
        private readonly object _synchronize;
        private ServiceHost _host;
        private bool _started;
        /// <summary>
        /// Read once at construction; configuration changes after that need a new instance.
        /// </summary>
        internal NationalInstruments.VeriStand.Contracts.ServiceConfiguration _configuration;

        // Name of the service published to the service locator; empty when nothing was published.
        private string _serviceLocatorServiceName = string.Empty;

        private const int _maxHostStartRetriesForDynamicPort = 10;

        protected ServerStreamWCF()
        {
            _started = false;
            _synchronize = new object();
            _configuration = new NationalInstruments.VeriStand.Contracts.ServiceConfiguration();
            _configuration.ReadConfiguration();
        }

        protected Error RegisterService(string serviceName, ServerServiceLocation location)
        {
            lock (_synchronize)
            {
                Error error = Error.NoError;
                // Retry to start a HostService only if we are using a Dynamic port and the port is being taken.
                // The maximum number of retires is ten.
                int maxRetries = _configuration.UseDynamicPortNumbers ? _maxHostStartRetriesForDynamicPort : 1;
                // Counts failed attempts. With dynamic ports, up to 10 attempts are made; with
                // static ports, only 1, so the first failure is rethrown.
                int totalRetries = 0;

                while (true)
                {
                    try
                    {
                        // Any return ends the loop, including the port-conflict Error produced
                        // without an exception.
                        error = RegisterServiceOnce(serviceName, location);
                        break;
                    }
                    catch (CommunicationException ce)
                    {
                        bool shouldRetry = false;
                        // Only a WSAEACCES socket failure wrapped in a CommunicationException is
                        // retried. Every other exception, or a failure on the last allowed
                        // attempt, is rethrown.
                        if (ce.InnerException is System.Net.Sockets.SocketException && ((System.Net.Sockets.SocketException)ce.InnerException).ErrorCode == SocketErrorCodes.WSAEACCES)
                        {
                            // Permission denied, we are hitting a port that is being taken.
                            shouldRetry = (totalRetries < (maxRetries - 1));
                        }

                        if (!shouldRetry)
                        {
                            // A bare throw keeps the original stack trace.
                            throw;
                        }
                    }

                    totalRetries++;
                }

                return error;
            }
        }

        private Error RegisterServiceOnce(string serviceName, ServerServiceLocation location)
        {
            Error error = Error.NoError;
            // The service will be located on the host.
            bool isGateway = (location == ServerServiceLocation.ServerLocal);
            // Calling again while started does nothing and returns NoError.
            if (!_started)
            {
                // This flag has to be initialized before the try because the catch statement relays on it.
                _started = false;
                try
                {
                    string serviceURIBase, serverPortNumber;
                    if (isGateway)
                    {
                        serviceURIBase = _configuration.ServerURIBase;
                        serverPortNumber = _configuration.ServerStreamingPortNumber.ToString();
                    }
                    else
                    {
                        serviceURIBase = _configuration.ProjectURIBase;
                        serverPortNumber = _configuration.ProjectPortNumber.ToString();
                    }

                    //Add the service name to the root URI.
                    string serviceUri = serviceURIBase + serviceName;
                    //In the case where this service is being hosted multiple times we need to ensure that there is not lingering service gumming things up.
                    HttpServiceLocatorUtils.TryDeleteService(serviceUri);

                    // We want to make sure the service locator is available (meaning that there is another instance of VeriStand already running)
                    // before attempting to use it.
                    bool gatewayUsingServiceLocator = (_configuration.UseServiceLocatorForStaticPortNumbers || _configuration.UseDynamicPortNumbers)
                                                      && (HttpServiceLocatorUtils.IsServerAvailable());

                    string gatewayPortNumber;
                    // Port 0 lets the operating system choose a free port.
                    if (_configuration.UseDynamicPortNumbers)
                    {
                        // Use port 0 if UseDynamicPortNumbers is true.
                        gatewayPortNumber = "0";
                    }
                    else
                    {
                        // Otherwise, use the configured port.
                        gatewayPortNumber = serverPortNumber;
                    }

                    //Make the host instance using base adresses of the root URI and the tcp Uri with Port.
                    _host = new ServiceHost(
                        this,
                        new Uri(@"net.pipe://localhost" + serviceURIBase),
                        new Uri(@"net.tcp://localhost:" + gatewayPortNumber + serviceURIBase));

                    // The pipe binding is always streamed; the tcp transfer mode comes from
                    // configuration.
                    NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding();
                    pipeBinding.TransferMode = TransferMode.Streamed;
                    // TimeSpan.Parse throws FormatException on a malformed setting. The general
                    // catch below then aborts the host and rethrows.
                    pipeBinding.CloseTimeout = TimeSpan.Parse(_configuration.PipeBinding.CloseTimeout);
                    pipeBinding.OpenTimeout = TimeSpan.Parse(_configuration.PipeBinding.OpenTimeout);
                    pipeBinding.ReceiveTimeout = TimeSpan.Parse(_configuration.PipeBinding.ReceiveTimeout);
                    pipeBinding.SendTimeout = TimeSpan.Parse(_configuration.PipeBinding.SendTimeout);
                    pipeBinding.TransactionFlow = _configuration.PipeBinding.TransactionFlow;
                    pipeBinding.MaxBufferPoolSize = _configuration.PipeBinding.MaxBufferPoolSize;
                    pipeBinding.MaxBufferSize = _configuration.PipeBinding.MaxBufferSize;
                    pipeBinding.MaxConnections = _configuration.PipeBinding.MaxConnections;
                    pipeBinding.MaxReceivedMessageSize = _configuration.PipeBinding.MaxReceivedMessageSize;
                    _configuration.PipeBinding.ReaderQuotas.CopyTo(pipeBinding.ReaderQuotas);

                    // The pipe endpoint must be added first so that it is Endpoints[0] and the tcp
                    // endpoint is Endpoints[1]; both loops rely on this order.
                    _host.AddServiceEndpoint(typeof(ProxyType), pipeBinding, serviceName);

                    foreach (OperationDescription operationDescription in _host.Description.Endpoints[0].Contract.Operations)
                    {
                        // The behavior is added when missing so that MaxItemsInObjectGraph can be
                        // set on it.
                        if (operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>() == null) operationDescription.Behaviors.Add(new DataContractSerializerOperationBehavior(operationDescription));
                        operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = _configuration.PipeBinding.MaxItemsInObjectGraph;
                    }

                    NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
                    tcpBinding.CloseTimeout = TimeSpan.Parse(_configuration.TcpStreaming.CloseTimeout);
                    tcpBinding.OpenTimeout = TimeSpan.Parse(_configuration.TcpStreaming.OpenTimeout);
                    tcpBinding.ReceiveTimeout = TimeSpan.Parse(_configuration.TcpStreaming.ReceiveTimeout);
                    tcpBinding.SendTimeout = TimeSpan.Parse(_configuration.TcpStreaming.SendTimeout);
                    tcpBinding.TransactionFlow = _configuration.TcpStreaming.TransactionFlow;
                    tcpBinding.TransferMode = _configuration.TcpStreaming.TransferMode;
                    tcpBinding.MaxBufferPoolSize = _configuration.TcpStreaming.MaxBufferPoolSize;
                    tcpBinding.MaxBufferSize = _configuration.TcpStreaming.MaxBufferSize;
                    tcpBinding.MaxConnections = _configuration.TcpStreaming.MaxConnections;
                    tcpBinding.MaxReceivedMessageSize = _configuration.TcpStreaming.MaxReceivedMessageSize;
                    _configuration.TcpStreaming.ReaderQuotas.CopyTo(tcpBinding.ReaderQuotas);
                    tcpBinding.ListenBacklog = _configuration.TcpStreaming.ListenBackLog;
                    tcpBinding.PortSharingEnabled = _configuration.TcpStreaming.PortSharingEnabled;

                    var tcpEndpoint = _host.AddServiceEndpoint(typeof(ProxyType), tcpBinding, serviceName);

                    if (gatewayPortNumber == "0")
                    {
                        // With port 0, Unique mode makes WCF give this listener its own port.
                        tcpEndpoint.ListenUriMode = ListenUriMode.Unique;
                    }

                    foreach (OperationDescription operationDescription in _host.Description.Endpoints[1].Contract.Operations)
                    {
                        if (operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>() == null) operationDescription.Behaviors.Add(new DataContractSerializerOperationBehavior(operationDescription));
                        operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = _configuration.TcpStreaming.MaxItemsInObjectGraph;
                    }

                    // Ports are bound here, so port conflicts surface from Open.
                    _host.Open();
                    _started = true;

                    if (gatewayUsingServiceLocator)
                    {
                        // The locator needs the port actually bound, not 0. It is read from the
                        // second channel dispatcher, taken as the tcp listener.
                        if (gatewayPortNumber == "0")
                        {
                            // There's no static port number involved - dynamically assigned port numbers!
                            // For the Service Locator, we need to get the actual port number, as it's being reported to have used port 0 (the internal port number)
                            gatewayPortNumber = _host.ChannelDispatchers[1].Listener.Uri.Port.ToString();

                            // For the statically defined port number, we'll just use 0 for the service port number
                            HttpServiceLocatorUtils.PublishService(serviceUri, "0", gatewayPortNumber);
                        }
                        else
                        {
                            // There's a static port number - use it for both the static port number and the service port number
                            HttpServiceLocatorUtils.PublishService(serviceUri, gatewayPortNumber, gatewayPortNumber);
                        }

                        // Recorded only after publishing, so UnRegisterService removes only a
                        // service that was published.
                        _serviceLocatorServiceName = serviceUri;
                    }
                }
                catch (AddressAlreadyInUseException e)
                {
                    // The host that failed to open is faulted; abort it so it holds no listener.
                    _host.Abort();
                    // This path returns an error instead of throwing, so the retry loop stops, and
                    // _started stays false.
                    error = new Error(
                        (int)VeriStandServicesErrorCode.ServiceAlreadyExists,
                        String.Format("Port address conflict in the {0}. {1}", isGateway ? "Gateway Services Server" : "Project Server", e.Message));
                }
                catch (Exception exception)
                {
                    // The host may be null if the failure came before it was constructed.
                    _host?.Abort();
                    // If Open already succeeded, _started is true, so this closes the host and
                    // removes any published locator entry.
                    UnRegisterService();
                    throw exception;
                }
            }

            return error;
        }

        protected Error UnRegisterService()
        {
            lock (_synchronize)
            {
                // Wait for the host to unregister all ports
                if (_started)
                {
                    try
                    {
                        // Close waits up to 10 seconds. On timeout or communication failure, the
                        // host is aborted instead.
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

                    // Reset even after an abort, so a later RegisterService builds a new host.
                    _started = false;
                }

                // Remove the service if using the Service Locator.
                if (!String.IsNullOrEmpty(_serviceLocatorServiceName))
                {
                    HttpServiceLocatorUtils.TryDeleteService(_serviceLocatorServiceName);
                }
            }

            return Error.NoError;
        }
    }
}

// Stand-in for the vendor's service configuration (absent assembly): addresses, ports and binding settings of the hosted services.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.ServiceModel;
    using System.Xml;

    /// <summary>
    /// Where a service is hosted.
    /// </summary>
    public enum ServerServiceLocation
    {
        /// <summary>The gateway's server (ServerURIBase, ServerPortNumber).</summary>
        VeriStandServer,

        /// <summary>The project server (ProjectURIBase, ProjectPortNumber).</summary>
        VeriStandProject,

        /// <summary>The model wrapper (MdlWrapURIBase, local pipe only).</summary>
        VeriStandMdlWrap,

        /// <summary>The gateway's server (older hosting base).</summary>
        ServerServices,

        /// <summary>The project server (older hosting base).</summary>
        ProjectServices,

        /// <summary>The model wrapper (older hosting base).</summary>
        ModelReferenceWrapperServices,

        /// <summary>The gateway's streaming server (ServerURIBase, ServerStreamingPortNumber).</summary>
        ServerLocal,
    }

    /// <summary>
    /// Addresses, ports and binding settings of the hosted services. The process's settings live in
    /// <see cref="Singleton"/>; the host changes them there (e.g. a port before each StartService).
    /// </summary>
    public class ServiceConfiguration
    {
        private static readonly Lazy<ServiceConfiguration> SingletonInstance = new Lazy<ServiceConfiguration>(() =>
        {
            var configuration = new ServiceConfiguration();
            configuration.LoadDefaults();
            return configuration;
        });

        /// <summary>
        /// Creates an empty configuration; call <see cref="ReadConfiguration"/> to fill it.
        /// </summary>
        public ServiceConfiguration()
        {
            PipeBinding = new BindingConfiguration();
            TcpBinding = new BindingConfiguration();
            TcpStreaming = new BindingConfiguration();
        }

        /// <summary>
        /// Gets the process's configuration, read on first use.
        /// </summary>
        public static ServiceConfiguration Singleton => SingletonInstance.Value;

        /// <summary>Gets or sets whether services are hosted over gRPC instead of WCF.</summary>
        public bool UseGrpc { get; set; }

        /// <summary>Gets or sets whether TCP services listen on a system-chosen port.</summary>
        public bool UseDynamicPortNumbers { get; set; }

        /// <summary>Gets or sets whether static ports are also published to the service locator.</summary>
        public bool UseServiceLocatorForStaticPortNumbers { get; set; }

        /// <summary>Gets or sets the path under which server services are addressed.</summary>
        public string ServerURIBase { get; set; }

        /// <summary>Gets or sets the path under which project services are addressed.</summary>
        public string ProjectURIBase { get; set; }

        /// <summary>Gets or sets the path under which model wrapper services are addressed.</summary>
        public string MdlWrapURIBase { get; set; }

        /// <summary>Gets or sets the TCP port of server services.</summary>
        public int ServerPortNumber { get; set; }

        /// <summary>Gets or sets the TCP port of project services.</summary>
        public int ProjectPortNumber { get; set; }

        /// <summary>Gets or sets the TCP port of model wrapper services.</summary>
        public int MdlWrapPortNumber { get; set; }

        /// <summary>Gets or sets the TCP port of the streamed (file transfer) service.</summary>
        public int ServerStreamingPortNumber { get; set; }

        /// <summary>Gets the named-pipe binding settings.</summary>
        public BindingConfiguration PipeBinding { get; private set; }

        /// <summary>Gets the buffered TCP binding settings.</summary>
        public BindingConfiguration TcpBinding { get; private set; }

        /// <summary>Gets the streamed TCP binding settings.</summary>
        public BindingConfiguration TcpStreaming { get; private set; }

        /// <summary>
        /// Reads the process's settings: the current values of <see cref="Singleton"/> (on the
        /// singleton itself, the defaults).
        /// </summary>
        public void ReadConfiguration()
        {
            ServiceConfiguration source = Singleton;
            if (ReferenceEquals(source, this))
            {
                LoadDefaults();
                return;
            }

            UseGrpc = source.UseGrpc;
            UseDynamicPortNumbers = source.UseDynamicPortNumbers;
            UseServiceLocatorForStaticPortNumbers = source.UseServiceLocatorForStaticPortNumbers;
            ServerURIBase = source.ServerURIBase;
            ProjectURIBase = source.ProjectURIBase;
            MdlWrapURIBase = source.MdlWrapURIBase;
            ServerPortNumber = source.ServerPortNumber;
            ProjectPortNumber = source.ProjectPortNumber;
            MdlWrapPortNumber = source.MdlWrapPortNumber;
            ServerStreamingPortNumber = source.ServerStreamingPortNumber;
            PipeBinding = source.PipeBinding.Clone();
            TcpBinding = source.TcpBinding.Clone();
            TcpStreaming = source.TcpStreaming.Clone();
        }

        private void LoadDefaults()
        {
            const int BufferedMessageSize = 64 * 1024 * 1024;

            UseGrpc = false;
            UseDynamicPortNumbers = false;
            UseServiceLocatorForStaticPortNumbers = false;
            ServerURIBase = "/Server/";
            ProjectURIBase = "/Project/";
            MdlWrapURIBase = "/MdlWrap/";
            ServerPortNumber = 45100;
            ProjectPortNumber = 45200;
            MdlWrapPortNumber = 45300;
            ServerStreamingPortNumber = 45400;

            PipeBinding = new BindingConfiguration
            {
                TransferMode = TransferMode.Buffered,
                MaxBufferSize = BufferedMessageSize,
                MaxReceivedMessageSize = BufferedMessageSize,
            };
            TcpBinding = new BindingConfiguration
            {
                TransferMode = TransferMode.Buffered,
                MaxBufferSize = BufferedMessageSize,
                MaxReceivedMessageSize = BufferedMessageSize,
            };
            TcpStreaming = new BindingConfiguration
            {
                TransferMode = TransferMode.Streamed,
                SendTimeout = "00:10:00",
                ReceiveTimeout = "00:10:00",
                MaxBufferSize = 64 * 1024,
                MaxReceivedMessageSize = 1024L * 1024 * 1024,
            };
        }
    }

    /// <summary>
    /// Settings applied to one WCF binding. Timeouts are TimeSpan strings ("hh:mm:ss"). Buffered
    /// bindings need MaxBufferSize equal to MaxReceivedMessageSize.
    /// </summary>
    public class BindingConfiguration
    {
        /// <summary>Gets or sets the close timeout.</summary>
        public string CloseTimeout { get; set; } = "00:01:00";

        /// <summary>Gets or sets the open timeout.</summary>
        public string OpenTimeout { get; set; } = "00:01:00";

        /// <summary>Gets or sets the receive (session inactivity) timeout.</summary>
        public string ReceiveTimeout { get; set; } = "1.00:00:00";

        /// <summary>Gets or sets the send timeout.</summary>
        public string SendTimeout { get; set; } = "00:01:00";

        /// <summary>Gets or sets whether transactions flow.</summary>
        public bool TransactionFlow { get; set; }

        /// <summary>Gets or sets buffered or streamed transfer.</summary>
        public TransferMode TransferMode { get; set; } = TransferMode.Buffered;

        /// <summary>Gets or sets the buffer pool size.</summary>
        public long MaxBufferPoolSize { get; set; } = 512 * 1024;

        /// <summary>Gets or sets the buffer size.</summary>
        public int MaxBufferSize { get; set; } = 64 * 1024 * 1024;

        /// <summary>Gets or sets the number of connections per endpoint.</summary>
        public int MaxConnections { get; set; } = 100;

        /// <summary>Gets or sets the largest message accepted.</summary>
        public long MaxReceivedMessageSize { get; set; } = 64 * 1024 * 1024;

        /// <summary>Gets the XML reader limits.</summary>
        public XmlDictionaryReaderQuotas ReaderQuotas { get; private set; } = new XmlDictionaryReaderQuotas
        {
            MaxArrayLength = int.MaxValue,
            MaxStringContentLength = int.MaxValue,
            MaxBytesPerRead = int.MaxValue,
            MaxDepth = 128,
            MaxNameTableCharCount = int.MaxValue,
        };

        /// <summary>Gets or sets the most objects one message may hold.</summary>
        public int MaxItemsInObjectGraph { get; set; } = int.MaxValue;

        /// <summary>Gets or sets the pending-connection queue length (TCP).</summary>
        public int ListenBackLog { get; set; } = 10;

        /// <summary>Gets or sets whether the TCP port is shared through the port sharing service.</summary>
        public bool PortSharingEnabled { get; set; }

        /// <summary>
        /// Returns an independent copy.
        /// </summary>
        public BindingConfiguration Clone()
        {
            var copy = (BindingConfiguration)MemberwiseClone();
            copy.ReaderQuotas = new XmlDictionaryReaderQuotas();
            ReaderQuotas.CopyTo(copy.ReaderQuotas);
            return copy;
        }
    }
}

// Stand-in for the host program (the gateway): creates ServerFactory, hands it the system
// definition, wires each service's events to the engine stand-in and starts the services.
using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ServerAPI;
using Configuration = NationalInstruments.VeriStand.Contracts.ServiceConfiguration;

namespace Gateway
{
    /// <summary>
    /// The host of the services: one instance a process, since the services are singletons.
    /// </summary>
    public partial class Gateway
    {
        /// <summary>The port of the first service; each further service takes the next port.</summary>
        public const int DefaultFirstPort = 45100;

        private readonly List<Func<Error>> _stops = new List<Func<Error>>();

        /// <summary>The factory the services are taken from.</summary>
        public ServerFactory Factory { get; } = new ServerFactory();

        /// <summary>The engine stand-in behind the services' events.</summary>
        public Engine Engine { get; private set; }

        /// <summary>Each started service's name and net.tcp address.</summary>
        public List<KeyValuePair<string, string>> Addresses { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Deploys the system definition file, wires the events and starts every service.
        /// </summary>
        /// <returns>Null, or what went wrong.</returns>
        public string Start(string systemDefinitionFile, int firstPort)
        {
            // Mono's WCF listeners each hold a pool thread, and the pool adds threads slowly, which
            // delays every new client by a second or more.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            Engine = new Engine(Factory);
            Wire();
            string error = Engine.Deploy(systemDefinitionFile);
            if (error != null)
            {
                return error;
            }

            int port = firstPort;
            var data = Factory.GetIDataServiceCallbacks();
            StartService("DataServer", port++, data.StartService, data.StopService);
            var channels = Factory.GetIChannelServiceCallbacks();
            StartService("ChannelServer", port++, channels.StartService, channels.StopService);
            var alarms = Factory.GetIAlarmServiceCallbacks();
            StartService("AlarmServer", port++, alarms.StartService, alarms.StopService);
            var models = Factory.GetIModelServiceCallbacks();
            StartService("ModelServer", port++, models.StartService, models.StopService);
            var faults = Factory.GetIFaultServiceCallbacks();
            StartService("FaultServer", port++, faults.StartService, faults.StopService);
            var errorProviding = Factory.GetIErrorProvidingCallbacks();
            StartService("ErrorProvidingServer", port++, errorProviding.StartService, errorProviding.StopService);
            var calibration = Factory.GetICalibrationServiceCallbacks();
            StartService("CalibrationServer", port++, calibration.StartService, calibration.StopService);
            var calibration2 = Factory.GetICalibrationServiceCallbacks2();
            StartService("CalibrationServer2", port++, calibration2.StartService, calibration2.StopService);
            var customDevices = Factory.GetICustomDeviceServiceCallbacks();
            StartService("CustomDeviceServer", port++, customDevices.StartService, customDevices.StopService);
            var projects = Factory.GetIProjectServiceCallbacks();
            StartService("ProjectServer", port++, projects.StartService, projects.StopService);
            var sessions = Factory.GetIStimulusProfileSessionServiceCallbacks();
            StartService("StimulusProfileSessionServer", port++, sessions.StartService, sessions.StopService);
            var logging = Factory.GetIDataLoggingServiceCallbacks();
            StartService("DataLoggingServer", port++, logging.StartService, logging.StopService);
            var waveforms = Factory.GetIWaveformStreamingServiceCallbacks();
            StartService("WaveformStreamingServer", port++, waveforms.StartService, waveforms.StopService);
            Configuration.Singleton.ServerStreamingPortNumber = port;
            var files = Factory.GetIFileTransferServiceCallbacks();
            StartService("IFileTransferServer", port++, files.StartService, files.StopService);
            return null;
        }

        /// <summary>Stops every started service and the engine.</summary>
        public void Stop()
        {
            for (int i = _stops.Count - 1; i >= 0; i--)
            {
                _stops[i]();
            }
            _stops.Clear();
            Addresses.Clear();
            Engine.Dispose();
        }

        /// <summary>
        /// Ends the process at once. Under Mono the runtime can abort while it shuts down the
        /// threads its WCF named-pipe listeners leave behind, so a host that has stopped its
        /// services ends here instead.
        /// </summary>
        public static void Exit(int code)
        {
            Console.Out.Flush();
            Console.Error.Flush();
            _exit(code);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern void _exit(int code);

        /// <summary>Subscribes the services' events with the engine's handlers.</summary>
        private void Wire()
        {
            WireData();
            WireChannels();
            WireAlarms();
            WireModels();
            WireFaults();
            WireErrorProviding();
            WireCalibration();
            WireCustomDevices();
            WireProjects();
            WireStimulus();
            WireSessions();
            WireLogging();
            WireWaveforms();
        }

        partial void WireData();
        partial void WireChannels();
        partial void WireAlarms();
        partial void WireModels();
        partial void WireFaults();
        partial void WireErrorProviding();
        partial void WireCalibration();
        partial void WireCustomDevices();
        partial void WireProjects();
        partial void WireStimulus();
        partial void WireSessions();
        partial void WireLogging();
        partial void WireWaveforms();

        private void StartService(string name, int port, Func<Error> start, Func<Error> stop)
        {
            // Mono cannot share a port between hosts, so each service gets its own port, read
            // by the service when it registers.
            Configuration configuration = Configuration.Singleton;
            configuration.ServerPortNumber = port;
            configuration.ProjectPortNumber = port;
            Error error = start();
            if (error)
            {
                throw new InvalidOperationException(name + ": " + error);
            }
            _stops.Add(stop);
            string uriBase = name == "ProjectServer" ? configuration.ProjectURIBase : configuration.ServerURIBase;
            Addresses.Add(new KeyValuePair<string, string>(name, "net.tcp://localhost:" + port + uriBase + name));
        }
    }
}

using System.ServiceModel;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI.Logging;
using NationalInstruments.VeriStand.ServerAPI.WaveformStreaming;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>Provide methods to access VeriStand server.</summary>
    public class ServerFactory
    {
        /// <summary>Set a global lookup table for channel, alarm and model with the aliases replaced.</summary>
        /// <param name="root">The root object which represent the system definition file.</param>
        /// <param name="compiler">The system definition compiler object which contain all aliases information.</param>
        public void SetSystemDefinitionLookupTable(RootType root, SystemStorageCompiler compiler)
        {
            // Forwards to a process-wide lookup object, so the table set here is the one every
            // service returned by this factory reads.
            ServerSystemDefinitionLookup.TheInstance.SetSystemDefinitionLookupTableRoot(root, compiler);
        }

        /// <summary>Set if VeriStand server should stream all telemetry variables based on the state of the targets.</summary>
        /// <param name="deployed">True if VeriStand system definition file is deployed.</param>
        public void SetConfigurationDeployedState(bool deployed)
        {
            // Stored on the same shared lookup object as the table above, so it affects every
            // service, not just one caller.
            ServerSystemDefinitionLookup.TheInstance.SetConfigurationDeployedState(deployed);
        }

        /// <summary>Get an interface to access VeriStand data service.</summary>
        /// <returns>A IDataServiceCallbacks interface.</returns>
        public IDataServiceCallbacks GetIDataServiceCallbacks()
        {
            // Each call hands back the same shared object rather than a new one, so state set
            // through it is seen by all callers.
            return ServerDataServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand channel service.</summary>
        /// <returns>A IChannelServicesCallbacks interface.</returns>
        public IChannelServicesCallbacks GetIChannelServiceCallbacks()
        {
            // This service is reached through "Instance" rather than "TheInstance"; the factory
            // only passes it through.
            return ServerChannelServices.Instance;
        }

        /// <summary>Get an interface to access VeriStand alarm service.</summary>
        /// <returns>A IAlarmServiceCallbacks interface.</returns>
        public IAlarmServiceCallbacks GetIAlarmServiceCallbacks()
        {
            return ServerAlarmServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand model service.</summary>
        /// <returns>A IModelServiceCallbacks interface.</returns>
        public IModelServiceCallbacks GetIModelServiceCallbacks()
        {
            return ServerModelServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand fault service.</summary>
        /// <returns>A IFaultServiceCallbacks interface.</returns>
        public IFaultServiceCallbacks GetIFaultServiceCallbacks()
        {
            return ServerFaultServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand error providing service.</summary>
        /// <returns>A IErrorProvidingServiceCallbacks interface.</returns>
        public IErrorProvidingServiceCallbacks GetIErrorProvidingCallbacks()
        {
            return ServerErrorProvidingServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand calibration service.</summary>
        /// <returns>A ICalibrationServiceCallbacks interface.</returns>
        public ICalibrationServiceCallbacks GetICalibrationServiceCallbacks()
        {
            return ServerCalibrationServices.TheInstance;
        }

        /// <summary>Get an interface to access the new calibration service.</summary>
        /// <returns>A ICalibrationServicesCallbacks2 interface.</returns>
        public ICalibrationServicesCallbacks2 GetICalibrationServiceCallbacks2()
        {
            // Returns an object separate from the one GetICalibrationServiceCallbacks gives, so
            // the two calibration interfaces do not share an instance through this factory.
            return ServerCalibrationServices2.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand custom device service.</summary>
        /// <returns>A ICustomDeviceServiceCallbacks interface.</returns>
        public ICustomDeviceServiceCallbacks GetICustomDeviceServiceCallbacks()
        {
            return ServerCustomDeviceServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand project service.</summary>
        /// <returns>A IProjectServiceCallbacks interface.</returns>
        public IProjectServiceCallbacks GetIProjectServiceCallbacks()
        {
            return ServerProjectServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand stimulus profile session service.</summary>
        /// <returns>A IStimulusProfileSessionServiceCallbacks interface.</returns>
        public IStimulusProfileSessionServiceCallbacks GetIStimulusProfileSessionServiceCallbacks()
        {
            return ServerStimulusProfileSessionServices.TheInstance;
        }

        /// <summary>Get an interface to access VeriStand file transfer service.</summary>
        /// <returns>A IFileTransferServiceCallbacks interface.</returns>
        public IFileTransferServiceCallbacks GetIFileTransferServiceCallbacks()
        {
            return ServerIFileTransferServices.TheInstance;
        }

        /// <summary>Get an interface to the data logging service.</summary>
        /// <returns>A IDataLoggingServiceCallbacks interface.</returns>
        public IDataLoggingServiceCallbacks GetIDataLoggingServiceCallbacks()
        {
            // Like the channel service, this one is read from "Instance".
            return ServerDataLoggingServices.Instance;
        }

        /// <summary>Get an interface for the waveform streaming service.</summary>
        /// <returns>A IWaveformStreamingServiceCallbacks interface.</returns>
        /// <remarks>The service might not be available in the current session and the interface can be null.</remarks>
        public IWaveformStreamingServiceCallbacks GetIWaveformStreamingServiceCallbacks()
        {
            // Passed through unchecked, so a null value reaches the caller as is.
            return ServerWaveformStreamingServices.Instance;
        }
    }
}

// Stand-in for the vendor's service callback contracts (absent assembly): what each service pushes to its clients.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using NationalInstruments.VeriStand.Data;

    /// <summary>
    /// Data service: system state changes.
    /// </summary>
    public interface IDataServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>The system's state changed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnSystemStateChange(byte state);
    }

    /// <summary>
    /// Data service: gateway and target notifications; includes <see cref="IDataServiceStatusCallback"/>
    /// so one callback object serves both.
    /// </summary>
    public interface IDataServiceStatusCallback2 : IDataServiceStatusCallback
    {
        /// <summary>A status text from the gateway.</summary>
        [OperationContract(IsOneWay = true)]
        void OnGatewayStatusNotification(string status);

        /// <summary>An error raised in the gateway.</summary>
        [OperationContract(IsOneWay = true)]
        void OnGatewayErrorNotification(Error error);

        /// <summary>A target's state changed (ClientAPI.TargetState as byte).</summary>
        [OperationContract(IsOneWay = true)]
        void OnTargetStateChange(string target, byte state);
    }

    /// <summary>
    /// Model service: parameter and signal values.
    /// </summary>
    public interface IModelServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>A parameter's value changed.</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyParameterChange(string target, string parameter, DataArray value);

        /// <summary>Several parameters' values changed.</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyMultipleParameterChanges(string target, string[] parameters, DataArray[] values);

        /// <summary>Signal values asked for with GetSignalValues arrived.</summary>
        [OperationContract(IsOneWay = true)]
        void OnSignalValuesReceived(string target, string model, int[] indexes, double[] values, Error error);
    }

    /// <summary>
    /// Channel service: values of monitored channels.
    /// </summary>
    public interface IChannelServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>Monitored channels changed value (channel name to value).</summary>
        [OperationContract(IsOneWay = true)]
        void OnChannelValueChangeNotification(Dictionary<string, DataArray> values);
    }

    /// <summary>
    /// Alarm service: alarm trips, resets and changes.
    /// </summary>
    public interface IAlarmServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>An alarm tripped.</summary>
        [OperationContract(IsOneWay = true)]
        void OnAlarmTrigger2(string target, string alarm_name, double value, double system_time, string message, uint priority, string path);

        /// <summary>An alarm was reset.</summary>
        [OperationContract(IsOneWay = true)]
        void OnAlarmReset(string target, AlarmInfoType alarmInfo);

        /// <summary>An alarm's data changed; flag says which parts.</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyAlarmChange(string target, AlarmInfoType alarmInfo, AlarmFlag flag);
    }

    /// <summary>
    /// Stimulus profile session service: sequence and session events.
    /// </summary>
    public interface IStimulusProfileSessionServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>A sequence's state changed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnSequenceStateChange(string session_id, string sequence_name, byte state, bool aborted);

        /// <summary>A sequence completed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnSequenceComplete(string session_id, string sequence_name, DataValue return_value, bool aborted, int error_code, string error_source);

        /// <summary>A session was undeployed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnSessionUndeploy(string session_id);
    }

    /// <summary>
    /// Calibration service: calibration changes.
    /// </summary>
    public interface ICalibrationServicesStatusCallback : IServiceStatusCallback
    {
        /// <summary>A channel's calibration was set or removed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnCalibrationUpdate(string channelName, double[] coefficients, bool remove);
    }
}

// Stand-in for the vendor's alarm service contract (absent assembly): reading and changing alarms.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Alarm service: alarm lists, data, modes and change notifications per target.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAlarmServiceStatusCallback))]
    public interface IAlarmServices2 : IServiceStatusSubscription
    {
        /// <summary>Alarms of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetAlarmListNoTarget")]
        Error GetAlarmList(out string[] alarms);

        /// <summary>Highest triggered alarms of the first target.</summary>
        [Obsolete("Obsolete. Strict priorities of low, medium, and high are no longer supported. Valid priorities now range from 0 - 31. This function will only test alarms in group 0.")]
        [OperationContract(Name = "GetAlarmsStatusNoTarget")]
        Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        /// <summary>Data of alarms of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetMultipleAlarmsDataNoTarget")]
        Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoType);

        /// <summary>Changes an alarm of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetAlarmDataNoTarget")]
        Error SetAlarmData(string alarmName, AlarmInfoType alarmInfoType);

        /// <summary>Enables or disables an alarm of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetEnabledStateNoTarget")]
        Error SetEnabledState(string alarmName, bool enabled);

        /// <summary>Sets the mode of an alarm of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetAlarmModeNoTarget")]
        Error SetAlarmMode(string alarmName, byte mode);

        /// <summary>Alarms of a target.</summary>
        [OperationContract]
        Error GetAlarmList(string target, out string[] alarms);

        /// <summary>Highest triggered alarms of a target.</summary>
        [Obsolete("Obsolete. Strict priorities of low, medium, and high are no longer supported. Valid priorities now range from 0 - 31. This function will only test alarms in group 0.")]
        [OperationContract]
        Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName);

        /// <summary>Data of alarms of a target.</summary>
        [OperationContract]
        Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoType);

        /// <summary>Changes an alarm of a target.</summary>
        [OperationContract]
        Error SetAlarmData(string target, string alarmName, AlarmInfoType alarmInfoType);

        /// <summary>Enables or disables an alarm of a target.</summary>
        [OperationContract]
        Error SetEnabledState(string target, string alarmName, bool enabled);

        /// <summary>Sets the mode of an alarm of a target.</summary>
        [OperationContract]
        Error SetAlarmMode(string target, string alarmName, byte mode);

        /// <summary>Acknowledges (or not) alarms of a target.</summary>
        [OperationContract]
        Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, AcknowledgementStatus status);

        /// <summary>Starts sending the alarm's changes to the caller.</summary>
        [OperationContract]
        Error RegisterForAlarmChange(string target, string alarm);

        /// <summary>Stops sending the alarm's changes to the caller.</summary>
        [OperationContract]
        Error UnregisterForAlarmChange(string target, string alarm);
    }
}

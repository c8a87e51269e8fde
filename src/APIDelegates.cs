/*
 * Declares the callback contract for each server service, one region per service: a set of
 * delegate types and an interface whose events use those types. An implementing class exposes the
 * events, and subscribed handlers supply the behaviour. Results come back through out or ref
 * parameters, together with either an Error return or an errcode and errsource pair. The plain
 * Notify and Push members carry data the other way, from the implementation to its clients. Every
 * interface here declares StartService and StopService returning Error, so all services are
 * started and stopped through the same shape of call.
 */
using NationalInstruments.VeriStand.DataTypes;
using System;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using NationalInstruments.VeriStand.SystemDefinitionAPI;

namespace NationalInstruments.VeriStand.ServerAPI
{
    #region Project Service
    /// <summary>
    /// Project operations report failure through three outputs (errcode, errsource and
    /// resolvedError) instead of returning Error. C# requires a handler to assign all three before
    /// a normal return, even on success. DOpen is the only delegate that outputs project_id; the
    /// other project delegates, apart from DGetActiveProjects, take it back as input.
    /// </summary>
    public delegate void DOpen(string project_path, string username, string password, out int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DClose(int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DSetVisibility(int project_id, bool visible, out int errcode, out string errsource, out string resolvedError);
    public delegate void DGetVisibility(int project_id, out bool visible, out int errcode, out string errsource, out string resolvedError);
    public delegate void DRun(int project_id, bool show_progress, out int errcode, out string errsource, out string resolvedError);
    public delegate void DDeploy(int project_id, bool show_progress, bool do_not_start_models, out int errcode, out string errsource, out string resolvedError);
    public delegate void DUndeploy(int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DConnect(int project_id, bool show_progress, out int errcode, out string errsource, out string resolvedError);
    public delegate void DDisconnect(int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DOpenWorkspace(int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DCloseWorkspace(int project_id, out int errcode, out string errsource, out string resolvedError);
    public delegate void DOpenTool(int project_id, string tool_path, out int errcode, out string errsource, out string resolvedError);
    /// <summary>
    /// The string and byte-array variants take the same tool_path, command and timeout and differ
    /// only in payload type. That type is kept in both directions: a string request yields a string
    /// response, and a byte array request yields a byte array.
    /// </summary>
    public delegate void DSendToolMessageString(int project_id, string tool_path, string command, string data, uint timeout, out string response, out int errcode, out string errsource, out string resolvedError);
    public delegate void DSendToolMessageByteArray(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response, out int errcode, out string errsource, out string resolvedError);
    public delegate void DQuit(int project_id, out int errcode, out string errsource, out string resolvedError);
    /// <summary>
    /// Takes no project_id, so it is the one project call that needs no id from an earlier DOpen.
    /// </summary>
    public delegate void DGetActiveProjects(out string[] active_projects, out int errcode, out string errsource, out string resolvedError);
    public delegate void DConnectUIManager(int project_id, out int errcode, out string errsource, out string resolvedError);

    // interface
    public interface IProjectServiceCallbacks
    {
        /// <summary>
        /// The events are declared in the interface, so an implementing class must provide them.
        /// With several handlers on one event, C# multicast invocation runs them in order, and the
        /// caller sees the out values and return value of the last one only. A single subscriber
        /// per event keeps the results unambiguous.
        /// </summary>
        event DOpen EOpen;
        event DClose EClose;
        event DSetVisibility ESetVisibility;
        event DGetVisibility EGetVisibility;
        event DRun ERun;
        event DDeploy EDeploy;
        event DUndeploy EUndeploy;
        event DConnect EConnect;
        event DDisconnect EDisconnect;         
        event DOpenWorkspace EOpenWorkspace;
        event DCloseWorkspace ECloseWorkspace;
        event DOpenTool EOpenTool;
        event DSendToolMessageString ESendToolMessageString;
        event DSendToolMessageByteArray ESendToolMessageByteArray;      
        event DQuit EQuit;
        event DGetActiveProjects EGetActiveProjects;
        event DConnectUIManager EConnectUIManager;

        /// <summary>
        /// Like every callback interface in this file, start and stop report their outcome as an
        /// Error value.
        /// </summary>
        Error StartService();
        Error StopService();
    }
    #endregion

    #region Error Providing Service

    /// <summary>
    /// Represents a delegate that is used to translate the set of ElectricalErrors
    /// </summary>
    /// <param name="errorProviderPath"></param>
    /// <param name="electricalErrorJsons"></param>
    /// <param name="channelsBasePath"></param>
    /// <param name="channels"></param>
    /// <param name="values"></param>
    /// <returns>Any errors determined by the translation process</returns>
    public delegate Error DTranslate(string errorProviderPath, string[] electricalErrorJsons, string channelsBasePath, out string[] channels, out double[] values);

    /// <summary>
    /// Holds a single event whose handler receives the error provider path and the electrical
    /// errors as strings. Like IErrorProvider.Translate, it returns channel names and values
    /// through two separate arrays.
    /// </summary>
    public interface IErrorProvidingServiceCallbacks
    {
        event DTranslate ETranslate;
        Error StartService();
        Error StopService();
    }

    #endregion

    #region Model Service
    /// <summary>
    /// Unlike the project delegates, these report errors as an errcode and errsource pair with no
    /// resolvedError. DGet returns its data as one string in data_to_get rather than as typed
    /// values.
    /// </summary>
    public delegate void DPut(string path, string instance_name, string item_list, string extra_params, out int errcode, out string errsource);
    public delegate void DGet(string path, string instance_name, string item_list, out string data_to_get, out int errcode, out string errsource);
    /// <summary>
    /// Takes three integer indices rather than a target name, and returns a time array together
    /// with a single status byte.
    /// </summary>
    public delegate Error DGetModelStatus(int target_index, int exec_time_index, int model_status_index, out double[] time, out byte status);  
    public delegate Error DSetModelState(string target, int model_cmd_index, byte state);
    public delegate Error DSetParametersValues(string target, ModelParameterUpdateData param_data);
    /// <summary>
    /// Parameter names come back with separate row and column dimension arrays, so shape
    /// information travels alongside the names. DGetParametersValues returns plain doubles for a
    /// given list of names.
    /// </summary>
    public delegate Error DGetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims);
    public delegate Error DGetParametersValues(string target, string[] parameters, out double[] values);
    public delegate Error DSaveRestoreModelState(string target, string modelpath, int target_index, int model_cmd_index, int model_status_index, string filepath, bool save);
    /// <summary>
    /// values is passed in, not out. The caller allocates the array, and a handler can only write
    /// into its elements, not replace it.
    /// </summary>
    public delegate Error DGetParametersDataArrayValues(string target, string[] parameters, DataArray[] values);
    /// <summary>
    /// Takes only file paths, no target, and returns names and DataArray values as two separate
    /// output arrays.
    /// </summary>
    public delegate Error DUpdateParametersFromFile(string[] parameter_files, out string[] param_names, out DataArray[] param_values);
    /// <summary>
    /// Returns only an error code and message; the signal values are not an output of this
    /// delegate. NotifySignalValuesReceived below is the member that carries target, model, indexes
    /// and values, with its own uint errorCode.
    /// </summary>
    public delegate void DGetSignalValues(string target, string modelName, int[] signalIndices, out int errorCode, out string errorMessage);

    public interface IModelServiceCallbacks
    {
        event DGetModelStatus EGetModelStatus;
        event DSetModelState ESetModelState;
        event DSetParametersValues ESetParametersValues;
        event DGetParametersValues EGetParametersValues;
        event DSaveRestoreModelState ESaveRestoreModelState;
        event DGetParametersDataArrayValues EGetParametersDataArrayValues;
        event DUpdateParametersFromFile EUpdateParametersFromFile;
        event DGetParametersList EGetParametersList;
        event DGetSignalValues EGetSignalValues;

        Error StartService();
        Error StopService();
        /// <summary>
        /// The same signature appears on IAlarmServiceCallbacks. A class implementing both
        /// interfaces satisfies both with one public method unless it implements one of them
        /// explicitly.
        /// </summary>
        void PushValuesOnTargetReconnect(string target);
        void NotifySignalValuesReceived(string target, string model, int[] indexes, double[] values, uint errorCode);
    }
    #endregion

    #region Data Service
    /// <summary>
    /// Connecting uses ref rather than out for errcode and errsource. The caller must initialise
    /// both before raising the event, and a handler that writes neither leaves those initial values
    /// in place. The other data service delegates with these fields use out.
    /// </summary>
    public delegate void DConnectToSystem(string file_path, DeployOptions options, ref int errcode, ref string errsource);
    public delegate void DReconnectToSystem(string target, DeployOptions options, out int errcode, out string errsource);
    public delegate void DDisconnectFromSystem(string password, bool undeploy_systemdefinition, out int errcode, out string errsource);
    /// <summary>
    /// Takes the same password and undeploy flag as DDisconnectFromSystem but has no error outputs,
    /// so a failure cannot come back through this delegate.
    /// </summary>
    public delegate void DAsyncDisconnectFromSystem(string password, bool undeploy_systemdefinition);
    public delegate void DLockRunningConfiguration(string old_password, string new_password, out int errcode, out string errsource);
    public delegate void DGetChannelsValues(int[] targetIdx, int[] dataOffset, bool[] readAccess, out double[] values, out int errcode, out string errsource);
    /// <summary>
    /// Reading identifies targets by integer index, while writing identifies them by name. A caller
    /// holding one form must convert it to use the other call.
    /// </summary>
    public delegate void DSetChannelsValues(string[] targets, int[] dataOffset, double[] newVal, out int errcode, out string errsource);
    /// <summary>
    /// One flat double array carries the data, and its shape travels separately in rowDim and
    /// colDim.
    /// </summary>
    public delegate void DSetChannelVectorValues(string targetName, int dataOffset, int rowDim, int colDim, double[] newValues, out int errcode, out string errsource);
    /// <summary>
    /// The uint taskID handed out here is what DStartStimulusGeneration, DStopStimulusGeneration
    /// and DDestroyStimulusTask take back. DGetStimulusState, DGetStimulusInfo and
    /// DGetStimulusResult take no task ID at all.
    /// </summary>
    public delegate void DCreateStimulusTask(out uint taskID, out int errcode, out string errsource);
    public delegate void DDestroyStimulusTask(uint taskID, out int errcode, out string errsource);
    public delegate void DGetStimulusState(out byte state, out int errcode, out string errsource);
    /// <summary>
    /// Besides the stimulus file, it takes a base log path, a timeout and two independent flags,
    /// auto_start and stop_on_disconnect.
    /// </summary>
    public delegate void DStartStimulusGeneration(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, out int errcode, out string errsource);
    public delegate void DStopStimulusGeneration(uint taskID, out int errcode, out string errsource);
    public delegate void DGetStimulusInfo(out string file_path, out int errcode, out string errsource);
    public delegate void DGetStimulusResult(out byte result, out string result_file, out int errcode, out string errsource);
    /// <summary>
    /// Returns only an address string and a port with no error outputs, so a handler has no way to
    /// report failure through it.
    /// </summary>
    public delegate void DGetUDPInfo(out string multicastAddress, out ushort port);
    /// <summary>
    /// Returns the created stream as a long streamId together with channelIds and a packetId.
    /// DUndeployUDPChannelStreamSession takes an array of such long ids, so several streams can be
    /// removed in one call.
    /// </summary>
    public delegate void DDeployUDPChannelStreamSession(int targetIndex, int[] channelIndices, ulong decimation, bool multicast, string clientIPAddress, ushort clientPort,
                                                        byte byteOrder, out int[] channelIds, out int packetId, out long streamId, out int errcode, out string errsource);
    public delegate void DUndeployUDPChannelStreamSession(long[] streamIds, out int errcode, out string errsource);

    public delegate Error DGetSystemDefinitionMD5Checksum(out string md5);
    /// <summary>
    /// Has no error output of any kind. The caller states the buffer size and receives the buffer,
    /// with dimensions supplied through the rowDims and colDims arrays.
    /// </summary>
    public delegate void DGetChannelValues(int[] targetIndices, int[] dataOffsets, int[] rowDims, int[] colDims, int dataBufferSize, out double[] dataBuffer);
    /// <summary>
    /// Takes a single target name and an undeploy flag and returns Error. This differs from
    /// DDisconnectFromSystem, which takes a password and reports through errcode and errsource.
    /// </summary>
    public delegate Error DDisconnectTarget(string target, bool undeploy_system_definition);
    public delegate void DRestartEngine(string ip, string os, out int errCode, out string errMsg);

    public interface IDataServiceCallbacks
    {
        event DConnectToSystem EConnectToSystem;
        event DReconnectToSystem EReconnectToSystem;
        event DDisconnectFromSystem EDisconnectFromSystem;
        event DAsyncDisconnectFromSystem EAsyncDisconnectFromSystem;
        event DLockRunningConfiguration ELockRunningConfiguration;
        event DGetChannelsValues EGetChannelsValues;
        event DSetChannelsValues ESetChannelsValues;
        event DSetChannelVectorValues ESetChannelVectorValues;
        event DCreateStimulusTask ECreateStimulusTask;
        event DDestroyStimulusTask EDestroyStimulusTask;
        event DGetStimulusState EGetStimulusState;
        event DStartStimulusGeneration EStartStimulusGeneration;
        event DStopStimulusGeneration EStopStimulusGeneration;
        event DGetStimulusInfo EGetStimulusInfo;
        event DGetStimulusResult EGetStimulusResult;
        event DGetUDPInfo EGetUDPInfo;
        event DDeployUDPChannelStreamSession EDeployUDPChannelStreamSession;
        event DUndeployUDPChannelStreamSession EUndeployUDPChannelStreamSession;
        event DGetSystemDefinitionMD5Checksum EGetSystemDefinitionMD5Checksum;
        event DGetChannelValues EGetChannelValues;
        event DDisconnectTarget EDisconnectTarget;
        event DRestartEngine ERestartEngine;

        Error StartService();
        Error StopService();
        /// <summary>
        /// Unlike the events, these are plain methods the implementing class must provide. System
        /// state arrives as a byte, while target state changes arrive as a TargetState per target
        /// name.
        /// </summary>
        void NotifySystemStateChange(byte state);
        void NotifyGatewayStatus(string status);
        void NotifyGatewayError(Error error);
        void NotifyTargetStateChange(string target, TargetState state);
        /// <summary>
        /// Returns the name directly, with no Error output.
        /// </summary>
        string LookupChannelNameFromId(string target, int id);
        /// <summary>
        /// Reports every target through three separate output arrays: names, states and operating
        /// systems.
        /// </summary>
        Error GetTargetStates(out string[] targets, out TargetState[] states, out string[] targetOperatingSystems);
    }
    #endregion

    #region Channel Service callbacks
    /// <summary>
    /// Has no events. Besides starting and stopping, its only member is OnNewData, which receives a
    /// uint data_address and a target index.
    /// </summary>
    public interface IChannelServicesCallbacks
    {
        Error StartService();
        Error StopService();
        void OnNewData(uint data_address, int targetindex);
    }
    #endregion

    #region Fault Service callbacks
    /// <summary>
    /// All fault delegates return Error and address a fault by target name and an integer fault
    /// index. The list query returns values, indices and target names as three separate arrays.
    /// </summary>
    public delegate Error DGetFaultedChannelList(string[] targetNames, out double[] resultValues, out int[] resultIndex, out string[] resultTarget);
    public delegate Error DSetFaultValue(string targetName, int faultIndex, double value);
    /// <summary>
    /// Reports faulted separately from the value, and the value is an array, so one fault index can
    /// carry more than one double.
    /// </summary>
    public delegate Error DGetFaultValue(string targetName, int faultIndex, out bool faulted, out double[] value);
    public delegate Error DClearChannelFault(string targetName, int faultIndex);
    public delegate Error DClearAllFaults(string[] targetNames);
    public delegate Error DClearMultipleChannelFaults(string targetName, int[] faultIndices);
    /// <summary>
    /// Fault indices and values are passed as two separate arrays. The event exposing this type is
    /// named ESetMutipleFaults.
    /// </summary>
    public delegate Error DSetMultiplefaults(string targetName, int[] faultIndices, double[] values);

    public interface IFaultServiceCallbacks
    {
        event DGetFaultedChannelList EGetFaultedChannelList;
        event DSetFaultValue ESetFaultValue;
        event DGetFaultValue EGetFaultValue;
        event DClearChannelFault EClearChannelFault;
        event DClearAllFaults EClearAllFaults;
        event DClearMultipleChannelFaults EClearMultipleChannelFaults;
        event DSetMultiplefaults ESetMutipleFaults;
        Error StartService();
        Error StopService();
    }
    #endregion
    #region Alarm Service callbacks
    /// <summary>
    /// Returns one output array per alarm field rather than an array of records. Alongside limits,
    /// delay, trip value, priority, state and mode, it reports three flags (set, acknowledge and
    /// cleared), each as an active bool, a value and an absolute time. The alarms to read are
    /// selected by the groupID and alarmIDs arrays, with a timeout.
    /// </summary>
    public delegate Error DGetAlarmsInfo(string target, uint[] groupID, uint[] alarmIDs, uint timeout,
                                         out double[] variableId, out byte[] highLimitMode, out byte[] lowLimitMode, out double[] highLimit, out double[] lowLimit, out double[] delay, out double[] tripValue,
                                         out int[] eventSequence, out uint[] priority, out byte[] state, out byte[] mode, 
                                         out bool[] setFlagActive, out double[] setFlagValue, out double[] setFlagAbsoluteTime,
                                         out bool[] acknowledgeFlagActive, out double[] acknowledgeFlagValue, out double[] acknowledgeFlagAbsoluteTime,
                                         out bool[] clearedFlagActive, out double[] cleardeFlagValue, out double[] clearedFlagAbsoluteTime);

    /// <summary>
    /// Acknowledgement is set for many alarms at once through the groupIds and alarmIds arrays.
    /// Mode and enable state below are set for one alarm at a time, by a single groupID and
    /// alarmID.
    /// </summary>
    public delegate Error DSetAlarmsAcknowledgementStatus(string target, uint[] groupIds, uint[] alarmIds, AcknowledgementStatus status);
    public delegate Error DSetAlarmMode(string target, uint groupID, uint alarmID, Byte mode);
    public delegate Error DSetAlarmEnableState(string target, uint groupID, uint alarmID, bool enabled);
    /// <summary>
    /// Identifies the alarm by name as well as by group and alarm id, and passes procedure names
    /// with an AlarmInfoType.
    /// </summary>
    public delegate Error DModifyAlarmInfo(string target, string alarmName, uint groupID, uint alarmId, string[] procedureNames, AlarmInfoType alarmInfoType);

    public interface IAlarmServiceCallbacks
    {
        event DGetAlarmsInfo EGetAlarmsInfo;
        event DSetAlarmsAcknowledgementStatus ESetAlarmsAcknowledgementStatus;
        event DSetAlarmEnableState ESetAlarmEnableState;
        event DSetAlarmMode ESetAlarmMode;
        event DModifyAlarmInfo EModifyAlarmInfo;
        Error StartService();
        Error StopService();
        /// <summary>
        /// Triggering reports the alarm's value, system time, message, priority and path. Reset and
        /// change take an AlarmInfoType instead, with change adding the AlarmFlag involved.
        /// </summary>
        void NotifyAlarmTriggered(string target, string alarm_name, double value, double system_time,
                                                            string message, uint priority, string path);
        void NotifyAlarmReset(string target, AlarmInfoType alarmInfo);
        void NotifyAlarmChange(string target, AlarmInfoType alarmInfo, NationalInstruments.VeriStand.Contracts.AlarmFlag flag);
        void PushValuesOnTargetReconnect(string target);
    }
    #endregion

    #region Log Service callbacks

    namespace Logging
    {
        /// <summary>
        /// Because of the nested namespace, these types resolve under
        /// NationalInstruments.VeriStand.ServerAPI.Logging, and code outside it needs that
        /// namespace imported. Both delegates identify a session only by its name.
        /// </summary>
        public delegate Error DStartDataLoggingSession(string sessionName);
        public delegate Error DStopDataLoggingSession(string sessionName);

        public interface IDataLoggingServiceCallbacks
        {
            /// <summary>
            /// The events start and stop a session by name only. StartDataLoggingSession below is a
            /// plain method that also takes a DataLoggingSpecification, and
            /// GetDataLoggingSessionSpecification returns one for a given name.
            /// </summary>
            event DStartDataLoggingSession EStartDataLoggingSession;
            event DStopDataLoggingSession EStopDataLoggingSession;

            Error StartService();
            Error StopService();
            /// <summary>
            /// The session bookkeeping members are keyed by sessionName and record completed and
            /// current log file paths, state and error. ClearSessionTable is the one that takes no
            /// key.
            /// </summary>
            void AddCompletedLogFile(string sessionName, string logFilePath);
            void SetCurrentLogFile(string sessionName, string logFilePath);
            void SetSessionState(string sessionName, DataLoggingSessionState state);
            void SetLogError(string sessionName, Error error);
            void ClearSessionTable();
            Error GetDataLoggingSessionSpecification(String sessionName, out DataLoggingSpecification dataLoggingSpecification);
            Error StartDataLoggingSession(String sessionName, DataLoggingSpecification dataLoggingSpecification);
            /// <summary>
            /// Takes several finished paths at once, together with a source and a target string.
            /// </summary>
            void NotifyNewLogFilesComplete(string[] paths, string source, string target);
        }
    }

    #endregion

    #region CalibrationServices 
      #region ICalibrationServiceCallbacks
        /// <summary>
        /// The events refer to delegate types declared further down. C# resolves types across a
        /// namespace regardless of declaration order, so the order here has no effect.
        /// </summary>
        public interface ICalibrationServiceCallbacks
        {
            //User must provide implementation for calibration managment
            event DGetCalibration EGetCalibration;
            event DSetCalibration ESetCalibration;
            event DGetRawValues EGetRawValues;

        Error StartService();
        Error StopService();
        }
        #region Calibration Callback Delegates
        /// <summary>
        /// The setter takes as inputs the same set of values the getter returns, except that the
        /// getter's type output appears as thermocoupleType.
        /// </summary>
        public delegate Error DGetCalibration(string targetname, string channelName, out UInt16 scaleType, out double[] coefficients, out ushort type, out ushort units,
                                                out UInt16 cjcType, out string cjcChannelName, out Double offset, out Double scale);
        public delegate Error DSetCalibration(string targetname, string channelName, UInt16 scaleType, double[] coefficients, ushort thermocoupleType, ushort units,
                                                UInt16 cjcType, String cjcChannelName, Double offset, Double scale);
        public delegate Error DGetRawValues(string targetName, int[] scaleIndex, out double[] values);
        #endregion
    #endregion

    #region ICalibrationServices2Callbacks
        /// <summary>
        /// Reduces calibration to one coefficient array per channel. Whether a target still uses
        /// the form in ICalibrationServiceCallbacks is reported through isLegacy.
        /// </summary>
        public interface ICalibrationServicesCallbacks2
        {
            //User must provide implementation for calibration managment
            event DGetCalibration2 EGetCalibration2;
            event DGetRawValues2 EGetRawValues2;
            event DSetCalibration2 ESetCalibration2;
            event DIsUsingLegacyCalibration EIsUsingLegacyCalibration;

            Error StartService();
            Error StopService();
            /// <summary>
            /// A single notification covers both updating and removing a channel's coefficients,
            /// distinguished by the remove flag.
            /// </summary>
            void NotifyOnCalibrationUpdate(string channelName, double[] coefficients, bool remove);
        }
        #region Calibration 2 Callback Delegates
        public delegate Error DGetCalibration2(string targetname, string channelName, out double[] coefficients);
        /// <summary>
        /// DGetRawValues and DGetRawValues2 have identical signatures but are distinct delegate
        /// types. A handler method can be attached to either, but an existing instance of one
        /// cannot be assigned to an event of the other without wrapping it.
        /// </summary>
        public delegate Error DGetRawValues2(string targetName, int[] scaleIndex, out double[] values);
        public delegate Error DSetCalibration2(string targetName, string channelName, double[] coefficients);
        public delegate Error DIsUsingLegacyCalibration(string targetName, out bool isLegacy);
        #endregion
    #endregion
     #endregion
    
    #region Stimulus Profile Session Service

    #region Server callbacks
    /// <summary>
    /// Sessions are keyed by session_id. Session-wide operations (undeploy, abort, pause, single
    /// step, stop and run) take an array of targets, while the per-sequence operations take one
    /// target plus a sequence_name.
    /// </summary>
    public delegate Error DCreateSessionDataCache(string target, StimulusProfileSessionData session_data, string session_id);
    /// <summary>
    /// The UInt64 data session ids it returns have the type DUnregisterDataSessions takes.
    /// DRegisterDataSessionForChannel yields one such id, with a data index, for a single channel.
    /// </summary>
    public delegate Error DDeploySequence(string session_id, string sequence_name, SequenceCallInfoType seqCall, RealTimeSequenceDefinitionApi.Compiler compiler, out UInt64[] data_sessions);
    public delegate Error DUndeploySession(string[] targets, string session_id);
    public delegate Error DRemoveSessionDataCache(string target, string session_id);                                                  
    public delegate Error DAbortSession(string[] targets, string session_id);
    public delegate Error DPauseSession(string[] targets, string session_id);                                                                  
    public delegate Error DSingleStepSession(string[] targets, string session_id);                                            
    public delegate Error DStopSession(string[] targets, string session_id);                                                  
    public delegate Error DRunSession(string[] targets, string session_id);                                                  
    /// <summary>
    /// The value is located by two Int64 ids, dsId and varId, within a named sequence and is
    /// returned as a DataValue.
    /// </summary>
    public delegate Error DGetSequenceValue(string target, string session_id, string sequence_name, Int64 dsId, Int64 varId, out DataValue buffer);                                                           
    public delegate Error DGetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state);                                                                                      
    public delegate Error DAbortSequence(string target, string session_id, string sequence_name);                                                              
    public delegate Error DStopSequence(string target, string session_id, string sequence_name);                                                            
    public delegate Error DSingleStepSequence(string target, string session_id, string sequence_name);                                                                     
    public delegate Error DPauseSequence(string target, string session_id, string sequence_name);                                                   
    public delegate Error DRunSequence(string target, string session_id, string sequence_name);                                                              
    public delegate Error DGetSequenceTime(string target, string session_id, string sequence_name, out  double[] time);
    /// <summary>
    /// Locking takes both the old and the new password, while unlocking takes only one.
    /// </summary>
    public delegate Error DLockSession(string target, string session_id, string old_password, string new_password);
    public delegate Error DUnlockSession(string target, string session_id, string password);                                                              
    /// <summary>
    /// These return found apart from the Error, so a handler can report a missing session without
    /// returning an error.
    /// </summary>
    public delegate Error DIsSessionLocked(string target, string session_id, out bool locked, out bool found);
    public delegate Error DGetSessionData(string target, string session_id, out StimulusProfileSessionData session_data, out bool found);
    public delegate Error DGetAllDeployedSessions(string target, out string[] session_ids);
    public delegate Error DUnregisterDataSessions(UInt64[] data_sessions);
    public delegate Error DRegisterDataSessionForChannel(SystemStorage.TargetType target, SystemStorage.ChannelType channel, out UInt64 sessionId, out int dataIndex); 
    #endregion

    #region Callback interface
    /// <summary>
    /// An server-side interface to handle/implement the Stimulus Profile Session service calls.
    /// </summary>
    public interface IStimulusProfileSessionServiceCallbacks
    {
        event DCreateSessionDataCache ECreateSessionDataCache;
        event DDeploySequence EDeploySequence;
        event DUndeploySession EUndeploySession;
        event DRemoveSessionDataCache ERemoveSessionDataCache;
        event DAbortSession EAbortSession;
        event DPauseSession EPauseSession;
        event DSingleStepSession ESingleStepSession;
        event DStopSession EStopSession;
        event DRunSession ERunSession;
        event DGetSequenceValue EGetSequenceValue;
        event DGetSequenceState EGetSequenceState;
        event DAbortSequence EAbortSequence;
        event DStopSequence EStopSequence;
        event DSingleStepSequence ESingleStepSequence;
        event DPauseSequence EPauseSequence;
        event DRunSequence ERunSequence;
        event DGetSequenceTime EGetSequenceTime;
        event DLockSession ELockSession;
        event DUnlockSession EUnlockSession;
        event DIsSessionLocked EIsSessionLocked;
        event DGetSessionData EGetSessionData;
        event DGetAllDeployedSessions EGetAllDeployedSessions;
        event DUnregisterDataSessions EUnregisterDataSessions;
        event DRegisterDataSessionForChannel ERegisterDataSessionForChannel;

        Error StartService();
        Error StopService();

        #region Client notification
        /// <summary>
        /// State changes carry a byte state and an aborted flag. Completion adds the return value
        /// and an error code and source, and undeploy carries only the session id.
        /// </summary>
        void NotifyOnSequenceStateChange(String session_id, String sequence_name, Byte state, bool aborted);
        void NotifyOnSequenceComplete(String session_id, String sequence_name, DataValue return_value, bool aborted, Int32 error_code, String error_source);
        void NotifyOnSessionUndeploy(String session_id);           
        #endregion
    }
    #endregion
    #endregion

    #region Custom Device Services
    /// <summary>
    /// Same shape as the project service tool messages, but these return Error instead of an
    /// errcode triple and are addressed by device_path with no project_id.
    /// </summary>
    public delegate Error DSendMessageByteArray(string device_path, string command, byte[] data, uint timeout, out byte[] response);
    public delegate Error DSendMessageString(string device_path, string command, string data, uint timeout, out string response);

    public interface ICustomDeviceServiceCallbacks
    {
        event DSendMessageByteArray ESendMessageByteArray;
        event DSendMessageString ESendMessageString;

        Error StartService();
        Error StopService();
    }
    #endregion

    #region WavefomStreamingServices
    namespace WaveformStreaming
    {
        /// <summary>
        /// One delegate serves both starting and stopping streams, chosen by the Start flag over an
        /// array of stream metadata.
        /// </summary>
        public delegate Error DStartStopWaveformStreamSpecifications(WaveformStreamMetaData[] streamMetaData, Boolean Start);
        public delegate Error DGetWaveformDtValues(WaveformQueryMetaData[] queryMetadata, out Double[] dtValues);

        public interface IWaveformStreamingServiceCallbacks
        {
            event DStartStopWaveformStreamSpecifications EStartStopWaveformStreams;
            event DGetWaveformDtValues EGetWaveformDtValues;

            Error StartService();
            Error StopService();

            /// <summary>
            /// Real data arrives in one array, while complex data is split into matching real and
            /// imaginary arrays. Both variants carry the timestamp as whole seconds plus a
            /// fractional count, with dt and sampleOffset.
            /// </summary>
            void NotifyDBLWaveformData(double[] data, uint id, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset);
            void NotifyCDBWaveformData(double[] realData, double[] imaginaryData, uint id, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset);
            void ClearActiveWFMs();
        }
    }
    #endregion

    #region FileTransferService
    /// <summary>
    /// Declares only the start and stop pair, with no events or notifications.
    /// </summary>
    public interface IFileTransferServiceCallbacks
    {
        Error StartService();
        Error StopService();
    }
    #endregion
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.Communications;
using NationalInstruments.VeriStand.Confidence;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI.Properties;
namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Undocumented, internal server class for the alarm system
    /// </summary>
    class ServerAlarmServices : ServiceServer<IAlarmServices2>, IAlarmServices2, IAlarmServiceCallbacks
    {
        /// <summary>
        /// Dictionary that holds subscription list of external event
        /// </summary>
        /// <typeparam name="TargetNameKey">Unique key to subscribe</typeparam>
        /// <typeparam name="List<IAlarmServiceStatusCallback>">List of callback objects</typeparam>
        private Dictionary<TargetNameKey, List<IAlarmServiceStatusCallback>> _singleSubscribers =
            new Dictionary<TargetNameKey, List<IAlarmServiceStatusCallback>>(new TargetNameKey.EqualityComparer());

        /// <summary>
        /// The private constructor leaves TheInstance as the only way to reach the instance.
        /// </summary>
        private ServerAlarmServices(){}

        /// <summary>
        /// Fetch a single instance of the ServerAlarmServices class
        /// </summary>
        public static ServerAlarmServices TheInstance
        {
            get { return SingletonCreator.theInstance; }
        }

        private class SingletonCreator
        {
            /// <summary>
            /// A nested class's static field is initialized on first use, which gives a lazy,
            /// thread-safe singleton without explicit locking.
            /// </summary>
            internal static readonly ServerAlarmServices theInstance = new ServerAlarmServices();
        }

        /// <summary>
        /// This event is triggered when a call to IAlarmServices.GetAlarmsInfo() is made from a client
        /// </summary>
        public event DGetAlarmsInfo EGetAlarmsInfo;

        /// <summary>
        /// This event is triggered when a call to IAlarmServices.ModifyAlarmInfo() is made from a client
        /// </summary>
        public event DModifyAlarmInfo EModifyAlarmInfo;

        /// <summary>
        /// Fired when a client makes a call to the SetEnabledState() method
        /// </summary>
        public event DSetAlarmEnableState ESetAlarmEnableState;

        /// <summary>
        /// Fired when a client makes a call to the SetAlarmMode() method
        /// </summary>
        public event DSetAlarmMode ESetAlarmMode;

        public event DSetAlarmsAcknowledgementStatus ESetAlarmsAcknowledgementStatus;

        /// <summary>
        /// Start the alarm server
        /// </summary>
        /// <returns></returns>
        public Error StartService()
        {            
            return RegisterService("AlarmServer", ServerServiceLocation.VeriStandServer);
        }

        /// <summary>
        /// Stop the alarm server
        /// </summary>
        /// <returns></returns>
        public Error StopService()
        {
            return UnRegisterService();
        }

        /// <summary>
        /// Retrieve the list of alarms
        /// </summary>
        /// <param name="[out] alarms">An array of all the alarm names</param>
        /// <returns>Returns no error unless there's an alarm list parse error</returns>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetAlarmList(out string[] alarms)
        {
            // The obsolete overloads forward to the target-based methods using the default
            // target's name.
            return GetAlarmList(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, out alarms);
        }

        /// <summary>
        ///     Obsolete, replaced by GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        /// </summary>
        /// <param name="[out] highAlarm">returns status of High Alarm</param>
        /// <param name="[out] medAlarm">returns status of Medium Alarm</param>
        /// <param name="[out] lowAlarm">returns status of Low Alarm</param>
        /// <param name="[out] highAlarmName">returns the name of an active High Alarm</param>
        /// <param name="[out] medAlarmName">returns the name of an active Medium Alarm</param>
        /// <param name="[out] lowAlarmName">returns the name of an active Low Alarm</param>
        /// <returns></returns>
        [Obsolete("Obsolete. Strict priorities of low, medium, and high are no longer supported. Valid priorities now range from 0 - 31. This function will only test alarms in group 0.")]
        public Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            return GetAlarmsStatus(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
        }

        /// <summary>
        /// Gets several alarm configuration and status element values for several alarms.
        /// </summary>
        /// <param name="[in] alarmNames">Alarms to get info about</param>
        /// <param name="[in] timeout">How long to wait for response</param>
        /// <param name="[out] alarmInfoType">An array of AlarmInfoType the values are stored in</param>
        /// <returns>Appropriate error message if operation fails</returns>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoType)
        {
            return GetMultipleAlarmsData(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, alarmNames, timeout, out alarmInfoType);
        }

        /// <summary>
        /// Set several configuration items associated with an alarm
        /// </summary>
        /// <param name="[in] alarmName">Name of a single alarm whose data will be modified</param>
        /// <param name="[in] alarmInfoType">Data to put into the alarm</param>
        /// <returns>Error message if the operation fails</returns>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetAlarmData(string alarmName, AlarmInfoType alarmInfoType)
        {
            return SetAlarmData(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, alarmName, alarmInfoType);
        }

        /// <summary>
        /// Set an alarm to enabled or disabled
        /// </summary>
        /// <param name="[in] alarmName">Alarm name</param>
        /// <param name="[in] enabled">Enable alarm or disable it</param>
        /// <returns>Error message if there is one, otherwise no error</returns>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetEnabledState(string alarmName, bool enabled)
        {
            return SetEnabledState(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, alarmName, enabled);
        }

        /// <summary>
        /// Set the mode of an individual alarm
        /// </summary>
        /// <param name="[in] alarmName">Alarm name</param>
        /// <param name="[in] mode">Alarm mode</param>
        /// <returns></returns>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetAlarmMode(string alarmName, byte mode)
        {
            return SetAlarmMode(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, alarmName, mode);
        }

        /// <summary>
        /// Retrieve the list of alarms
        /// </summary>
        /// <param name="[in] target"></param>
        /// <param name="[out] alarms">An array of all the alarm names</param>
        /// <returns>Returns no error unless there's an alarm list parse error</returns>
        public Error GetAlarmList(string target, out string[] alarms)
        {
            // The output starts as an empty array, so callers get a non-null value on every error
            // return.
            alarms = new string[] {};
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return new Error(ErrorCode.SystemDefinitionFileServerError);
            }
            BaseNodeType targetNode = ServerSystemDefinitionLookup.TheInstance.FindTarget(target);
            if (null == targetNode)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            // Only the first alarm engine node under the target is used; a target without one
            // throws when indexed.
            BaseNodeType alarmEngineNode = targetNode.FindNodeMatchGUID("03D3B782-1485-13A6-56F58B35B6CBA484", false)[0];
            BaseNodeType[] alarmNodes = alarmEngineNode.FindNodeMatchGUID("03D3B791-1485-13A6-56D2B019287A4256", true);
            // The names are the node paths relative to the alarm engine, with the separator after
            // the engine path dropped. The same form is passed to LookupAlarm elsewhere.
            alarms = alarmNodes.Select(x => x.NodePath.Substring(alarmEngineNode.NodePath.Length + 1)).ToArray();
            return Error.NoError;
        }

        /// <summary>
        ///     Obsolete. Only tests alarms in group 0.
        /// </summary>
        /// <param name="[in] target"></param>
        /// <param name="[out] highAlarm">returns status of High Alarm</param>
        /// <param name="[out] medAlarm">returns status of Medium Alarm</param>
        /// <param name="[out] lowAlarm">returns status of Low Alarm</param>
        /// <param name="[out] highAlarmName">returns the name of an active High Alarm</param>
        /// <param name="[out] medAlarmName">returns the name of an active Medium Alarm</param>
        /// <param name="[out] lowAlarmName">returns the name of an active Low Alarm</param>
        /// <returns></returns>
        [Obsolete("Obsolete. Strict priorities of low, medium, and high are no longer supported. Valid priorities now range from 0 - 31. This function will only test alarms in group 0.")]
        public Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            highAlarm = medAlarm = lowAlarm = false;
            highAlarmName = medAlarmName = lowAlarmName = string.Empty;

            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                return error;
            }

            // Get the alarm engine associated with the target
            TargetType targetNode = ServerSystemDefinitionLookup.TheInstance.FindTarget(target) as TargetType;
            if (null == targetNode)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            BaseNodeType alarmEngineNode = targetNode.FindNodeMatchGUID("03D3B782-1485-13A6-56F58B35B6CBA484", false)[0];

            // Get all the alarms under the alarm engine
            BaseNodeType[] alarmNodes = alarmEngineNode.FindNodeMatchGUID("03D3B791-1485-13A6-56D2B019287A4256", true);
            List<UInt32> alarmIDs = new List<uint>();
            List<string> alarmNames = new List<string>();

            foreach (BaseNodeType node in alarmNodes)
            {
                string alarmName = node.NodePath.Substring(alarmEngineNode.NodePath.Length + 1);
                ResolvedNodeData alarmNodeData = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
                if (null == alarmNodeData)
                {
                    return new Error(ErrorCode.TargetNotFound,
                        string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
                }
                ResolvedAlarmMetaData alarmMetaData = alarmNodeData.AlarmMetaData;
                if (null == alarmMetaData)
                {
                    return new Error(ErrorCode.TargetNotFound);
                }
                UInt32 groupNumber = alarmMetaData.m_groupID;
                
                // Alarms in any other group are skipped entirely, which matches the group 0 rule
                // in the Obsolete text.
                if (0 == groupNumber)               // Only test alarms that are part of group 0
                {
                    alarmIDs.Add(alarmMetaData.m_alarmID);
                    alarmNames.Add(alarmName);
                }
            }

            // This is the most seamless way to get the state and priority together
            AlarmInfoType[] allAlarmsData;
            // Only group 0 alarms are queried, with a fixed 60000 timeout; alarmNames and the
            // result share the same order, which the index i below depends on.
            error = GetMultipleAlarmsData(target, alarmNames.ToArray(), 60000, out allAlarmsData);
            if (error.IsError)
            {
                return error;
            }

            // Scan through the priority and state of each alarm and set output values
            int i = 0;
            foreach (AlarmInfoType info in allAlarmsData)
            {
                // Do things only if the alarm state is set
                if (2 == info.State)
                {
                    UInt32 priority = info.Priority;
                    // Priority bands: 22 to 31 count as low, 11 to 21 as medium, 0 to 10 as high.
                    // Example: priority 15 sets medAlarm. The first alarm found in each band wins,
                    // and later alarms in that band are ignored.
                    if (!lowAlarm && (priority >= 22 && priority <= 31))
                    {
                        lowAlarm = true;
                        lowAlarmName = alarmNames[i];
                    }
                    else if (!medAlarm && (priority >= 11 && priority <= 21))
                    {
                        medAlarm = true;
                        medAlarmName = alarmNames[i];
                    }
                    else if (!highAlarm && (priority >= 0 && priority <= 10))
                    {
                        highAlarm = true;
                        highAlarmName = alarmNames[i];
                    }
                }
                i++;

                // The scan stops early once all three bands have an alarm.
                if (lowAlarm && medAlarm && highAlarm)     // No need to keep checking, its all set already
                {
                    break;
                }
            }

            return Error.NoError;
        }

        /// <summary>
        /// Gets the list of procedures that are part of a target.
        /// </summary>
        /// <param name="targetNodeRef">Target node reference</param>
        /// <returns>The list of procedures computed from the System Definition</returns>
        private string[] GetProcedureListUnderTarget(TargetType targetNodeRef)
        {
            List<string> procedureList = new List<string>();

            // A target without this root node yields an empty procedure list instead of an error.
            BaseNodeType rtseqRootNode = targetNodeRef.FindNodeMatchGUID("03D3B7B1-1485-13A6-56649C7783203F22", false).FirstOrDefault();
            if (null != rtseqRootNode)
            {
                BaseNodeType[] procedureNodes = rtseqRootNode.FindNodeMatchGUID("03D3B7C0-1485-13A6-5652B22D1EEB1FA1", true);
                foreach (BaseNodeType procNode in procedureNodes)
                {
                    procedureList.Add(procNode.Name);
                }
            }
            return procedureList.ToArray();
        }
        
        /// <summary>
        /// Gets several alarm configuration and status element values for several alarms.
        /// </summary>
        /// <param name="[in] target"></param>
        /// <param name="[in] alarmNames">Alarms to get info about</param>
        /// <param name="[in] timeout">How long to wait for response</param>
        /// <param name="[out] alarmInfoType">An array of AlarmInfoType the values are stored in</param>
        /// <returns>Appropriate error message if operation fails</returns>
        public Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoType)
        {
            // An empty request returns before the online check, so it succeeds even when the
            // target is offline.
            if(0 == alarmNames.Length)
            {
                alarmInfoType = new AlarmInfoType[0];
                return Error.NoError;   // No alarms, no work to do
            }

            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                alarmInfoType = new AlarmInfoType[0];
                return error;
            }

            // Data Index list we will be querying
            uint[] dataIndicies = new uint[alarmNames.Length];
            uint[] groupIndices = new uint[alarmNames.Length];
            int index = 0;
            alarmInfoType = new AlarmInfoType[alarmNames.Length];
            // Any alarm that cannot be resolved aborts the whole request, and the partly filled
            // output array is returned with the error.
            foreach (string alarmName in alarmNames)
            {
                ResolvedNodeData alarmNode = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
                if (null == alarmNode)
                {
                    return new Error(ErrorCode.TargetNotFound,
                        string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
                }
                ResolvedAlarmMetaData metaData = alarmNode.AlarmMetaData;
                if (null == metaData)
                {
                    return new Error(ErrorCode.TargetNotFound, "Error reading '" + alarmName + "' metadata.");
                }
                dataIndicies[index] = metaData.m_alarmID;
                groupIndices[index] = metaData.m_groupID;
                alarmInfoType[index] = new AlarmInfoType();
                alarmInfoType[index].GroupNumber = metaData.m_groupNumber;
                alarmInfoType[index].FullName = metaData.m_fullName;
                alarmInfoType[index].Name = metaData.m_name;
                index++;
            }

            // Get the list of procedures that procedure indices refer to
            TargetType targetNode = ServerSystemDefinitionLookup.TheInstance.FindTarget(target) as TargetType;
            if (null == targetNode)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            string[] procedureList = GetProcedureListUnderTarget(targetNode);

            // Query all the related alarm information
            if (null != EGetAlarmsInfo)
            {
                // Inform the dss server that we want to fetch much information regarding a set of alarms
                double[] watchChannelIndices;
                byte[] highLimitModes;
                byte[] lowLimitModes;
                double[] highLimits;
                double[] lowLimits;
                double[] delayDurations;
                double[] tripValues;
                int[] procedureIndices;
                UInt32[] priorities;
                byte[] states;
                byte[] modes;
                bool[] setStates;
                double[] setFlagValues;
                double[] setFlagTimes;
                bool[] ackedStates;
                double[] ackedFlagValues;
                double[] ackedFlagTimes;
                bool[] clearedStates;
                double[] clearedFlagValues;
                double[] clearedFlagTimes;

                // The engine reports timestamps as seconds since 1904-01-01 UTC; they are added to
                // this base, converted to local time. Example: 3,600,000,000 seconds lands in
                // early 2018.
                var ts = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();

                error = EGetAlarmsInfo(targetNode.Name, groupIndices, dataIndicies, timeout, 
                    out watchChannelIndices, out highLimitModes, out lowLimitModes,
                    out highLimits, out lowLimits, out delayDurations,
                    out tripValues, out procedureIndices, out priorities, out states, out modes,
                    out setStates, out setFlagValues, out setFlagTimes, 
                    out ackedStates, out ackedFlagValues, out ackedFlagTimes, 
                    out clearedStates, out clearedFlagValues, out clearedFlagTimes);
                // The error converts to bool, true when an error is set; the out arrays are used
                // only when this test passes.
                if (error)      // If there is an error when getting alarm data, return it
                {
                    return error;
                }

                // Else, build our result set from the query
                for (int i = 0; i < alarmInfoType.Length; i++)
                {
                    AlarmInfoType alarm = alarmInfoType[i];

                    // Determine the name of the procedure
                    if (procedureIndices[i] >= 0)
                    {
                        // A non-negative index selects a procedure by position in the list built
                        // from the System Definition; a negative index means no procedure is
                        // attached. An index at or past the list length throws.
                        alarm.ProcedureName = procedureList[procedureIndices[i]];
                    }
                    else
                    {
                        alarm.ProcedureName = string.Empty;
                    }

                    // Set trip information
                    alarm.DelayDuration = delayDurations[i];
                    alarm.TripValue = tripValues[i];
                    alarm.Priority = priorities[i];
                    alarm.State = states[i];
                    alarm.Mode = modes[i];
                    alarm.SetFlag = new AlarmFlagDataType(setStates[i], setFlagValues[i], ts.AddSeconds(setFlagTimes[i]));
                    alarm.AcknowledgeFlag = new AlarmFlagDataType(ackedStates[i], ackedFlagValues[i], ts.AddSeconds(ackedFlagTimes[i]));
                    alarm.ClearedFlag = new AlarmFlagDataType(clearedStates[i], clearedFlagValues[i], ts.AddSeconds(clearedFlagTimes[i]));

                    // Determine high limit information
                    alarm.HighLimitIsConstant = 0 == highLimitModes[i];
                    if (alarm.HighLimitIsConstant)
                    {
                        alarm.HighLimit = highLimits[i];
                        alarm.HighLimitChannelName = string.Empty;
                    }
                    else
                    {
                        // The double holds a channel data index here, not a limit value, so it is
                        // truncated to int before the lookup.
                        ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupByDataIndex(targetNode.Name, (int)highLimits[i]);
                        if (null != node)
                        {
                            string fullName;
                            if (ServerSystemDefinitionLookup.TheInstance.LookupChannelAlias(node.Node.NodePath, out fullName))
                            {
                                alarm.HighLimitChannelName = fullName;
                            }
                            else
                            {
                                alarm.HighLimitChannelName = node.Node.NodePath;
                            }
                            // Don't know how far behind the high limit is for the channel
                            alarm.HighLimit = 0;
                        }
                        else
                        {
                            alarm.HighLimitChannelName = string.Empty;
                            alarm.HighLimit = 0;
                        }
                    }

                    // Determine low limit information
                    alarm.LowLimitIsConstant = 0 == lowLimitModes[i];
                    if (alarm.LowLimitIsConstant)
                    {
                        alarm.LowLimit = lowLimits[i];
                        alarm.LowLimitChannelName = string.Empty;
                    }
                    else
                    {
                        ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupByDataIndex(targetNode.Name, (int)lowLimits[i]);
                        if (null != node)
                        {
                            string fullName;
                            if (ServerSystemDefinitionLookup.TheInstance.LookupChannelAlias(node.Node.NodePath, out fullName))
                            {
                                alarm.LowLimitChannelName = fullName;
                            }
                            else
                            {
                                alarm.LowLimitChannelName = node.Node.NodePath;
                            }
                            // Don't know how far behind the low limit is for the channel
                            alarm.LowLimit = 0;
                        }
                        else
                        {
                            alarm.LowLimitChannelName = string.Empty;
                            alarm.LowLimit = 0;
                        }
                    }

                    // Determine watch channel information
                    ResolvedNodeData watchChannelNode = ServerSystemDefinitionLookup.TheInstance.LookupByDataIndex(targetNode.Name, (int)watchChannelIndices[i]);
                    if (null != watchChannelNode)
                    {
                        string fullName;
                        if (ServerSystemDefinitionLookup.TheInstance.LookupChannelAlias(watchChannelNode.Node.NodePath, out fullName))
                        {
                            alarm.WatchChannel = fullName;
                        }
                        else
                        {
                            alarm.WatchChannel = watchChannelNode.Node.NodePath;
                        }
                    }
                    else
                    {
                        alarm.WatchChannel = string.Empty;
                    }
                }
            }
            return Error.NoError;
        }

        /// <summary>
        /// Sets several alarm configuration values for a given alarm.
        /// </summary>
        /// <param name="[in] target"></param>
        /// <param name="[in] alarmName">Alarm to modify</param>
        /// <param name="[in] alarmInfoType">An AlarmInfoType holding the values to set</param>
        /// <returns>Appropriate error message if operation fails</returns>
        public Error SetAlarmData(string target, string alarmName, AlarmInfoType alarmInfoType)
        {
            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                return error;
            }
            ResolvedNodeData alarm = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
            if (null == alarm)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
            }
            ResolvedAlarmMetaData metaData = alarm.AlarmMetaData;
            if (null == metaData)
            {
                return new Error(ErrorCode.TargetNotFound);
            }

            // Get the list of procedures that procedure indices refer to
            TargetType targetNode = ServerSystemDefinitionLookup.TheInstance.FindTarget(target) as TargetType;
            if (null == targetNode)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            string[] procedureList = GetProcedureListUnderTarget(targetNode);

            // Pass the new alarm information on
            if (null != EModifyAlarmInfo)
            {
                // The handler receives the procedure list so it can turn the procedure name given
                // by the caller into an index.
                return EModifyAlarmInfo(target, alarmName, metaData.m_groupID, metaData.m_alarmID, procedureList, alarmInfoType);
            }
            else
             return Error.NoError;
        }

        public Error SetEnabledState(string target, string alarmName, bool enabled)
        {
            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                return error;
            }
            ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
            if (null == node)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
            }
            ResolvedAlarmMetaData metaData = node.AlarmMetaData;
            if (null == metaData)
            {
                return new Error(ErrorCode.TargetNotFound);
            }
            if (null != ESetAlarmEnableState)
            {
                // With no handler attached, the request is silently accepted as NoError.
                return ESetAlarmEnableState(target, metaData.m_groupID, metaData.m_alarmID, enabled);
            }
            else 
                return Error.NoError;
        }

        public Error SetAlarmMode(string target, string alarmName, byte mode)
        {
            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                return error;
            }
            // Get the alarm meta data
            ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
            if (null == node)
            {
                return new Error(ErrorCode.TargetNotFound,
                    string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
            }
            ResolvedAlarmMetaData metaData = node.AlarmMetaData;
            if (null == metaData)
            {
                return new Error(ErrorCode.TargetNotFound);
            }

            // Pass the call to set the alarm mode on
            if (null != ESetAlarmMode)
            {
                return ESetAlarmMode(target, metaData.m_groupID, metaData.m_alarmID, mode);
            }
            else
                return Error.NoError;
        }

        public Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, AcknowledgementStatus status)
        {
            Error error;
            if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(target, out error))
            {
                return error;
            }

            // The online check comes first, so an empty list on an offline target still returns
            // the offline error.
            if (0 == alarmNames.Length)
                return Error.NoError;

            // An empty or null target is swapped for the default target's name before any alarm
            // lookup and before being passed to the handler.
            if (string.IsNullOrEmpty(target))
            {
                target = ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name;
            }

            // Get the alarm metadata to make calls to the alarm engine
            var groupIds = new List<uint>(capacity: alarmNames.Length);
            var alarmIds = new List<uint>(capacity: alarmNames.Length);
            foreach (string alarmName in alarmNames)
            {
                ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarmName);
                if (null == node || null == node.AlarmMetaData)
                {
                    return new Error(ErrorCode.TargetNotFound,
                        string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "alarm", alarmName));
                }
                groupIds.Add(node.AlarmMetaData.m_groupID);
                alarmIds.Add(node.AlarmMetaData.m_alarmID);
            }

            // Pass the call to acknowledge the alarms on
            var eSetAlarmsAcknowledgementStatus = ESetAlarmsAcknowledgementStatus;
            if (null != eSetAlarmsAcknowledgementStatus)
            {
                return eSetAlarmsAcknowledgementStatus(target, groupIds.ToArray(), alarmIds.ToArray(), status);
            }

            // Unlike the other setters, a missing handler here is reported as an error rather than
            // NoError.
            return new Error(ErrorCode.BadCallback, "EAcknowledgeAlarms");
        }


        public Error RegisterForAlarmChange(string target, string alarm)
        {
            try
            {
                if (ServerSystemDefinitionLookup.TheInstance.LookupAlarm(target, alarm) == null)
                {
                    return new Error(ErrorCode.TargetNotFound, String.Format(Resources.AlarmChangeInvalidAlarmTargetCombo, alarm, target));
                }
                TargetNameKey key = new TargetNameKey(target, alarm);
                // All reads and writes of the subscriber dictionary hold this lock, because WCF
                // calls and engine notifications can run on different threads.
                lock (_singleSubscribers)
                {
                    if (!_singleSubscribers.ContainsKey(key))
                    {
                        _singleSubscribers.Add(key, new List<IAlarmServiceStatusCallback>());
                    }
                    // The same channel can be added more than once for one key; each Remove in
                    // UnregisterForAlarmChange takes out a single entry.
                    _singleSubscribers[key].Add(OperationContext.Current.GetCallbackChannel<IAlarmServiceStatusCallback>());
                }
                return Error.NoError;
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        public Error UnregisterForAlarmChange(string target, string alarm)
        {
            bool result = false;

            // An empty alarm name is never looked up and is reported as having nothing to
            // unregister.
            if (alarm != string.Empty)
            {
                TargetNameKey key = new TargetNameKey(target, alarm);
                lock (_singleSubscribers)
                {
                    List<IAlarmServiceStatusCallback> subscribers;
                    if (_singleSubscribers.TryGetValue(key, out subscribers))
                    {
                        // Empty lists are left in the dictionary after the last removal, so their
                        // keys are still reported on reconnect.
                        result = CallbackSessions<IAlarmServiceStatusCallback>.RemoveCaller(subscribers);
                    }
                }
            }

            if (result)
                return Error.NoError;

            return new Error(ErrorCode.BadCallback, Resources.ValueChangeNothingToUnregister);
        }


        public void NotifyAlarmTriggered(string target, string alarm_name, double value, double system_time, string message, uint priority, string path)
        {
            // These broadcasts hold the Callbacks lock during every client call, and a faulting
            // client is skipped without being removed.
            lock (Callbacks)
            {
                // Notify every client that listens to alarm callbacks
                foreach (KeyValuePair<string, IServiceStatusCallback> entry in Callbacks)
                {
                    try
                    {
                        IAlarmServiceStatusCallback Callback = entry.Value as IAlarmServiceStatusCallback;
                        if (Callback != null)
                        {
                            Callback.OnAlarmTrigger2(target, alarm_name, value, system_time, message, priority, path);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void NotifyAlarmReset(string target, AlarmInfoType alarmInfo)
        {
            lock (Callbacks)
            {
                // Notify every client that listens to alarm callbacks
                foreach (KeyValuePair<string, IServiceStatusCallback> entry in Callbacks)
                {
                    try
                    {
                        IAlarmServiceStatusCallback Callback = entry.Value as IAlarmServiceStatusCallback;
                        if (Callback != null)
                            Callback.OnAlarmReset(target, alarmInfo);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void NotifyAlarmChange(string target, AlarmInfoType alarmInfo, AlarmFlag flag)
        {
            IAlarmServiceStatusCallback[] callbacks = null;
            var key = new TargetNameKey(target, alarmInfo.Name);

            lock (_singleSubscribers)
            {
                List<IAlarmServiceStatusCallback> cbs;
                if (_singleSubscribers.TryGetValue(key, out cbs))
                {
                    // The list is copied under the lock, and callbacks run outside it, so a slow
                    // or failing client does not block registration.
                    callbacks = cbs.ToArray();
                }
            }

            if (callbacks != null)
            {
                foreach (IAlarmServiceStatusCallback callback in callbacks)
                {
                    try
                    {
                        callback.NotifyAlarmChange(target, alarmInfo, flag);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void PushValuesOnTargetReconnect(string target)
        {
            string[] alarms;
            lock (_singleSubscribers)
            {
                // Only alarms with at least one subscription on this target are refreshed.
                alarms = _singleSubscribers.Keys.Where(x => x.Target == target).Select(x => x.Name).ToArray();
            }

            AlarmInfoType[] infos = null;
            // The data is fetched only when there are subscribed alarms; a failed fetch drops the
            // whole refresh with no notification.
            if (alarms.Length > 0
                && GetMultipleAlarmsData(target, alarms, 60000, out infos).IsError)
            {
                return;
            }

            if (infos != null)
            {
                foreach (AlarmInfoType info in infos)
                {
                    // AlarmFlag.All is passed so subscribers treat every field as changed after
                    // the reconnect.
                    NotifyAlarmChange(target, info, AlarmFlag.All);
                }
            }
        }
    }
}

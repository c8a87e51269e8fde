// Stand-in for the real-time engine's alarm handling: keeps the alarms of the deployed system
// definition, checks their watch channels against the limits when values change, and reports
// trips, resets and flag changes to the alarm service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireAlarms()
        {
            var service = Factory.GetIAlarmServiceCallbacks();
            var alarms = new EngineAlarms(Engine, service);
            service.EGetAlarmsInfo += alarms.GetInfo;
            service.EModifyAlarmInfo += alarms.Modify;
            service.ESetAlarmEnableState += (target, group, id, enabled) => alarms.Change(target, new[] { group }, new[] { id }, a => a.State = enabled ? (a.State == 0 ? EngineAlarm.Clear : a.State) : (byte)0);
            service.ESetAlarmMode += (target, group, id, mode) => alarms.Change(target, new[] { group }, new[] { id }, a => a.Mode = mode);
            service.ESetAlarmsAcknowledgementStatus += (target, groups, ids, status) => alarms.Change(target, groups, ids, a => a.Raise(EngineAlarm.Acknowledge, status == AcknowledgementStatus.Acknowledged, a.TripValue), true);
            Engine.Deployed += alarms.Load;
            Engine.Undeploying += alarms.Clear;
            Engine.ValuesChanged += alarms.Check;
            Engine.TargetStateChanged += (target, previous) =>
            {
                if (target.State == TargetState.Active && previous != TargetState.Active)
                {
                    service.PushValuesOnTargetReconnect(target.Name);
                }
            };
        }
    }

    /// <summary>One alarm as the engine keeps it; channels are data offsets (-1: none, the limit is constant).</summary>
    public class EngineAlarm
    {
        /// <summary>State values: 0 disabled, 1 clear, 2 tripped; flag indexes: set, acknowledge, cleared.</summary>
        public const byte Clear = 1, Tripped = 2, Set = 0, Acknowledge = 1, Cleared = 2;

        public EngineTarget Target;
        public string Name, Path, Message;
        public uint Group, Id, Priority;
        public int Watch = -1, HighChannel = -1, LowChannel = -1, Procedure = -1;
        public double High, Low, Delay, TripValue;
        public byte Mode, State;
        public readonly bool[] On = new bool[3];
        public readonly double[] Value = new double[3], Time = new double[3];
        public DateTime? Since;
        public Timer Timer;

        /// <summary>Sets a flag, stamped with the time in seconds since 1904 (UTC).</summary>
        public void Raise(int flag, bool on, double value)
        {
            On[flag] = on;
            Value[flag] = value;
            Time[flag] = (DateTime.UtcNow - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    /// <summary>The alarms of the deployed targets.</summary>
    public class EngineAlarms
    {
        private const string AlarmsGuid = "03D3B782-1485-13A6-56F58B35B6CBA484", AlarmGuid = "03D3B791-1485-13A6-56D2B019287A4256";
        private const string ProceduresGuid = "03D3B7B1-1485-13A6-56649C7783203F22", ProcedureGuid = "03D3B7C0-1485-13A6-5652B22D1EEB1FA1";
        private readonly object _sync = new object();
        private readonly List<EngineAlarm> _alarms = new List<EngineAlarm>();
        private readonly Engine _engine;
        private readonly IAlarmServiceCallbacks _service;

        public EngineAlarms(Engine engine, IAlarmServiceCallbacks service)
        {
            _engine = engine;
            _service = service;
        }

        /// <summary>Reads the alarms of every target's alarm section.</summary>
        public void Load()
        {
            lock (_sync)
            {
                _alarms.Clear();
                foreach (EngineTarget target in _engine.Targets)
                {
                    BaseNodeType section = target.Node.FindNodeMatchGUID(AlarmsGuid, false).FirstOrDefault();
                    foreach (BaseNodeType node in section?.FindNodeMatchGUID(AlarmGuid, true) ?? new BaseNodeType[0])
                    {
                        var a = new EngineAlarm { Target = target, Name = node.NodePath.Substring(section.NodePath.Length + 1), Path = node.NodePath, Message = node.Description };
                        double number;
                        bool enabled;
                        BaseNodeType channel;
                        string procedure;
                        a.Id = node.GetDoubleProperty("_AlarmIdx", out number) ? (uint)number : uint.MaxValue;
                        a.Group = node.GetDoubleProperty("_GroupIdx", out number) ? (uint)number : uint.MaxValue;
                        a.Watch = node.GetDependentNodeValue("Watch Channel", out channel) ? Offset(target, channel) : -1;
                        a.HighChannel = node.GetDependentNodeValue("High Limit Channel", out channel) ? Offset(target, channel) : -1;
                        a.LowChannel = node.GetDependentNodeValue("Low Limit Channel", out channel) ? Offset(target, channel) : -1;
                        a.High = node.GetDoubleProperty("High Limit", out number) ? number : double.PositiveInfinity;
                        a.Low = node.GetDoubleProperty("Low Limit", out number) ? number : double.NegativeInfinity;
                        node.GetDoubleProperty("Delay", out a.Delay);
                        a.Priority = node.GetDoubleProperty("Priority", out number) ? (uint)number : 0;
                        a.Mode = node.GetDoubleProperty("Mode", out number) ? (byte)number : (byte)0;
                        a.State = !node.GetBooleanProperty("Enabled", out enabled) || enabled ? EngineAlarm.Clear : (byte)0;
                        a.Procedure = node.GetStringProperty("Procedure", out procedure) ? Array.IndexOf(Procedures(target), procedure) : -1;
                        _alarms.Add(a);
                    }
                }
            }
        }

        /// <summary>Forgets the alarms.</summary>
        public void Clear()
        {
            lock (_sync)
            {
                _alarms.ForEach(a => a.Timer?.Dispose());
                _alarms.Clear();
            }
        }

        /// <summary>Answers the alarm service's query for the settings and state of alarms.</summary>
        public Error GetInfo(string target, uint[] groups, uint[] ids, uint timeout,
            out double[] watch, out byte[] highMode, out byte[] lowMode, out double[] high, out double[] low, out double[] delay, out double[] tripValue,
            out int[] procedure, out uint[] priority, out byte[] state, out byte[] mode,
            out bool[] setOn, out double[] setValue, out double[] setTime, out bool[] ackOn, out double[] ackValue, out double[] ackTime,
            out bool[] clearedOn, out double[] clearedValue, out double[] clearedTime)
        {
            int n = ids.Length;
            watch = new double[n]; highMode = new byte[n]; lowMode = new byte[n]; high = new double[n]; low = new double[n];
            delay = new double[n]; tripValue = new double[n]; procedure = new int[n]; priority = new uint[n]; state = new byte[n]; mode = new byte[n];
            setOn = new bool[n]; setValue = new double[n]; setTime = new double[n]; ackOn = new bool[n]; ackValue = new double[n]; ackTime = new double[n];
            clearedOn = new bool[n]; clearedValue = new double[n]; clearedTime = new double[n];
            lock (_sync)
            {
                EngineAlarm[] alarms;
                Error error = Find(target, groups, ids, out alarms);
                if (error.IsError)
                {
                    return error;
                }
                for (int i = 0; i < n; i++)
                {
                    EngineAlarm a = alarms[i];
                    // A limit mode of 0 is a constant limit; otherwise the limit holds the channel's data offset.
                    watch[i] = a.Watch;
                    highMode[i] = (byte)(a.HighChannel < 0 ? 0 : 1);
                    lowMode[i] = (byte)(a.LowChannel < 0 ? 0 : 1);
                    high[i] = a.HighChannel < 0 ? a.High : a.HighChannel;
                    low[i] = a.LowChannel < 0 ? a.Low : a.LowChannel;
                    delay[i] = a.Delay; tripValue[i] = a.TripValue; procedure[i] = a.Procedure; priority[i] = a.Priority; state[i] = a.State; mode[i] = a.Mode;
                    setOn[i] = a.On[EngineAlarm.Set]; setValue[i] = a.Value[EngineAlarm.Set]; setTime[i] = a.Time[EngineAlarm.Set];
                    ackOn[i] = a.On[EngineAlarm.Acknowledge]; ackValue[i] = a.Value[EngineAlarm.Acknowledge]; ackTime[i] = a.Time[EngineAlarm.Acknowledge];
                    clearedOn[i] = a.On[EngineAlarm.Cleared]; clearedValue[i] = a.Value[EngineAlarm.Cleared]; clearedTime[i] = a.Time[EngineAlarm.Cleared];
                }
                return Error.NoError;
            }
        }

        /// <summary>Applies a client's new settings of an alarm: watch channel, limits, delay, priority, mode, procedure.</summary>
        public Error Modify(string target, string alarmName, uint group, uint id, string[] procedures, AlarmInfoType info)
        {
            EngineAlarm[] alarms;
            lock (_sync)
            {
                Error error = Find(target, new[] { group }, new[] { id }, out alarms);
                if (error.IsError)
                {
                    return error;
                }
                EngineAlarm a = alarms[0];
                int watch = Offset(a.Target, info.WatchChannel);
                int highChannel = info.HighLimitIsConstant ? -1 : Offset(a.Target, info.HighLimitChannelName);
                int lowChannel = info.LowLimitIsConstant ? -1 : Offset(a.Target, info.LowLimitChannelName);
                int procedure = string.IsNullOrEmpty(info.ProcedureName) ? -1 : Array.IndexOf(procedures, info.ProcedureName);
                string bad = watch < 0 ? info.WatchChannel : highChannel < 0 && !info.HighLimitIsConstant ? info.HighLimitChannelName
                    : lowChannel < 0 && !info.LowLimitIsConstant ? info.LowLimitChannelName : null;
                if (bad != null)
                {
                    return new Error(ErrorCode.SpecifiedChannelNotFound, "Could not find channel '" + bad + "'");
                }
                if (procedure < 0 && !string.IsNullOrEmpty(info.ProcedureName))
                {
                    return new Error(ErrorCode.TargetNotFound, "Could not find procedure '" + info.ProcedureName + "'");
                }
                a.Watch = watch; a.HighChannel = highChannel; a.LowChannel = lowChannel; a.Procedure = procedure;
                a.High = info.HighLimit; a.Low = info.LowLimit; a.Delay = info.DelayDuration; a.Priority = info.Priority; a.Mode = info.Mode;
            }
            Check(alarms[0].Target.Index);
            return Error.NoError;
        }

        /// <summary>Changes alarms of a target (reporting an acknowledgement) and checks the alarms again.</summary>
        public Error Change(string target, uint[] groups, uint[] ids, Action<EngineAlarm> change, bool acknowledge = false)
        {
            EngineAlarm[] alarms;
            lock (_sync)
            {
                Error error = Find(target, groups, ids, out alarms);
                if (error.IsError)
                {
                    return error;
                }
                foreach (EngineAlarm a in alarms)
                {
                    change(a);
                    a.Since = a.State == 0 ? null : a.Since;
                }
            }
            foreach (EngineAlarm a in acknowledge ? alarms : new EngineAlarm[0])
            {
                Report(a, EngineAlarm.Acknowledge);
            }
            if (alarms.Length > 0)
            {
                Check(alarms[0].Target.Index);
            }
            return Error.NoError;
        }

        /// <summary>
        /// Checks each enabled alarm of a target: a watch value beyond a limit for the alarm's delay
        /// trips it, a value back within the limits clears it.
        /// </summary>
        public void Check(int targetIndex)
        {
            var reports = new List<KeyValuePair<EngineAlarm, int>>();
            lock (_sync)
            {
                foreach (EngineAlarm a in _alarms.Where(a => a.Target.Index == targetIndex && a.State != 0 && a.Watch >= 0))
                {
                    double value = _engine.Read(targetIndex, a.Watch);
                    bool beyond = value > (a.HighChannel < 0 ? a.High : _engine.Read(targetIndex, a.HighChannel))
                        || value < (a.LowChannel < 0 ? a.Low : _engine.Read(targetIndex, a.LowChannel));
                    if (!beyond)
                    {
                        a.Since = null;
                        if (a.State == EngineAlarm.Tripped)
                        {
                            a.State = EngineAlarm.Clear;
                            a.On[EngineAlarm.Set] = false;
                            a.Raise(EngineAlarm.Cleared, true, value);
                            reports.Add(new KeyValuePair<EngineAlarm, int>(a, EngineAlarm.Cleared));
                        }
                        continue;
                    }
                    if (a.State == EngineAlarm.Tripped)
                    {
                        continue;
                    }
                    DateTime now = DateTime.UtcNow;
                    if (a.Since == null)
                    {
                        a.Since = now;
                        if (a.Delay > 0)
                        {
                            a.Timer?.Dispose();
                            a.Timer = new Timer(s => Check(targetIndex), null, (int)Math.Ceiling(a.Delay * 1000), Timeout.Infinite);
                        }
                    }
                    if ((now - a.Since.Value).TotalSeconds < a.Delay)
                    {
                        continue;
                    }
                    a.State = EngineAlarm.Tripped;
                    a.TripValue = value;
                    a.On[EngineAlarm.Acknowledge] = a.On[EngineAlarm.Cleared] = false;
                    a.Raise(EngineAlarm.Set, true, value);
                    reports.Add(new KeyValuePair<EngineAlarm, int>(a, EngineAlarm.Set));
                }
            }
            foreach (var report in reports)
            {
                Report(report.Key, report.Value);
            }
        }

        /// <summary>Tells the alarm service of a trip, a reset or an acknowledgement.</summary>
        private void Report(EngineAlarm a, int flag)
        {
            string target = a.Target.Name;
            if (flag == EngineAlarm.Set)
            {
                _service.NotifyAlarmTriggered(target, a.Name, a.TripValue, a.Time[EngineAlarm.Set], a.Message, a.Priority, a.Path);
            }
            AlarmInfoType[] infos;
            if (((IAlarmServices2)_service).GetMultipleAlarmsData(target, new[] { a.Name }, 1000, out infos).IsError)
            {
                return;
            }
            if (flag == EngineAlarm.Cleared)
            {
                _service.NotifyAlarmReset(target, infos[0]);
            }
            _service.NotifyAlarmChange(target, infos[0], flag == EngineAlarm.Set ? AlarmFlag.Set : flag == EngineAlarm.Cleared ? AlarmFlag.Cleared : AlarmFlag.Acknowledge);
        }

        private Error Find(string target, uint[] groups, uint[] ids, out EngineAlarm[] alarms)
        {
            alarms = new EngineAlarm[ids.Length];
            if (_engine.FindTarget(target) == null)
            {
                return new Error(ErrorCode.DistributedComponentCannotFindTarget, target);
            }
            for (int i = 0; i < ids.Length; i++)
            {
                alarms[i] = _alarms.Find(a => a.Target.Name == target && a.Group == groups[i] && a.Id == ids[i]);
                if (alarms[i] == null)
                {
                    return new Error(ErrorCode.TargetNotFound, "Could not find alarm " + groups[i] + "/" + ids[i]);
                }
            }
            return Error.NoError;
        }

        private static string[] Procedures(EngineTarget target)
        {
            BaseNodeType section = target.Node.FindNodeMatchGUID(ProceduresGuid, false).FirstOrDefault();
            return section == null ? new string[0] : section.FindNodeMatchGUID(ProcedureGuid, true).Select(n => n.Name).ToArray();
        }

        /// <summary>The data offset of a channel of the target named by path or alias, or -1.</summary>
        private int Offset(EngineTarget target, string name)
        {
            string[] path = StringArrayToNodePathUtils.NodePathToStringArray(name);
            BaseNodeType node, aliases = _engine.Root.FindNodeMatchGUID("e11f4519-09e6-4fb0-99df-2967c4313d67", false).FirstOrDefault();
            return path.Length > 0 && (_engine.Root.FindNode(path, out node) || (aliases != null && aliases.FindNode(path, out node))) ? Offset(target, node) : -1;
        }

        private static int Offset(EngineTarget target, BaseNodeType node)
        {
            BaseNodeType channel;
            if (node is AliasType && node.GetDependentNodeValue("Referenced Channel", out channel))
            {
                node = channel;
            }
            int offset;
            return node is ChannelType && node.NodePath.StartsWith(target.Node.NodePath + "/") && node.GetI32Property(Engine.DataOffsetProperty, out offset) ? offset : -1;
        }
    }
}

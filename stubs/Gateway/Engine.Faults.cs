// Stand-in for the real-time engine's fault handling: faulted channels read as their fault value
// until the fault is cleared.
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireFaults()
        {
            var faults = Factory.GetIFaultServiceCallbacks();
            faults.ESetFaultValue += (target, index, value) => Engine.SetFaults(target, new[] { index }, new[] { value });
            faults.ESetMutipleFaults += Engine.SetFaults;
            faults.EClearChannelFault += (target, index) => Engine.ClearFaults(target, new[] { index });
            faults.EClearMultipleChannelFaults += Engine.ClearFaults;
            faults.EClearAllFaults += targets =>
            {
                foreach (string target in targets)
                {
                    Error error = Engine.ClearFaults(target, null);
                    if (error.IsError)
                    {
                        return error;
                    }
                }
                return Error.NoError;
            };
            faults.EGetFaultValue += Engine.GetFault;
            faults.EGetFaultedChannelList += Engine.GetFaultList;
        }
    }

    public partial class Engine
    {
        /// <summary>The name of a faultable channel's fault offset property.</summary>
        public const string FaultOffsetProperty = "_rt.Fault.Offset";

        /// <summary>Faults channels of a target (by fault offset) to values.</summary>
        public Error SetFaults(string targetName, int[] faultOffsets, double[] values)
        {
            lock (Sync)
            {
                EngineTarget target;
                int[] data;
                Error error = FaultedData(targetName, faultOffsets, out target, out data);
                if (error.IsError)
                {
                    return error;
                }
                for (int i = 0; i < data.Length; i++)
                {
                    target.Faults[data[i]] = values[i];
                }
                Changed(target.Index);
                return Error.NoError;
            }
        }

        /// <summary>Clears faults of a target by fault offset; all of its faults when faultOffsets is null.</summary>
        public Error ClearFaults(string targetName, int[] faultOffsets)
        {
            lock (Sync)
            {
                EngineTarget target;
                int[] data;
                Error error = FaultedData(targetName, faultOffsets ?? new int[0], out target, out data);
                if (error.IsError)
                {
                    return error;
                }
                if (faultOffsets == null)
                {
                    target.Faults.Clear();
                }
                foreach (int offset in data)
                {
                    target.Faults.Remove(offset);
                }
                Changed(target.Index);
                return Error.NoError;
            }
        }

        /// <summary>Whether the channel at a fault offset is faulted, and its fault value.</summary>
        public Error GetFault(string targetName, int faultOffset, out bool faulted, out double[] value)
        {
            lock (Sync)
            {
                EngineTarget target;
                int[] data;
                Error error = FaultedData(targetName, new[] { faultOffset }, out target, out data);
                double fault = 0;
                faulted = !error.IsError && target.Faults.TryGetValue(data[0], out fault);
                value = new[] { fault };
                return error;
            }
        }

        /// <summary>The faults of the targets named: values, fault offsets and target names, in parallel.</summary>
        public Error GetFaultList(string[] targetNames, out double[] values, out int[] faultOffsets, out string[] targets)
        {
            var list = new List<KeyValuePair<string, KeyValuePair<int, double>>>();
            lock (Sync)
            {
                foreach (string name in targetNames)
                {
                    EngineTarget target = FindTarget(name);
                    if (target == null)
                    {
                        continue;
                    }
                    foreach (ChannelType channel in target.Channels)
                    {
                        int fault, data;
                        double value;
                        if (channel.GetI32Property(FaultOffsetProperty, out fault) && channel.GetI32Property(DataOffsetProperty, out data)
                            && target.Faults.TryGetValue(data, out value))
                        {
                            list.Add(new KeyValuePair<string, KeyValuePair<int, double>>(name, new KeyValuePair<int, double>(fault, value)));
                        }
                    }
                }
            }
            values = list.Select(f => f.Value.Value).ToArray();
            faultOffsets = list.Select(f => f.Value.Key).ToArray();
            targets = list.Select(f => f.Key).ToArray();
            return Error.NoError;
        }

        /// <summary>Finds a target and the data offsets of the faultable channels at the fault offsets.</summary>
        private Error FaultedData(string targetName, int[] faultOffsets, out EngineTarget target, out int[] data)
        {
            data = new int[faultOffsets.Length];
            target = FindTarget(targetName);
            if (target == null)
            {
                return new Error(ErrorCode.TargetNotFound, targetName);
            }
            for (int i = 0; i < faultOffsets.Length; i++)
            {
                int fault = -1;
                ChannelType channel = target.Channels.Find(c => c.IsFaultable && c.GetI32Property(FaultOffsetProperty, out fault) && fault == faultOffsets[i]);
                if (channel == null || !channel.GetI32Property(DataOffsetProperty, out data[i]))
                {
                    return new Error(ErrorCode.VSFEErrorIDTranslationMissing, "No channel with fault offset " + faultOffsets[i]);
                }
            }
            return Error.NoError;
        }
    }
}

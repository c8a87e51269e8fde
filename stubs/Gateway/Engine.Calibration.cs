// Stand-in for the real-time engine's channel calibration: each scalable channel's scale, by
// target and node path, and raw values computed back from the scaled channel values.
using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireCalibration()
        {
            var calibration = Factory.GetICalibrationServiceCallbacks();
            var calibration2 = Factory.GetICalibrationServiceCallbacks2();
            calibration.EGetCalibration += (string target, string path, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units,
                out ushort cjcType, out string cjcChannel, out double offset, out double scale) =>
            {
                ChannelScale s;
                Error error = Engine.GetScale(target, path, out s);
                scaleType = s.ScaleType;
                coefficients = s.Coefficients;
                type = s.ThermocoupleType;
                units = s.Units;
                cjcType = s.CjcType;
                cjcChannel = s.CjcChannel;
                offset = s.Offset;
                scale = s.Scale;
                return error;
            };
            calibration.ESetCalibration += (target, path, scaleType, coefficients, type, units, cjcType, cjcChannel, offset, scale) =>
            {
                Error error = Engine.SetScale(target, ref path, new ChannelScale
                {
                    ScaleType = scaleType, Coefficients = coefficients ?? new double[0], ThermocoupleType = type, Units = units,
                    CjcType = cjcType, CjcChannel = cjcChannel ?? string.Empty, Offset = offset, Scale = scale,
                });
                if (!error.IsError)
                {
                    // Clients of the second interface hear of calibrations set through the first.
                    calibration2.NotifyOnCalibrationUpdate(path, coefficients, false);
                }
                return error;
            };
            calibration.EGetRawValues += Engine.GetRawValues;
            calibration2.EGetRawValues2 += Engine.GetRawValues;
            calibration2.EGetCalibration2 += (string target, string path, out double[] coefficients) =>
            {
                ChannelScale s;
                Error error = Engine.GetScale(target, path, out s);
                coefficients = s.Coefficients;
                return error;
            };
            calibration2.ESetCalibration2 += (target, path, coefficients) =>
            {
                lock (Engine.Sync)
                {
                    ChannelScale s;
                    Error error = Engine.GetScale(target, path, out s);
                    // Empty coefficients take the calibration away (the channel scales 1:1 again).
                    s.Coefficients = coefficients != null && coefficients.Length > 0 ? coefficients : new double[] { 0, 1 };
                    return error.IsError ? error : Engine.SetScale(target, ref path, s);
                }
            };
            calibration2.EIsUsingLegacyCalibration += (string target, out bool isLegacy) =>
            {
                isLegacy = true;
                EngineTarget t = Engine.FindTarget(target);
                if (t == null)
                {
                    return new Error(ErrorCode.TargetNotFound, target);
                }
                bool legacy;
                isLegacy = !t.Node.GetBooleanProperty("Legacy Calibration", out legacy) || legacy;
                return Error.NoError;
            };
            Engine.Deployed += () =>
            {
                lock (Engine.Sync)
                {
                    Engine.Scales.Clear();
                }
            };
        }
    }

    /// <summary>A channel's scale: a polynomial from raw to scaled value, and its settings.</summary>
    public class ChannelScale
    {
        public ushort ScaleType, ThermocoupleType, Units, CjcType;
        public double[] Coefficients = { 0, 1 };
        public string CjcChannel = string.Empty;
        public double Offset;
        public double Scale = 1;

        /// <summary>A copy of the scale.</summary>
        public ChannelScale Copy()
        {
            return (ChannelScale)MemberwiseClone();
        }

        /// <summary>The raw value whose polynomial value is the scaled value (Newton's method).</summary>
        public double Raw(double scaled)
        {
            double raw = scaled;
            for (int step = 0; step < 100; step++)
            {
                double value = 0, slope = 0;
                for (int i = Coefficients.Length - 1; i >= 0; i--)
                {
                    slope = slope * raw + value;
                    value = value * raw + Coefficients[i];
                }
                if (Math.Abs(value - scaled) <= 1e-12 * Math.Max(1, Math.Abs(scaled)))
                {
                    break;
                }
                raw -= slope == 0 ? -1 : (value - scaled) / slope;
            }
            return raw;
        }
    }

    public partial class Engine
    {
        /// <summary>The name of a scalable channel's raw (volt) value offset property.</summary>
        public const string VoltOffsetProperty = "_rt.Volt.Offset";

        /// <summary>The scales set, by target name and channel node path.</summary>
        public Dictionary<string, ChannelScale> Scales { get; } = new Dictionary<string, ChannelScale>();

        /// <summary>The scale of a scalable channel (or an alias of one) of a target, 1:1 until one is set.</summary>
        public Error GetScale(string targetName, string path, out ChannelScale scale)
        {
            lock (Sync)
            {
                scale = new ChannelScale();
                ChannelScale set;
                Error error = FindScalable(targetName, ref path);
                if (!error.IsError && Scales.TryGetValue(targetName + "|" + path, out set))
                {
                    scale = set.Copy();
                }
                return error;
            }
        }

        /// <summary>Sets the scale of a scalable channel (or an alias of one) of a target; path becomes the channel's.</summary>
        public Error SetScale(string targetName, ref string path, ChannelScale scale)
        {
            lock (Sync)
            {
                Error error = FindScalable(targetName, ref path);
                if (!error.IsError)
                {
                    Scales[targetName + "|" + path] = scale;
                }
                return error;
            }
        }

        /// <summary>The raw values of a target's scalable channels, by raw value offset.</summary>
        public Error GetRawValues(string targetName, int[] voltOffsets, out double[] values)
        {
            values = new double[voltOffsets.Length];
            lock (Sync)
            {
                EngineTarget target = FindTarget(targetName);
                if (target == null)
                {
                    return new Error(ErrorCode.TargetNotFound, targetName);
                }
                for (int i = 0; i < voltOffsets.Length; i++)
                {
                    int volt = -1, data;
                    ChannelType channel = target.Channels.Find(c => c.IsScalable && c.GetI32Property(VoltOffsetProperty, out volt) && volt == voltOffsets[i]);
                    if (channel == null || !channel.GetI32Property(DataOffsetProperty, out data))
                    {
                        return new Error(ErrorCode.ChannelNotScaled, "No channel with raw value offset " + voltOffsets[i]);
                    }
                    ChannelScale scale;
                    if (!Scales.TryGetValue(targetName + "|" + channel.NodePath, out scale))
                    {
                        scale = new ChannelScale();
                    }
                    values[i] = scale.Raw(Read(target.Index, data));
                }
                return Error.NoError;
            }
        }

        /// <summary>Checks that a node path (or an alias's) names a scalable channel of the target, and takes the channel's path.</summary>
        private Error FindScalable(string targetName, ref string path)
        {
            EngineTarget target = FindTarget(targetName);
            if (target == null)
            {
                return new Error(ErrorCode.TargetNotFound, targetName);
            }
            BaseNodeType node;
            if (Root != null && Root.FindNode(StringArrayToNodePathUtils.NodePathToStringArray(path), out node))
            {
                node = (node as AliasType)?.ResolveAliasReference ?? node;
                if (node is ChannelType channel && channel.IsScalable && target.Channels.Contains(channel))
                {
                    path = channel.NodePath;
                    return Error.NoError;
                }
            }
            return new Error(ErrorCode.ChannelNotScaled, path);
        }
    }
}

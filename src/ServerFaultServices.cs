/*
 * Routes fault requests from clients to the targets. A channel name is turned into a target index
 * name and a fault offset through ServerSystemDefinitionLookup, and that pair is passed to the
 * handler attached to the matching event. One instance is created, on first use, through a nested
 * holder class. StartService registers it as "FaultServer" and StopService unregisters it. When an
 * operation's event has no handler, it returns a VSFEErrorNoServerCallback error. Unknown or
 * non-faultable channels are reported as errors before any handler is called. The batch methods
 * group channels by target so that each target's handler is called once.
 */
using System;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Implements the fault contract and the callback contract, and hands all target access to the
    /// handlers attached to the events below.
    /// </summary>
    internal class ServerFaultServices : ServiceServer<IFaultServices>,
        IFaultServices, IServiceStatusSubscription, IFaultServiceCallbacks
    {
        /// <summary>
        /// The instance lives in the nested holder, so it is created the first time this property
        /// is read, not when ServerFaultServices itself is loaded.
        /// </summary>
        public static ServerFaultServices TheInstance { get { return SingletonCreator.theInstance; } }

        private class SingletonCreator
        {
            /// <summary>
            /// An explicit static constructor, even an empty one, stops the C# compiler from
            /// marking the holder beforefieldinit. The holder's field initializer therefore runs
            /// only on first access to the holder.
            /// </summary>
            static SingletonCreator()
            {
            }

            internal static readonly ServerFaultServices theInstance = new ServerFaultServices();
        }

        /// <summary>
        /// Private, so the holder's field is the only way to obtain an instance.
        /// </summary>
        private ServerFaultServices()
        {
        }

        /// <summary>
        /// Each operation below invokes its matching event directly. If more than one handler is
        /// attached, the returned Error comes from the last handler, as with any delegate that
        /// returns a value.
        /// </summary>
        public event DGetFaultedChannelList EGetFaultedChannelList;

        public event DSetFaultValue ESetFaultValue;

        public event DGetFaultValue EGetFaultValue;

        public event DClearChannelFault EClearChannelFault;

        public event DClearAllFaults EClearAllFaults;

        public event DSetMultiplefaults ESetMutipleFaults;

        public event DClearMultipleChannelFaults EClearMultipleChannelFaults;

        public Error StartService()
        {
            return RegisterService("FaultServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService()
        {
            return UnRegisterService();
        }

        /// <summary>
        /// Asks the handler for every faulted entry on the active targets, then translates each
        /// (target, fault index) pair back into a channel name. The alias is used where one exists,
        /// otherwise the node path.
        /// </summary>
        public Error GetFaultList(out string[] channels, out double[] values)
        {
            // The outputs start as empty arrays, so callers get non-null arrays even when no
            // handler is attached and the no-callback error is returned.
            int[] faultIndexes = new int[0];
            string[] targets = new string[0];
            channels = new string[0];
            values = new double[0];
            Error ret = Error.NoError;

            if (EGetFaultedChannelList != null)
            {
                var targetNames = ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames();
                // The handler returns parallel arrays: values[i], faultIndexes[i] and targets[i]
                // describe one faulted entry. channels is built to line up with them, and values
                // is passed back unchanged.
                ret = EGetFaultedChannelList(targetNames, out values, out faultIndexes, out targets);
                int i = 0;
                channels = new string[targets.Length];
                // i indexes faultIndexes and channels at the same position as the current target,
                // so faultIndexes must be at least as long as targets.
                foreach (string target in targets)
                {
                    ResolvedNodeData lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupByFaultIndex(target, faultIndexes[i]);
                    if (lookup_node != null && lookup_node.Node != null)
                    {
                        string alias;
                        if (ServerSystemDefinitionLookup.TheInstance.LookupChannelAlias(lookup_node.Node.NodePath, out alias))
                        {
                            channels[i] = alias;
                        }
                        else
                        {
                            channels[i] = lookup_node.Node.NodePath;
                        }
                    }
                    else
                    {
                        // The slot is left empty so positions still match values. The error
                        // carries the unresolved index, and the loop continues so later entries
                        // are still translated.
                        channels[i] = string.Empty;
                        ret = new Error(ErrorCode.VSFEErrorIDTranslationMissing, "No channel with fault index" + faultIndexes[i]);
                    }
                    i++;
                }
                // ret holds the handler's result unless a translation failed. In that case the
                // error from the last failed translation replaces it, even if the handler itself
                // succeeded.
                return ret;
            }
            return new Error(ErrorCode.VSFEErrorNoServerCallback);
        }

        /// <summary>
        /// Checks run in this order. With no handler, the no-callback error is returned and no
        /// lookup is done. An unknown name or a node without metadata gives IDTranslationMissing,
        /// naming the channel. A node that is not faultable gives ChannelNotFaultable. Otherwise
        /// the handler receives the target index name and fault offset, not the channel name.
        /// </summary>
        public Error SetFaultValue(string channelName, double value)
        {
            if (ESetFaultValue != null)
            {
                ResolvedNodeData lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                if ((lookup_node != null) && (lookup_node.ChannelMetaData != null))
                {
                    if (lookup_node.ChannelMetaData.m_isFaultable)
                    {
                        ResolvedChannelMetaData info = lookup_node.ChannelMetaData;
                        string target = info.m_targetIndexName;
                        int offset = info.m_faultOffset;
                        return ESetFaultValue(target, offset, value);
                    }
                    return new Error(ErrorCode.VSFEErrorChannelNotFaultable);
                }
                return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
            }
            return new Error(ErrorCode.VSFEErrorNoServerCallback);
        }

        /// <summary>
        /// Resolves the channel exactly as SetFaultValue does. faulted and value stay false and 0
        /// on every error path that returns before the handler call.
        /// </summary>
        public Error GetFaultValue(string channelName, out bool faulted, out double value)
        {
            value = 0;
            faulted = false;
            double[] values = new double[1];
            if (EGetFaultValue != null)
            {
                ResolvedNodeData lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);
                if (lookup_node != null && lookup_node.ChannelMetaData != null)
                {
                    if (lookup_node.ChannelMetaData.m_isFaultable)
                    {
                        ResolvedChannelMetaData info = lookup_node.ChannelMetaData;
                        string target = info.m_targetIndexName;
                        int offset = info.m_faultOffset;
                        Error ret = EGetFaultValue(target, offset, out faulted, out values);
                        // The handler returns the value as an array and only its first element is
                        // reported, so the handler must return at least one element.
                        value = values[0];
                        return ret;
                    }
                    return new Error(ErrorCode.VSFEErrorChannelNotFaultable);
                }
                return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelName));
            }
            return new Error(ErrorCode.VSFEErrorNoServerCallback);
        }

        /// <summary>
        /// Clears a single channel's fault, using the same name-to-target-and-offset resolution and
        /// error order as SetFaultValue.
        /// </summary>
        public Error ClearFault(string ChannelName)
        {
            if (EClearChannelFault != null)
            {
                ResolvedNodeData lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupNode(ChannelName);
                if (lookup_node != null && lookup_node.ChannelMetaData != null)
                {
                    if (lookup_node.ChannelMetaData.m_isFaultable)
                    {
                        ResolvedChannelMetaData info = lookup_node.ChannelMetaData;
                        string target = info.m_targetIndexName;
                        int offset = info.m_faultOffset;
                        return EClearChannelFault(target, offset);
                    }
                    return new Error(ErrorCode.VSFEErrorChannelNotFaultable);
                }
                return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", ChannelName));
            }
            return new Error(ErrorCode.VSFEErrorNoServerCallback);
        }

        public Error ClearAllFaults()
        {
            if (EClearAllFaults != null)
            {
                // There is no per-channel lookup here: the handler receives every active target
                // name and performs the clearing itself.
                var targetNames = ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames();
                return EClearAllFaults(targetNames);
            }
            return new Error(ErrorCode.VSFEErrorNoServerCallback);
        }

        /// <summary>
        /// Works in two phases: first every name is validated and grouped by target, then the
        /// handler is called once per target. An unknown or non-faultable name returns before any
        /// handler call, so a partly bad list sets nothing. values[i] is paired with
        /// channelNames[i]. Unlike the single-channel methods, a missing handler is reported only
        /// after every name has been checked.
        /// </summary>
        public Error SetMultipleFaults(string[] channelNames, double[] values)
        {
            // key is target name
            // value is vector of faultoffset and value
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Tuple<int, double>>> updateValues = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Tuple<int, double>>>();
            ResolvedNodeData lookup_node = null;
            ResolvedChannelMetaData metaData = null;
            for (int i = 0; i < channelNames.Length; ++i)
            {
                lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelNames[i]);
                if (lookup_node != null && lookup_node.ChannelMetaData != null)
                {
                    if (lookup_node.ChannelMetaData.m_isFaultable)
                    {
                        metaData = lookup_node.ChannelMetaData;
                        string targetName = metaData.m_targetIndexName;
                        if (!updateValues.ContainsKey(targetName))
                        {
                            updateValues.Add(targetName, new System.Collections.Generic.List<Tuple<int, double>>());
                        }
                        // Example: channels a and b on target T1 at offsets 3 and 7, and c on T2
                        // at offset 2, with values 1.0, 2.0, 3.0. This gives T1 →
                        // [(3,1.0),(7,2.0)] and T2 → [(2,3.0)].
                        updateValues[targetName].Add(new Tuple<int, double>(metaData.m_faultOffset, values[i]));
                    }
                    else
                    {
                        return new Error(ErrorCode.VSFEErrorChannelNotFaultable);
                    }
                }
                else
                {
                    return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelNames[i]));
                }
            }

            // instead of doing datafifo writes for each target, do each target at once
            // since most of the time there is only 1 target this should be OK for most consumers
            Error ret = Error.NoError;
            if (ESetMutipleFaults != null)
            {
                // Stops at the first target whose handler call fails, and targets already handled
                // keep their new values. With an empty channel list no call is made, and NoError
                // is returned if a handler is attached.
                foreach (string key in updateValues.Keys)
                {
                    // Both Select calls walk the same list, so the offset array and the value
                    // array stay paired by position.
                    ret = ESetMutipleFaults(key, updateValues[key].Select(x => x.Item1).ToArray(), updateValues[key].Select(x => x.Item2).ToArray());
                    if (ret.IsError)
                    {
                        return ret;
                    }
                }
            }
            else
            {
                ret = new Error(ErrorCode.VSFEErrorNoServerCallback);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same validate-then-group scheme as SetMultipleFaults, with fault offsets only.
        /// A channel listed twice adds its offset twice.
        /// </summary>
        public Error ClearMultipleFaults(string[] channelNames)
        {
            // key is target name
            // value is contains fault offsets to clear
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> offsetsPerTarget = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>();
            ResolvedNodeData lookup_node = null;
            for (int i = 0; i < channelNames.Length; ++i)
            {
                lookup_node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelNames[i]);
                if (lookup_node != null && lookup_node.ChannelMetaData != null)
                {
                    if (lookup_node.ChannelMetaData.m_isFaultable)
                    {
                        ResolvedChannelMetaData metaData = lookup_node.ChannelMetaData;
                        string targetName = metaData.m_targetIndexName;
                        int offset = metaData.m_faultOffset;

                        if (!offsetsPerTarget.ContainsKey(targetName))
                        {
                            offsetsPerTarget.Add(targetName, new System.Collections.Generic.List<int>());
                        }
                        offsetsPerTarget[targetName].Add(offset);
                    }
                    else
                    {
                        return new Error(ErrorCode.VSFEErrorChannelNotFaultable);
                    }
                }
                else
                {
                    return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channelNames[i]));
                }
            }

            // instead of doing datafifo writes for each target, do each target at once
            // since most of the time there is only 1 target this should be OK for most consumers
            Error ret = Error.NoError;
            if (EClearMultipleChannelFaults != null)
            {
                foreach (string key in offsetsPerTarget.Keys)
                {
                    // As in SetMultipleFaults, a failing target stops the loop, and faults already
                    // cleared on earlier targets stay cleared.
                    ret = EClearMultipleChannelFaults(key, offsetsPerTarget[key].ToArray());
                    if (ret.IsError)
                    {
                        return ret;
                    }
                }
            }
            else
            {
                ret = new Error(ErrorCode.VSFEErrorNoServerCallback);
            }

            return ret;
        }
    }
}

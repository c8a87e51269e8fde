/*
 * Groups channel names by owning target name and records each name's position in the input, so
 * per-target results can be put back in the caller's order. AddChannels fills the map; GetTargets
 * and GetChannels then read it. GetChannels returns a copy, and an empty array for an unknown
 * target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NationalInstruments.VeriStand.ServerAPI.Properties;
using NationalInstruments.VeriStand.SharedUtilities;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class SortChannelsByTarget
    {
        public struct NodeIndexPair
        {
            /// <summary>
            /// Position of the channel in the array given to AddChannels.
            /// </summary>
            public int index;
            public ResolvedNodeData node;
        }

        Dictionary<string, List<NodeIndexPair>> _channels;

        public SortChannelsByTarget()
        {
            _channels = new Dictionary<string, List<NodeIndexPair>>();
        }

        /// <summary>
        /// Starts from an empty map and resolves each name in turn, so channels keep input order
        /// within a target. The first name without channel metadata ends the call with a not-found
        /// error, leaving the channels before it grouped.
        /// </summary>
        public Error AddChannels(String[] channelNames)
        {
            Error     retval = Error.NoError;
            int index = 0;
            Clear();
            foreach (string name in channelNames)
            {
                var channelNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(name);
                if (channelNode != null && channelNode.ChannelMetaData != null)
                {
                    List<NodeIndexPair> targetChannels;
                    string target = channelNode.ChannelMetaData.m_targetIndexName;
                    if (!_channels.TryGetValue(target, out targetChannels))
                    {
                        targetChannels = new List<NodeIndexPair>();
                        _channels.Add(target, targetChannels);
                    }

                    targetChannels.Add(new NodeIndexPair() { index = index, node = channelNode });
                }
                else
                {
                    if (!retval.IsError)
                    {
                        return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", name));
                    }
                }
                index++;
            }
            return retval;
        }

        /// <summary>
        /// Returns a live key view of the current dictionary. Because Clear and AddChannels replace
        /// the dictionary, a view taken earlier keeps showing the old one.
        /// </summary>
        public Dictionary<string, List<NodeIndexPair>>.KeyCollection GetTargets()
        {

            return _channels.Keys;
        }

        public NodeIndexPair[] GetChannels(string targetName)
        {
            List<NodeIndexPair> channels;
            if (_channels.TryGetValue(targetName, out channels))
            {
                return channels.ToArray();
            }
            return new NodeIndexPair[0];
        }

        public void Clear()
        {
            // Assigns a new dictionary instead of emptying the old one, so arrays and key views
            // handed out before stay unchanged.
            _channels = new Dictionary<string,List<NodeIndexPair>>();
        }
    }
}

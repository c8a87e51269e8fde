using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.Interop.Internal;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// The offsetlookupCache is used to find the channel that maps to a data, fault, or waveform offset for a given target.
    /// Each cache keeps a per-target cache.
    /// </summary>
    internal class OffsetLookupCache
    {
        /// <summary>
        /// Name of the I32 property that holds the offset; it is matched exactly against the
        /// requested offset.
        /// </summary>
        string _propertyName;
        TravNdMatchChannelFilter.ChannelFilterType _channelFilterType;

        // This maps from the target to a mapping from the offset to the node info.
        Dictionary<string, Dictionary<int, ResolvedNodeData>> _cache;

        internal OffsetLookupCache(string propertyName, TravNdMatchChannelFilter.ChannelFilterType channelType)
        {
            _propertyName = propertyName;
            _channelFilterType = channelType;
            _cache = new Dictionary<string, Dictionary<int, ResolvedNodeData>>();
        }

        internal void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// True only if the offset was cached for this target, and that includes a cached null
        /// meaning "no channel here".
        /// </summary>
        private bool LookupInCache(string targetName, int offset, out ResolvedNodeData cacheNodeInfo)
        {
            cacheNodeInfo = null;
            Dictionary<int, ResolvedNodeData> dataPerTarget;

            if (_cache.TryGetValue(targetName, out dataPerTarget))
            {
                return dataPerTarget.TryGetValue(offset, out cacheNodeInfo);
            }

            return false;
        }

        /// <summary>
        /// Returns null when no definition is loaded, the target is unknown, or no channel matches.
        /// Misses are cached too, so repeated lookups skip the traversal.
        /// </summary>
        internal ResolvedNodeData Lookup(string targetName, int offset)
        {
            if (ServerSystemDefinitionLookup.TheInstance.Root == null)
            {
                return null;
            }

            ResolvedNodeData data = null;
            if (!LookupInCache(targetName, offset, out data))
            {
                var target = ServerSystemDefinitionLookup.TheInstance.FindTarget(targetName);
                if (target != null)
                {
                    // Update the cache.
                    if (!_cache.ContainsKey(targetName))
                    {
                        _cache.Add(targetName, new Dictionary<int, ResolvedNodeData>());
                    }

                    ITraverseNodeFilter channelFilter = new TravNdMatchChannelFilter(_channelFilterType);
                    ITraverseNodeFilter offsetFilter = new TravNdMatchI32Property(_propertyName, offset);
                    ITraverseNodeFilter compoundFilter = new TravNdCompoundFilter(
                        new ITraverseNodeFilter[] {channelFilter, offsetFilter},
                        TravNdCompoundFilter.CompoundEvaluation.And);

                    using (var traverseNodes = new TraverseNodes(TraversalMode.Normal, target, compoundFilter))
                    {
                        // Only the first matching node is used; later nodes with the same offset
                        // are ignored.
                        traverseNodes.Next();

                        if (traverseNodes.Current() != null)
                        {
                            data = ServerSystemDefinitionLookup.TheInstance.LookupNode(traverseNodes.Current().NodePath);

                            // data is not null-checked here; a null result from LookupNode would
                            // throw.
                            if (data.ChannelMetaData != null)
                            {
                                var metaData = data.ChannelMetaData;
                                // A 2x3 channel at offset 10 fills offsets 10 to 15, so lookups of
                                // any element hit this channel. An element offset looked up
                                // before, and cached as a miss, is replaced.
                                int elementCount = metaData.m_colDim * metaData.m_rowDim;
                                for (int i = 0; i < elementCount; i++)
                                {
                                    _cache[targetName][offset + i] = data;
                                }
                            }
                            else
                            {
                                // Most likely a waveform.
                                _cache[targetName].Add(offset, data);
                            }
                        }
                        else
                        {
                            // data is null here, so the miss is remembered and later lookups
                            // return null without traversing.
                            _cache[targetName].Add(offset, data);
                        }
                    }
                }
            }

            return data;
        }

   }
}

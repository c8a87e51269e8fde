// Stand-in for the vendor's system-storage tree walker and node filters (absent assembly).
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand.SystemStorage
{
    /// <summary>How a walk treats the tree.</summary>
    public enum TraversalMode
    {
        /// <summary>Every node below the start.</summary>
        Normal,
        /// <summary>Like Normal (the stand-in tree links no alias sub-trees).</summary>
        Alias,
        /// <summary>Like Normal (the stand-in tree links no alias sub-trees).</summary>
        AliasUnion,
        /// <summary>Direct children only.</summary>
        TopLevelOnly,
        /// <summary>Like Normal; used for whole-system searches.</summary>
        System,
    }

    /// <summary>Decides whether a walk yields a node.</summary>
    public interface ITraverseNodeFilter
    {
        /// <summary>True when the node is wanted.</summary>
        bool Match(BaseNodeType node);
    }

    /// <summary>
    /// Walks the nodes below a start node (the start itself excluded) in depth-first document
    /// order, stopping at those the filter accepts. Next() moves on; Current() is null before the
    /// first Next() and after the last match.
    /// </summary>
    public class TraverseNodes : IDisposable
    {
        private IEnumerator<BaseNodeType> _nodes;
        private BaseNodeType _current;

        /// <summary>Prepares a walk below start.</summary>
        public TraverseNodes(TraversalMode mode, BaseNodeType start, ITraverseNodeFilter filter)
        {
            IEnumerable<BaseNodeType> all = start == null ? Enumerable.Empty<BaseNodeType>() : start.GetNodeChildren(true, mode);
            _nodes = all.Where(n => filter == null || filter.Match(n)).GetEnumerator();
        }

        /// <summary>Advances to the next accepted node; false when there is none.</summary>
        public bool Next()
        {
            _current = _nodes != null && _nodes.MoveNext() ? _nodes.Current : null;
            return _current != null;
        }

        /// <summary>The node reached by the last Next(), or null.</summary>
        public BaseNodeType Current()
        {
            return _current;
        }

        /// <summary>Ends the walk.</summary>
        public void Dispose()
        {
            _nodes?.Dispose();
            _nodes = null;
            _current = null;
        }
    }

    /// <summary>
    /// Accepts channels by offset space: AlarmFault takes faultable channels (they own a fault
    /// offset), NonAlarmFault takes every channel (each owns a data offset).
    /// </summary>
    public class TravNdMatchChannelFilter : ITraverseNodeFilter
    {
        private readonly ChannelFilterType _type;

        /// <summary>Offset space the filter selects channels for.</summary>
        public enum ChannelFilterType
        {
            /// <summary>Faultable channels.</summary>
            AlarmFault,
            /// <summary>All channels.</summary>
            NonAlarmFault,
        }

        /// <summary>Creates the filter.</summary>
        public TravNdMatchChannelFilter(ChannelFilterType type)
        {
            _type = type;
        }

        /// <inheritdoc/>
        public bool Match(BaseNodeType node)
        {
            ChannelType channel = node as ChannelType;
            return channel != null && (_type == ChannelFilterType.NonAlarmFault || channel.IsFaultable);
        }
    }

    /// <summary>Accepts nodes whose I32 property has the given value.</summary>
    public class TravNdMatchI32Property : ITraverseNodeFilter
    {
        private readonly string _property;
        private readonly int _value;

        /// <summary>Creates the filter.</summary>
        public TravNdMatchI32Property(string property, int value)
        {
            _property = property;
            _value = value;
        }

        /// <inheritdoc/>
        public bool Match(BaseNodeType node)
        {
            int value;
            return node.GetI32Property(_property, out value) && value == _value;
        }
    }

    /// <summary>Accepts nodes whose type GUID is one of a list.</summary>
    public class TravNdMatchGUIDFilter : ITraverseNodeFilter
    {
        private readonly string[] _guids;

        /// <summary>Creates the filter.</summary>
        public TravNdMatchGUIDFilter(string[] guids)
        {
            _guids = guids ?? new string[0];
        }

        /// <inheritdoc/>
        public bool Match(BaseNodeType node)
        {
            return _guids.Any(g => NodeTypeGuids.Same(node.TypeGUID, g));
        }
    }

    /// <summary>Combines filters with And or Or.</summary>
    public class TravNdCompoundFilter : ITraverseNodeFilter
    {
        private readonly ITraverseNodeFilter[] _filters;
        private readonly CompoundEvaluation _evaluation;

        /// <summary>How the filters combine.</summary>
        public enum CompoundEvaluation
        {
            /// <summary>All must accept.</summary>
            And,
            /// <summary>One must accept.</summary>
            Or,
        }

        /// <summary>Creates the filter.</summary>
        public TravNdCompoundFilter(ITraverseNodeFilter[] filters, CompoundEvaluation evaluation)
        {
            _filters = filters ?? new ITraverseNodeFilter[0];
            _evaluation = evaluation;
        }

        /// <inheritdoc/>
        public bool Match(BaseNodeType node)
        {
            return _evaluation == CompoundEvaluation.And ? _filters.All(f => f.Match(node)) : _filters.Any(f => f.Match(node));
        }
    }
}

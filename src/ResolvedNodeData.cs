/*
 * Wraps a system-definition node together with metadata chosen by the node's type. Channels get
 * channel metadata, as do aliases that refer to a channel; waveforms get waveform metadata; nodes
 * whose TypeGUID equals K_ALARM_TYPE_GUID get alarm metadata; any other node gets none. The
 * metadata classes read runtime properties such as offsets and the target index once, at
 * construction, and store a fallback when a property is missing. Callers therefore check for -1, 0
 * or a null target name rather than query the node again. The typed accessors each cast the one
 * stored object, so at most one of them is non-null.
 */
using System;
using NationalInstruments.VeriStand.ServerAPI.Extensions;
using NationalInstruments.VeriStand.SharedUtilities;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ResolvedNodeData
    {

        /// <summary>
        /// Returns null for a null node. The type tests run in the order channel, waveform, alias,
        /// alarm GUID, and a node matching none keeps null metadata.
        /// </summary>
        static internal ResolvedNodeData CreateInstance(BaseNodeType node)
        {
            ResolvedNodeData data = null;
            if (node != null)
            {
                data = new ResolvedNodeData(node);

                if (node is ChannelType)
                {
                    data._metaDataField = new ResolvedChannelMetaData(node as ChannelType);
                }
                else if (node is WaveformType)
                {
                    data._metaDataField = new ResolvedWaveformMetaData(node as WaveformType);
                }
                else if (node is AliasType)
                {
                    // An alias takes the channel metadata of the channel it refers to. An alias
                    // that refers to no node, or to a node that is not a channel, gets none.
                    var resolvedNode = data.LookupAliasChannel(node as AliasType);
                    if (resolvedNode is ChannelType)
                    {
                        data._metaDataField = new ResolvedChannelMetaData(resolvedNode as ChannelType);
                    }
                    else
                    {
                        data._metaDataField = null;
                    }
                }
                else if (node.TypeGUID == ResolvedAlarmMetaData.K_ALARM_TYPE_GUID)
                {
                    data._metaDataField = new ResolvedAlarmMetaData(node);
                }
            }

            return data;
        }
        
        /// <summary>
        /// Property under which an alias holds its dependent node.
        /// </summary>
        static internal readonly string K_ALIAS_REF_PROP_ID = "Referenced Channel";

        private ResolvedNodeData(BaseNodeType node)
        {
            _nodeField = node;
        }

        /// <summary>
        /// Returns the alias's dependent node, or null when the property lookup fails.
        /// </summary>
        private BaseNodeType LookupAliasChannel(AliasType alias)
        {
            BaseNodeType referencedNode = null;
            if (alias.GetDependentNodeValue(ResolvedNodeData.K_ALIAS_REF_PROP_ID, out referencedNode))
            {
                return referencedNode;
            }
            return null;
        }

        internal BaseNodeType Node
        {
            get{ return _nodeField;}
        }

        /// <summary>
        /// Untyped metadata, null for nodes that have none.
        /// </summary>
        internal object MetaData
        {
            get { return _metaDataField; }
        }

        internal ResolvedChannelMetaData ChannelMetaData
        {
            get{ return _metaDataField as ResolvedChannelMetaData;}
        }

        internal ResolvedWaveformMetaData WaveformMetaData
        {
            get { return _metaDataField as ResolvedWaveformMetaData; }
        }

        internal ResolvedAlarmMetaData AlarmMetaData
        {
            get { return _metaDataField as ResolvedAlarmMetaData; }
        }

        BaseNodeType _nodeField;
        Object _metaDataField;
    }

    /// <summary>
    /// For an alias, m_channelNode is the referenced channel, not the alias node.
    /// </summary>
    internal class ResolvedChannelMetaData
    {
        internal bool m_isReadable;
        internal bool m_iswritable;
        internal bool m_isFaultable;
        internal bool m_isScalable;
        internal int m_dataOffset;
        internal int m_faultOffset;
        internal int m_targetIndex;
        internal string m_targetIndexName;
        internal int m_colDim;
        internal int m_rowDim;
        internal ChannelType m_channelNode;

        internal static readonly string K_DATA_OFFSET  = "_rt.Data.Offset";
        internal static readonly string K_FAULT_OFFSET = "_rt.Fault.Offset";
        internal static readonly string K_VOLT_OFFSET  = "_rt.Volt.Offset"; 
        internal static readonly string K_TARGET_INDEX = "_rt.Target.Index";

        /// <summary>
        /// Copies the dimensions and access flags from the channel. A missing data or fault offset
        /// is stored as -1 and a missing target index as 0.
        /// </summary>
        internal ResolvedChannelMetaData(ChannelType channel)
        {
            m_colDim = channel.ColDim;
            m_rowDim = channel.RowDim;
            m_isReadable = channel.IsReadable;
            m_iswritable = channel.IsWritable;
            m_isFaultable = channel.IsFaultable;
            m_isScalable = channel.IsScalable;
            if(!channel.GetI32Property(K_DATA_OFFSET, out m_dataOffset))
            {
                m_dataOffset = -1;
            }
            if (!channel.GetI32Property(K_FAULT_OFFSET, out m_faultOffset))
            {
                m_faultOffset = -1;
            }
            if (!channel.GetI32Property(K_TARGET_INDEX, out m_targetIndex))
            {
                m_targetIndex = 0;
            }

            BaseNodeType target = null;
            // m_targetIndexName is the name of the nearest ancestor with this type GUID; with no
            // such ancestor it stays null.
            if (channel.FindGUIDUp("775504BB-1485-13A6-56755DBF2C326980", out target))
            {
                m_targetIndexName = target.Name;
            }

            m_channelNode = channel;
        }
    }

    /// <summary>
    /// Any ID not found stays at UInt32.MaxValue.
    /// </summary>
    internal class ResolvedAlarmMetaData
    {
        internal uint m_groupID;
        internal uint m_alarmID;
        internal uint m_groupNumber;
        internal string m_name;
        internal string m_fullName;
        /// <summary>
        /// CreateInstance compares this against a node's TypeGUID to detect alarm nodes.
        /// </summary>
        internal const string K_ALARM_TYPE_GUID = "03D3B791-1485-13A6-56D2B019287A4256";

        // field names for alarm runtime node properties 
        internal const string K_SYS_ALARM_INDX_PROP_FIELD = "_AlarmIdx";
        internal const string K_SYS_ALARM_GRP_INDX_PROP_FIELD = "_GroupIdx";
        // Back-end descriptive data
        internal const string K_ALARM_GRP_DATA_PROP_FIELD = "Group Number";

        internal ResolvedAlarmMetaData(BaseNodeType alarm)
        {
            // A null alarm also keeps empty name strings.
            this.m_alarmID = this.m_groupID = this.m_groupNumber = UInt32.MaxValue;
            this.m_name = this.m_fullName = String.Empty;
            
            if( alarm != null )
            {
                // m_fullName is the full node path and m_name only the node's own name.
                this.m_fullName = alarm.NodePath;
                this.m_name = alarm.Name;
                // get properties; a property the alarm lacks leaves its ID unset
                if (!alarm.GetU32Property(K_SYS_ALARM_INDX_PROP_FIELD, out this.m_alarmID))
                {
                    this.m_alarmID = UInt32.MaxValue;
                }
                if (!alarm.GetU32Property(K_SYS_ALARM_GRP_INDX_PROP_FIELD, out this.m_groupID))
                {
                    this.m_groupID = UInt32.MaxValue;
                }
                if (!alarm.GetU32Property(K_ALARM_GRP_DATA_PROP_FIELD, out this.m_groupNumber))
                {
                    this.m_groupNumber = UInt32.MaxValue;
                }
            }
        }
    }

    internal class ResolvedWaveformMetaData
    {
        internal int m_waveOffset;
        internal int m_targetIndex;
        internal string m_targetIndexName;
        internal WaveformTypeDataType m_dataType;

        internal static readonly string K_WAVE_OFFSET    = "_rt.Wave.Offset";
        internal static readonly string K_TARGET_INDEX   = "_rt.Target.Index";

        /// <summary>
        /// Uses the same fallbacks as channels: a missing wave offset becomes -1, a missing target
        /// index 0, and m_targetIndexName stays null when no matching ancestor exists.
        /// </summary>
        internal ResolvedWaveformMetaData(WaveformType waveform)
        {
            if (!waveform.GetI32Property(K_WAVE_OFFSET, out m_waveOffset))
            {
                m_waveOffset = -1;
            }
            if (!waveform.GetI32Property(K_TARGET_INDEX, out m_targetIndex))
            {
                m_targetIndex = 0;
            }

            BaseNodeType target = null;
            if (waveform.FindGUIDUp("775504BB-1485-13A6-56755DBF2C326980", out target))
            {
                m_targetIndexName = target.Name;
            }
            m_dataType = waveform.DataType;
        }
    }
}

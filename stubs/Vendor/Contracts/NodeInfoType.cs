// Stand-in for the vendor's node description (absent assembly): what a client learns about one system definition node.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Runtime.Serialization;
    using NationalInstruments.VeriStand.SystemStorage;

    /// <summary>
    /// Description of a system definition node; the channel and waveform members are filled only
    /// for channels and waveforms.
    /// </summary>
    [DataContract]
    public class NodeInfoType
    {
        /// <summary>Gets or sets the node's name.</summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>Gets or sets the node's full path.</summary>
        [DataMember]
        public string FullPath { get; set; }

        /// <summary>Gets or sets the node's type GUID.</summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>Gets or sets whether the node is a channel.</summary>
        [DataMember]
        public bool IsChannel { get; set; }

        /// <summary>Gets or sets the channel's column count.</summary>
        [DataMember]
        public uint ChannelColumnDimension { get; set; }

        /// <summary>Gets or sets the channel's row count.</summary>
        [DataMember]
        public uint ChannelRowDimension { get; set; }

        /// <summary>Gets or sets the channel's property bits (readable, writable, ...).</summary>
        [DataMember]
        public uint ChannelProperty { get; set; }

        /// <summary>Gets or sets the names of the channel's value table.</summary>
        [DataMember]
        public string[] ChannelValueTableNames { get; set; }

        /// <summary>Gets or sets the values of the channel's value table.</summary>
        [DataMember]
        public double[] ChannelValueTableValues { get; set; }

        /// <summary>Gets or sets the channel's unit.</summary>
        [DataMember]
        public string ChannelUnit { get; set; }

        /// <summary>Gets or sets whether the node is a waveform.</summary>
        [DataMember]
        public bool IsWaveform { get; set; }

        /// <summary>Gets or sets the waveform's data type.</summary>
        [DataMember]
        public WaveformTypeDataType WaveformDataType { get; set; }
    }
}

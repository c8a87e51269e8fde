using System;
using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI.WaveformStreaming
{
    /// <summary>
    /// Provides information about a waveform stream.
    /// </summary>
    public class WaveformStreamMetaData
    {
        /// <summary>
        /// One instance is passed per stream to the start/stop handler. The setters are internal,
        /// so a handler can read the values but not change them.
        /// </summary>
        private int offset;
        private WaveformTypeDataType dataType;
        private string targetName;
        /// <summary>
        /// This is the ID the server uses to find subscribers when data arrives. Data reported
        /// under a different ID goes to that ID's subscribers, or to none.
        /// </summary>
        private UInt32 streamID;
        /// <summary>
        /// This is the specification from the start or stop request. It is equal, under the
        /// specification comparer, to the one the server mapped to StreamID.
        /// </summary>
        private WaveformStreamSpecification streamSpecification;

        /// <summary>
        /// Internal constructor for a WaveformStreamMetadata as it should be created internally.
        /// </summary>
        internal WaveformStreamMetaData()
        { }

        /// <summary>
        /// The values come from the waveform metadata of the node at the specification's path,
        /// together with the ID assigned to that specification.
        /// </summary>
        internal WaveformStreamMetaData(int offset, WaveformTypeDataType dataType, string targetName, UInt32 streamID, WaveformStreamSpecification streamSpecification)
        {
            this.Offset = offset;
            this.DataType = dataType;
            this.TargetName = targetName;
            this.StreamID = streamID;
            this.StreamSpecification = streamSpecification;
        }

        /// <summary>
        /// The offset in the waveform structure where the waveform is located.
        /// </summary>
        public int Offset
        {
            get
            {
                return this.offset;
            }
            internal set
            {
                this.offset = value;
            }
        }

        /// <summary>
        /// The waveform Data Type.
        /// </summary>
        public WaveformTypeDataType DataType
        {
            get
            {
                return this.dataType;
            }
            internal set
            {
                this.dataType = value;
            }
        }

        /// <summary>
        /// The name of the target where the waveform is.
        /// </summary>
        public string TargetName
        {
            get
            {
                return this.targetName;
            }
            internal set
            {
                this.targetName = value;
            }
        }


        /// <summary>
        /// Unique identifier for the stream.
        /// </summary>
        public UInt32 StreamID
        {
            get
            {
                return this.streamID;
            }
            internal set
            {
                this.streamID = value;
            }
        }


        /// <summary>
        /// The waveform stream specification cooresponding to the stream metadata.
        /// </summary>
        public WaveformStreamSpecification StreamSpecification
        {
            get
            {
                return this.streamSpecification;
            }
            internal set
            {
                this.streamSpecification = value;
            }
        }
    }
}

using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using NationalInstruments.VeriStand.SystemStorage;
using System;

namespace NationalInstruments.VeriStand.ServerAPI.WaveformStreaming
{
    /// <summary>
    /// Provides information about a waveform.
    /// </summary>
    public class WaveformQueryMetaData
    {
        /// <summary>
        /// This describes one waveform in a dt query. It does not override Equals or GetHashCode,
        /// so GetWaveformDtValues can key a dictionary by instance and keep duplicate paths apart.
        /// </summary>
        private int offset;
        private WaveformTypeDataType dataType;
        private string targetName;
        private string waveformPath;

        /// <summary>
        /// Internal constructor for a WaveformQueryMetaData as it should be created internally.
        /// </summary>
        internal WaveformQueryMetaData()
        { }


        /// <summary>
        /// The offset, data type and target name come from the node's waveform metadata, and the
        /// path is the node's own path. The setters are internal, so a dt handler can read these
        /// values but not change them.
        /// </summary>
        internal WaveformQueryMetaData(int offset, WaveformTypeDataType dataType, string targetName, string waveformPath)
        {
            this.Offset = offset;
            this.DataType = dataType;
            this.TargetName = targetName;
            this.WaveformPath = waveformPath;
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
        /// The node path of the waveform.
        /// </summary>
        public string WaveformPath
        {
            get
            {
                return this.waveformPath;
            }
            internal set
            {
                this.waveformPath = value;
            }
        }
    }
}

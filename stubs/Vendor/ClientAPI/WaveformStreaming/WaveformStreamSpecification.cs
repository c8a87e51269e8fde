// Stand-in for the vendor's client-side waveform stream specification (absent assembly): which
// waveform to stream and on what condition, sent as a binary-serialized array.
using System;
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>
    /// A waveform path and the condition under which its data is streamed.
    /// </summary>
    [Serializable]
    public class WaveformStreamSpecification
    {
        /// <summary>
        /// Creates a specification for <paramref name="waveformPath"/> with a stream condition
        /// (one of the Contracts.WaveformStreaming condition classes).
        /// </summary>
        public WaveformStreamSpecification(string waveformPath, object streamCondition)
        {
            WaveformPath = waveformPath;
            StreamCondition = streamCondition;
        }

        /// <summary>Path of the waveform node.</summary>
        public string WaveformPath { get; }

        /// <summary>The stream condition object.</summary>
        public object StreamCondition { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return WaveformPath + " (" + (StreamCondition?.ToString() ?? "no condition") + ")";
        }

        /// <summary>
        /// Compares specifications by path (ordinal) and condition (by value).
        /// </summary>
        public class EqualityComparer : IEqualityComparer<WaveformStreamSpecification>
        {
            /// <inheritdoc/>
            public bool Equals(WaveformStreamSpecification x, WaveformStreamSpecification y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return string.Equals(x.WaveformPath, y.WaveformPath, StringComparison.Ordinal)
                    && object.Equals(x.StreamCondition, y.StreamCondition);
            }

            /// <inheritdoc/>
            public int GetHashCode(WaveformStreamSpecification obj)
            {
                if (obj == null)
                {
                    return 0;
                }
                int hash = obj.WaveformPath == null ? 0 : StringComparer.Ordinal.GetHashCode(obj.WaveformPath);
                return unchecked(hash * 31 + (obj.StreamCondition?.GetHashCode() ?? 0));
            }
        }
    }
}

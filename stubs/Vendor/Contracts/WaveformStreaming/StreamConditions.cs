// Stand-in for the vendor's waveform stream conditions (absent assembly): which part of a waveform's
// data a stream delivers. Each compares by value.
using System;
using System.Globalization;

namespace NationalInstruments.VeriStand.Contracts.WaveformStreaming
{
    /// <summary>
    /// Stream every sample.
    /// </summary>
    [Serializable]
    public class StreamAllData
    {
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType();
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return "All data";
        }
    }

    /// <summary>
    /// Stream the first N seconds of data, then stop.
    /// </summary>
    [Serializable]
    public class StreamFirstNSeconds
    {
        /// <summary>
        /// Creates the condition.
        /// </summary>
        public StreamFirstNSeconds(double n)
        {
            N = n;
        }

        /// <summary>Seconds streamed.</summary>
        public double N { get; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is StreamFirstNSeconds other && other.GetType() == GetType() && other.N.Equals(N);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return N.GetHashCode();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "First {0} s", N);
        }
    }

    /// <summary>
    /// Stream N seconds out of every M seconds.
    /// </summary>
    [Serializable]
    public class StreamNOfMSeconds
    {
        /// <summary>
        /// Creates the condition.
        /// </summary>
        public StreamNOfMSeconds(double n, double m)
        {
            N = n;
            M = m;
        }

        /// <summary>Seconds streamed in each period.</summary>
        public double N { get; }

        /// <summary>Period in seconds.</summary>
        public double M { get; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is StreamNOfMSeconds other && other.GetType() == GetType() && other.N.Equals(N) && other.M.Equals(M);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return unchecked(N.GetHashCode() * 31 + M.GetHashCode());
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} s of every {1} s", N, M);
        }
    }

    /// <summary>
    /// Stream the samples of a double waveform whose values lie in [Low, High].
    /// </summary>
    [Serializable]
    public class StreamInRangeDBL
    {
        /// <summary>
        /// Creates the condition.
        /// </summary>
        public StreamInRangeDBL(double low, double high)
        {
            Low = low;
            High = high;
        }

        /// <summary>Low limit (inclusive).</summary>
        public double Low { get; }

        /// <summary>High limit (inclusive).</summary>
        public double High { get; }

        /// <summary>
        /// Whether <paramref name="value"/> is within the limits.
        /// </summary>
        public bool Contains(double value)
        {
            return value >= Low && value <= High;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is StreamInRangeDBL other && other.GetType() == GetType() && other.Low.Equals(Low) && other.High.Equals(High);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return unchecked(Low.GetHashCode() * 31 + High.GetHashCode());
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "In range [{0}, {1}]", Low, High);
        }
    }
}

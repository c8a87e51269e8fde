// Stand-in for the vendor's waveform streaming callback contract (absent assembly): waveform data pushed to clients.
namespace NationalInstruments.VeriStand.Contracts.WaveformStreaming
{
    using System.ServiceModel;

    /// <summary>
    /// Waveform streaming service: waveform data. spec is the serialized stream specification the
    /// data belongs to; the first sample's time is given as whole and fractional seconds.
    /// </summary>
    public interface IWaveformStreamingServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>Real-valued samples.</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyDBLWaveformData(byte[] spec, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset, double[] data);

        /// <summary>Complex samples as real and imaginary parts.</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyCDBWaveformData(byte[] spec, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset, double[] realData, double[] imaginaryData);
    }
}

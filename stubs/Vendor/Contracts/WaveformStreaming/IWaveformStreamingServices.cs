// Stand-in for the vendor's waveform streaming service contract (absent assembly): streams of waveform data to clients.
namespace NationalInstruments.VeriStand.Contracts.WaveformStreaming
{
    using System.ServiceModel;

    /// <summary>
    /// Waveform streaming service: starts, stops and subscribes to waveform streams. Stream
    /// specifications travel as a binary-serialized (BinaryFormatter) WaveformStreamSpecification[].
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IWaveformStreamingServiceStatusCallback))]
    public interface IWaveformStreamingServices : IServiceStatusSubscription
    {
        /// <summary>Starts waveform streams.</summary>
        [OperationContract]
        Error StartWaveformStreams(byte[] waveformStreamSpecifications);

        /// <summary>Stops waveform streams.</summary>
        [OperationContract]
        Error StopWaveformStreams(byte[] waveformStreamSpecifications);

        /// <summary>Checks that the specifications name double waveforms.</summary>
        [OperationContract]
        Error CheckDBLStreamSpecs(byte[] waveformStreamSpecifications);

        /// <summary>Checks that the specifications name complex waveforms.</summary>
        [OperationContract]
        Error CheckCDBStreamSpecs(byte[] waveformStreamSpecifications);

        /// <summary>Starts sending the streams' data to the caller.</summary>
        [OperationContract]
        Error RegisterForWaveformData(byte[] waveformStreamSpecifications);

        /// <summary>Stops sending the streams' data to the caller.</summary>
        [OperationContract]
        Error UnregisterForWaveformData(byte[] waveformStreamSpecifications);

        /// <summary>Sample intervals (dt) of waveforms.</summary>
        [OperationContract]
        Error GetWaveformDtValues(string[] waveformPaths, out double[] dtValues);
    }
}

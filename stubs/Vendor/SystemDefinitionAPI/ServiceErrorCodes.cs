// Stand-in for the vendor's service error code list (absent assembly): codes cast to ErrorCode by the callers.
namespace NationalInstruments.VeriStand.SystemDefinitionAPI
{
    /// <summary>
    /// Error codes of the waveform streaming and log channel lookups (all negative, cast to
    /// ErrorCode).
    /// </summary>
    public enum ServiceErrorCodes
    {
        /// <summary>The waveform path does not exist.</summary>
        WaveformStreamingPathDoesNotExist = -307201,

        /// <summary>The waveform has no metadata.</summary>
        WaveformStreamingWaveformMetaDataNotFoundError = -307202,

        /// <summary>The waveform streaming service has no deployed configuration.</summary>
        WaveformStreamingServiceServerNotDeployed = -307203,

        /// <summary>The stream specifications could not be deserialized.</summary>
        WaveformStreamingDeserializationError = -307204,

        /// <summary>The stream specification's data type does not match the waveform.</summary>
        WaveformStreamingDataTypeMismatchError = -307205,

        /// <summary>The stream condition is not valid for the waveform.</summary>
        WaveformStreamingInvalidStreamCondition = -307206,

        /// <summary>The channel information could not be resolved.</summary>
        CanNotResolveChannelInfoError = -307207,

        /// <summary>The channel path does not exist.</summary>
        ChannelPathDoesNotExist = -307208,

        /// <summary>The channel information cannot be resolved: no system is deployed.</summary>
        CanNotResolveChannelInfoSystemNotDeployed = -307209,
    }
}

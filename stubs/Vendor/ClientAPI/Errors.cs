// Stand-in for the vendor's client-side error codes (absent assembly): codes the data service returns.
namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// General client-side error codes.
    /// </summary>
    public static class Errors
    {
        /// <summary>An unrecoverable failure (the source names the step).</summary>
        public const ErrorCode FatalError = (ErrorCode)(-307150);
    }

    /// <summary>
    /// Error codes of the gateway's data service (all negative).
    /// </summary>
    public static class VeriStandGatewayErrors
    {
        /// <summary>An unrecoverable failure.</summary>
        public const ErrorCode FatalError = (ErrorCode)(-307101);

        /// <summary>The channel was not found.</summary>
        public const ErrorCode ChannelNotFound = (ErrorCode)(-307102);

        /// <summary>The alias has no channel mapped.</summary>
        public const ErrorCode UnmappedAlias = (ErrorCode)(-307103);

        /// <summary>No configuration is deployed.</summary>
        public const ErrorCode NotDeployed = (ErrorCode)(-307104);

        /// <summary>The target was not found.</summary>
        public const ErrorCode TargetNotFound = (ErrorCode)(-307105);

        /// <summary>The target is disabled.</summary>
        public const ErrorCode DisabledTarget = (ErrorCode)(-307106);

        /// <summary>Some channels asked for cannot be read.</summary>
        public const ErrorCode NoReadableChannels = (ErrorCode)(-307107);

        /// <summary>Some channels given cannot be written.</summary>
        public const ErrorCode NoWritableChannels = (ErrorCode)(-307108);

        /// <summary>The alias is not mapped to a channel.</summary>
        public const ErrorCode AliasNotMapped = (ErrorCode)(-307109);

        /// <summary>The value's size does not match the channel's.</summary>
        public const ErrorCode IncorrectChannelSize = (ErrorCode)(-307110);

        /// <summary>The data service failed to do the request.</summary>
        public const ErrorCode DataServiceFailed = (ErrorCode)(-307111);
    }
}

// Stand-in for the vendor's shared server resources (absent assembly): error codes the services return.
namespace NationalInstruments.VeriStand.SharedUtilities
{
    /// <summary>
    /// Error codes of shared server failures (all negative).
    /// </summary>
    public static class ServerResources
    {
        /// <summary>An item named in the request was not found (the source says which).</summary>
        public const ErrorCode ServerError_CouldNotFindX = (ErrorCode)(-307301);

        /// <summary>The channel cannot be scaled.</summary>
        public const ErrorCode ServerError_ChannelNotScalable = (ErrorCode)(-307302);

        /// <summary>The method is not available.</summary>
        public const ErrorCode ServerError_MethodNotAvailable = (ErrorCode)(-307303);
    }
}

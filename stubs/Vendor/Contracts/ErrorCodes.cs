// Stand-in for the vendor's contract error codes (absent assembly): codes of the hosting layer.
namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// Error codes of the service hosting layer.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>The port of a service address is already in use.</summary>
        public const ErrorCode PortAddressInUse = (ErrorCode)(-307351);
    }
}

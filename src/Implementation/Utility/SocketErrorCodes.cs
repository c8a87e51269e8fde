namespace NationalInstruments.VeriStand.ServerAPI.Implementation.Utility
{
    /// <summary>
    /// Error codes returned from the underlying socket layer.
    /// </summary>
    internal class SocketErrorCodes
    {
        /// <summary>
        /// Access for a port was denied.  This can come from trying to open a server serice on a
        /// port without a deployed system that specified the port, or trying to open a port &lt; 1024
        /// without administrator privilege.
        /// </summary>
        public const int WSAEACCES = 10013;
    }
}

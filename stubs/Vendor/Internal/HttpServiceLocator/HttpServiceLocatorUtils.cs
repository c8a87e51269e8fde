// Stand-in for the vendor's HTTP service locator client (absent assembly): no locator server runs
// here, so nothing is published or deleted and every call says so.
namespace NationalInstruments.VeriStand.Internal.HttpServiceLocator
{
    /// <summary>
    /// Client of a service locator; with none present, every call reports failure.
    /// </summary>
    public static class HttpServiceLocatorUtils
    {
        /// <summary>
        /// Whether a locator server answers: never, here.
        /// </summary>
        public static bool IsServerAvailable()
        {
            return false;
        }

        /// <summary>
        /// Removes a published service; returns false (no locator, nothing removed).
        /// </summary>
        public static bool TryDeleteService(string serviceName)
        {
            return false;
        }

        /// <summary>
        /// Publishes a service's static and actual ports; returns false (no locator, nothing published).
        /// </summary>
        public static bool PublishService(string serviceName, string staticPort, string actualPort)
        {
            return false;
        }
    }
}

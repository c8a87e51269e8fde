/*
 * Adapts IErrorProvider to a path-based call. The constructor stores the provider path, and
 * Translate forwards that path with the errors, the base path and both out arrays to
 * ServerErrorProvidingServices.TheInstance.
 */
namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    internal class LabVIEWErrorProvider : IErrorProvider
    { 
        public LabVIEWErrorProvider(string electricalErrorProviderPath) { this.EEProviderPath = electricalErrorProviderPath; }
        public string EEProviderPath { get; private set; }

        public Error Translate(ElectricalError[] electricalErrors, string channelsBasePath, out string[] channels, out double[] values)
        {
            return ServerErrorProvidingServices.TheInstance.Translate(this.EEProviderPath,
                                                           electricalErrors, channelsBasePath, out channels, out values);
        }
    }
}

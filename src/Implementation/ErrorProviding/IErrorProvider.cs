namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    /// <summary>
    /// Represents a class that is responsible for the translation of ElectricalErrors into localized physical errors.
    /// Electrical and localized physical errors are a description of errors in a signal that can also be localized
    /// to a physical error in a connected device.
    /// </summary>
    public interface IErrorProvider
    {
        /// <summary>
        /// Translates an array of ElectricalErrors to localized physical errors.
        /// </summary>
        /// <param name="electricalErrors">An array of ElectricalErrors to translate</param>
        /// <param name="channelsBasePath">The path to the channels to be modified in the path</param>
        /// <param name="channels">The channels that are modified by the error providers. This should be NULL if 
        /// the errors do not exist. </param>
        /// <param name="values">Channel values representing the fail state for each error, null if errors do not exist</param>
        /// <returns>Any errors that occur that prohibit the translation of the electical errors</returns>
        Error Translate(ElectricalError[] electricalErrors, string channelsBasePath, out string[] channels, out double[] values);
    }
}

// Stand-in for the vendor's error-providing service contract (absent assembly): electrical errors turned into channel values.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Error-providing service: translates electrical errors into channel names and values.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IErrorProvidingServices : IServiceStatusSubscription
    {
        /// <summary>Channel names and values for electrical errors given as JSON.</summary>
        [OperationContract]
        Error GetChannelNamesAndValuesFromErrors(string[] electricalErrorJSONs, out string[] channelNames, out double[] channelValues);

        /// <summary>Loads error providers from directories.</summary>
        [OperationContract]
        Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation, bool keepExistingErrorProviders);
    }
}

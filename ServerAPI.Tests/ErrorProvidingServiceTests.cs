/*
 * Checks how the error-providing service turns electrical errors into channel names and values.
 * Each test opens its own client and loads provider files from a folder. It then sends errors as
 * JSON text holding a Value and a SignalList. The answer gives, in request order, a name and a
 * value for each error, or an Error whose code and Source say what could not be translated.
 */
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The error-providing service: provider files loaded from folders, electrical errors translated
    /// into channel names and values by the provider of the node their signals lie under.
    /// </summary>
    public class ErrorProvidingServiceTests
    {
        /// <summary>
        /// Prefix of the example fault unit; both its signals and its relays are named under it.
        /// </summary>
        private const string Unit = "Targets/Controller/Fault Unit/";

        private static IErrorProvidingServices Client()
        {
            return TestGateway.Client<IErrorProvidingServices>("ErrorProvidingServer", new QuietCallback());
        }

        private static string ElectricalError(double value, params string[] signals)
        {
            // For example, ElectricalError(1, "A") gives an object with Value 1 and SignalList
            // ["A"], serialized as text.
            return new JObject { ["Value"] = value, ["SignalList"] = new JArray(signals) }.ToString();
        }

        private static Error LoadExampleProviders(IErrorProvidingServices service)
        {
            return service.LoadErrorProviders(new[] { TestGateway.ExampleFile("Error Providers") }, false, false);
        }

        [Fact]
        public void ProvidersLoadedFromAFolderTranslateElectricalErrorsIntoChannelValues()
        {
            var service = Client();
            Assert.False(LoadExampleProviders(service).IsError);

            // Each error maps to one name and one value: the supply signal to the supply relay
            // with 1, and the return signal to the return relay with 2.
            Error error = service.GetChannelNamesAndValuesFromErrors(
                new[] { ElectricalError(1, Unit + "Signals/Sensor Supply"), ElectricalError(2, Unit + "Signals/Sensor Return") },
                out string[] names, out double[] values);

            Assert.False(error.IsError, error.ToString());
            Assert.Equal(new[] { Unit + "Relays/Supply Relay", Unit + "Relays/Return Relay" }, names);
            Assert.Equal(new[] { 1.0, 2.0 }, values);
        }

        [Fact]
        public void AProviderFileThatFailsTheSchemaIsSkipped()
        {
            // Readable as a provider, but without the Version the schema demands.
            string folder = Path.Combine(Path.GetTempPath(), "ErrorProvidingServiceTests");
            Directory.CreateDirectory(folder);
            string example = File.ReadAllText(TestGateway.ExampleFile("Error Providers/Fault Unit.xml"));
            // Drops every line containing <Version> and points the map reference at the example's
            // full path. That way the schema check is the only thing this file fails.
            string broken = string.Join("\n", example.Split('\n').Where(line => !line.Contains("<Version>")))
                .Replace("Fault Unit.map", TestGateway.ExampleFile("Error Providers/Fault Unit.map"));
            File.WriteAllText(Path.Combine(folder, "Broken.xml"), broken);
            try
            {
                var service = Client();
                // Loading still succeeds; the failing file is skipped rather than reported.
                Assert.False(service.LoadErrorProviders(new[] { folder }, false, false).IsError);

                Error error = service.GetChannelNamesAndValuesFromErrors(new[] { ElectricalError(1, Unit + "Signals/Sensor Supply") }, out string[] names, out _);

                // With the only provider skipped, the signal has no handler and names comes back
                // empty.
                Assert.Equal(new Error(ErrorCode.ElectricalErrorNotHandledByAnyProvider), error);
                Assert.Empty(names);
            }
            finally
            {
                // Deletes the temporary folder even when an assertion fails, so the next run
                // starts clean.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnUnresolvedSignalAndAnErrorWithoutProviderGiveTheirCodes()
        {
            var service = Client();
            Assert.False(LoadExampleProviders(service).IsError);

            // An unknown signal under a provider's node gives SignalNotFound, with the signal path
            // as Source.
            Error error = service.GetChannelNamesAndValuesFromErrors(new[] { ElectricalError(1, Unit + "Signals/Nowhere") }, out _, out _);
            Assert.Equal(new Error(ErrorCode.ElectricalErrorSignalNotFound), error);
            Assert.Equal(Unit + "Signals/Nowhere", error.Source);

            // A channel outside every provider's node gives NotHandledByAnyProvider instead.
            error = service.GetChannelNamesAndValuesFromErrors(new[] { ElectricalError(1, "Targets/Controller/User Channels/Speed") }, out _, out _);
            Assert.Equal(new Error(ErrorCode.ElectricalErrorNotHandledByAnyProvider), error);
        }
    }
}

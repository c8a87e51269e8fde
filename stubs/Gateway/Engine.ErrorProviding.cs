// Stand-in for the engine's error-provider plug-ins: the plug-in at a provider's implementation path
// is a plain map from signal paths to channel paths, both relative to the provider's node.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Internal;
using NationalInstruments.VeriStand.ServerAPI;
using NationalInstruments.VeriStand.SystemStorage;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireErrorProviding()
        {
            // Installs the schema shipped next to the library (CodeBase: test runs load a shadow copy) in
            // the error providers folder, where the service reads it; only when absent or different,
            // so that concurrent hosts leave it alone.
            string schema = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServerFactory).Assembly.CodeBase).LocalPath), "Error Providers.xsd");
            string installed = Path.Combine(DirectoryUtilities.ErrorProvidersDirectory, "Error Providers.xsd");
            if (!File.Exists(installed) || File.ReadAllText(installed) != File.ReadAllText(schema))
            {
                File.Copy(schema, installed, true);
            }
            Factory.GetIErrorProvidingCallbacks().ETranslate += Engine.TranslateElectricalErrors;
        }
    }

    public unsafe partial class Engine
    {
        /// <summary>
        /// Runs the plug-in at <paramref name="errorProviderPath"/>: lines "signal = channel" ('#' starts a
        /// comment). Each error's signals below <paramref name="channelsBasePath"/> give their mapped
        /// channel the error's "Value". A missing plug-in, an unmapped signal or an error without a
        /// numeric Value is a plug-in failure.
        /// </summary>
        public Error TranslateElectricalErrors(string errorProviderPath, string[] electricalErrorJsons, string channelsBasePath, out string[] channels, out double[] values)
        {
            channels = new string[0];
            values = new double[0];
            Error failure(string source) => new Error((int)VeriStandServicesErrorCode.ErrorHandlingPluginFailure, source);
            if (!File.Exists(errorProviderPath))
            {
                return failure(errorProviderPath);
            }
            var map = new Dictionary<string, string>();
            foreach (string[] pair in File.ReadAllLines(errorProviderPath).Select(line => line.Split('#')[0].Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2))
            {
                map[pair[0].Trim()] = pair[1].Trim();
            }
            string prefix = channelsBasePath + "/";
            var names = new List<string>();
            var numbers = new List<double>();
            foreach (string json in electricalErrorJsons)
            {
                JObject error = JObject.Parse(json);
                if (error["Value"] == null || (error["Value"].Type != JTokenType.Float && error["Value"].Type != JTokenType.Integer))
                {
                    return failure(json);
                }
                foreach (string signal in error["SignalList"].ToObject<string[]>())
                {
                    string path = StringArrayToNodePathUtils.PathArrayToString(StringArrayToNodePathUtils.NodePathToStringArray(signal));
                    if (!path.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue; // a signal of another provider's node
                    }
                    if (!map.TryGetValue(path.Substring(prefix.Length), out string channel))
                    {
                        return failure(signal);
                    }
                    names.Add(prefix + channel);
                    numbers.Add((double)error["Value"]);
                }
            }
            channels = names.ToArray();
            values = numbers.ToArray();
            return Error.NoError;
        }
    }
}

using System.Linq;
using Newtonsoft.Json;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.ErrorProviding
{
    /// <summary>
    /// This class wraps the JSON description of an electrical error
    /// and provides the list of signals it reports.
    /// </summary>
    public class ElectricalError
    {
        #region Fields

        private string[] signalList;

        #endregion

        /// <summary>
        /// Constructor for the ElectricalError.
        /// </summary>
        /// <param name="electricalErrorJson">JSON string for the ElectricalError object.</param>
        public ElectricalError(string electricalErrorJson)
        {
            this.ErrorJson = electricalErrorJson;
        }

        /// <summary>
        /// Gets the JSON string for the ElectricalError.
        /// </summary>
        public string ErrorJson { get; }

        /// <summary>
        /// Gets the list of signals with error for the current ElectricalError
        /// </summary>
        public string[] SignalList
        {
            get
            {
                // The list is parsed from ErrorJson on the first read and cached, so later reads
                // return the same array. Invalid JSON throws from Parse before anything is cached,
                // so the next read parses again.
                if (null == this.signalList)
                {
                    // Get the signal list from the error JSON.
                    var json = Newtonsoft.Json.Linq.JObject.Parse(this.ErrorJson);
                    var signalListJson = json["SignalList"];
                    if (null != signalListJson)
                    {
                        try
                        {
                            this.signalList = signalListJson.ToObject<string[]>();
                        }
                        catch
                        {
                            // A SignalList value that cannot convert to a string array gives an
                            // empty list instead of an exception. A missing key also gives an
                            // empty list, so callers never get null.
                            this.signalList = new string[0];
                        }
                    }
                    else
                    {
                        this.signalList = new string[0];
                    }
                }
                return this.signalList;
            }
        }
    }
}

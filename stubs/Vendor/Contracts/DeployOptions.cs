// Stand-in for the vendor's deployment options (absent assembly): how a connect request deploys the system.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;

    /// <summary>
    /// Options of a connect request, handed to the host's connect handler.
    /// </summary>
    [Serializable]
    public class DeployOptions
    {
        /// <summary>Gets or sets whether the system definition is (re)deployed.</summary>
        public bool DeploySystemDefinition { get; set; }

        /// <summary>Gets or sets the timeout of the deployment.</summary>
        public uint Timeout { get; set; }

        /// <summary>Gets or sets the calibration file's path.</summary>
        public string CalibrationFilePath { get; set; }

        /// <summary>Gets or sets the targets to connect to (null or empty = all).</summary>
        public string[] FilteredTargets { get; set; }

        /// <summary>Gets or sets whether models stay stopped after connecting.</summary>
        public bool DoNotStartModels { get; set; }
    }
}

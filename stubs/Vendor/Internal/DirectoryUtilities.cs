// Stand-in for the vendor's well-known-folder helpers (absent assembly): the folders live under one
// data root, settable by property or environment variable, and are created when first asked for.
using System;
using System.IO;

namespace NationalInstruments.VeriStand.Internal
{
    /// <summary>
    /// Well-known folders under a data root. The root is <see cref="DataRoot"/> if set, else the
    /// environment variable <c>SERVERAPI_DATA_ROOT</c>, else "ServerAPI.Data" in the user's temp folder.
    /// </summary>
    public static class DirectoryUtilities
    {
        /// <summary>Name of the environment variable that sets the data root.</summary>
        public const string DataRootVariable = "SERVERAPI_DATA_ROOT";

        private static string dataRoot;

        /// <summary>
        /// The data root; set null to fall back to the environment variable or the default.
        /// </summary>
        public static string DataRoot
        {
            get
            {
                string root = dataRoot;
                if (string.IsNullOrEmpty(root))
                {
                    root = Environment.GetEnvironmentVariable(DataRootVariable);
                }
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Path.GetTempPath(), "ServerAPI.Data");
                }
                return root;
            }
            set
            {
                dataRoot = value;
            }
        }

        /// <summary>Folder of error provider files and their schema.</summary>
        public static string ErrorProvidersDirectory => Folder("Error Providers");

        /// <summary>Shared application data folder.</summary>
        public static string CommonApplicationData => Folder("Application Data");

        /// <summary>Shared documents folder (the name is spelled as its callers spell it).</summary>
        public static string CommmonDocuments => Folder("Documents");

        private static string Folder(string name)
        {
            string path = Path.Combine(DataRoot, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Path helpers.
    /// </summary>
    public static class PathUtilities
    {
        /// <summary>
        /// Joins two path parts with the platform's separator.
        /// </summary>
        public static string Combine(string first, string second)
        {
            return Path.Combine(first ?? string.Empty, second ?? string.Empty);
        }
    }
}

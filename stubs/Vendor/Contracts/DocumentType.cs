// Stand-in for the vendor's system-storage document and its property enums (absent assembly).
using System;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// A system definition document: LoadSystemStorageFile reads the tree (format described on
    /// SystemDefinitionFile) and Item holds its RootType.
    /// </summary>
    public class DocumentType : IDisposable
    {
        private readonly string _path;

        /// <summary>Creates an empty document for the given file path.</summary>
        public DocumentType(string path)
        {
            _path = path;
        }

        /// <summary>The loaded RootType, or null before a successful load.</summary>
        public BaseNodeType Item { get; private set; }

        /// <summary>
        /// Loads file (the constructor's path when null); schemaUri is not used, the format is
        /// fixed. On failure returns false with the reason in error.
        /// </summary>
        public bool LoadSystemStorageFile(string file, string schemaUri, out string error)
        {
            try
            {
                Item = SystemDefinitionFile.Load(file ?? _path);
                error = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                Item = null;
                error = e.Message;
                return false;
            }
        }

        /// <summary>Drops the loaded tree.</summary>
        public void Dispose()
        {
            Item = null;
        }
    }

    /// <summary>Content kind of a node property.</summary>
    public enum PropertyContent
    {
        /// <summary>Text, also dependent file paths.</summary>
        String,
        /// <summary>True/false.</summary>
        Boolean,
        /// <summary>Double.</summary>
        Double,
        /// <summary>Int32.</summary>
        I32,
        /// <summary>UInt32.</summary>
        U32,
        /// <summary>Path of another node.</summary>
        Node,
    }

    /// <summary>How a dependent file path is stored.</summary>
    public enum DependentFilePropertyType
    {
        /// <summary>A rooted path.</summary>
        Absolute,
        /// <summary>A path relative to a base folder chosen by the reader.</summary>
        Relative,
    }
}

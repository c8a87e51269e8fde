// Stand-in for the vendor's system-storage node classes (absent assembly): root, sections, targets,
// channels, aliases and waveforms of the in-memory node tree, and the type GUIDs they carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.SystemStorage
{
    /// <summary>
    /// Type GUIDs of the nodes, with the type keyword of the XML format (see SystemDefinitionFile).
    /// The service layer searches for the first fifteen; the last four are this stand-in's own.
    /// <code>
    /// Targets      eb379619-68d7-4d81-be90-c0bc511cdc10  TargetSectionsType
    /// Target       775504BB-1485-13A6-56755DBF2C326980  TargetType
    /// Aliases      e11f4519-09e6-4fb0-99df-2967c4313d67  SectionType
    /// Alias        2c11e122-dad9-44da-989c-a66ff203fa31  AliasType
    /// Alarms       03D3B782-1485-13A6-56F58B35B6CBA484  BaseNodeType (alarm engine section)
    /// Alarm        03D3B791-1485-13A6-56D2B019287A4256  BaseNodeType
    /// Models       03D3B976-1485-13A6-5604255F981010CE  SectionType (model allocation)
    /// Model        03D3BA9F-1485-13A6-56E3D5196780015F  BaseNodeType
    /// ModelCommand 03D3BABE-1485-13A6-56C34B877844B2C1  ChannelType
    /// ModelStatus  03D3BAAE-1485-13A6-5606A77AB57A7FC9  ChannelType
    /// ModelTime    03D3BB6A-1485-13A6-5643A7AFDA3A2658  ChannelType
    /// Parameter    03D3B9A5-1485-13A6-56C6D6209A7E7998  BaseNodeType
    /// Generators   03D3B80E-1485-13A6-56528B60DC00DC89  SectionType
    /// Procedures   03D3B7B1-1485-13A6-56649C7783203F22  SectionType
    /// Procedure    03D3B7C0-1485-13A6-5652B22D1EEB1FA1  BaseNodeType
    /// Section      7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e01  SectionType (plain folder)
    /// Channel      7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e02  ChannelType
    /// LogChannel   7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e03  ChannelType (NodeType.LogChannel)
    /// Waveform     7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e04  WaveformType
    /// Root         7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e00  RootType
    /// </code>
    /// GUIDs compare case-insensitively in searches; TypeGUID keeps the spelling above.
    /// </summary>
    internal static class NodeTypeGuids
    {
        internal const string Root = "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e00";

        private static readonly Dictionary<string, string> ByKeyword = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Targets", "eb379619-68d7-4d81-be90-c0bc511cdc10" },
            { "Target", "775504BB-1485-13A6-56755DBF2C326980" },
            { "Aliases", "e11f4519-09e6-4fb0-99df-2967c4313d67" },
            { "Alias", "2c11e122-dad9-44da-989c-a66ff203fa31" },
            { "Alarms", "03D3B782-1485-13A6-56F58B35B6CBA484" },
            { "Alarm", "03D3B791-1485-13A6-56D2B019287A4256" },
            { "Models", "03D3B976-1485-13A6-5604255F981010CE" },
            { "Model", "03D3BA9F-1485-13A6-56E3D5196780015F" },
            { "ModelCommand", "03D3BABE-1485-13A6-56C34B877844B2C1" },
            { "ModelStatus", "03D3BAAE-1485-13A6-5606A77AB57A7FC9" },
            { "ModelTime", "03D3BB6A-1485-13A6-5643A7AFDA3A2658" },
            { "Parameter", "03D3B9A5-1485-13A6-56C6D6209A7E7998" },
            { "Generators", "03D3B80E-1485-13A6-56528B60DC00DC89" },
            { "Procedures", "03D3B7B1-1485-13A6-56649C7783203F22" },
            { "Procedure", "03D3B7C0-1485-13A6-5652B22D1EEB1FA1" },
            { "Section", "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e01" },
            { "Channel", "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e02" },
            { "LogChannel", "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e03" },
            { "Waveform", "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e04" },
        };

        internal static string Target
        {
            get { return ByKeyword["Target"]; }
        }

        internal static bool TryGetGuid(string keyword, out string guid)
        {
            return ByKeyword.TryGetValue(keyword, out guid);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Builds the node class that the keyword stands for.</summary>
        internal static BaseNodeType Create(string keyword, string name, string guid)
        {
            switch (keyword)
            {
                case "Targets":
                    return new TargetSectionsType(name, guid);
                case "Target":
                    return new TargetType(name, guid);
                case "Aliases":
                case "Models":
                case "Generators":
                case "Procedures":
                case "Section":
                    return new SectionType(name, guid);
                case "Alias":
                    return new AliasType(name, guid);
                case "Channel":
                case "ModelCommand":
                case "ModelStatus":
                case "ModelTime":
                    return new ChannelType(name, guid, NodeType.Channel);
                case "LogChannel":
                    return new ChannelType(name, guid, NodeType.LogChannel);
                case "Waveform":
                    return new WaveformType(name, guid);
                default:
                    return new BaseNodeType(name, guid, NodeType.Generic);
            }
        }
    }

    /// <summary>
    /// Top node of a loaded file; its own name is not part of any NodePath.
    /// </summary>
    public class RootType : BaseNodeType
    {
        private readonly string _documentPath;

        internal RootType(string name, string documentPath)
            : base(name, NodeTypeGuids.Root, NodeType.Root)
        {
            _documentPath = documentPath;
        }

        /// <summary>Full path of the file the tree was loaded from.</summary>
        public string GetOwningDocumentFilePath()
        {
            return _documentPath;
        }

        /// <summary>Names of this node's properties of the given content (File properties are String).</summary>
        public IEnumerable<string> GetAllPropertiesWithType(PropertyContent content)
        {
            return Properties.Where(p => p.Value.Content == content).Select(p => p.Key).ToList();
        }

        /// <summary>
        /// Reads a File property of this node: the path as stored, Absolute when rooted (else
        /// Relative, with the stored path repeated in relativePath), whether the file exists (a
        /// relative path is tried against the document's folder), and its file name, folder and
        /// extension.
        /// </summary>
        public bool GetDependentFileValue(string property, out string path, out DependentFilePropertyType type, out string relativePath,
            out bool exists, out string fileName, out string directory, out string extension)
        {
            path = relativePath = fileName = directory = extension = string.Empty;
            type = DependentFilePropertyType.Absolute;
            exists = false;
            NodeProperty p = Properties.Where(kv => kv.Key == property).Select(kv => kv.Value).FirstOrDefault();
            if (p == null || !p.IsFile)
            {
                return false;
            }

            path = (string)p.Value;
            bool rooted = Path.IsPathRooted(path);
            type = rooted ? DependentFilePropertyType.Absolute : DependentFilePropertyType.Relative;
            relativePath = rooted ? string.Empty : path;
            string documentFolder = Path.GetDirectoryName(_documentPath ?? string.Empty) ?? string.Empty;
            exists = File.Exists(rooted ? path : Path.Combine(documentFolder, path));
            fileName = Path.GetFileName(path);
            directory = Path.GetDirectoryName(path) ?? string.Empty;
            extension = Path.GetExtension(path);
            return true;
        }

        /// <summary>
        /// Nodes below the root whose type GUID is one of guids: all of them when findAll is set,
        /// else the first; false when none matched.
        /// </summary>
        public bool FindNodesbyGUID(string[] guids, bool findAll, TraversalMode mode, out BaseNodeType[] nodes)
        {
            IEnumerable<BaseNodeType> found = GetNodeChildren(true, mode == TraversalMode.TopLevelOnly ? mode : TraversalMode.System)
                .Where(n => guids.Any(g => NodeTypeGuids.Same(n.TypeGUID, g)));
            nodes = (findAll ? found : found.Take(1)).ToArray();
            return nodes.Length > 0;
        }
    }

    /// <summary>A folder of nodes (alias section, model allocation, plain folders).</summary>
    public class SectionType : BaseNodeType
    {
        internal SectionType(string name, string guid)
            : base(name, guid, NodeType.Section)
        {
        }
    }

    /// <summary>The section that holds the targets.</summary>
    public class TargetSectionsType : BaseNodeType
    {
        internal TargetSectionsType(string name, string guid)
            : base(name, guid, NodeType.Section)
        {
        }
    }

    /// <summary>A target (controller) of the system definition.</summary>
    public class TargetType : BaseNodeType
    {
        internal TargetType(string name, string guid)
            : base(name, guid, NodeType.Target)
        {
        }
    }

    /// <summary>
    /// A channel. Properties read: "Row Dimension", "Column Dimension" (I32, default 1),
    /// "Readable" (default true), "Writable", "Faultable", "Scalable" (Bool, default false),
    /// "Units" (String).
    /// </summary>
    public class ChannelType : BaseNodeType
    {
        internal ChannelType(string name, string guid, NodeType nodeType)
            : base(name, guid, nodeType)
        {
        }

        /// <summary>Number of rows (1 for a scalar).</summary>
        public int RowDim
        {
            get { return IntOr("Row Dimension", 1); }
        }

        /// <summary>Number of columns (1 for a scalar).</summary>
        public int ColDim
        {
            get { return IntOr("Column Dimension", 1); }
        }

        /// <summary>True unless "Readable" is false.</summary>
        public bool IsReadable
        {
            get { return FlagOr("Readable", true); }
        }

        /// <summary>"Writable" flag.</summary>
        public bool IsWritable
        {
            get { return FlagOr("Writable", false); }
        }

        /// <summary>"Faultable" flag.</summary>
        public bool IsFaultable
        {
            get { return FlagOr("Faultable", false); }
        }

        /// <summary>"Scalable" flag.</summary>
        public bool IsScalable
        {
            get { return FlagOr("Scalable", false); }
        }

        /// <summary>
        /// The four flags as bits: 1 readable, 2 writable, 4 faultable, 8 scalable.
        /// </summary>
        public uint BitFields
        {
            get
            {
                return (IsReadable ? 1u : 0u) | (IsWritable ? 2u : 0u) | (IsFaultable ? 4u : 0u) | (IsScalable ? 8u : 0u);
            }
        }

        /// <summary>"Units" property; empty when absent.</summary>
        public string Units
        {
            get
            {
                string units;
                return GetStringProperty("Units", out units) ? units : string.Empty;
            }
        }

        /// <summary>True when the channel lies below the given target.</summary>
        public bool IsNodeRelative(TargetType target)
        {
            return target != null && IsBelow(target);
        }

        private int IntOr(string name, int fallback)
        {
            int value;
            return GetI32Property(name, out value) ? value : fallback;
        }

        private bool FlagOr(string name, bool fallback)
        {
            bool value;
            return GetBooleanProperty(name, out value) ? value : fallback;
        }
    }

    /// <summary>An alias: a named reference ("Referenced Channel", a Node property) to another node.</summary>
    public class AliasType : BaseNodeType
    {
        internal const string ReferenceProperty = "Referenced Channel";

        internal AliasType(string name, string guid)
            : base(name, guid, NodeType.Alias)
        {
        }

        /// <summary>The node the alias refers to; null when unmapped or unresolved.</summary>
        public BaseNodeType ResolveAliasReference
        {
            get
            {
                BaseNodeType node;
                return GetDependentNodeValue(ReferenceProperty, out node) ? node : null;
            }
        }
    }

    /// <summary>A waveform; "Data Type" (String: WF_DBL or WF_CDB) gives its element type.</summary>
    public class WaveformType : BaseNodeType
    {
        internal WaveformType(string name, string guid)
            : base(name, guid, NodeType.Waveform)
        {
        }

        /// <summary>Element type; INVALID when "Data Type" is absent or unknown.</summary>
        public WaveformTypeDataType DataType
        {
            get
            {
                string text;
                WaveformTypeDataType type;
                if (GetStringProperty("Data Type", out text) && Enum.TryParse(text, true, out type) && Enum.IsDefined(typeof(WaveformTypeDataType), type))
                {
                    return type;
                }
                return WaveformTypeDataType.INVALID;
            }
        }
    }
}

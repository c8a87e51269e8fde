// Stand-in for the vendor's system-storage path helpers and enums (absent assembly).
using System;

namespace NationalInstruments.VeriStand.SystemStorage
{
    /// <summary>
    /// Converts node paths ("Targets/Controller/Channel") to and from their name segments.
    /// </summary>
    public static class StringArrayToNodePathUtils
    {
        /// <summary>Splits on '/', dropping empty segments; null gives none.</summary>
        public static string[] NodePathToStringArray(string path)
        {
            return (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Joins segments with '/'.</summary>
        public static string PathArrayToString(string[] path)
        {
            return string.Join("/", path ?? new string[0]);
        }
    }

    /// <summary>Element type of a waveform.</summary>
    public enum WaveformTypeDataType
    {
        /// <summary>Unknown or not given.</summary>
        INVALID,
        /// <summary>Doubles.</summary>
        WF_DBL,
        /// <summary>Complex doubles.</summary>
        WF_CDB,
    }

    /// <summary>Kind of a node, from the type keyword it was loaded with.</summary>
    public enum NodeType
    {
        /// <summary>Any other node.</summary>
        Generic,
        /// <summary>The root.</summary>
        Root,
        /// <summary>A section or folder.</summary>
        Section,
        /// <summary>A target.</summary>
        Target,
        /// <summary>A channel.</summary>
        Channel,
        /// <summary>A logging channel referring to another channel ("Referenced Channel").</summary>
        LogChannel,
        /// <summary>An alias.</summary>
        Alias,
        /// <summary>A waveform.</summary>
        Waveform,
    }

    /// <summary>A version number, as stored in XML files.</summary>
    public class VersionType
    {
        /// <summary>Major part.</summary>
        public int Major { get; set; }

        /// <summary>Minor part.</summary>
        public int Minor { get; set; }

        /// <summary>Fix part.</summary>
        public int Fix { get; set; }

        /// <summary>Build part.</summary>
        public int Build { get; set; }
    }
}

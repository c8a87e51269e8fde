// Stand-in for the vendor's XML mutation-file set (absent assembly): the XSLT files that bring an
// older version of an XML file up to date, found in one folder.
using System;
using System.IO;
using System.Linq;

namespace NationalInstruments.VeriStand.Internal
{
    /// <summary>
    /// The XSLT files (*.xsl, *.xslt) in a folder. A file named after a version (e.g. "1.0.xsl")
    /// transforms a document of that version; <see cref="Versions"/>[i] goes with
    /// <see cref="FilePaths"/>[i]. A missing folder gives an empty set.
    /// </summary>
    public class TransformFiles
    {
        /// <summary>
        /// Reads the transform files of <paramref name="directory"/>, sorted by file name.
        /// </summary>
        public TransformFiles(string directory)
        {
            Directory = directory;
            string[] files = System.IO.Directory.Exists(directory)
                ? System.IO.Directory.GetFiles(directory)
                    .Where(f => f.EndsWith(".xsl", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                    .ToArray()
                : new string[0];
            FilePaths = files;
            Versions = files.Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        /// <summary>The folder read.</summary>
        public string Directory { get; }

        /// <summary>The source version each transform applies to.</summary>
        public string[] Versions { get; }

        /// <summary>Full paths of the transforms.</summary>
        public string[] FilePaths { get; }
    }
}

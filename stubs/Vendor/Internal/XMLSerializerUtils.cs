// Stand-in for the vendor's schema-checked XML deserializer (absent assembly): brings a file up to
// date with version transforms, validates it against an XSD and deserializes it.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace NationalInstruments.VeriStand.Internal
{
    /// <summary>
    /// Reads <typeparamref name="T"/> from XML files checked against a schema.
    /// </summary>
    public class XMLSerializerUtils<T>
    {
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// Creates the reader.
        /// </summary>
        public XMLSerializerUtils()
        {
        }

        /// <summary>
        /// Reads <paramref name="file"/>. While the version under the root's child element
        /// <paramref name="versionElement"/> names a transform in <paramref name="versions"/>, the
        /// matching XSLT of <paramref name="filePaths"/> is applied (each at most once). The result is
        /// validated against the XSD at <paramref name="schema"/> and deserialized.
        /// </summary>
        /// <param name="file">XML file to read.</param>
        /// <param name="schema">Path of the XSD it must satisfy.</param>
        /// <param name="versionElement">Name of the root's child element that holds the version.</param>
        /// <param name="versions">Source version of each transform.</param>
        /// <param name="filePaths">Path of each transform.</param>
        /// <param name="mutated">True when a transform was applied.</param>
        /// <param name="saveMutatedFile">When true and a transform was applied, the file is rewritten with the result.</param>
        /// <param name="result">The object read, or default on failure.</param>
        /// <param name="deserializedFrom">The file the object was read from (empty on failure).</param>
        /// <returns>True when the file was valid and read; false on a missing or unreadable file or schema,
        /// a schema violation, or a deserialization failure.</returns>
        public bool DeserializeFrom(string file, string schema, string versionElement, string[] versions, string[] filePaths,
            out bool mutated, bool saveMutatedFile, out T result, out string deserializedFrom)
        {
            mutated = false;
            result = default(T);
            deserializedFrom = string.Empty;
            try
            {
                XDocument document = XDocument.Load(file, LoadOptions.PreserveWhitespace);
                document = ApplyTransforms(document, versionElement, versions, filePaths, ref mutated);

                var schemas = new XmlSchemaSet();
                using (XmlReader schemaReader = XmlReader.Create(schema))
                {
                    schemas.Add(null, schemaReader);
                }
                bool valid = true;
                document.Validate(schemas, (sender, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error)
                    {
                        valid = false;
                    }
                }, true);
                // An undeclared root only draws a warning; it is still a file the schema does not accept.
                if (!valid || document.Root.GetSchemaInfo()?.Validity != XmlSchemaValidity.Valid)
                {
                    return false;
                }

                using (XmlReader reader = document.CreateReader())
                {
                    result = (T)serializer.Deserialize(reader);
                }
                if (mutated && saveMutatedFile)
                {
                    document.Save(file);
                }
                deserializedFrom = file;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException
                || e is XmlSchemaException || e is XsltException || e is InvalidOperationException || e is ArgumentException)
            {
                result = default(T);
                return false;
            }
        }

        private static XDocument ApplyTransforms(XDocument document, string versionElement, string[] versions, string[] filePaths, ref bool mutated)
        {
            if (versions == null || filePaths == null)
            {
                return document;
            }
            var applied = new bool[Math.Min(versions.Length, filePaths.Length)];
            while (true)
            {
                string version = ReadVersion(document, versionElement);
                int index = Array.FindIndex(versions, 0, applied.Length, v => v == version);
                if (version == null || index < 0 || applied[index])
                {
                    return document;
                }
                applied[index] = true;

                var transform = new XslCompiledTransform();
                transform.Load(filePaths[index]);
                var output = new XDocument();
                using (XmlReader input = document.CreateReader())
                using (XmlWriter writer = output.CreateWriter())
                {
                    transform.Transform(input, writer);
                }
                document = output;
                mutated = true;
            }
        }

        /// <summary>
        /// The version text: the element's attribute values joined with '.' when it has attributes,
        /// else its trimmed text; null when the element is absent.
        /// </summary>
        private static string ReadVersion(XDocument document, string versionElement)
        {
            XElement element = document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == versionElement);
            if (element == null)
            {
                return null;
            }
            var attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray();
            return attributes.Length > 0
                ? string.Join(".", attributes.Select(a => a.Value.Trim()))
                : element.Value.Trim();
        }
    }
}

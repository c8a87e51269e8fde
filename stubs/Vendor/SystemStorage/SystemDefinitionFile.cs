// Stand-in for the vendor's system-storage file reader (absent assembly): reads the node tree from
// a plain XML format of this stand-in.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.SystemStorage
{
    /// <summary>
    /// Reads a system definition file:
    /// <code>
    /// &lt;SystemDefinition Name="..."&gt;
    ///   &lt;Property Name="..." Type="I32|U32|Double|Bool|String|Node|File" Value="..."/&gt;
    ///   &lt;Node Name="..." Type="Targets|Target|Channel|Alias|..." TypeGUID="..." Description="..."&gt;
    ///     &lt;Property .../&gt; &lt;Node .../&gt;
    ///   &lt;/Node&gt;
    /// &lt;/SystemDefinition&gt;
    /// </code>
    /// Type is a keyword of NodeTypeGuids (it picks the node class and GUID); TypeGUID, when given,
    /// replaces the GUID. A Node property holds a NodePath from the root; a File property a path.
    /// Numbers use the invariant culture.
    /// </summary>
    internal static class SystemDefinitionFile
    {
        internal static RootType Load(string file)
        {
            string fullPath = Path.GetFullPath(file);
            XElement top = XDocument.Load(fullPath).Root;
            if (top == null || top.Name.LocalName != "SystemDefinition")
            {
                throw new InvalidDataException("The top element must be SystemDefinition.");
            }
            var root = new RootType((string)top.Attribute("Name") ?? string.Empty, fullPath);
            Fill(root, top);
            return root;
        }

        private static void Fill(BaseNodeType node, XElement element)
        {
            node.Description = (string)element.Attribute("Description") ?? string.Empty;
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName == "Property")
                {
                    node.SetProperty(Required(child, "Name"), ReadProperty(child));
                }
                else if (child.Name.LocalName == "Node")
                {
                    string keyword = (string)child.Attribute("Type") ?? string.Empty;
                    string guid = (string)child.Attribute("TypeGUID");
                    string known;
                    if (NodeTypeGuids.TryGetGuid(keyword, out known))
                    {
                        guid = guid ?? known;
                    }
                    else if (guid == null)
                    {
                        throw new InvalidDataException("Node '" + (string)child.Attribute("Name") + "' has neither a known Type nor a TypeGUID.");
                    }
                    BaseNodeType childNode = NodeTypeGuids.Create(keyword, Required(child, "Name"), guid);
                    node.AddChild(childNode);
                    Fill(childNode, child);
                }
            }
        }

        private static NodeProperty ReadProperty(XElement element)
        {
            string type = Required(element, "Type");
            string text = Required(element, "Value");
            switch (type)
            {
                case "I32":
                    return new NodeProperty(PropertyContent.I32, int.Parse(text, CultureInfo.InvariantCulture));
                case "U32":
                    return new NodeProperty(PropertyContent.U32, uint.Parse(text, CultureInfo.InvariantCulture));
                case "Double":
                    return new NodeProperty(PropertyContent.Double, double.Parse(text, CultureInfo.InvariantCulture));
                case "Bool":
                    return new NodeProperty(PropertyContent.Boolean, bool.Parse(text));
                case "String":
                    return new NodeProperty(PropertyContent.String, text);
                case "Node":
                    return new NodeProperty(PropertyContent.Node, text);
                case "File":
                    return new NodeProperty(PropertyContent.String, text) { IsFile = true };
                default:
                    throw new InvalidDataException("Unknown property type '" + type + "'.");
            }
        }

        private static string Required(XElement element, string attribute)
        {
            string value = (string)element.Attribute(attribute);
            if (value == null)
            {
                throw new InvalidDataException(element.Name.LocalName + " lacks the " + attribute + " attribute.");
            }
            return value;
        }
    }
}

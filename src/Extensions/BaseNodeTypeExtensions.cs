using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI.Extensions
{
    /// <summary>
    /// Extension methods on system definition nodes used by the lookups of the services.
    /// </summary>
    internal static class BaseNodeTypeExtensions
    {
        /// <summary>Finds the nearest node above <paramref name="node"/> whose type GUID is <paramref name="guid"/>.</summary>
        /// <param name="node">The node to start from.</param>
        /// <param name="guid">The type GUID to look for.</param>
        /// <param name="found">The node found, or null.</param>
        /// <returns>True if a node was found.</returns>
        public static bool FindGUIDUp(this BaseNodeType node, string guid, out BaseNodeType found)
        {
            string path;
            return node.FindGUIDUp(new string[] { guid }, out found, out path);
        }

        /// <summary>Reads an unsigned 32-bit property of a node.</summary>
        /// <param name="node">The node to read.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value read, or 0.</param>
        /// <returns>True if the node holds the property.</returns>
        public static bool GetU32Property(this BaseNodeType node, string name, out uint value)
        {
            double number;
            bool found = node.GetDoubleProperty(name, out number);
            value = found ? (uint)number : 0;
            return found;
        }
    }
}

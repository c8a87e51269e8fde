// Stand-in for the vendor's definition-API channel wrapper (absent assembly).
using System;
using System.Collections.Generic;
using System.Globalization;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.SystemDefinitionAPI
{
    /// <summary>
    /// Wraps a channel node. Reads "Scale Units" (String; "Units" when absent) and "Value Table"
    /// (String "name=value;name=value", values in the invariant culture).
    /// </summary>
    public class Channel : IChannel
    {
        private readonly BaseNodeType _node;

        /// <summary>Wraps the node; a null node has no units and no value table.</summary>
        public Channel(BaseNodeType node)
        {
            _node = node;
        }

        /// <inheritdoc/>
        public string ScaleUnits
        {
            get
            {
                string units;
                if (_node != null && (_node.GetStringProperty("Scale Units", out units) || _node.GetStringProperty("Units", out units)))
                {
                    return units;
                }
                return string.Empty;
            }
        }

        /// <inheritdoc/>
        public bool GetValueTable(out string[] names, out double[] values)
        {
            var nameList = new List<string>();
            var valueList = new List<double>();
            string table;
            if (_node != null && _node.GetStringProperty("Value Table", out table))
            {
                foreach (string entry in table.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int split = entry.LastIndexOf('=');
                    double value;
                    if (split > 0 && double.TryParse(entry.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        nameList.Add(entry.Substring(0, split).Trim());
                        valueList.Add(value);
                    }
                }
            }
            names = nameList.ToArray();
            values = valueList.ToArray();
            return names.Length > 0;
        }
    }

    /// <summary>Conversions from storage nodes to definition-API objects.</summary>
    public static class Utilities
    {
        /// <summary>A Channel for a channel node; null for any other node (not modelled here).</summary>
        public static object CreateBaseNodeFromSystemStorageNode(BaseNodeType node)
        {
            return node is ChannelType ? new Channel(node) : null;
        }
    }
}

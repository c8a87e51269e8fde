// Stand-in for the vendor's system-definition compiler (absent assembly): derives each target's
// model parameter table from the node tree.
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Where a model parameter lives: one entry per model that declares it (data offset, the
    /// model's parameter index, the model's index among the target's models) and its dimensions.
    /// </summary>
    public class ParameterData
    {
        /// <summary>"_rt.Data.Offset" of each declaring parameter node.</summary>
        public int[] data_offsets { get; set; }

        /// <summary>"Parameter Index" of each declaring parameter node.</summary>
        public int[] param_indices { get; set; }

        /// <summary>Position of each declaring model in its models section.</summary>
        public int[] model_indices { get; set; }

        /// <summary>Rows ("Row Dimension", default 1) of the first declaration.</summary>
        public int row_dims { get; set; }

        /// <summary>Columns ("Column Dimension", default 1) of the first declaration.</summary>
        public int col_dims { get; set; }
    }

    /// <summary>
    /// Compiles parameter tables from a loaded tree. For each target, the models are the children
    /// of its models section (in order: the model index) and the parameters are the Parameter
    /// nodes below each model. A parameter is keyed by its "Expression" (its name when absent); an
    /// expression of several segments gets the model's name as its first segment, so it is per
    /// model, while a one-segment expression is shared by every model that declares it.
    /// </summary>
    public class SystemStorageCompiler
    {
        private const string Targets = "eb379619-68d7-4d81-be90-c0bc511cdc10";
        private const string Models = "03D3B976-1485-13A6-5604255F981010CE";
        private const string Parameter = "03D3B9A5-1485-13A6-56C6D6209A7E7998";

        private readonly RootType _root;

        /// <summary>Compiler for the tree under root.</summary>
        public SystemStorageCompiler(RootType root)
        {
            _root = root;
        }

        /// <summary>
        /// Parameter table of the named target; empty (never null) when the target or its models
        /// section is missing. False when the target is unknown.
        /// </summary>
        public bool GetTargetParameterData(string target, out Dictionary<string, ParameterData> parameters)
        {
            parameters = new Dictionary<string, ParameterData>();
            BaseNodeType section = _root?.FindNodeMatchGUID(Targets, false).FirstOrDefault();
            BaseNodeType targetNode = section?.GetNodeChildren(false, TraversalMode.TopLevelOnly).FirstOrDefault(t => t.Name == target);
            if (targetNode == null)
            {
                return false;
            }

            BaseNodeType models = targetNode.FindNodeMatchGUID(Models, false).FirstOrDefault();
            BaseNodeType[] modelNodes = models == null ? new BaseNodeType[0] : models.GetNodeChildren(false, TraversalMode.Normal);
            var entries = new Dictionary<string, List<int[]>>();
            var dims = new Dictionary<string, int[]>();
            for (int modelIndex = 0; modelIndex < modelNodes.Length; modelIndex++)
            {
                using (var walk = new TraverseNodes(TraversalMode.Alias, modelNodes[modelIndex], new TravNdMatchGUIDFilter(new[] { Parameter })))
                {
                    while (walk.Next())
                    {
                        BaseNodeType node = walk.Current();
                        string key = Key(node, modelNodes[modelIndex].Name);
                        if (!entries.ContainsKey(key))
                        {
                            entries.Add(key, new List<int[]>());
                            dims.Add(key, new[] { IntOr(node, "Row Dimension", 1), IntOr(node, "Column Dimension", 1) });
                        }
                        entries[key].Add(new[] { IntOr(node, "_rt.Data.Offset", -1), IntOr(node, "Parameter Index", -1), modelIndex });
                    }
                }
            }

            foreach (var entry in entries)
            {
                parameters.Add(entry.Key, new ParameterData
                {
                    data_offsets = entry.Value.Select(e => e[0]).ToArray(),
                    param_indices = entry.Value.Select(e => e[1]).ToArray(),
                    model_indices = entry.Value.Select(e => e[2]).ToArray(),
                    row_dims = dims[entry.Key][0],
                    col_dims = dims[entry.Key][1],
                });
            }
            return true;
        }

        private static string Key(BaseNodeType parameter, string modelName)
        {
            string expression;
            if (!parameter.GetStringProperty("Expression", out expression))
            {
                expression = parameter.Name;
            }
            string[] segments = StringArrayToNodePathUtils.NodePathToStringArray(expression);
            if (segments.Length > 1)
            {
                segments[0] = modelName;
                return StringArrayToNodePathUtils.PathArrayToString(segments);
            }
            return expression;
        }

        private static int IntOr(BaseNodeType node, string name, int fallback)
        {
            int value;
            return node.GetI32Property(name, out value) ? value : fallback;
        }
    }
}

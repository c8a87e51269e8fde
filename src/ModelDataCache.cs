/*
 * Caches, for each target in a system definition, its target index and the command, time and
 * status nodes of every model allocated to it, plus parameter data supplied later. The constructor
 * walks the root once. It takes each child of the first FID_ALL_TARGETS node and, under that
 * target's first MODEL_ALLOCATION node, each model child, recording a running model index.
 * Parameter maps start empty and are replaced per target through SetTargetParameterData, so
 * parameter lookups report not found until that call. Public lookups return an Error for an
 * unknown target, model or expression instead of throwing, and fill their out values with fixed
 * defaults in that case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.ServerAPI.Properties;
using NationalInstruments.VeriStand.SharedUtilities;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ModelDataCache
    {
        /// <summary>
        /// Holds the nodes for one allocated model; m_mdl_idx is the model's position among its
        /// target's allocation children, counting from 0.
        /// </summary>
        internal class ModelData
        {
            /// <summary>
            /// Argument order is cmd, time, status, model.
            /// </summary>
            internal ModelData(BaseNodeType cmd_ref, BaseNodeType time_ref, BaseNodeType status_ref, BaseNodeType model_ref, int model_index)
            {
                m_cmd_ref  = cmd_ref;
                m_status_ref = status_ref;
                m_time_ref = time_ref;
                m_mdl_ref = model_ref;
                m_mdl_idx = model_index;
            }
            internal readonly BaseNodeType m_cmd_ref;
            internal readonly BaseNodeType m_time_ref;
            internal readonly BaseNodeType m_status_ref;
            internal readonly BaseNodeType m_mdl_ref;
            internal readonly int m_mdl_idx;
        }

        /// <summary>
        /// Per-target record: index comes from the target node's K_TARGET_INDEX property, m_models
        /// is keyed by model name and _parameters by parameter expression. _parameters starts empty
        /// and is swapped out whole rather than filled in place.
        /// </summary>
        internal class TargetModelData
        {
            internal TargetModelData(int target_index)
            {
                _parameters = new Dictionary<string, NationalInstruments.VeriStand.Compiler.ParameterData>();
                m_models = new Dictionary<string, ModelData>();
                index    = target_index;
            }
            internal readonly Dictionary<string, ModelData> m_models;
            internal readonly int index;
            internal Dictionary<string, NationalInstruments.VeriStand.Compiler.ParameterData> _parameters;
        }

        /// <summary>
        /// Keyed by target node name; filled only in the constructor and emptied only by Clear.
        /// </summary>
        Dictionary<string, TargetModelData> m_target_data;

        const string K_EXPRESSION = "Expression";
        const string K_PARAM_INDEX = "Parameter Index";

        /// <summary>
        /// Shared by both LookupParameter methods. It checks the target first, then the expression,
        /// so when both are missing only the target error is returned. On any error variable is
        /// null.
        /// </summary>
        private Error GetParamFromCache(string target, string param_expression, out ParameterData variable)
        {
            Error     retval = Error.NoError;
            variable = null;
            if (m_target_data.ContainsKey(target) == false)
            {
                variable = null;
                retval = new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }

            TargetModelData target_data;
            if (retval.IsError == false)
            {
                target_data = m_target_data[target];
                if (target_data._parameters.ContainsKey(param_expression) == false)
                {
                    variable = null;
                    retval = new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "parameter expression", param_expression));
                }
                else
                {
                    variable = target_data._parameters[param_expression];
                }
            }
            return retval;
        }

        internal ModelDataCache(RootType root)
        {
            m_target_data = new Dictionary<string, TargetModelData>();
            const string FID_ALL_TARGETS = "eb379619-68d7-4d81-be90-c0bc511cdc10";
            const string MODEL_ALLOCATION = "03D3B976-1485-13A6-5604255F981010CE";
            const string MODEL = "03D3BA9F-1485-13A6-56E3D5196780015F";
            const string COMMAND = "03D3BABE-1485-13A6-56C34B877844B2C1";
            const string STATUS = "03D3BAAE-1485-13A6-5606A77AB57A7FC9";
            const string TIME = "03D3BB6A-1485-13A6-5643A7AFDA3A2658";

            // Only the first match of FID_ALL_TARGETS is used, so the root must hold at least one
            // such node.
            foreach (var target in root.FindNodeMatchGUID(FID_ALL_TARGETS, false)[0].GetNodeChildren(false, TraversalMode.AliasUnion))
            {
                int target_index;
                target.GetI32Property(ResolvedChannelMetaData.K_TARGET_INDEX, out target_index);
                // Dictionary.Add throws ArgumentException on a repeated key, so target names must
                // be unique within the definition.
                m_target_data.Add(target.Name, new TargetModelData(target_index));
                BaseNodeType[] models = target.FindNodeMatchGUID(MODEL_ALLOCATION, false)[0].GetNodeChildren(false, TraversalMode.Normal);
                // The index restarts at 0 for each target. A target whose allocation children are
                // A, B and C, in that order, gives them 0, 1 and 2.
                int index = 0;
                foreach (var model in models)
                {
                    // Each allocation child must contain a MODEL node, and that node must contain
                    // COMMAND, TIME and STATUS nodes; the first match of each is kept.
                    BaseNodeType model_alloc = model.FindNodeMatchGUID(MODEL, false)[0];

                    BaseNodeType mdl_cmd_node = model_alloc.FindNodeMatchGUID(COMMAND, false)[0];
                    BaseNodeType mdl_time_node = model_alloc.FindNodeMatchGUID(TIME, false)[0];
                    BaseNodeType mdl_status_node = model_alloc.FindNodeMatchGUID(STATUS, false)[0];
                    // The stored model node is the allocation child itself, not the MODEL node
                    // found above. It is keyed by that child's name, so a repeated model name
                    // under one target throws.
                    m_target_data[target.Name].m_models.Add(model.Name, new ModelData(mdl_cmd_node, mdl_time_node, mdl_status_node, model, index++));
                }
            }
        }

        /// <summary>
        /// After this every lookup reports the target as not found, and SetTargetParameterData
        /// throws KeyNotFoundException because its indexer finds no entry.
        /// </summary>
        internal void Clear()
        {
            m_target_data?.Clear();
        }

        internal Error GetModelNames(string target, out String[] model_names)
        {
            Error retval;
            if (m_target_data.ContainsKey(target))
            {
                // A new array on each call, in the dictionary's enumeration order.
                model_names = m_target_data[target].m_models.Keys.ToArray();
                retval = Error.NoError;
            }
            else
            {
                model_names = new string[0];
                retval = new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            return retval;
        }

        /// <summary>
        /// Visits each model node of the target with a filter on the PARAMETER type GUID and reads
        /// each match's K_EXPRESSION property. The result runs through the models in dictionary
        /// order, then through traversal order within each model.
        /// </summary>
        internal Error GetParameterNames(string target, out String[] param_names)
        {
            Error retval = Error.NoError;
            if (!m_target_data.ContainsKey(target))
            {
                param_names = new string[0];
                retval = new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
                return retval;
            }
            TargetModelData target_data = m_target_data[target];
            List<string> param_name_list = new List<string>();
            const string PARAMETER = "03D3B9A5-1485-13A6-56C6D6209A7E7998";
            TravNdMatchGUIDFilter filter = new TravNdMatchGUIDFilter(new string[] { PARAMETER });
            foreach (string model in target_data.m_models.Keys)
            {
                using (var iter = new TraverseNodes(TraversalMode.Alias, target_data.m_models[model].m_mdl_ref, filter))
                {
                    while (iter.Next())
                    {
                        string name;
                        iter.Current().GetStringProperty(K_EXPRESSION, out name);
                        // Splits the expression into path elements so its first element can be
                        // replaced for multi-element paths.
                        string[] node_path = StringArrayToNodePathUtils.NodePathToStringArray(name);
                        if (node_path.Length > 1)
                        {
                            // probably an array, strip off _rt prefix
                            node_path[0] = target_data.m_models[model].m_mdl_ref.Name;
                            // For example, a path that splits into [p, Gain] under model M is
                            // rebuilt from [M, Gain].
                            name = StringArrayToNodePathUtils.PathArrayToString(node_path);
                            param_name_list.Add(name);
                        }
                        else
                        {
                            // We need to guarantee that we do not enter duplicates
                            // into our list of parameters.
                            if (!param_name_list.Contains(name))
                            {
                                // Single-element names are matched across all models of the
                                // target, so the same name from two models appears once.
                                param_name_list.Add(name);
                            }
                        }
                    }
                }
            }
            param_names = param_name_list.ToArray();
            return retval;
        }

        /// <summary>
        /// On error the caller gets empty arrays and zero dimensions. On success the arrays are
        /// those held by the cached ParameterData, not copies, so writing into them changes the
        /// cache.
        /// </summary>
        internal Error LookupParameterWriteInfo(string target, string param_expression, out int[] mdl_idxs, out int[] param_idxs, out int[] data_offsets, out int row_dims, out int col_dims)
        {
            // All three outs start as the same empty array instance.
            mdl_idxs = param_idxs = data_offsets = new int[] { };
            row_dims = col_dims = 0;

            ParameterData variable;
            var retval = GetParamFromCache(target, param_expression, out variable);
            if (retval.IsError)
            {
                return retval;
            }

            data_offsets = variable.data_offsets;
            param_idxs = variable.param_indices;
            mdl_idxs = variable.model_indices;
            row_dims = variable.row_dims;
            col_dims = variable.col_dims;

            return retval;
        }

        /// <summary>
        /// Reading needs only the target's index and the first entry of data_offsets. Every output
        /// is -1 on error.
        /// </summary>
        internal Error LookupParameterReadInfo(string target, string param_expression, out int target_index, out int data_offset, out int row_dims, out int col_dims)
        {
            target_index = data_offset = row_dims = col_dims = -1;
            ParameterData variable;
            var retval = GetParamFromCache(target, param_expression, out variable);
            if (retval.IsError)
            {
                return retval;
            }

            target_index = m_target_data[target].index;
            data_offset = variable.data_offsets[0];
            row_dims = variable.row_dims;
            col_dims = variable.col_dims;

            return retval;
        }

        internal Error GetModelExecutionData(string target, string model, out int target_index, out int cmd_offset, out int time_offset, out int status_offset)
        {
            target_index = cmd_offset = time_offset = status_offset = -1;
            if (!m_target_data.ContainsKey(target))
            {
                return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            
            var target_data = m_target_data[target];
            // Set before the model check, so a missing model still returns the target index with
            // the error, while the three offsets stay -1.
            target_index = target_data.index;
            if (!target_data.m_models.ContainsKey(model))
            {
                return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "model", model));
            }

            var model_data = target_data.m_models[model];
            // Offsets are read from each node's K_DATA_OFFSET property on every call, not stored
            // in the cache.
            model_data.m_cmd_ref.GetI32Property(ResolvedChannelMetaData.K_DATA_OFFSET, out cmd_offset);
            model_data.m_time_ref.GetI32Property(ResolvedChannelMetaData.K_DATA_OFFSET, out time_offset);
            model_data.m_status_ref.GetI32Property(ResolvedChannelMetaData.K_DATA_OFFSET, out status_offset);

            return Error.NoError;
        }

        internal Error GetModelPath(string target, string model, out string model_path)
        {
            model_path = String.Empty;

            if (!m_target_data.ContainsKey(target))
            {
                return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));

            }

            var target_data = m_target_data[target];
            if (!target_data.m_models.ContainsKey(model))
            {
                return new Error(ServerResources.ServerError_CouldNotFindX, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "model", model));
            }            

            var model_data = target_data.m_models[model];
            // The path is that of the allocation child stored in m_mdl_ref. It is empty on error.
            model_path = model_data.m_mdl_ref.NodePath;

            return Error.NoError;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, not a copy. The target must already exist, or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        internal void SetTargetParameterData(string target, Dictionary<string, ParameterData> paramData)
        {
            m_target_data[target]._parameters = paramData;
        }
    }
}

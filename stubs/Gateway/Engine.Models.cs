// Stand-in for the real-time engine's models: each target's model parameters (their values in the
// channel buffer at their data offsets), each model's command, time and status, its signals, and
// parameter files in a plain text form (one "name = value[,value...]" a line, '#' starts a comment).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SharedUtilities;
using NationalInstruments.VeriStand.SystemStorage;
using Update = NationalInstruments.VeriStand.ModelParameterUpdateData.ParameterData;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireModels()
        {
            var models = Factory.GetIModelServiceCallbacks();
            models.EGetModelStatus += Engine.GetModelStatus;
            models.ESetModelState += Engine.SetModelState;
            models.ESetParametersValues += (target, data) =>
            {
                Update[] parameters;
                bool commit;
                data.GetParameterPacketData(out parameters, out commit);
                return Engine.SetParameters(target, parameters, null);
            };
            models.EGetParametersValues += Engine.GetParameterValues;
            models.EGetParametersDataArrayValues += Engine.GetParameterArrays;
            models.ESaveRestoreModelState += (target, path, targetIndex, command, status, file, save) => Engine.SaveRestoreModel(target, path, file, save);
            models.EUpdateParametersFromFile += Engine.ReadParameterFiles;
            models.EGetParametersList += Engine.GetParameterList;
            models.EGetSignalValues += (string target, string model, int[] indexes, out int code, out string message) =>
                Engine.GetSignalValues(target, model, indexes, models.NotifySignalValuesReceived, out code, out message);
            Engine.Deployed += Engine.LoadModels;
            Engine.TargetStateChanged += (target, previous) =>
            {
                if (target.State == TargetState.Active && previous != TargetState.Active && Engine.HasModels(target))
                {
                    models.PushValuesOnTargetReconnect(target.Name);
                }
            };
        }
    }

    /// <summary>A model of a target: its node path, the data offsets of its command, time and status, its signals.</summary>
    public class EngineModel
    {
        public string Name, Path;
        public int Command, Time, Status;

        /// <summary>Data offset of each signal, by signal index.</summary>
        public Dictionary<int, int> Signals = new Dictionary<int, int>();
    }

    public unsafe partial class Engine
    {
        private const string ModelsGuid = "03D3B976-1485-13A6-5604255F981010CE";
        private const string ParameterGuid = "03D3B9A5-1485-13A6-56C6D6209A7E7998";
        private static readonly string[] ExecutionGuids = { "03D3BABE-1485-13A6-56C34B877844B2C1", "03D3BB6A-1485-13A6-5643A7AFDA3A2658", "03D3BAAE-1485-13A6-5606A77AB57A7FC9" };

        private readonly Dictionary<EngineTarget, List<EngineModel>> _models = new Dictionary<EngineTarget, List<EngineModel>>();
        private readonly Dictionary<EngineTarget, Dictionary<string, ParameterData>> _parameters = new Dictionary<EngineTarget, Dictionary<string, ParameterData>>();
        private readonly Stopwatch _modelClock = Stopwatch.StartNew();

        /// <summary>True when the models of this deployed target are loaded.</summary>
        public bool HasModels(EngineTarget target)
        {
            lock (Sync)
            {
                return _models.ContainsKey(target);
            }
        }

        /// <summary>Loads each target's models and parameter table, and writes the parameters' initial values ("Value": "v[,v...]").</summary>
        public void LoadModels()
        {
            lock (Sync)
            {
                _models.Clear();
                _parameters.Clear();
                var compiler = new SystemStorageCompiler(Root);
                foreach (EngineTarget target in Targets)
                {
                    Dictionary<string, ParameterData> parameters;
                    compiler.GetTargetParameterData(target.Name, out parameters);
                    _parameters[target] = parameters;
                    var models = _models[target] = new List<EngineModel>();
                    BaseNodeType section = target.Node?.FindNodeMatchGUID(ModelsGuid, false).FirstOrDefault();
                    foreach (BaseNodeType node in section?.GetNodeChildren(false, TraversalMode.Normal) ?? new BaseNodeType[0])
                    {
                        int[] execution = ExecutionGuids.Select(g => Offset(node.FindNodeMatchGUID(g, false).FirstOrDefault())).ToArray();
                        var model = new EngineModel { Name = node.Name, Path = node.NodePath, Command = execution[0], Time = execution[1], Status = execution[2] };
                        foreach (BaseNodeType child in node.GetNodeChildren(true, TraversalMode.Normal))
                        {
                            int index;
                            string text;
                            if (child is ChannelType && child.GetI32Property("Signal Index", out index))
                            {
                                model.Signals[index] = Offset(child);
                            }
                            else if (string.Equals(child.TypeGUID, ParameterGuid, StringComparison.OrdinalIgnoreCase) && child.GetStringProperty("Value", out text))
                            {
                                double[] values = ParseValues(text) ?? new double[0];
                                for (int i = 0; i < values.Length; i++)
                                {
                                    Write(target.Index, Offset(child) + i, values[i]);
                                }
                            }
                        }
                        models.Add(model);
                    }
                }
            }
        }

        /// <summary>Reads a model's time and status at their data offsets.</summary>
        public Error GetModelStatus(int targetIndex, int timeOffset, int statusOffset, out double[] time, out byte status)
        {
            lock (Sync)
            {
                time = new double[1];
                status = 0;
                if (targetIndex < 0 || targetIndex >= Targets.Count)
                {
                    return new Error(ErrorCode.TargetNotFound, targetIndex.ToString(CultureInfo.InvariantCulture));
                }
                time[0] = Read(targetIndex, timeOffset);
                status = (byte)Read(targetIndex, statusOffset);
                return Error.NoError;
            }
        }

        /// <summary>Commands the model whose command lies at the offset; it takes the state at once, stamped with the engine's time in seconds.</summary>
        public Error SetModelState(string targetName, int commandOffset, byte state)
        {
            lock (Sync)
            {
                EngineTarget target;
                Error error = ModelTarget(targetName, out target);
                EngineModel model = error.IsError ? null : _models[target].Find(m => m.Command == commandOffset);
                if (model == null)
                {
                    return error.IsError ? error : new Error(ServerResources.ServerError_CouldNotFindX, "model command " + commandOffset);
                }
                Write(target.Index, model.Command, state);
                Write(target.Index, model.Status, state);
                Write(target.Index, model.Time, _modelClock.Elapsed.TotalSeconds);
                Changed(target.Index);
                return Error.NoError;
            }
        }

        /// <summary>Names and dimensions of a target's parameters.</summary>
        public Error GetParameterList(string targetName, out string[] names, out uint[] rows, out uint[] columns)
        {
            lock (Sync)
            {
                EngineTarget target;
                Error error = ModelTarget(targetName, out target);
                var parameters = error.IsError ? new Dictionary<string, ParameterData>() : _parameters[target];
                names = parameters.Keys.ToArray();
                rows = parameters.Values.Select(p => (uint)p.row_dims).ToArray();
                columns = parameters.Values.Select(p => (uint)p.col_dims).ToArray();
                return error;
            }
        }

        /// <summary>The first value of each parameter.</summary>
        public Error GetParameterValues(string targetName, string[] names, out double[] values)
        {
            var arrays = names.Select(n => new DataArray()).ToArray();
            Error error = GetParameterArrays(targetName, names, arrays);
            values = error.IsError ? new double[0] : arrays.Select(a => a.Value[0]).ToArray();
            return error;
        }

        /// <summary>Fills each parameter's values and dimensions (none for a scalar).</summary>
        public Error GetParameterArrays(string targetName, string[] names, DataArray[] values)
        {
            lock (Sync)
            {
                EngineTarget target;
                ParameterData[] found;
                Error error = FindParameters(targetName, names, out target, out found);
                for (int i = 0; !error.IsError && i < names.Length; i++)
                {
                    ParameterData p = found[i];
                    int count = p.row_dims * p.col_dims;
                    values[i].Value = Enumerable.Range(0, count).Select(k => Read(target.Index, p.data_offsets[0] + k)).ToArray();
                    values[i].Dim = count == 1 ? null : new[] { (uint)p.row_dims, (uint)p.col_dims };
                }
                return error;
            }
        }

        /// <summary>
        /// Sets parameters (all or none): each value must have the parameter's element count; a
        /// parameter declared by several models is written at each declaration. With a model, only
        /// that model's parameters may be set.
        /// </summary>
        public Error SetParameters(string targetName, Update[] updates, EngineModel model)
        {
            lock (Sync)
            {
                EngineTarget target;
                ParameterData[] found;
                Error error = FindParameters(targetName, updates.Select(u => u.m_param_expression).ToArray(), out target, out found);
                for (int i = 0; !error.IsError && i < updates.Length; i++)
                {
                    int count = found[i].row_dims * found[i].col_dims;
                    if (updates[i].m_value == null || updates[i].m_value.Length != count)
                    {
                        error = new Error(new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Parameter '{0}' takes {1} values, not {2}.", updates[i].m_param_expression, count, updates[i].m_value?.Length ?? 0)));
                    }
                    else if (model != null && !found[i].model_indices.Contains(_models[target].IndexOf(model)))
                    {
                        error = new Error(ServerResources.ServerError_CouldNotFindX, "parameter '" + updates[i].m_param_expression + "' of model '" + model.Name + "'");
                    }
                }
                if (error.IsError)
                {
                    return error;
                }
                for (int i = 0; i < updates.Length; i++)
                {
                    foreach (int offset in found[i].data_offsets)
                    {
                        for (int k = 0; k < updates[i].m_value.Length; k++)
                        {
                            Write(target.Index, offset + k, updates[i].m_value[k]);
                        }
                    }
                }
                Changed(target.Index);
                return Error.NoError;
            }
        }

        /// <summary>Saves a model's parameter values to a parameter file, or restores them from one.</summary>
        public Error SaveRestoreModel(string targetName, string modelPath, string file, bool save)
        {
            try
            {
                EngineTarget target;
                EngineModel model;
                string[] names;
                lock (Sync)
                {
                    Error error = ModelTarget(targetName, out target);
                    model = error.IsError ? null : _models[target].Find(m => m.Path == modelPath);
                    if (model == null)
                    {
                        return error.IsError ? error : new Error(ServerResources.ServerError_CouldNotFindX, "model '" + modelPath + "'");
                    }
                    int index = _models[target].IndexOf(model);
                    names = _parameters[target].Where(p => p.Value.model_indices.Contains(index)).Select(p => p.Key).ToArray();
                }
                if (save)
                {
                    var values = names.Select(n => new DataArray()).ToArray();
                    Error error = GetParameterArrays(targetName, names, values);
                    if (!error.IsError)
                    {
                        File.WriteAllLines(file, names.Select((n, i) => n + " = " + string.Join(",", values[i].Value.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
                    }
                    return error;
                }
                string[] read;
                DataArray[] arrays;
                Error readError = ReadParameterFiles(new[] { file }, out read, out arrays);
                return readError.IsError ? readError : SetParameters(targetName, read.Select((n, i) => new Update(n, 1, arrays[i].Value.Length, arrays[i].Value)).ToArray(), model);
            }
            catch (Exception exception)
            {
                return new Error(exception);
            }
        }

        /// <summary>Reads parameter files: each line "name = value[,value...]"; blank lines and '#' comments are skipped.</summary>
        public Error ReadParameterFiles(string[] files, out string[] names, out DataArray[] values)
        {
            var nameList = new List<string>();
            var valueList = new List<DataArray>();
            names = new string[0];
            values = new DataArray[0];
            foreach (string file in files)
            {
                if (!File.Exists(file))
                {
                    return new Error(ErrorCode.VSFEErrorFileNotFound, file);
                }
                string[] lines = File.ReadAllLines(file);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    double[] parsed = equals > 0 ? ParseValues(line.Substring(equals + 1)) : null;
                    if (parsed == null)
                    {
                        return new Error(new FormatException(string.Format(CultureInfo.InvariantCulture, "{0}:{1}: expected 'name = value[,value...]'", file, i + 1)));
                    }
                    nameList.Add(line.Substring(0, equals).Trim());
                    valueList.Add(new DataArray { Value = parsed, Dim = parsed.Length == 1 ? null : new[] { 1u, (uint)parsed.Length } });
                }
            }
            names = nameList.ToArray();
            values = valueList.ToArray();
            return Error.NoError;
        }

        /// <summary>Reads a model's signals and sends their values later through <paramref name="notify"/>.</summary>
        public void GetSignalValues(string targetName, string modelName, int[] indexes, Action<string, string, int[], double[], uint> notify, out int code, out string message)
        {
            lock (Sync)
            {
                EngineTarget target;
                Error error = ModelTarget(targetName, out target);
                EngineModel model = error.IsError ? null : _models[target].Find(m => m.Name == modelName);
                int missing = model == null ? -1 : Array.FindIndex(indexes, i => !model.Signals.ContainsKey(i));
                code = model == null ? (int)ErrorCode.VSFEErrorSendValueToNonExistantModel : missing >= 0 ? (int)ServerResources.ServerError_CouldNotFindX : 0;
                message = model == null ? modelName : missing >= 0 ? "signal " + indexes[missing] + " of model '" + modelName + "'" : string.Empty;
                if (code != 0)
                {
                    return;
                }
                double[] values = indexes.Select(i => Read(target.Index, model.Signals[i])).ToArray();
                ThreadPool.QueueUserWorkItem(s => notify(targetName, modelName, indexes, values, 0));
            }
        }

        private Error ModelTarget(string targetName, out EngineTarget target)
        {
            target = FindTarget(targetName);
            if (target == null || !_models.ContainsKey(target))
            {
                return new Error(ErrorCode.TargetNotFound, targetName);
            }
            return target.State == TargetState.Active ? Error.NoError : new Error(ErrorCode.DistributedComponentTargetIsNotActive, targetName);
        }

        private Error FindParameters(string targetName, string[] names, out EngineTarget target, out ParameterData[] found)
        {
            found = new ParameterData[names.Length];
            Error error = ModelTarget(targetName, out target);
            for (int i = 0; !error.IsError && i < names.Length; i++)
            {
                if (!_parameters[target].TryGetValue(names[i] ?? string.Empty, out found[i]))
                {
                    error = new Error(ServerResources.ServerError_CouldNotFindX, "parameter '" + names[i] + "'");
                }
            }
            return error;
        }

        private static int Offset(BaseNodeType node)
        {
            int offset;
            return node != null && node.GetI32Property(DataOffsetProperty, out offset) ? offset : -1;
        }

        private static double[] ParseValues(string text)
        {
            var values = new List<double>();
            foreach (string part in text.Split(','))
            {
                double value;
                if (!double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }
                values.Add(value);
            }
            return values.ToArray();
        }
    }
}

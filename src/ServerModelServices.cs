/*
 * Serves model requests: model lists, execution state, saving and restoring state, parameter reads
 * and writes, loading parameters from files, and signal value requests. All target I/O is passed
 * to the handlers attached to its events. ServerSystemDefinitionLookup supplies the target check,
 * model names, and the target index and offsets that the handlers need. Clients subscribe through
 * their callback channels, either to every parameter change or to one (target, parameter) pair.
 * Writes made through SetParameterValues or SetParameterVectorValues notify those subscribers, and
 * PushValuesOnTargetReconnect sends them current values again. The obsolete overloads forward to
 * the target-aware versions using the default target's name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.IO;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Implements the model contract and its callback contract. A single instance is created on
    /// first access through the nested holder.
    /// </summary>
    internal class ServerModelServices : ServiceServer<IModelServices2>, IModelServices2, IServiceStatusSubscription, IModelServiceCallbacks
    {
        public static ServerModelServices TheInstance { get { return SingletonCreator.TheInstance; } }

        private class SingletonCreator
        {
            /// <summary>
            /// The explicit static constructor keeps the holder from being marked beforefieldinit,
            /// so the instance is built only when TheInstance is first read.
            /// </summary>
            static SingletonCreator()
            {
            }

            internal static readonly ServerModelServices TheInstance = new ServerModelServices();
        }

        /// <summary>
        /// Callback channels registered with an empty parameter name. They are notified of changes
        /// to any parameter on any target.
        /// </summary>
        private List<IModelServiceStatusCallback> _globalSubscribers;
        /// <summary>
        /// Callback channels registered for one (target, parameter) pair. A list can hold the same
        /// channel more than once if it registered more than once.
        /// </summary>
        private Dictionary<TargetNameKey, List<IModelServiceStatusCallback>> _singleSubscribers;

        private ServerModelServices()
        {
            _globalSubscribers = new List<IModelServiceStatusCallback>();
            // The TargetNameKey comparer lets a key built fresh from the same target and parameter
            // find an existing entry.
            _singleSubscribers = new Dictionary<TargetNameKey, List<IModelServiceStatusCallback>>(new TargetNameKey.EqualityComparer());
        }

        /// <summary>
        /// Every operation below checks its event for null before invoking it, and each has its own
        /// fallback when no handler is attached.
        /// </summary>
        public event DGetModelStatus EGetModelStatus;

        public event DSetModelState ESetModelState;

        public event DSetParametersValues ESetParametersValues;

        public event DGetParametersValues EGetParametersValues;

        public event DSaveRestoreModelState ESaveRestoreModelState;

        public event DGetParametersDataArrayValues EGetParametersDataArrayValues;

        public event DUpdateParametersFromFile EUpdateParametersFromFile;

        public event DGetParametersList EGetParametersList;

        public event DGetSignalValues EGetSignalValues;

        public Error StartService()
        {
            return RegisterService("ModelServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService()
        {
            return UnRegisterService();
        }

        /// <summary>
        /// Takes the caller's callback channel from the current WCF OperationContext, so it only
        /// works inside a service call. An empty parameter subscribes to every change and ignores
        /// target. Any exception, such as a missing context, is returned as an Error instead of
        /// being thrown.
        /// </summary>
        public Error RegisterForParameterValueChange(string target, string parameter)
        {
            try
            {
                if (parameter == string.Empty)   // multiple parameters
                {
                    _globalSubscribers.Add(OperationContext.Current.GetCallbackChannel<IModelServiceStatusCallback>());
                }
                else    // single parameter
                {
                    TargetNameKey key = new TargetNameKey(target, parameter);
                    if (!_singleSubscribers.ContainsKey(key))
                    {
                        _singleSubscribers.Add(key, new List<IModelServiceStatusCallback>());
                    }
                    _singleSubscribers[key].Add(OperationContext.Current.GetCallbackChannel<IModelServiceStatusCallback>());
                }
                return Error.NoError;
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        /// <summary>
        /// Mirrors the registration rule: an empty parameter removes the caller from the global
        /// list, otherwise from the list for (target, parameter). A key that was never registered,
        /// or a false result from RemoveCaller, gives an ArgumentException error.
        /// </summary>
        public Error UnregisterForParameterValueChange(string target, string parameter)
        {
            bool success;
            if (parameter == string.Empty)    // multiple parameters
            {
                success = CallbackSessions<IModelServiceStatusCallback>.RemoveCaller(_globalSubscribers);
            }
            else    // single parameter
            {
                TargetNameKey key = new TargetNameKey(target, parameter);
                success = _singleSubscribers.ContainsKey(key) && CallbackSessions<IModelServiceStatusCallback>.RemoveCaller(_singleSubscribers[key]);
            }
            if (success)
            {
                return Error.NoError;
            }
            return new Error(new ArgumentException(Properties.Resources.ValueChangeNothingToUnregister));
        }

        /// <summary>
        /// Global subscribers are notified first, then those for this exact (target, parameter).
        /// Each call is wrapped separately, so a broken client channel does not stop the others
        /// from being notified.
        /// </summary>
        private void NotifyParameterValueChange(string target, string parameter, DataArray newValue)
        {
            TargetNameKey key = new TargetNameKey(target, parameter);

            // Notify subscribers to multiple parameter value changes
            foreach (var subscriber in _globalSubscribers)
            {
                try
                {
                    subscriber.NotifyParameterChange(target, parameter, newValue);
                }
                catch (Exception)
                {
                    // in case something bad happened
                    // for now just continue calling the next callbacks
                }
            }

            //Notify subscribers to parameter value change
            if (_singleSubscribers.ContainsKey(key))
            {
                foreach (var subscriber in _singleSubscribers[key])
                {
                    try
                    {
                        subscriber.NotifyParameterChange(target, parameter, newValue);
                    }
                    catch (Exception)
                    {
                        // in case something bad happened
                        // for now just continue calling the next callbacks
                    }
                }
            }
        }

        /// <summary>
        /// Ignores the Error from GetParametersList. For a missing target that method leaves the
        /// list empty, so the answer is simply false.
        /// </summary>
        public bool DoesParameterExist(string target, string parameter)
        {
            string[] parameters;
            GetParametersList(target, out parameters);
            return parameters.ToList().Contains(parameter);
        }
        // obsolete methods to support backwards compatibility
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetModelList(out string[] models)
        {
            // Each obsolete overload supplies DefaultTarget's name as the target and forwards to
            // the target-aware method of the same name; nine methods follow this pattern.
            return GetModelList(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, out models);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetModelExecutionState(string model, out double time, out byte status)
        {
            return GetModelExecutionState(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, model, out time, out status);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetModelExecutionState(string model, byte status)
        {
            return SetModelExecutionState(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, model, status);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SaveRestoreModelState(string model, string filePath, bool save)
        {
            return SaveRestoreModelState(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, model, filePath, save);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetParametersList(out string[] parameters)
        {
            return GetParametersList(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, out parameters);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetMultipleParameterValues(string[] parameters, double[] newValues)
        {
            return SetMultipleParameterValues(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, parameters, newValues);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetMultipleParameterValues(string[] parameters, out double[] values)
        {
            return GetMultipleParameterValues(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, parameters, out values);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error SetParameterVectorValues(string parameter, double[] newValues)
        {
            return SetParameterVectorValues(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, parameter, newValues);
        }

        [Obsolete("Obsolete! Use the method with the target parameter.")]
        public Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values)
        {
            return GetParameterVectorValues(ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name, parameter, out rowDim, out colDim, out values);
        }

        public Error GetModelList(string target, out string[] models)
        {
            return ServerSystemDefinitionLookup.TheInstance.GetModelNames(target, out models);
        }

        /// <summary>
        /// The lookup gives the target index and the offsets. The handler is called only when the
        /// lookup succeeds and a handler is attached. With no handler, the lookup's result is
        /// returned with time and status left at 0.
        /// </summary>
        public Error GetModelExecutionState(string target, string model, out double time, out byte status)
        {
            time = 0;
            status = 0;
            int targetIndex;
            int timeOffset, cmdOffset;
            int statusOffset = -1;
            Error result = ServerSystemDefinitionLookup.TheInstance.GetModelExecutionData(target, model, out targetIndex, out cmdOffset, out timeOffset, out statusOffset);
            if (!result && EGetModelStatus != null)
            {
                double[] model_times = new double[1];
                result = EGetModelStatus(targetIndex, timeOffset, statusOffset, out model_times, out status);
                // The handler returns time as an array, and its first element is reported.
                time = model_times[0];
            }
            return result;
        }

        /// <summary>
        /// Only the command offset from the lookup is used, together with the target name. The time
        /// and status offsets are ignored here.
        /// </summary>
        public Error SetModelExecutionState(string target, string model, byte status)
        {
            int cmdOffset, timeOffset, targetIndex, statusOffset;
            Error ret = ServerSystemDefinitionLookup.TheInstance.GetModelExecutionData(target, model, out targetIndex, out cmdOffset, out timeOffset, out statusOffset);
            if (!ret)
            {
                if (ESetModelState != null)
                {
                    return ESetModelState(target, cmdOffset, status);
                }
                return new Error(0u);
            }
            return ret;
        }

        public Error SaveRestoreModelState(string target, string model, string filePath, bool save)
        {
            int cmdOffset, timeOffset, targetIndex, statusOffset;

            Error ret = ServerSystemDefinitionLookup.TheInstance.GetModelExecutionData(target, model, out targetIndex, out cmdOffset, out timeOffset, out statusOffset);
            if (!ret)
            {
                string model_path;
                // The model's path is passed to the handler along with the target index, command
                // and status offsets, the file path and the save/restore flag.
                ret = ServerSystemDefinitionLookup.TheInstance.GetModelPath(target, model, out model_path);

                if (ESaveRestoreModelState != null)
                {
                    return ESaveRestoreModelState(target, model_path, targetIndex, cmdOffset, statusOffset, filePath, save);
                }
                // The method name is used as the message, so the error shows which operation had
                // no handler.
                return new Error(ErrorCode.VSFEErrorNoServerCallback, "SaveRestoreModelState");
            }
            return ret;
        }

        /// <summary>
        /// Shared guard for the parameter methods. It produces IDTranslationMissing with "Could not
        /// find target '&lt;name&gt;'" when FindTarget returns null.
        /// </summary>
        private Error TargetExists(string target)
        {
            BaseNodeType bnode = ServerSystemDefinitionLookup.TheInstance.FindTarget(target);
            if (bnode == null)
            {
                return new Error(ErrorCode.VSFEErrorIDTranslationMissing, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            return Error.NoError;
        }

        //get all the available parameters
        public Error GetParametersList(string target, out string[] parameters)
        {
            uint[] rowDims;
            uint[] colDims;
            return this.GetParametersList(target, out parameters, out rowDims, out colDims);
        }

        /// <summary>
        /// The outputs are set to empty arrays before the target check. A missing target therefore
        /// returns the error with empty lists, and a missing handler returns success with empty
        /// lists.
        /// </summary>
        public Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims)
        {
            Error ret = Error.NoError;

            parameters = new string[0];
            rowDims = new uint[0];
            colDims = new uint[0];

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            if (EGetParametersList != null)
            {
                ret = EGetParametersList(target, out parameters, out rowDims, out colDims);
            }
            return ret;
        }

        //set the values of a multiple parameters from a double array
        public Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues)
        {
            DataArray[] newValueDatas = new DataArray[newValues.Length];
            for (int i = 0; i != newValues.Length; ++i)
            {
                newValueDatas[i] = new DataArray();
                newValueDatas[i].Value = new double[1] { newValues[i] };
                newValueDatas[i].Dim = null;
            }

            return SetParameterValues(target, parameters, newValueDatas);
        }

        //get the values of a multiple parameters as a double array
        public Error GetMultipleParameterValues(string target, string[] parameters, out double[] values)
        {
            Error ret = Error.NoError;
            values = null;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            if (parameters == null)
            {
                return ret;
            }


            values = new double[0];
            if (EGetParametersValues != null)
            {
                ret = EGetParametersValues(target, parameters, out values);
            }
            return ret;
        }

        /// <summary>
        /// Pre-allocates one DataArray per parameter with Dim null. The array is passed to the
        /// handler directly, not as out, so results must be written into these same entries.
        /// </summary>
        public Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values)
        {
            Error ret = Error.NoError;
            values = null;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            if (parameters == null)
            {
                return ret;
            }

            values = new DataArray[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = new DataArray();
                values[i].Dim = null;
            }

            if (EGetParametersDataArrayValues != null)
            {
                ret = EGetParametersDataArrayValues(target, parameters, values);
            }
            return ret;
        }

        /// <summary>
        /// Sends one ParameterData with row -1 and column count equal to the vector length. After
        /// the write, subscribers receive the vector as a DataArray built by FromVector.
        /// </summary>
        public Error SetParameterVectorValues(string target, string parameter, double[] newValues)
        {
            Error ret = Error.NoError;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            ModelParameterUpdateData data = new ModelParameterUpdateData(true);
            data.AddParameterData(new ModelParameterUpdateData.ParameterData(parameter, -1, newValues.Length, newValues));

            if (ESetParametersValues != null)
            {
                ret = ESetParametersValues(target, data);
                // A result that tests true is returned at once, the same test other methods here
                // use to detect failure. Otherwise subscribers are notified, which also happens
                // when no handler is attached.
                if (ret)
                {
                    return ret;
                }
            }
            DataArray newValue = new DataArray();
            newValue.FromVector(newValues);
            NotifyParameterValueChange(target, parameter, newValue);
            return ret;
        }

        /// <summary>
        /// Reads one parameter by calling GetMultipleParameterDataArrayValues with a one-element
        /// array, then unpacks the result into dimensions and a flat array of values.
        /// </summary>
        public Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values)
        {
            Error ret = Error.NoError;
            values = null;
            rowDim = 0;
            colDim = 0;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            if (parameter == null)
            {
                return ret;
            }
            DataArray[] result;
            string[] paramArr = { parameter };
            ret = GetMultipleParameterDataArrayValues(target, paramArr, out result);

            if (ret.IsError)
            {
                return ret;
            }
            // Dimensions default to 1×1 for a DataArray without Dim. Otherwise Dim[0] is rows and
            // Dim[1] is columns, so Dim {2,3} gives rowDim 2 and colDim 3.
            rowDim = 1;
            colDim = 1;
            values = result[0].Value;
            if (result[0].Dim != null)
            {
                rowDim = result[0].Dim[0];
                colDim = result[0].Dim[1];
            }
            return ret;
        }

        /// <summary>
        /// values[i] belongs to parameters[i], so values must be at least as long as parameters.
        /// All parameters go to the handler in one ModelParameterUpdateData. Subscribers are
        /// notified only when a handler exists and its result does not test true. With no handler,
        /// the method returns NoError and notifies no one.
        /// </summary>
        public Error SetParameterValues(string target, string[] parameters, DataArray[] values)
        {
            Error ret = Error.NoError;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            ModelParameterUpdateData data = new ModelParameterUpdateData(true);

            int count = 0;
            foreach (string parameter in parameters)
            {
                int rowDim = 1;
                int colDim = 1;
                // A null Dim means a scalar, sent as 1×1. Otherwise the unsigned dimensions are
                // cast to int for ParameterData.
                if (values[count].Dim != null)
                {
                    rowDim = (int)values[count].Dim[0];
                    colDim = (int)values[count].Dim[1];
                    data.AddParameterData(new ModelParameterUpdateData.ParameterData(parameter, rowDim, colDim, values[count].Value));
                }
                else
                {
                    data.AddParameterData(new ModelParameterUpdateData.ParameterData(parameter, rowDim, colDim, values[count].Value));
                }
                count++;
            }

            if (ESetParametersValues != null)
            {
                //SET PARAMETERS
                ret = ESetParametersValues(target, data);
                if (ret)
                {
                    return ret;
                }

                for (int i = 0; i < parameters.Length; ++i)
                {
                    NotifyParameterValueChange(target, parameters[i], values[i]);
                }
            }

            return ret;
        }

        //Load new values from files and set the in memory values of the paramters defined in the files
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "param_names", Justification = "This parameter is output to caller that may not need it")]
        public Error UpdateParametersFromFile(string target, string[] parameter_files)
        {
            Error ret = Error.NoError;

            ret = TargetExists(target);
            if (ret.IsError)
            {
                return ret;
            }

            if (0 == parameter_files.Length)
            {
                return ret;
            }

            foreach (string f in parameter_files)
            {
                FileInfo fInfo = new FileInfo(f);
                if (!fInfo.Exists)
                {
                    return new Error(ErrorCode.VSFEErrorFileNotFound, f);
                }
            }

            // Defaults in case the handler leaves the outputs unassigned. They are only used when
            // the handler result is not an error.
            string[] param_names = new string[0];
            DataArray[] values = new DataArray[0];
            if (EUpdateParametersFromFile != null)
            {
                ret = EUpdateParametersFromFile(parameter_files, out param_names, out values);
            }
            else
            {
                return new Error(ErrorCode.VSFEErrorNoServerCallback);
            }

            if (ret.IsError)
            {
                return ret;
            }

            // the set should only be called on params from the selected target
            List<string> paramsToSet = new List<string>();
            List<DataArray> valuesToSet = new List<DataArray>();

            string[] allTargetParams;
            ret = GetParametersList(target, out allTargetParams);
            if (ret.IsError)
            {
                // no params for whatever reason, set will fail anyway so no point pushing forth
                return ret;
            }

            for (int i = 0; i != param_names.Length; ++i)
            {
                // The match uses string.Equals, which is ordinal and case-sensitive. For example,
                // if the files define a, b and c and the target has a and c, only a and c are set,
                // keeping their paired values.
                if (Array.Find(allTargetParams, element => element.Equals(param_names[i])) != null)
                {
                    paramsToSet.Add(param_names[i]);
                    valuesToSet.Add(values[i]);
                }
            }

            ret = SetParameterValues(target, paramsToSet.ToArray(), valuesToSet.ToArray());

            return ret;
        }

        /// <summary>
        /// Checks run in this order: configuration deployed, target exists, model listed for the
        /// target. The handler is called only for a non-empty index list when a handler is
        /// attached. This method returns no values; NotifySignalValuesReceived is the method that
        /// passes signal values to clients.
        /// </summary>
        public Error GetSignalValues(string target, string modelName, int[] signalIndices)
        {
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return new Error(ErrorCode.VSFEErrorNoConfigurationDeployed);
            }

            // cannot push to a target that doesn't exist
            if (TargetExists(target) != Error.NoError)
            {
                return new Error(ErrorCode.VSFEErrorSendValueToNonTargetSystem);
            }

            // cannot push to a model that doesn't exist
            string[] modelNames;
            if (GetModelList(target, out modelNames).IsError)
            {
                return new Error(ErrorCode.VSFEErrorSendValueToNonExistantModel);
            }

            if (!modelNames.Contains(modelName))
            {
               return new Error(ErrorCode.VSFEErrorSendValueToNonExistantModel);
            }
        
            if (signalIndices != null && signalIndices.Length != 0 && EGetSignalValues != null)
            {
                int errorCode = 0;
                string errorMessage = string.Empty;
                EGetSignalValues(target, modelName, signalIndices, out errorCode, out errorMessage);

                // The handler reports failure through its outputs. A non-empty message or a
                // non-zero code counts as an error, and the code is cast to ErrorCode.
                if (!string.IsNullOrEmpty(errorMessage) || errorCode != 0)
                {
                    return new Error((ErrorCode)errorCode, errorMessage);
                }
            }

            //Intentional loose error check for now, we still don't have a gesture for where the errors came from
            //Instead of returning errors, will notify clients and do a fire and forget
            return Error.NoError;
        }

        /// <summary>
        /// Sends to every registered client in the base class's Callbacks whose callback implements
        /// IModelServiceStatusCallback, whether or not it subscribed to parameters. The lock is on
        /// the same collection being walked. Exceptions from a client are swallowed so the
        /// remaining clients are still reached.
        /// </summary>
        public void NotifySignalValuesReceived(string target, string model, int[] indexes, double[] values, uint errorCode)
        {
            lock (Callbacks)
            {
                foreach (var client in Callbacks)
                {
                    try
                    {
                        var callback = client.Value as IModelServiceStatusCallback;
                        callback?.OnSignalValuesReceived(target, model, indexes, values, new Error(errorCode));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs two phases. Single-parameter subscribers for this target get the current value of
        /// their own parameter. Global subscribers get every parameter of the target in one
        /// NotifyMultipleParameterChanges call. Each phase reads values only if it has someone to
        /// notify.
        /// </summary>
        public void PushValuesOnTargetReconnect(string target)
        {
            // Keys are selected with ordinary string equality on Target, and
            // subscribedParameters[i] lines up with parameterNames[i].
            var subscribedParameters = _singleSubscribers.Keys.Where(x=>x.Target == target).ToArray();
            string[] parameterNames = subscribedParameters.Select(x => x.Name).ToArray();
            DataArray[] singleParamRetrievalResults = new DataArray[0];

            // only retrieve values if there are single parameters subscribed to
            if(parameterNames.Length > 0)
            {
                // One read fetches all subscribed parameters. Result i is then sent to every
                // subscriber of key i, which relies on the results coming back in the order of the
                // names.
                GetMultipleParameterDataArrayValues(target, parameterNames, out singleParamRetrievalResults);
                for (int i = 0; i < subscribedParameters.Length; i++)
                {
                    foreach (var subscriber in _singleSubscribers[subscribedParameters[i]])
                    {
                        try
                        {
                            // for now just call with the 'selected' targetname since the target selector does not really exist on the frontend
                            subscriber.NotifyParameterChange(target, parameterNames[i], singleParamRetrievalResults[i]);
                        }
                        catch(Exception)
                        {
                         // in case something bad happened
                         // for now just continue calling the next callbacks
                        }
                    }
                }
            }
       
            // only retrieve values if there are callbacks that want all parameter changes
            if(_globalSubscribers.Count > 0)
            {
                // retrieve all parameters and also update subscribers of global parameter changes for this target
                GetParametersList(target, out parameterNames);
                // With no parameters, no values are sent along with the empty name list.
                if (parameterNames.Length > 0)
                {
                    GetMultipleParameterDataArrayValues(target, parameterNames, out singleParamRetrievalResults);
                }
                else
                {
                    singleParamRetrievalResults = new DataArray[0];
                }
   
                foreach (var subscriber in _globalSubscribers)
                {
                    try
                    {
                        // for now just call with the 'selected' targetname since the target selector does not really exist on the frontend
                        subscriber.NotifyMultipleParameterChanges(target, parameterNames, singleParamRetrievalResults);
                    }
                    catch(Exception)
                    {
                        // in case something bad happened
                        // for now just continue calling the next callbacks
                    }
                }
            }
        }
    }
}

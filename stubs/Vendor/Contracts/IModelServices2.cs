// Stand-in for the vendor's model service contract (absent assembly): model states and parameters.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Model service: model lists and execution states, parameter values and signal values per target.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IModelServiceStatusCallback))]
    public interface IModelServices2 : IServiceStatusSubscription
    {
        /// <summary>Starts sending the parameter's changes to the caller.</summary>
        [OperationContract]
        Error RegisterForParameterValueChange(string target, string parameter);

        /// <summary>Stops sending the parameter's changes to the caller.</summary>
        [OperationContract]
        Error UnregisterForParameterValueChange(string target, string parameter);

        /// <summary>Whether the target has the parameter.</summary>
        [OperationContract]
        bool DoesParameterExist(string target, string parameter);

        /// <summary>Models of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetModelListNoTarget")]
        Error GetModelList(out string[] models);

        /// <summary>Execution state of a model of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetModelExecutionStateNoTarget")]
        Error GetModelExecutionState(string model, out double time, out byte status);

        /// <summary>Sets the execution state of a model of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetModelExecutionStateNoTarget")]
        Error SetModelExecutionState(string model, byte status);

        /// <summary>Saves or restores a model state of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SaveRestoreModelStateNoTarget")]
        Error SaveRestoreModelState(string model, string filePath, bool save);

        /// <summary>Parameters of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetParametersListNoTarget")]
        Error GetParametersList(out string[] parameters);

        /// <summary>Writes scalar parameters of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetMultipleParameterValuesNoTarget")]
        Error SetMultipleParameterValues(string[] parameters, double[] newValues);

        /// <summary>Reads scalar parameters of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetMultipleParameterValuesNoTarget")]
        Error GetMultipleParameterValues(string[] parameters, out double[] values);

        /// <summary>Writes a vector parameter of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "SetParameterVectorValuesNoTarget")]
        Error SetParameterVectorValues(string parameter, double[] newValues);

        /// <summary>Reads a vector parameter of the first target.</summary>
        [Obsolete("Obsolete! Use the method with the target parameter.")]
        [OperationContract(Name = "GetParameterVectorValuesNoTarget")]
        Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values);

        /// <summary>Models of a target.</summary>
        [OperationContract]
        Error GetModelList(string target, out string[] models);

        /// <summary>Execution state (time, status) of a model.</summary>
        [OperationContract]
        Error GetModelExecutionState(string target, string model, out double time, out byte status);

        /// <summary>Sets the execution state of a model.</summary>
        [OperationContract]
        Error SetModelExecutionState(string target, string model, byte status);

        /// <summary>Saves or restores a model state to or from a file.</summary>
        [OperationContract]
        Error SaveRestoreModelState(string target, string model, string filePath, bool save);

        /// <summary>Parameters of a target.</summary>
        [OperationContract]
        Error GetParametersList(string target, out string[] parameters);

        /// <summary>Parameters of a target with their dimensions.</summary>
        [OperationContract(Name = "GetParametersListWithDimensions")]
        Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims);

        /// <summary>Writes scalar parameters.</summary>
        [OperationContract]
        Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues);

        /// <summary>Reads scalar parameters.</summary>
        [OperationContract]
        Error GetMultipleParameterValues(string target, string[] parameters, out double[] values);

        /// <summary>Reads scalar or array parameters.</summary>
        [OperationContract]
        Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values);

        /// <summary>Writes a vector parameter.</summary>
        [OperationContract]
        Error SetParameterVectorValues(string target, string parameter, double[] newValues);

        /// <summary>Reads a vector parameter.</summary>
        [OperationContract]
        Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values);

        /// <summary>Writes scalar or array parameters.</summary>
        [OperationContract]
        Error SetParameterValues(string target, string[] parameters, DataArray[] values);

        /// <summary>Writes parameters from parameter files.</summary>
        [OperationContract]
        Error UpdateParametersFromFile(string target, string[] parameter_files);

        /// <summary>Asks for signal values; they arrive through the callback.</summary>
        [OperationContract]
        Error GetSignalValues(string target, string modelName, int[] signalIndices);
    }
}

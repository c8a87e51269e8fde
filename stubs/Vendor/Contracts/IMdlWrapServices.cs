// Stand-in for the vendor's model library wrapper service contract (absent assembly): loading and querying compiled model libraries.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Model library wrapper service: loads a model library and reads its inputs/outputs,
    /// signals and parameters. Integer results are the wrapper library's status codes.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IMdlWrapServices : IServiceStatusSubscription
    {
        /// <summary>Loads the wrapper library; returns its handle.</summary>
        [OperationContract]
        IntPtr LoadMDLWrapDLL();

        /// <summary>Unloads the wrapper library.</summary>
        [OperationContract]
        bool UnloadMDLWrapDLL(IntPtr libModule);

        /// <summary>Loads a model library; returns its id.</summary>
        [OperationContract]
        int InitializeLibrary(string libPath);

        /// <summary>Releases a model library.</summary>
        [OperationContract]
        void FinalizeLibrary(int library);

        /// <summary>Initializes the model of a library.</summary>
        [OperationContract]
        int InitializeModel(int library, double finalTime, out double timestep, out int numberOfInports, out int numberOfOutports, out int numberOfTasks);

        /// <summary>Finalizes the model of a library.</summary>
        [OperationContract]
        void FinalizeModel(int library);

        /// <summary>Specification of an external input/output.</summary>
        [OperationContract]
        int GetExtIOSpec(int library, int taskIndex, out int ioIndex, out string name, out int tid, out int type, out int[] dims);

        /// <summary>Specification of a signal; advances the signal index.</summary>
        [OperationContract]
        int GetSignalSpec(int library, ref int sigIdx, out string id, out string blkname, out int portnum, out string signalName, out int datatype, out int[] dims);

        /// <summary>Specification of a parameter; advances the parameter index.</summary>
        [OperationContract]
        int GetParamSpec(int library, ref int parameterIndex, out string id, out string parameterName, out int dataType, out int[] dims);

        /// <summary>Parameter indices.</summary>
        [OperationContract]
        int GetParameterIndices(int library, int maxNumOfIndicesToRetrieve, out int[] indices);

        /// <summary>One element of a parameter.</summary>
        [OperationContract]
        int GetParameter(int library, int index, int subindex, out double value);

        /// <summary>All elements of a parameter.</summary>
        [OperationContract]
        int GetParameterValue(int library, int index, int[] dimensions, out double[] valueArray);

        /// <summary>Several parameters with their ids, names, types, dimensions and values.</summary>
        [OperationContract]
        int GetParameters(int library, int maxNumOfParameters, out int[] paramIndices, out string[] ids, out string[] names, out int[] dataTypes, out int[][] dims, out double[][] values);

        /// <summary>Bitness (32/64) of a model library.</summary>
        [OperationContract]
        int GetModelBitness(int library, out int bitness);
    }
}

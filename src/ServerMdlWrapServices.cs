/*
 * A singleton service that hands each model-library request straight to MdlWrapInternal and
 * returns that call's result and out values unchanged, adding no checks or state of its own.
 * StartService registers it under the "MdlWrapServer" name with a caller-given postfix at the
 * VeriStandMdlWrap location. StopService and ShutDown unregister it. RegisterCallback is the only
 * method here that touches shared state: it adds to the inherited Callbacks collection under a
 * lock.
 */
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal;
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Hosting, registration and the Callbacks collection come from ServiceServer; this class only
    /// adds the pass-through operations and callback subscription.
    /// </summary>
    internal class ServerMdlWrapServices : ServiceServer<IMdlWrapServices>, IMdlWrapServices, IServiceStatusSubscription
    {
        /// <summary>
        /// The private constructor means code outside the class can only reach the service through
        /// TheInstance, so it has one shared instance.
        /// </summary>
        private ServerMdlWrapServices() { }

        /// <summary>
        /// Reads the instance held by the nested SingletonCreator, which is built the first time
        /// this property is read.
        /// </summary>
        public static ServerMdlWrapServices TheInstance => SingletonCreator.TheInstance;

        /// <summary>
        /// The postfix goes to RegisterService together with the base name, so the final service
        /// name depends on what the caller passes.
        /// </summary>
        public Error StartService(string serviceNamePostfix)
        {
            return RegisterService("MdlWrapServer", serviceNamePostfix, Contracts.ServerServiceLocation.VeriStandMdlWrap);
        }

        public Error StopService()
        {
            return UnRegisterService();
        }

        public void RegisterCallback(string callbackId, IServiceStatusCallback serviceStatusCallback)
        {
            // The lock keeps concurrent subscriptions from modifying Callbacks at the same time.
            // Callbacks must implement IDictionary, or the cast throws InvalidCastException. Under
            // the IDictionary Add contract, registering an existing callbackId again throws
            // instead of replacing the old callback.
            lock (Callbacks)
            {
                ((IDictionary<string, IServiceStatusCallback>)Callbacks).Add(callbackId, serviceStatusCallback);
            }
        }

        /// <summary>
        /// Loads the VeriStand mdlwrap dll. Returns the library handle.
        /// </summary>
        /// <returns>The library's IntPtr.</returns>
        public System.IntPtr LoadMDLWrapDLL()
        {
            return MdlWrapInternal.LoadMDLWrapDLL();
        }

        /// <summary>
        /// Unloads the dll.
        /// </summary>
        /// <param name="libModule">Library handle.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool UnloadMDLWrapDLL(System.IntPtr libModule)
        {
            return MdlWrapInternal.UnloadMDLWrapDLL(libModule);
        }

        /// <summary>
        /// Initializes the model library at the given path.
        /// </summary>
        /// <param name="libPath">Full path to Simulation Interface library.</param>
        /// <returns>The result returned by the mdlwrap library.</returns>
        public int InitializeLibrary(string libPath)
        {
            return MdlWrapInternal.InitializeLibrary(libPath);
        }

        public void FinalizeLibrary(int library)
        {
            MdlWrapInternal.FinalizeLibrary(library);
        }

        public int InitializeModel(int library, double finalTime, out double timestep, out int numberOfInports, out int numberOfOutports, out int numberOfTasks)
        {
            return MdlWrapInternal.InitializeModel(library, finalTime, out timestep, out numberOfInports, out numberOfOutports, out numberOfTasks);
        }

        public void FinalizeModel(int library)
        {
            MdlWrapInternal.FinalizeModel(library);
        }

        public int GetExtIOSpec(int library, int taskIndex, out int ioIndex, out string name, out int tid, out int type, out int[] dims)
        {
            return MdlWrapInternal.GetExtIOSpec(library, taskIndex, out ioIndex, out name, out tid, out type, out dims);
        }

        /// <summary>
        /// sigIdx is passed by ref, so the wrapped call can change the index the caller sees
        /// afterwards; GetParamSpec treats parameterIndex the same way.
        /// </summary>
        public int GetSignalSpec(int library, ref int sigIdx, out string id, out string blkname, out int portnum, out string signalName, out int datatype, out int[] dims)
        {
            return MdlWrapInternal.GetSignalSpec(library, ref sigIdx, out id, out blkname, out portnum, out signalName, out datatype, out dims);
        }

        public int GetParamSpec(int library, ref int parameterIndex, out string id, out string parameterName, out int dataType, out int[] dims)
        {
            return MdlWrapInternal.GetParamSpec(library, ref parameterIndex, out id, out parameterName, out dataType, out dims);
        }

        public int GetParameterIndices(int library, int maxNumOfIndicesToRetrieve, out int[] indices)
        {
            return MdlWrapInternal.GetParameterIndices(library, maxNumOfIndicesToRetrieve, out indices);
        }

        public int GetParameter(int library, int index, int subindex, out double value)
        {
            return MdlWrapInternal.GetParameter(library, index, subindex, out value);
        }

        public int GetParameterValue(int library, int index, int[] dimensions, out double[] valueArray)
        {
            return MdlWrapInternal.GetParameterValue(library, index, dimensions, out valueArray);
        }

        /// <summary>
        /// The jagged dims and values arrays hold one inner array per returned parameter, as filled
        /// in by MdlWrapInternal.
        /// </summary>
        public int GetParameters(int library, int maxNumOfParameters, out int[] paramIndices, out string[] ids, out string[] names, out int[] dataTypes, out int[][] dims, out double[][] values)
        {
            return MdlWrapInternal.GetParameters(library, maxNumOfParameters, out paramIndices, out ids, out names, out dataTypes, out dims, out values);
        }

        public int GetModelBitness(int library, out int bitness)
        {
            return MdlWrapInternal.GetModelBitness(library, out bitness);
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        public void ShutDown()
        {
            // The Error returned by StopService is dropped here, so a caller of ShutDown cannot
            // see whether unregistering failed.
            StopService();
        }

        private class SingletonCreator
        {
            /// <summary>
            /// The empty static constructor stops the runtime from creating TheInstance early, so
            /// the instance is built only when it is first accessed.
            /// </summary>
            static SingletonCreator() { }

            internal static readonly ServerMdlWrapServices TheInstance = new ServerMdlWrapServices();
        }
    }
}

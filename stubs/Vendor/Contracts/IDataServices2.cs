// Stand-in for the vendor's data service contract (absent assembly): the operations the server's data service offers remote clients.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Convenience callback interface for clients of <see cref="IDataServices2"/>: one object
    /// receives both the system state and the gateway/target notifications.
    /// </summary>
    public interface IDataServicesCallback : IDataServiceStatusCallback, IDataServiceStatusCallback2
    {
    }

    /// <summary>
    /// Base of <see cref="IDataServices2"/> with no operations of its own: it binds
    /// <see cref="IDataServiceStatusCallback"/> as a callback contract. Mono's WCF takes callback
    /// operations only from the methods each contract's callback interface declares itself, so every
    /// callback interface in the chain needs a contract of its own.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDataServiceStatusCallback))]
    public interface IDataServices : IServiceStatusSubscription
    {
    }

    /// <summary>
    /// Data service: connecting to and deploying the system, channel values, system definition
    /// nodes, stimulus profiles, data logging and UDP channel streams. Clients' callback objects
    /// implement <see cref="IDataServiceStatusCallback2"/> (for instance through
    /// <see cref="IDataServicesCallback"/>).
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDataServiceStatusCallback2))]
    public interface IDataServices2 : IDataServices
    {
        /// <summary>Streams channel values over UDP to the calling client's address.</summary>
        [OperationContract]
        Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder, out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds);

        /// <summary>Streams channel values over UDP to the given client address.</summary>
        [OperationContract(Name = "DeployUDPChannelStreamSessionToAddress")]
        Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, string clientAddress, ushort clientPort, byte byteOrder, out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds);

        /// <summary>Restarts the engine of the target at the address.</summary>
        [OperationContract]
        Error RestartEngine(string ip, string os);

        /// <summary>Stops UDP channel streams.</summary>
        [OperationContract]
        Error UndeployUDPChannelStreamSession(long[] streamIds);

        /// <summary>Engine state with the former workspace file.</summary>
        [Obsolete("Obsolete! Workspace file no longer defined.")]
        [OperationContract(Name = "GetEngineStateWithWorkspace")]
        Error GetEngineState(out byte state, out string workspace_file, out string systemdefinition_file, out string ip_address);

        /// <summary>Engine state, deployed system definition and its targets.</summary>
        [OperationContract]
        Error GetEngineState(out byte state, out string systemdefinition_file, out string[] targets);

        /// <summary>Opens and deploys a workspace file.</summary>
        [OperationContract]
        Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password);

        /// <summary>Connects to (and optionally deploys) a system definition.</summary>
        [OperationContract]
        Error ConnectToSystem(string file_path, bool deploy_systemdefinition, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models);

        /// <summary>Reconnects one target.</summary>
        [OperationContract]
        Error ReconnectToSystem(string target, bool deploy_systemdefinition, uint timeout, string calibrationFilePath);

        /// <summary>Disconnects one target.</summary>
        [OperationContract]
        Error DisconnectTarget(string target, bool undeploy_system_definition);

        /// <summary>Stops the running workspace.</summary>
        [OperationContract]
        Error StopWorkspaceFile(string password);

        /// <summary>Disconnects from the system.</summary>
        [OperationContract]
        Error DisconnectFromSystem(string password, bool undeploy);

        /// <summary>Disconnects from the system without waiting for the result.</summary>
        [OperationContract]
        void AsyncDisconnectFromSystem(string password, bool undeploy);

        /// <summary>Sets the password of the running workspace.</summary>
        [OperationContract]
        Error LockWorkspaceFile(string old_password, string new_password);

        /// <summary>Sets the password of the connection.</summary>
        [OperationContract]
        Error LockConnection(string old_password, string new_password);

        /// <summary>Values of scalar or array channels.</summary>
        [OperationContract]
        Error GetChannelValues(string[] names, out DataArray[] values);

        /// <summary>Values of scalar channels.</summary>
        [OperationContract]
        Error GetMultipleChannelValues(string[] channels, out double[] values);

        /// <summary>Value of a vector channel.</summary>
        [OperationContract]
        Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values);

        /// <summary>Writes scalar channels.</summary>
        [OperationContract]
        Error SetMultipleChannelValues(string[] channels, double[] values);

        /// <summary>Writes a vector channel.</summary>
        [OperationContract]
        Error SetChannelVectorValues(string channel, double[] newValues);

        /// <summary>Writes scalar or array channels.</summary>
        [OperationContract]
        Error SetChannelValues(string[] channels, DataArray[] values);

        /// <summary>Information about system definition nodes.</summary>
        [OperationContract]
        Error GetMultipleSystemNodesData(string[] nodeNames, out NodeInfoType[] infos);

        /// <summary>Information about a node's children.</summary>
        [OperationContract]
        Error GetSystemNodeChildren(string nodeName, out NodeInfoType[] nodes);

        /// <summary>Aliases and the channels they refer to.</summary>
        [OperationContract]
        Error GetAliasList(out string[] aliases, out string[] channels);

        /// <summary>Reserves the stimulus profile manager.</summary>
        [OperationContract]
        Error ReserveStimulusProfileManager(out uint taskID);

        /// <summary>Releases the stimulus profile manager.</summary>
        [OperationContract]
        Error UnreserveStimulusProfileManager(uint taskID);

        /// <summary>State of the stimulus profile manager.</summary>
        [OperationContract]
        Error GetStimulusProfileManagerState(out byte state);

        /// <summary>Runs a stimulus profile.</summary>
        [OperationContract]
        Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect);

        /// <summary>Stops the running stimulus profile.</summary>
        [OperationContract]
        Error StopStimulusProfile(uint taskID);

        /// <summary>File of the running stimulus profile.</summary>
        [OperationContract]
        Error GetStimulusProfileFile(out string file_path);

        /// <summary>Result of the last stimulus profile.</summary>
        [OperationContract]
        Error GetStimulusProfileResult(out byte result, out string result_file);

        /// <summary>Starts a data logging configuration.</summary>
        [OperationContract]
        Error StartDataLogging(string configuration_name, LogInfoType logging_configuration);

        /// <summary>Stops a data logging configuration.</summary>
        [OperationContract]
        Error StopDataLogging(string configuration_name);

        /// <summary>Runs a stimulus profile with parameter files.</summary>
        [OperationContract(Name = "RunStimulusProfileWithParameterFiles")]
        Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files);

        /// <summary>State of one target (ClientAPI.TargetState as byte).</summary>
        [OperationContract]
        Error GetTargetState(string target, out byte state);

        /// <summary>Each target's name, state and operating system.</summary>
        [OperationContract]
        Error GetTargetStates(out string[] targets, out ClientAPI.TargetState[] states, out string[] targetOperatingSystems);

        /// <summary>MD5 checksum of the deployed system definition.</summary>
        [OperationContract]
        Error GetSystemDefinitionMD5Checksum(out string md5);
    }
}

/*
 * Serves client data requests against the currently deployed system definition: target states,
 * channel reads and writes, UDP channel streaming, connect and disconnect, stimulus profiles, data
 * logging and node browsing. Most calls first check
 * ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed, then resolve channel or node
 * paths through that shared lookup. The engine work itself is done by whoever subscribes to the
 * public events; each method raises one and turns the handler's int status and status address into
 * an Error. Channel writes also enqueue Refresh elements on
 * ServerChannelServices.Instance.RefreshQueue, and the Notify methods push state changes to every
 * registered client callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemDefinitionAPI;
using NationalInstruments.VeriStand.Internal;
using NationalInstruments.VeriStand.ServerAPI.Logging;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Implements the data service contract for clients and the callback side the server uses to
    /// notify them. Registered callbacks are held in the inherited Callbacks collection.
    /// </summary>
    internal class ServerDataServices : ServiceServer<Contracts.IDataServices2>, IDataServices2, IDataServiceCallbacks
    {
        /// <summary>
        /// Lazy&lt;T&gt; built with its default constructor is thread-safe, so concurrent first
        /// reads of TheInstance all get one object. The public constructor still lets other code
        /// create separate instances that TheInstance never returns.
        /// </summary>
        private static System.Lazy<ServerDataServices> _singleton = new Lazy<ServerDataServices>();
        /// <summary>
        /// Returned by both RunStimulusProfile overloads when GeneratorsPresent finds no match,
        /// instead of the NoError the other stimulus methods return in that case.
        /// </summary>
        private static readonly uint _k_ERR_NOT_ENOUGH_GENS = 4294659383;
        /// <summary>
        /// Name of the string property read from each target node to fill the operating-system
        /// output of GetTargetStates.
        /// </summary>
        private const string OperatingSystemProperty = "OS";

        public ServerDataServices()
        { }

        public static ServerDataServices TheInstance
        {
            get
            {
                return _singleton.Value;
            }
        }

        #region events

        /// <summary>
        /// Each operation below raises one of these events. When no handler is attached, most
        /// operations return NoError with default outputs. DeployUDPChannelStreamSession
        /// (multicast), ReconnectToSystem, DisconnectTarget and GetChannelValues instead return a
        /// FatalError whose text names the missing event, and GetSystemDefinitionMD5Checksum
        /// returns a bare FatalError.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DDisconnectFromSystem EDisconnectFromSystem;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DAsyncDisconnectFromSystem EAsyncDisconnectFromSystem;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DLockRunningConfiguration ELockRunningConfiguration;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetChannelsValues EGetChannelsValues;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DSetChannelsValues ESetChannelsValues;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DSetChannelVectorValues ESetChannelVectorValues;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DCreateStimulusTask ECreateStimulusTask;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DDestroyStimulusTask EDestroyStimulusTask;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetStimulusState EGetStimulusState;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DStartStimulusGeneration EStartStimulusGeneration;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DStopStimulusGeneration EStopStimulusGeneration;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetStimulusInfo EGetStimulusInfo;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetStimulusResult EGetStimulusResult;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DConnectToSystem EConnectToSystem;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DReconnectToSystem EReconnectToSystem;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetUDPInfo EGetUDPInfo;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DDeployUDPChannelStreamSession EDeployUDPChannelStreamSession;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DUndeployUDPChannelStreamSession EUndeployUDPChannelStreamSession;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetSystemDefinitionMD5Checksum EGetSystemDefinitionMD5Checksum;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DGetChannelValues EGetChannelValues;

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event NationalInstruments.VeriStand.ServerAPI.DDisconnectTarget EDisconnectTarget;

        #endregion

        #region IService implementation

        /// <summary>
        /// Registers this service under the name "DataServer" at the VeriStand server location.
        /// StopService undoes the registration through the base class.
        /// </summary>
        public Error StartService()
        {
            return this.RegisterService("DataServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService()
        {
            return this.UnRegisterService();
        }

        #endregion

        #region IDataServices implementation

        /// <summary>
        /// The three output arrays run in parallel, one slot per name returned by TargetNames, in
        /// the lookup's order. No ConfigurationDeployed check is made here, so the result depends
        /// only on what the lookup currently holds.
        /// </summary>
        public Error GetTargetStates(out string[] targets, out ClientAPI.TargetState[] states, out string[] targetOperatingSystems )
        {
            targets = ServerSystemDefinitionLookup.TheInstance.TargetNames();
            states = new ClientAPI.TargetState[targets.Length];
            targetOperatingSystems = new string[targets.Length];
            for (int i = 0; i < targets.Length; ++i)
            {
                ClientAPI.TargetState targetState;
                // On the first target whose state or node cannot be found, the method returns at
                // once. The caller then gets arrays that are filled only up to that index, with
                // default values after it.
                if (ServerSystemDefinitionLookup.TheInstance.TryGetTargetState(targets[i], out targetState))
                {
                    states[i] = targetState;
                }
                else
                {
                    return new Error(VeriStandGatewayErrors.FatalError, "Could not get target state data.");
                }

                var target = ServerSystemDefinitionLookup.TheInstance.FindTarget(targets[i]);
                if (target != null)
                {
                    String os;
                    // The boolean result of the property read is not checked, so the slot holds
                    // whatever the call leaves in os.
                    target.GetStringProperty(OperatingSystemProperty, out os);
                    targetOperatingSystems[i] = os;
                }
                else
                {
                    return new Error(VeriStandGatewayErrors.FatalError, "Could not find target node.");
                }
            }

            return Error.NoError;
        }

        /// <summary>
        /// True only when a root is loaded and a search of it for nodes with this fixed type GUID
        /// finds at least one match. Every stimulus method calls this before raising its event.
        /// </summary>
        static bool GeneratorsPresent()
        {
            RootType root = ServerSystemDefinitionLookup.TheInstance.Root;
            return (root != null) && (root.FindNodeMatchGUID(@"03D3B80E-1485-13A6-56528B60DC00DC89", false).Length > 0);
        }

        public Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder, out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds)
        {
             // Streams to the caller's own address, which is taken from the base class's
             // Connection, and otherwise behaves exactly like the full overload.
             return DeployUDPChannelStreamSession(channels, maxRate, multicast, Connection.Address, clientPort, byteOrder, out address, out port, out max_packet_size, out channel_ids, out packet_ids, out streamIds);
        }
        public Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, string clientAddress, ushort clientPort, byte byteOrder, out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds)
        {
            // Every output is set before any check, so each early return still hands back defined
            // values. channel_ids and packet_ids are indexed like the input channels.
            address = string.Empty;
            port = 0;
            max_packet_size = 0;
            channel_ids = new int[channels.Length];
            packet_ids = new int[channels.Length];
            streamIds = new long[0];

            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                // Unicast sends to the client's address and port. Multicast asks the EGetUDPInfo
                // handler for a group address and port, and fails with a FatalError naming that
                // event when no handler is attached.
                if (!multicast)
                {
                    address = clientAddress;
                    port = clientPort;
                }
                else if (this.EGetUDPInfo != null)
                {
                    this.EGetUDPInfo(out address, out port);
                }
                else
                {
                    return new Error(NationalInstruments.VeriStand.ClientAPI.Errors.FatalError, "EGetUDPInfo");
                }

                // With no deploy handler, the call still returns NoError, with address and port
                // already chosen but no stream ids.
                if (this.EDeployUDPChannelStreamSession != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    // targetOffsets groups data offsets by target index, in channel order.
                    // channelTargets and channelOffsets stay parallel to the input channels so
                    // that returned ids can be mapped back to them.
                    Dictionary<int, List<int>> targetOffsets = new Dictionary<int, List<int>>();
                    List<int> channelTargets = new List<int>();
                    List<int> channelOffsets = new List<int>();
                    for (int i = 0; i < channels.Length; ++i)
                    {
                        ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channels[i]);
                        if (node != null && node.ChannelMetaData != null)
                        {
                            if (!targetOffsets.ContainsKey(node.ChannelMetaData.m_targetIndex))
                            {
                                targetOffsets.Add(node.ChannelMetaData.m_targetIndex, new List<int>());
                            }

                            targetOffsets[node.ChannelMetaData.m_targetIndex].Add(node.ChannelMetaData.m_dataOffset);
                            channelTargets.Add(node.ChannelMetaData.m_targetIndex);
                            channelOffsets.Add(node.ChannelMetaData.m_dataOffset);
                        }
                        else
                        {
                            // Any unresolved or unmapped channel ends the call before any target
                            // is deployed, naming the first such channel.
                            if (node == null)
                            {
                                return new Error(VeriStandGatewayErrors.ChannelNotFound, channels[i]);
                            }
                            else if (node.ChannelMetaData == null)
                            {
                                return new Error(VeriStandGatewayErrors.UnmappedAlias, channels[i]);
                            }
                        }
                    }
                    List<long> ids = new List<long>();

                    // One stream is deployed per target that owns at least one requested channel.
                    // entry.Key is the target's index into TargetNames.
                    foreach (var entry in targetOffsets)
                    {
                        // The array is one slot longer than the channel list, because slot 0 holds
                        // that target's System Time offset and the channels follow from slot 1.
                        int[] offsets = new int[entry.Value.Count + 1];

                        // Always send the system time as the first element of the rt fifo packet
                        string tgtName = ServerSystemDefinitionLookup.TheInstance.TargetNames()[entry.Key];
                        BaseNodeType tgt = ServerSystemDefinitionLookup.TheInstance.FindTarget(tgtName);
                        ResolvedNodeData systemTimeNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(tgt.NodePath + @"/System Channels/System Time");
                        offsets[0] = systemTimeNode.ChannelMetaData.m_dataOffset;
                        entry.Value.CopyTo(offsets, 1);

                        double engineRate;
                        tgt.GetDoubleProperty("Engine Rate", out engineRate);

                        int streamRate;
                        tgt.GetI32Property("Stream Rate", out streamRate);

                        ulong step;

                        // An unlimited maxRate sends every sample (step 1). Otherwise step is how
                        // many stream updates to skip between sends.
                        if (double.IsPositiveInfinity(maxRate))
                        {
                            step = 1;
                        }
                        else
                        {
                            // Example: Stream Rate 10 and Engine Rate 1000 give a ratio of
                            // round(10/1000*1e6) = 10000. A maxRate of 10 gives round(1e6/10) =
                            // 100000, so step = 100000/10000 = 10. The integer division rounds
                            // down, and Math.Max keeps step at 1 or more.
                            ulong tgtToStreamRatio = (ulong)Math.Round((double)streamRate / engineRate * 1e6);
                            ulong requestedUpdateRate = (ulong)Math.Round(1e6 / maxRate);
                            step = Math.Max(1, requestedUpdateRate / tgtToStreamRatio);
                        }

                        double streamBurstToDataRateRatio;
                        // A target without a "Data Rate" property falls back to a ratio of 15.
                        if (!tgt.GetDoubleProperty("Data Rate", out streamBurstToDataRateRatio))
                        {
                            streamBurstToDataRateRatio = 15;
                        }

                        // Example: Engine Rate 1000, Stream Rate 10 and ratio 15 give (1000/10)/15
                        // = 6.67, which truncates to 6 samples. With step 10, 6/10 = 0, but the
                        // remainder 6 bumps the update count to 1. The count is rounded up, so a
                        // partial step still reserves room.
                        int numSamples = Math.Max(1, (int)((engineRate / streamRate) / streamBurstToDataRateRatio));
                        int numWorstCaseUpdates = numSamples / (int)step;
                        if (numSamples % (int)step > 0)
                            numWorstCaseUpdates++; // worst case is that each sample taken off the FIFO is updated on a new channel

                        // The packet holds a fixed 40 bytes, one Int32 per offset, and one double
                        // per offset per worst-case update. Example: 3 channels plus System Time
                        // give 4 offsets, so 40 + 4*4 + 8*1*4 = 88 bytes. max_packet_size reports
                        // the largest packet over all targets.
                        int packetSize = 40 + sizeof(Int32) * offsets.Length + sizeof(double) * numWorstCaseUpdates * offsets.Length;
                        max_packet_size = Math.Max(max_packet_size, packetSize);

                        int[] data_ids = new int[0];
                        int packet_id;
                        long streamId;
                        int targetStatus;
                        string targetStatusAddress;
                        // The handler receives the target index, the offsets including System
                        // Time, the step, and the address, port and byte order chosen above. It
                        // returns data ids aligned with offsets, one packet id, and this target's
                        // stream id and status.
                        this.EDeployUDPChannelStreamSession(entry.Key, offsets, step, multicast, address, port, byteOrder, out data_ids, out packet_id, out streamId, out targetStatus, out targetStatusAddress);
                        // The first error is kept, so a later target's success does not hide it.
                        if (status >= 0 && targetStatus != 0)
                        {
                            status = targetStatus;
                            status_address = targetStatusAddress;
                        }

                        ids.Add(streamId);
                        // A target whose stream failed hands back no ids to map.
                        if (targetStatus < 0)
                        {
                            continue;
                        }

                        for (int i = 0; i < entry.Value.Count; ++i)
                        {
                            for (int j = 0; j < channelTargets.Count; ++j)
                            {
                                if (entry.Key == channelTargets[j])
                                {
                                    // data_ids[0] belongs to the System Time slot, so channel i of
                                    // this target maps to data_ids[i + 1]. A channel requested
                                    // more than once gets the same id in each of its positions.
                                    if (entry.Value[i] == channelOffsets[j])
                                    {
                                        // entry.Value[ i] could appear multiple times in the return data_ids and packet_id
                                        // We must locate in the returned ids the one that matches this channel
                                        channel_ids[j] = data_ids[i + 1];
                                        packet_ids[j] = packet_id;
                                    }
                                }
                            }
                        }
                    }

                    // Stream ids are listed in target order and include the id returned for a
                    // target whose status was negative.
                    streamIds = ids.ToArray();
                    // Every target is deployed; the caller sees the first error of any of them.
                    return new Error((uint)status, status_address);
                }
                // Reached only when configuration is deployed but no deploy handler is attached.
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        public event DRestartEngine ERestartEngine;

        /// <summary>
        /// With no handler attached, status stays 0 and the address stays empty, and the Error is
        /// built from those values.
        /// </summary>
        public Error RestartEngine(string ip, string os)
        {
            int status = 0;
            string status_address = string.Empty;
            if (null != ERestartEngine)
                ERestartEngine(ip, os, out status, out status_address);
            return new Error((uint)status, status_address);
        }

        /// <summary>
        /// The stream ids are those returned by DeployUDPChannelStreamSession. Without a handler,
        /// the call reports NoError and nothing is undeployed.
        /// </summary>
        public Error UndeployUDPChannelStreamSession(long[] streamIds)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (this.EUndeployUDPChannelStreamSession != null)
                {
                    int status;
                    string status_address = string.Empty;
                    this.EUndeployUDPChannelStreamSession(streamIds, out status, out status_address);
                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// Always returns NoError. workspace_file is always empty, and ip_address comes from the
        /// default target's "IP Address" property, or is empty when there is no default target.
        /// </summary>
        [Obsolete("Obsolete! Workspace file no longer defined.")]
        public Error GetEngineState(out byte state, out string workspace_file, out string systemdefinition_file, out string ip_address)
        {
            workspace_file = string.Empty;

            string[] targets;
            // The inner call's Error is discarded; only its outputs are used.
            GetEngineState(out state, out systemdefinition_file, out targets);
            if (ServerSystemDefinitionLookup.TheInstance.DefaultTarget != null)
            {
                ServerSystemDefinitionLookup.TheInstance.DefaultTarget.GetStringProperty("IP Address", out ip_address);
            }
            else
            {
                ip_address = string.Empty;
            }

            return Error.NoError;
        }

        public Error GetEngineState(out byte state, out string systemdefinition_file, out string[] targets)
        {
            // state is 1 exactly when a configuration is deployed. The system definition path
            // comes from the root's owning document, and the target list comes from the lookup.
            // When nothing is deployed, empty values are returned.
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                systemdefinition_file = ServerSystemDefinitionLookup.TheInstance.Root.GetOwningDocumentFilePath();
                targets = ServerSystemDefinitionLookup.TheInstance.TargetNames();
                state = 1; // If we have a configuration deployed, the gateway is running!
            }
            else
            {
                state = 0;
                systemdefinition_file = string.Empty;
                targets = new string[0];
            }

            return Error.NoError;
        }

        /// <summary>
        /// Connects through EConnectToSystem with only the deploy flag and timeout set and an empty
        /// calibration path. Without a handler, the method returns NoError.
        /// </summary>
        public Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password)
        {
            var returnError = Error.NoError;

            if (this.EConnectToSystem != null)
            {
                int status = 0;
                string status_address = string.Empty;
                var deployOptions = new DeployOptions();
                deployOptions.DeploySystemDefinition = deploy_systemdefinition;
                deployOptions.Timeout = timeout;
                deployOptions.CalibrationFilePath = string.Empty;
                this.EConnectToSystem(file_path, deployOptions, ref status, ref status_address);

                returnError = new Error((uint)status, status_address);
            }

            return returnError;
        }

        /// <summary>
        /// Connect to the system.
        /// </summary>
        /// <param name="file_path">The file path.</param>
        /// <param name="deploy_systemdefinition">Force re-deployment of the system definition.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="calibrationFilePath">The calibration file path.</param>
        /// <param name="filteredTargets">The targets to connect to.</param>
        /// <param name="do_not_start_models">If true, do not start models on connect.</param>
        /// <returns>Error.</returns>
        public Error ConnectToSystem(string file_path, bool deploy_systemdefinition, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models)
        {
            if (this.EConnectToSystem != null)
            {
                int status = 0;
                string status_address = string.Empty;

                // The calibration path is stored on the shared lookup before the event is raised,
                // so the lookup already holds it while the handler runs, and it stays there after
                // a failed connect.
                ServerSystemDefinitionLookup.TheInstance.CalibrationFilePath = calibrationFilePath;
                var deployOptions = new DeployOptions();
                deployOptions.DeploySystemDefinition = deploy_systemdefinition;
                deployOptions.Timeout = timeout;
                deployOptions.CalibrationFilePath = calibrationFilePath;
                deployOptions.FilteredTargets = filteredTargets;
                deployOptions.DoNotStartModels = do_not_start_models;

                this.EConnectToSystem(file_path, deployOptions, ref status, ref status_address);

                return new Error((uint)status, status_address);
            }
            return Error.NoError;
        }

        public Error ReconnectToSystem(string target, bool deploy_systemdefinition, uint timeout, string calibrationFilePath)
        {
            // The checks run in a fixed order: a deployed configuration, then a known target, then
            // a target not marked "Disable Target". Each failure returns its own error before any
            // reconnect is tried.
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return new Error(VeriStandGatewayErrors.NotDeployed); 
            }
            byte state;
            var myTarget = ServerSystemDefinitionLookup.TheInstance.FindTarget(target);
            if (myTarget == null)
            {
                return new Error(VeriStandGatewayErrors.TargetNotFound, target);
            }

            bool disable;
            myTarget.GetBooleanProperty("Disable Target", out disable);

            if (disable)
            {
                return new Error(VeriStandGatewayErrors.DisabledTarget, target);
            }

            // The error from the state lookup is ignored; an unknown name yields state 3, which is
            // not Active, so the call falls through to reconnect.
            GetTargetState(target, out state);
            // A target that is already Active is left alone and reported as success.
            if (state == (byte) ClientAPI.TargetState.Active)
            {
                return Error.NoError;
            }

            if (this.EReconnectToSystem != null)
            {
                int status = 0;
                string status_address = string.Empty;
                DeployOptions deployOptions = new DeployOptions();
                deployOptions.DeploySystemDefinition = deploy_systemdefinition;
                deployOptions.Timeout = timeout;
                deployOptions.CalibrationFilePath = calibrationFilePath;

                this.EReconnectToSystem(target, deployOptions, out status, out status_address);
                return new Error((uint)status, status_address);
            }

            // Reached only when the target needs reconnecting but no handler is attached.
            return new Error(NationalInstruments.VeriStand.ClientAPI.Errors.FatalError, "EReconnectToSystem");
        }

        /// <summary>
        /// Disconnect from a target.
        /// </summary>
        /// <param name="target">The target to disconnect from.</param>
        /// <returns>Error</returns>
        public Error DisconnectTarget(string target, bool undeploy_system_definition)
        {
            // Only an Active target is disconnected, through the EDisconnectTarget handler, whose
            // Error is returned unchanged.
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return new Error(VeriStandGatewayErrors.NotDeployed);
            }

            ClientAPI.TargetState state;
            if (!ServerSystemDefinitionLookup.TheInstance.TryGetTargetState(target, out state))
            {
                return new Error(VeriStandGatewayErrors.TargetNotFound, target);
            }

            if (state == ClientAPI.TargetState.Active)
            {
                if (this.EDisconnectTarget != null)
                {
                    return this.EDisconnectTarget(target, undeploy_system_definition);
                }
                return new Error(NationalInstruments.VeriStand.ClientAPI.Errors.FatalError, "EDisconnectTarget");
            }

            // For a target that is not Active, asking to undeploy fails with NotDeployed unless
            // the target is Unconnected. Without the undeploy request, the call is a no-op that
            // succeeds.
            if (undeploy_system_definition && state != ClientAPI.TargetState.Unconnected)
            {
                return new Error(VeriStandGatewayErrors.NotDeployed, target);
            }
            return Error.NoError;
        }

        /// <summary>
        /// Same as DisconnectFromSystem with undeploy set to false.
        /// </summary>
        public Error StopWorkspaceFile(string password)
        {
            if (this.EDisconnectFromSystem != null)
            {
                int status = 0;
                string status_address = string.Empty;
                this.EDisconnectFromSystem(password, false, out status, out status_address);

                return new Error((uint)status, status_address);
            }
            return Error.NoError;
        }


        public Error DisconnectFromSystem(string password, bool undeploy)
        {
            if (this.EDisconnectFromSystem != null)
            {
                int status = 0;
                string status_address = string.Empty;
                this.EDisconnectFromSystem(password, undeploy, out status, out status_address);
                return new Error((uint)status, status_address);
            }
            return Error.NoError;
        }

        /// <summary>
        /// Does nothing when no asynchronous handler is subscribed.
        /// </summary>
        public void AsyncDisconnectFromSystem(string password, bool undeploy)
        {
            // The handler's outcome is not reported back, so the caller cannot learn whether the
            // disconnect succeeded.
            if (this.EAsyncDisconnectFromSystem != null)
            {
                this.EAsyncDisconnectFromSystem(password, undeploy);
            }
        }

        /// <summary>
        /// Changes the password on the running configuration through the handler. LockConnection is
        /// an alias for this method.
        /// </summary>
        public Error LockWorkspaceFile(string old_password, string new_password)
        {
            if (this.ELockRunningConfiguration != null)
            {
                int status = 0;
                string status_address = string.Empty;
                this.ELockRunningConfiguration(old_password, new_password, out status, out status_address);
                return new Error((uint)status, status_address);
            }
            return Error.NoError;
        }


        public Error LockConnection(string old_password, string new_password)
        {
            return this.LockWorkspaceFile(old_password, new_password);
        }

        /// <summary>
        /// Builds a comma-separated list of channel names. Example: "" then "A" gives "A", and then
        /// "B" gives "A, B".
        /// </summary>
        private string AppendChannel(string currentMessage, string channelName)
        {
            if (!string.IsNullOrEmpty(currentMessage))
            {
                return currentMessage + ", " + channelName;
            }
            return channelName;
        }

        /// <summary>
        /// Invalid channels are collected rather than ending the call. Readable channels are packed
        /// into the front of the parallel arrays and read in one handler call, and the result array
        /// keeps the caller's positions, with null at each invalid name.
        /// </summary>
        public Error GetChannelValues(string[] names, out DataArray[] values)
        {
            values = new DataArray[0];
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return new Error(VeriStandGatewayErrors.NotDeployed); }

            int arrayLength = names.Length;
            // Only the first selectedCount slots of these arrays are filled; the rest stay 0 but
            // are still passed to the handler.
            int[] node_target_indexes = new int[arrayLength];
            int[] node_offsets = new int[arrayLength];
            int[] rowDims = new int[arrayLength];
            int[] colDims = new int[arrayLength];
            int selectedCount = 0;
            int channelIndex = -1;
            int bufferSizeNeeded = 0;
            List<int> deselectedIndexes = new List<int>();
            string invalidChannelError = string.Empty;
            // The reported code is the cause of the last invalid channel, while the message lists
            // every invalid name. With no invalid channel, this initial value is never used.
            ErrorCode invalidChannelCode = VeriStandGatewayErrors.NoReadableChannels;
            foreach (var channel in names)
            {
                channelIndex++;
                ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channel);
                if (node == null)
                {
                    invalidChannelError = this.AppendChannel(invalidChannelError, channel);
                    deselectedIndexes.Add(channelIndex);
                    invalidChannelCode = VeriStandGatewayErrors.ChannelNotFound;
                    continue;
                }
                if (node.ChannelMetaData == null)
                {
                    invalidChannelError = this.AppendChannel(invalidChannelError, channel);
                    deselectedIndexes.Add(channelIndex);
                    invalidChannelCode = VeriStandGatewayErrors.UnmappedAlias;
                    continue;
                }
                if (!node.ChannelMetaData.m_isReadable)
                {
                    invalidChannelError = this.AppendChannel(invalidChannelError, channel);
                    deselectedIndexes.Add(channelIndex);
                    invalidChannelCode = VeriStandGatewayErrors.NoReadableChannels;
                    continue;
                }

                // Packing uses selectedCount, not the loop index, so the handler sees the selected
                // channels contiguously. bufferSizeNeeded sums rows times columns, so a scalar
                // counts 1 and a 2x3 channel counts 6.
                node_target_indexes[selectedCount] = node.ChannelMetaData.m_targetIndex;
                node_offsets[selectedCount] = node.ChannelMetaData.m_dataOffset;
                int rowDim = node.ChannelMetaData.m_rowDim;
                int colDim = node.ChannelMetaData.m_colDim;
                rowDims[selectedCount] = rowDim;
                colDims[selectedCount] = colDim;
                bufferSizeNeeded += rowDim * colDim;
                selectedCount++;
            }

            // Copying the event into a local means the null check and the call use the same
            // delegate, even if subscribers change in between. The handler is called even when
            // every name was invalid, with bufferSizeNeeded 0.
            var callbackDelegate = this.EGetChannelValues;
            if (callbackDelegate != null)
            {
                double[] buffer = new double[0];
                callbackDelegate(node_target_indexes, node_offsets, rowDims, colDims, bufferSizeNeeded, out buffer);
                // The handler must return exactly one double per element requested. Any other
                // length fails the whole call.
                if (buffer.Length != bufferSizeNeeded)
                {
                    return new Error(VeriStandGatewayErrors.FatalError, "Data buffer returned was not of the expected size.");
                }

                int valuesIndex = 0;
                int selectedIndex = 0;
                // The flat buffer is unpacked in selected order. Example: for names scalar A, 2x3
                // B and unknown C, the buffer holds 7 values; values[0] gets buffer[0] with Dim
                // null, values[1] gets buffer[1..6] with Dim {2,3}, and values[2] is null.
                values = new DataArray[arrayLength];
                for (int i = 0; i < arrayLength; i++)
                {
                    if (deselectedIndexes.Contains(i))
                    {
                        values[i] = null;
                        continue;
                    }
                    var data = new DataArray();
                    int flatLength = rowDims[selectedIndex] * colDims[selectedIndex];
                    if (flatLength == 1)
                    {
                        data.Dim = null;
                        data.Value = new double[] {buffer[valuesIndex]};
                    }
                    else
                    {
                        data.Dim = new uint[] {(uint) rowDims[selectedIndex], (uint) colDims[selectedIndex]};
                        data.Value = new double[flatLength];
                        Array.Copy(buffer, valuesIndex, data.Value, 0, flatLength);
                    }
                    values[i] = data;
                    valuesIndex += flatLength;
                    selectedIndex++;
                }

                // When some names were invalid, the valid results are still returned through
                // values alongside the error.
                if (deselectedIndexes.Count == 0)
                    return Error.NoError;

                return new Error(invalidChannelCode, invalidChannelError);
            }

            return new Error(NationalInstruments.VeriStand.ClientAPI.Errors.FatalError, "EGetChannelValues");
        }

        /// <summary>
        /// Unlike GetChannelValues, every channel is passed to the handler in its original
        /// position, and the values array is whatever the handler returns.
        /// </summary>
        public Error GetMultipleChannelValues(string[] channels, out double[] values)
        {
            values = new double[0];
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return new Error(VeriStandGatewayErrors.NotDeployed); }

            if (this.EGetChannelsValues != null)
            {
                int[] target_indexes = new int[channels.Length];
                int[] offsets = new int[channels.Length];
                bool[] readables = new bool[channels.Length];
                int i = 0;
                foreach (string channel in channels)
                {
                    ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channel);
                    if (node != null && node.ChannelMetaData != null)
                    {
                        ResolvedChannelMetaData cmd = node.ChannelMetaData;
                        target_indexes[i] = cmd.m_targetIndex;
                        offsets[i] = cmd.m_dataOffset;
                        readables[i] = cmd.m_isReadable;
                    }
                    else
                    {
                        // An unresolved or unmapped channel is marked with offset -1, target index
                        // 0 and not readable, leaving the handler to deal with that slot.
                        target_indexes[i] = 0;
                        offsets[i] = -1;
                        readables[i] = false;
                    }
                    i++;
                }

                int status = 0;
                string status_address = string.Empty;

                this.EGetChannelsValues(target_indexes, offsets, readables, out values, out status, out status_address);

                return new Error((uint)status, status_address);
            }
            return Error.NoError;
        }

        /// <summary>
        /// Reads one channel through GetChannelValues. A scalar, stored with a null Dim, is
        /// reported as 1x1, and errors from that call are returned with zero dimensions and no
        /// values.
        /// </summary>
        public Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values)
        {
            DataArray[] data;
            var error = GetChannelValues(new[] {channel}, out data);
            if (error.IsError)
            {
                rowDim = 0;
                colDim = 0;
                values = new double[0];
                return error;
            }
            if (data != null && data.Length == 1 && data[0] != null)
            {
                if (data[0].Dim == null)
                {
                    rowDim = 1;
                    colDim = 1;
                }
                else
                {
                    rowDim = data[0].Dim[0];
                    colDim = data[0].Dim[1];
                }
                values = data[0].Value;
            }
            else
            {
                rowDim = 0;
                colDim = 0;
                values = new double[0];
                return new Error(VeriStandGatewayErrors.FatalError, "Internal error. Data returned was null or not formatted properly.");
            }
            return Error.NoError;
        }

        public Error SetMultipleChannelValues(string[] channels, double[] values)
        {
            Error returnError = null;
            // The NotDeployed error is only recorded. Channels are still resolved, but the handler
            // runs only while returnError is null or not an error.
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                returnError = new Error(VeriStandGatewayErrors.NotDeployed);
            }

            string[] targets = new string[channels.Length];
            int[] target_offsets = new int[channels.Length];
            bool[] isWrittable = new bool[channels.Length];
            var refreshQueueElements = new List<ServerChannelServices.QueueElement>();
            int counter = 0;
            foreach (string channel in channels)
            {
                ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channel);
                if (node != null && node.ChannelMetaData != null)
                {
                    ResolvedChannelMetaData cmd = node.ChannelMetaData;
                    Error error;
                    // A channel on a target that is not online ends the call at once with that
                    // error, before anything is written or queued.
                    if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(cmd.m_targetIndexName, out error))
                    {
                        return error;
                    }
                    targets[counter] = cmd.m_targetIndexName;
                    target_offsets[counter] = cmd.m_dataOffset;
                    isWrittable[counter] = cmd.m_iswritable;

                    // One Refresh element is queued per resolved channel, even for a read-only
                    // channel, so the refresh also covers channels that were not written.
                    ServerChannelServices.QueueElement qElem = new ServerChannelServices.QueueElement(cmd.m_targetIndex, cmd.m_dataOffset, cmd.m_rowDim, cmd.m_colDim, channel, null, ServerChannelServices.RegistrationAction.Refresh);
                    refreshQueueElements.Add(qElem);

                    if (!cmd.m_iswritable)
                    {
                        returnError = new Error(VeriStandGatewayErrors.NoWritableChannels);
                    }
                }
                else if (node != null && node.ChannelMetaData == null)
                {
                    targets[counter] = string.Empty;
                    target_offsets[counter] = -1;
                    isWrittable[counter] = false;
                    // Each problem overwrites returnError, so the last problem found is the one
                    // reported. The slot is still filled with an empty target and offset -1.
                    returnError = new Error(VeriStandGatewayErrors.AliasNotMapped,
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            NationalInstruments.VeriStand.ServerAPI.Properties.Resources.UnmappedAlias,
                            channel));
                }
                else
                {
                    targets[counter] = string.Empty;
                    target_offsets[counter] = -1;
                    isWrittable[counter] = false;
                    returnError = new Error(VeriStandGatewayErrors.ChannelNotFound, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                "Could not find {0} '{1}'", "channel", channel));
                }
                counter++;
            }

            // Targets, offsets and values go to the handler in one call, with values passed
            // through unchanged. Its status replaces returnError.
            if (this.ESetChannelsValues != null)
            {
                if (returnError == null || !returnError.IsError)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.ESetChannelsValues(targets, target_offsets, values, out status, out status_address);
                    returnError = new Error((uint)status, status_address);
                }
            }
            // Refresh elements are queued after the write attempt, whether it succeeded, failed or
            // was skipped.
            refreshQueueElements.ForEach(qu => ServerChannelServices.Instance.RefreshQueue.Enqueue(qu));

            return returnError ?? Error.NoError;
        }

        /// <summary>
        /// Writes all elements of one array channel in a single handler call. The value count must
        /// equal rows times columns; a 2x3 channel needs exactly 6 values.
        /// </summary>
        public Error SetChannelVectorValues(string channel, double[] newValues)
        {
            Error returnError = null;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                returnError = new Error(VeriStandGatewayErrors.NotDeployed);
            }

            int targetDataOffset = -1;
            ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channel);
            if (node != null && node.ChannelMetaData != null)
            {
                Error error;
                if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(node.ChannelMetaData.m_targetIndexName, out error))
                {
                    return error;
                }
                ResolvedChannelMetaData cmd = node.ChannelMetaData;
                targetDataOffset = cmd.m_dataOffset;
                ServerChannelServices.QueueElement qu = new ServerChannelServices.QueueElement(
                    cmd.m_targetIndex, cmd.m_dataOffset, cmd.m_rowDim, cmd.m_colDim, channel, null, ServerChannelServices.RegistrationAction.Refresh);

                if (!cmd.m_iswritable)
                {
                    returnError = new Error(VeriStandGatewayErrors.NoWritableChannels);
                }
                else if (cmd.m_colDim * cmd.m_rowDim != newValues.Length)
                {
                    returnError = new Error(VeriStandGatewayErrors.IncorrectChannelSize);
                }

                // The write goes ahead only if no error is recorded. The Refresh element is queued
                // after the attempt, whatever its outcome, but only for a channel that resolved.
                if (this.ESetChannelVectorValues != null)
                {
                    if (returnError == null || !returnError.IsError)
                    {
                        int status = 0;
                        string status_address = string.Empty;
                        this.ESetChannelVectorValues(cmd.m_targetIndexName, targetDataOffset, cmd.m_rowDim, cmd.m_colDim, newValues, out status, out status_address);
                        returnError = new Error((uint)status, status_address);
                    }
                }

                ServerChannelServices.Instance.RefreshQueue.Enqueue(qu);
            }
            else if (node != null && node.ChannelMetaData == null)
            {
                returnError = new Error(VeriStandGatewayErrors.AliasNotMapped, string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    NationalInstruments.VeriStand.ServerAPI.Properties.Resources.UnmappedAlias,
                    channel));
            }
            else
            {
                returnError = new Error(VeriStandGatewayErrors.ChannelNotFound, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                "Could not find {0} '{1}'", "channel", channel));
            }

            return returnError ?? Error.NoError;
        }

        /// <summary>
        /// Each channel is checked on its own: it must be writable, its value count must match rows
        /// times columns, and, when Dim is given, the dimensions must match exactly. A Value of 6
        /// with Dim {3,2} is rejected for a 2x3 channel. Channels that pass go into
        /// approvedMetaData.
        /// </summary>
        public Error SetChannelValues(string[] channels, DataArray[] values)
        {
            Error returnError = null;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                returnError = new Error(VeriStandGatewayErrors.NotDeployed);
            }

            // A length mismatch ends the call, as the loop indexes values by the channel index.
            if (channels.Length != values.Length)
            {
                return new Error(VeriStandGatewayErrors.IncorrectChannelSize);
            }

            var approvedMetaData = new List<ResolvedChannelMetaData>();
            var refreshQueueElements = new List<ServerChannelServices.QueueElement>();
            for (int i = 0; i < channels.Length; i++)
            {
                ResolvedNodeData node = ServerSystemDefinitionLookup.TheInstance.LookupNode(channels[i]);
                if (node != null && node.ChannelMetaData != null)
                {
                    ResolvedChannelMetaData cmd = node.ChannelMetaData;
                    Error error;
                    if (!ServerSystemDefinitionLookup.TheInstance.AssertTargetOnline(cmd.m_targetIndexName, out error))
                    {
                        return error;
                    }
                    ServerChannelServices.QueueElement qu = new ServerChannelServices.QueueElement(
                        cmd.m_targetIndex, cmd.m_dataOffset, cmd.m_rowDim, cmd.m_colDim, channels[i], null, ServerChannelServices.RegistrationAction.Refresh);
                    refreshQueueElements.Add(qu);

                    if (!cmd.m_iswritable)
                    {
                        returnError = new Error(VeriStandGatewayErrors.NoWritableChannels);
                        continue;
                    }
                    else if (cmd.m_rowDim * cmd.m_colDim != values[i].Value.Length)
                    {
                        returnError = new Error(VeriStandGatewayErrors.IncorrectChannelSize);
                        continue;
                    }

                    if (values[i].Dim != null)
                    {
                        if (cmd.m_rowDim != values[i].Dim[0] || cmd.m_colDim != values[i].Dim[1])
                        {
                            returnError = new Error(VeriStandGatewayErrors.IncorrectChannelSize);
                            continue;
                        }
                    }
                    
                    approvedMetaData.Add(cmd);
                }
                else if (node != null && node.ChannelMetaData == null)
                {
                    returnError = new Error(VeriStandGatewayErrors.AliasNotMapped, string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        NationalInstruments.VeriStand.ServerAPI.Properties.Resources.UnmappedAlias,
                        channels[i]));
                }
                else
                {
                    returnError = new Error(VeriStandGatewayErrors.ChannelNotFound, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                "Could not find {0} '{1}'", "channel", channels[i]));
                }
            }

            // Channels are written one handler call at a time. The first nonzero status stops the
            // loop and becomes the result, so channels after it are not written.
            if (this.ESetChannelVectorValues != null)
            {
                if (returnError == null || !returnError.IsError)
                {
                    for (int i = 0; i < approvedMetaData.Count; i++)
                    {
                        int status = 0;
                        string status_address = string.Empty;
                        this.ESetChannelVectorValues(approvedMetaData[i].m_targetIndexName, approvedMetaData[i].m_dataOffset,
                                                     approvedMetaData[i].m_rowDim, approvedMetaData[i].m_colDim, values[i].Value,
                                                     out status, out status_address);
                        if (status != 0)
                        {
                            returnError = new Error((uint)status, status_address);
                            break;
                        }
                    }
                }
            }
            refreshQueueElements.ForEach(qu => ServerChannelServices.Instance.RefreshQueue.Enqueue(qu));
            return returnError ?? Error.NoError;
        }

        /// <summary>
        /// Name, path and type GUID come from the node as given. For an alias, the channel and
        /// waveform facts come from the node it references, so an alias is reported under its own
        /// path with its target's data.
        /// </summary>
        private NodeInfoType ConvertFromBaseNode(BaseNodeType node)
        {
            NodeInfoType n = new NodeInfoType();
            n.Name = node.Name;
            n.FullPath = node.NodePath;
            n.Type = node.TypeGUID;

            AliasType au = node as AliasType;
            if (au != null)
            {
                // Resolve the alias reference if this is an alias
                au.GetDependentNodeValue("Referenced Channel", out node);
            }
           
            n.IsChannel = node is ChannelType;
            if (n.IsChannel)
            {
                ChannelType chan = node as ChannelType;
                n.ChannelColumnDimension = (uint)chan.ColDim;
                n.ChannelRowDimension = (uint)chan.RowDim;
                n.ChannelProperty = chan.BitFields;

                // Value table and units come from a wrapper built from the storage node. When the
                // wrapper is not an IChannel, these fields keep their defaults, and the value
                // table is set only when GetValueTable succeeds.
                IChannel ucchan = SystemDefinitionAPI.Utilities.CreateBaseNodeFromSystemStorageNode(node) as IChannel;
                if (ucchan != null)
                {
                    string[] tableNames;
                    double[] tableValues;
                    if (ucchan.GetValueTable(out tableNames, out tableValues))
                    {
                        n.ChannelValueTableNames = tableNames;
                        n.ChannelValueTableValues = tableValues;
                    }

                    n.ChannelUnit = ucchan.ScaleUnits;
                }
            }
            n.IsWaveform = node is WaveformType;
            if (n.IsWaveform)
            {
                WaveformType wvfchan = node as WaveformType;
                n.WaveformDataType = wvfchan.DataType;
            }
            return n;
        }

        /// <summary>
        /// The output stays positional with nodeNames. A name that does not resolve gets an empty
        /// NodeInfoType in its place rather than an error.
        /// </summary>
        public Error GetMultipleSystemNodesData(string[] nodeNames, out NodeInfoType[] infos)
        {
            infos = new NodeInfoType[0];
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return new Error(VeriStandGatewayErrors.NotDeployed); }

            var newInfos = new List<NodeInfoType>();
            foreach (string nodename in nodeNames)
            {
                var node = ServerSystemDefinitionLookup.TheInstance.ResolveNodeFromPath(nodename);
                if (node != null)
                {
                    newInfos.Add(this.ConvertFromBaseNode(node));
                }
                else
                {
                    newInfos.Add(new NodeInfoType());
                }
            }

            infos = newInfos.ToArray();
            return Error.NoError;
        }

        public Error GetSystemNodeChildren(string nodeName, out NodeInfoType[] nodes)
        {
            nodes = new NodeInfoType[0];
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return new Error(VeriStandGatewayErrors.NotDeployed); }

            var node = ServerSystemDefinitionLookup.TheInstance.ResolveNodeFromPath(nodeName);
            if (node == null)
            {
                return new Error(VeriStandGatewayErrors.ChannelNotFound, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                "Could not find {0} '{1}'", "node", nodeName));
            }
            var newNodes = new List<NodeInfoType>();
            // Only direct children are listed, each converted the same way as in
            // GetMultipleSystemNodesData.
            var it = node.ChildOnlyEnumerator;
            while (it.MoveNext())
            {
                NodeInfoType n = ConvertFromBaseNode(it.Current);
                newNodes.Add(n);
            }
            nodes = newNodes.ToArray();
            return Error.NoError;
        }

        /// <summary>
        /// Returns two parallel arrays: each alias path relative to the alias section and the path
        /// of the node it references. Both are empty when the section is absent.
        /// </summary>
        public Error GetAliasList(out string[] aliases, out string[] channels)
        {
            aliases = new string[0];
            channels = new string[0];
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return VeriStandGatewayErrors.NotDeployed; }

            var aliasSection = ServerSystemDefinitionLookup.TheInstance.AliasSection;
            if (aliasSection != null)
            {
                // Return all alias nodes in the section
                int lenOffset = aliasSection.NodePath.Length + 1;
                // lenOffset removes the section path and the separator after it. Example: for a
                // section path of length 12, a node path "<section>/G/A" yields "G/A". The GUID
                // search is recursive, so nested aliases are included.
                var aliasNodes = ServerSystemDefinitionLookup.TheInstance.AliasSection.FindNodeMatchGUID("2c11e122-dad9-44da-989c-a66ff203fa31", true);
                var aliasesList = new List<string>();
                var channelsList = new List<string>();
                foreach (BaseNodeType node in aliasNodes)
                {
                    aliasesList.Add(node.NodePath.Substring(lenOffset));
                    string referencedNodePath;
                    node.GetDependentNodeValue(ResolvedNodeData.K_ALIAS_REF_PROP_ID, out referencedNodePath);
                    channelsList.Add(referencedNodePath);
                }
                aliases = aliasesList.ToArray();
                channels = channelsList.ToArray();
            }

            return Error.NoError;
        }

        /// <summary>
        /// Like the other stimulus calls, this returns NotDeployed when nothing is deployed. With
        /// no generators or no handler, it returns NoError and leaves taskID at 0.
        /// </summary>
        public Error ReserveStimulusProfileManager(out uint taskID)
        {
            taskID = 0;
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent() && this.ECreateStimulusTask != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.ECreateStimulusTask(out taskID, out status, out status_address);

                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// Releases a task id obtained from ReserveStimulusProfileManager. It is silently skipped
        /// when no generators or no handler are present.
        /// </summary>
        public Error UnreserveStimulusProfileManager(uint taskID)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent() && this.EDestroyStimulusTask != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.EDestroyStimulusTask(taskID, out status, out status_address);

                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// state stays 0 when no generators or no handler are present.
        /// </summary>
        public Error GetStimulusProfileManagerState(out byte state)
        {
            state = 0;
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent() && this.EGetStimulusState != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.EGetStimulusState(out state, out status, out status_address);

                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }


        /// <summary>
        /// Runs the profile with no explicit parameter files, which lets the full overload look
        /// inside a .nivstest file for calibration files.
        /// </summary>
        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent())
                {
                    return this.RunStimulusProfile(taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect, new string[0]);
                }
                else
                {
                    return new Error(_k_ERR_NOT_ENOUGH_GENS);
                }
            }
            else 
            {
                return new Error(VeriStandGatewayErrors.NotDeployed); 
            }
        }

        /// <summary>
        /// Stops generation for the task. Without generators or a handler, it reports NoError.
        /// </summary>
        public Error StopStimulusProfile(uint taskID)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if ( GeneratorsPresent() && this.EStopStimulusGeneration != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.EStopStimulusGeneration(taskID, out status, out status_address);
                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// file_path stays empty when no generators or no handler are present.
        /// </summary>
        public Error GetStimulusProfileFile(out string file_path)
        {
            file_path = string.Empty;
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent() && this.EGetStimulusInfo != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.EGetStimulusInfo(out file_path, out status, out status_address);
                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// result stays 0 and result_file stays empty unless the handler supplies them.
        /// </summary>
        public Error GetStimulusProfileResult(out byte result, out string result_file)
        {
            result = 0;
            result_file = string.Empty;
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent() && this.EGetStimulusResult != null)
                {
                    int status = 0;
                    string status_address = string.Empty;
                    this.EGetStimulusResult(out result, out result_file, out status, out status_address);

                    return new Error((uint)status, status_address);
                }
                return Error.NoError;
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// Builds a TDMS log description from the request and starts a session named
        /// configuration_name. replace_file chooses between overwriting and appending. Root and
        /// channel properties are all stored as strings.
        /// </summary>
        public Error StartDataLogging(string configuration_name, NationalInstruments.VeriStand.Contracts.LogInfoType logging_configuration)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                // do log file type
                ClientAPI.Logging.TdmsLogFile log = new ClientAPI.Logging.TdmsLogFile(logging_configuration.file_path, logging_configuration.replace_file ? ClientAPI.Logging.FileConflictOperation.OVERWRITE_FILE : ClientAPI.Logging.FileConflictOperation.APPEND_TO_FILE);
                foreach (KeyValuePair<string, string> kv in logging_configuration.root_properties)
                {
                    log.AddProperty(kv.Key, ClientAPI.Logging.TdmsPropertyDataType.String, kv.Value);
                }
                log.Description = logging_configuration.description;
                foreach (NationalInstruments.VeriStand.Contracts.LogChannelType chanInfo in logging_configuration.channels)
                {
                    // A channel group is created the first time it is named and reused by later
                    // channels.
                    ClientAPI.Logging.TdmsChannelGroup grp = log.GetChannelGroup(chanInfo.channel_group);
                    if (grp == null)
                    {
                        grp = log.AddChannelGroup(chanInfo.channel_group);
                    }
                    ClientAPI.Logging.TdmsChannel chan = grp.AddChannel(chanInfo.channel_name, chanInfo.channel_path);
                    foreach (KeyValuePair<string, string> kv in chanInfo.properties)
                    {
                        chan.AddProperty(kv.Key, ClientAPI.Logging.TdmsPropertyDataType.String, kv.Value);
                    }

                    // lets get the units for this channel
                    BaseNodeType target = ServerSystemDefinitionLookup.TheInstance.ResolveNodeFromPath(chanInfo.channel_path);
                    // Each logged channel gets a "Units" property from its channel, or from the
                    // channel an alias resolves to. A path that is missing, or that resolves to
                    // something other than a channel, ends the call with an error before any
                    // session starts.
                    if (target != null)
                    {
                        if (target is AliasType)
                        {
                            target = (target as AliasType).ResolveAliasReference;
                        }
                        if (target != null && target is ChannelType)
                        {
                            ChannelType chan_target = target as ChannelType;
                            chan.AddProperty(@"Units", ClientAPI.Logging.TdmsPropertyDataType.String, chan_target.Units);
                        }
                        else
                        {
                            return new Error(NationalInstruments.VeriStand.ClientAPI.VeriStandGatewayErrors.UnmappedAlias, chanInfo.channel_path);
                        }
                    }
                    else
                    {
                        return new Error(NationalInstruments.VeriStand.ClientAPI.VeriStandGatewayErrors.ChannelNotFound, chanInfo.channel_path);
                    }
                }

                //now configure the trigger
                ClientAPI.Logging.Trigger start;
                ClientAPI.Logging.Trigger stop;
                // Trigger types 1 and 2 build the same in-range trigger on trigger_channel and
                // differ only in swapping the final flag between start and stop. Type 0 uses
                // default triggers.
                switch (logging_configuration.trigger_type)
                {
                    case 0:
                        start = new ClientAPI.Logging.DefaultTrigger(true);
                        stop = new ClientAPI.Logging.DefaultTrigger(false);
                        break;
                    case 1:
                        start = new ClientAPI.Logging.InRangeTrigger(logging_configuration.trigger_channel, logging_configuration.low_limit, logging_configuration.high_limit, false);
                        stop = new ClientAPI.Logging.InRangeTrigger(logging_configuration.trigger_channel, logging_configuration.low_limit, logging_configuration.high_limit, true);
                        break;
                    case 2:
                        start = new ClientAPI.Logging.InRangeTrigger(logging_configuration.trigger_channel, logging_configuration.low_limit, logging_configuration.high_limit, true);
                        stop = new ClientAPI.Logging.InRangeTrigger(logging_configuration.trigger_channel, logging_configuration.low_limit, logging_configuration.high_limit, false);
                        break;
                    default:
                        // This exception is not caught here and propagates to the caller instead
                        // of being returned as an Error.
                        throw new NotImplementedException("Invalid triggering option.");
                }

                // The spec combines the log, both triggers, the configured rate and fixed
                // remaining arguments. Logging is set to continue when data is lost.
                ClientAPI.Logging.DataLoggingSpecification spec = new ClientAPI.Logging.DataLoggingSpecification(log, start, 0.0, true, stop, 0.0, new ClientAPI.Logging.SegmentingSpecification(), false, false, logging_configuration.rate, 1024);
                spec.StopLogOnDataLoss = false;

                return Logging.ServerDataLoggingServices.Instance.StartDataLoggingSession(configuration_name, spec);
            }
            else
            {
                return new Error(VeriStandGatewayErrors.NotDeployed, string.Empty, NationalInstruments.VeriStand.ServerAPI.Properties.Resources.NotDeployedErrorMessage);
            }
        }

        /// <summary>
        /// Always asks the logging service to stop the named session with true, and discards the
        /// list of log files it returns.
        /// </summary>
        public Error StopDataLogging(string configuration_name)
        {
            string[] log_files;
            return Logging.ServerDataLoggingServices.Instance.StopDataLoggingSession(configuration_name, true, out log_files);
        }

        /// <summary>
        /// Parameter files are applied to every target before generation starts. Any exception
        /// raised along the way, including from file loading, is returned as an Error instead of
        /// propagating.
        /// </summary>
        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (GeneratorsPresent())
                {
                    try
                    {
                        bool ignoreCalibrationErrors = false;

                        // If no parameter files were provided, try serving up the ones specified by the test file
                        var parameterFiles = parameter_files;
                        var stimInfo = new System.IO.FileInfo(file_path);

                        // Only a test file whose extension is ".nivstest", in any letter case, is
                        // opened to read its calibration settings. Other files go straight to
                        // parameter loading and generation.
                        if (stimInfo.Extension.ToLower().Equals(".nivstest"))
                        {
                            using (var stimDoc = new DocumentType(file_path))
                            {
                                string xplatformFilePath;
                                if (!stimDoc.LoadSystemStorageFile(
                                    file_path,
                                    "pack://application:,,,/NationalInstruments.VeriStand.SystemStorage;component/System Definition.xsd",
                                    out xplatformFilePath))
                                {
                                    return new Error(VeriStandGatewayErrors.DataServiceFailed, xplatformFilePath);
                                }

                                var rtSeqRoot = stimDoc.Item as RootType;
                                // The test file's "Ignore Calibration Errors" flag decides whether
                                // a failed parameter update stops the run.
                                rtSeqRoot.GetBooleanProperty("Ignore Calibration Errors", out ignoreCalibrationErrors);

                                // If there were no parameter files specified, look in the test file for parameter files to load.
                                if (parameter_files.Length == 0)
                                {
                                    // Every string property whose name contains "Calibration File"
                                    // contributes one path. A path that is not absolute is joined
                                    // to the common documents directory with a backslash.
                                    var props = rtSeqRoot.GetAllPropertiesWithType(PropertyContent.String);
                                    List<string> files = new List<string>();
                                    foreach (var prop in props)
                                    {
                                        if (prop.Contains(@"Calibration File"))
                                        {
                                            string path, relativePath, fileName, extension, directory;
                                            bool exists;
                                            DependentFilePropertyType type;
                                            rtSeqRoot.GetDependentFileValue(prop, out path, out type, out relativePath, out exists, out fileName, out directory, out extension);
                                            if (type != DependentFilePropertyType.Absolute)
                                            {
                                                // resolve the relative path
                                                files.Add(DirectoryUtilities.CommmonDocuments + @"\" + path);
                                            }
                                            else
                                            {
                                                files.Add(path);
                                            }
                                        }
                                    }
                                    parameterFiles = files.ToArray();
                                }
                            }
                        }

                        if (parameterFiles.Length > 0)
                        {
                            var targets = ServerSystemDefinitionLookup.TheInstance.TargetNames();

                            foreach (var target in targets)
                            {
                                var retCode = ServerModelServices.TheInstance.UpdateParametersFromFile(target, parameterFiles);
                                // When an update result tests true and calibration errors are not
                                // ignored, that result is returned, and neither later targets nor
                                // generation are processed.
                                if (retCode && !ignoreCalibrationErrors)
                                {
                                    return retCode;
                                }
                            }
                        }

                        // Generation starts only after parameters are handled. Without a handler,
                        // the call reports NoError.
                        if (this.EStartStimulusGeneration != null)
                        {
                            int status = 0;
                            string statusAddress = string.Empty;
                            this.EStartStimulusGeneration(taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect, out status, out statusAddress);

                            return new Error((uint)status, statusAddress);
                        }
                        return Error.NoError;
                    }
                    catch (Exception e)
                    {
                        return new Error(e);
                    }
                }
                else
                {
                    return new Error(_k_ERR_NOT_ENOUGH_GENS);
                }
            }
            else { return new Error(VeriStandGatewayErrors.NotDeployed); }
        }

        /// <summary>
        /// Converts the lookup's TargetState to a byte. No deployment check is made.
        /// </summary>
        public Error GetTargetState(string target, out byte state)
        {
            ClientAPI.TargetState targetState;
            if (ServerSystemDefinitionLookup.TheInstance.TryGetTargetState(target, out targetState))
            {
                state = (byte)targetState;
                return Error.NoError;
            }
            // An unknown target reports state 3 together with a TargetNotFound error naming the
            // target.
            state = 3;
            return new Error(NationalInstruments.VeriStand.ClientAPI.VeriStandGatewayErrors.TargetNotFound, target);
        }

        public Error GetSystemDefinitionMD5Checksum(out string md5)
        {
            md5 = string.Empty;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed) { return new Error(VeriStandGatewayErrors.NotDeployed); }
            // The handler's Error is returned unchanged. Without a handler, the call fails with
            // FatalError and md5 stays empty.
            if (this.EGetSystemDefinitionMD5Checksum != null)
            {
                return this.EGetSystemDefinitionMD5Checksum(out md5);
            }

            return NationalInstruments.VeriStand.ClientAPI.Errors.FatalError;
        }

        #endregion // IDataServices

        #region IDataServiceCallbacks implementation

        /// <summary>
        /// Notify client of engine running state change.
        /// </summary>
        /// <param name="state"></param>
        public void NotifySystemStateChange(byte state)
        {
            // The lock on Callbacks covers the whole loop, so registrations cannot change the
            // collection mid-iteration. A failing client is skipped so the remaining clients are
            // still notified.
            lock (this.Callbacks)
            {
                foreach (var client in this.Callbacks)
                {
                    try
                    {
                        // Only clients implementing IDataServiceStatusCallback get system state
                        // changes. The gateway and target notifications below go only to
                        // IDataServiceStatusCallback2 clients.
                        var cb = client.Value as IDataServiceStatusCallback;
                        if (cb != null)
                        {
                            cb.OnSystemStateChange(state);
                        }
                    }
                    catch (Exception)
                    {
                        // the client has terminated ungracefully this will get cleaned up via the heart beat
                    }
                }
            }
        }

        /// <summary>
        /// Notify client of gateway status
        /// </summary>
        /// <param name="status"></param>
        public void NotifyGatewayStatus(string status)
        {
            lock (this.Callbacks)
            {
                foreach (var client in this.Callbacks)
                {
                    try
                    {
                        var cb = client.Value as IDataServiceStatusCallback2;
                        if (cb != null)
                        {
                            cb.OnGatewayStatusNotification(status);
                        }
                    }
                    catch (Exception)
                    {
                        // the client has terminated ungracefully this will get cleaned up via the heart beat
                    }
                }
            }
        }

        public void NotifyGatewayError(Error error)
        {
            lock (this.Callbacks)
            {
                foreach (var client in this.Callbacks)
                {
                    try
                    {
                        var cb = client.Value as IDataServiceStatusCallback2;
                        if (cb != null)
                        {
                            cb.OnGatewayErrorNotification(error);
                        }
                    }
                    catch (Exception)
                    {
                        // the client has terminated ungracefully this will get cleaned up via the heart beat
                    }
                }
            }
        }

        /// <summary>
        /// Notify client of target state change for a given target.
        /// </summary>
        /// <param name="state"></param>
        public void NotifyTargetStateChange(string target, ClientAPI.TargetState state)
        {
            // The shared active-target list is updated before any client is told, so the lookup
            // already reflects the new state while clients are being notified.
            ServerSystemDefinitionLookup.TheInstance.UpdateActiveTargetList(target, state);
            lock (this.Callbacks)
            {
                foreach (var client in this.Callbacks)
                {
                    try
                    {
                        var cb = client.Value as IDataServiceStatusCallback2;
                        if (cb != null)
                        {
                            cb.OnTargetStateChange(target, (byte)state);
                        }
                    }
                    catch (Exception)
                    {
                        // the client has terminated ungracefully this will get cleaned up via the heart beat
                    }
                }
            }
        }

        /// <summary>
        /// Maps a target's data index back to the node path of the channel stored at that index.
        /// </summary>
        public string LookupChannelNameFromId(string target, int id)
        {
            return ServerSystemDefinitionLookup.TheInstance.LookupByDataIndex(target, id).ChannelMetaData.m_channelNode.NodePath;
        }
        #endregion
    }
}

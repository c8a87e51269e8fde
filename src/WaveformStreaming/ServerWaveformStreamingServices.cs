/*
 * Runs as one shared service object that clients call concurrently to start, stop and check
 * waveform streams, and to receive their data. Each request carries serialized
 * WaveformStreamSpecification arrays. They are deserialized, checked against the deployed system
 * definition, and counted per distinct specification, so a stream starts on its first use and
 * stops on its last. Start and stop requests go out through EStartStopWaveformStreams, one call
 * per target. Each distinct specification gets a UInt32 id, and clients register callback channels
 * under that id to receive the Notify calls. Stream counts are guarded by a lock on _streamToUses;
 * ids and callbacks are guarded by _idDictionaryLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts.WaveformStreaming;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI.Implementation.Utility;
using NationalInstruments.VeriStand.ServerAPI.Properties;
using NationalInstruments.VeriStand.SystemDefinitionAPI;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI.WaveformStreaming
{
    /// <summary>
    /// The server implementation for waveform streaming services.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class ServerWaveformStreamingServices : ServiceServer<IWaveformStreamingServices>, IWaveformStreamingServices, IServiceStatusSubscription, IWaveformStreamingServiceCallbacks
    {
        /// <summary>
        /// Use count per running specification. Keys compare through the specification's own
        /// EqualityComparer, so equal specifications sent by different clients share one count. An
        /// entry exists only while its count is at least 1, or until ClearActiveWFMs empties the
        /// map.
        /// </summary>
        private Dictionary<WaveformStreamSpecification, UInt32> _streamToUses;
        /// <summary>
        /// Id assigned to each specification. Entries are only ever added, never removed, so a
        /// specification keeps its id across stops, restarts and ClearActiveWFMs.
        /// </summary>
        private Dictionary<WaveformStreamSpecification, UInt32> _streamToID;
        /// <summary>
        /// Reverse of _streamToID. The Notify methods use it to find the specification they
        /// serialize for each callback.
        /// </summary>
        private Dictionary<UInt32, WaveformStreamSpecification> _idToStream;
        /// <summary>
        /// Callback channels per stream id. A channel is added once per registration, so a client
        /// that registers twice is listed twice. UnregisterForWaveformData replaces this whole map
        /// rather than editing it.
        /// </summary>
        private Dictionary<UInt32, List<IWaveformStreamingServiceStatusCallback>> _idToCallbacks;
        /// <summary>
        /// Next id to hand out. It starts at 0 and only changes inside
        /// GetWaveformStreamSpecificationID, under _idDictionaryLock.
        /// </summary>
        private UInt32 _idCounter;
        /// <summary>
        /// Guards _streamToID, _idToStream, _idToCallbacks and _idCounter. Start and stop take this
        /// lock while already holding the _streamToUses lock, so any new code that needs both must
        /// take them in that order.
        /// </summary>
        private readonly Object _idDictionaryLock = new object();

        /// <summary>
        /// Private constructor for singleton.
        /// </summary>
        private ServerWaveformStreamingServices()
        {
            // Both specification-keyed maps need the same comparer, so that a specification's
            // count and its id are found by the same notion of equality.
            _streamToUses = new Dictionary<WaveformStreamSpecification, UInt32>(new WaveformStreamSpecification.EqualityComparer());
            _streamToID = new Dictionary<WaveformStreamSpecification, UInt32>(new WaveformStreamSpecification.EqualityComparer());
            _idToStream = new Dictionary<uint, WaveformStreamSpecification>();
            _idToCallbacks = new Dictionary<UInt32, List<IWaveformStreamingServiceStatusCallback>>();
        }

        /// <summary>
        /// Event triggered to start and stop waveform streams.
        /// </summary>
        public event DStartStopWaveformStreamSpecifications EStartStopWaveformStreams;

        /// <summary>
        /// Event triggerend to get the waveform delta t values.
        /// </summary>
        public event DGetWaveformDtValues EGetWaveformDtValues;

        /// <summary>
        /// This Server's singleton instance.
        /// </summary>
        public static ServerWaveformStreamingServices Instance
        {
            // Every caller gets the one instance that SingletonCreator builds.
            get
            {
                return SingletonCreator.Instance;
            }
        }

        /// <summary>
        /// Register the waveform streaming service.
        /// </summary>
        /// <returns>Error code.</returns>
        public Error StartService()
        {
            // Publishes this object under the name "WaveformStreamingServer" through the
            // ServiceServer base class.
            return RegisterService("WaveformStreamingServer", Contracts.ServerServiceLocation.VeriStandServer);
        }

        /// <summary>
        /// Unregister the waveform streaming service.
        /// </summary>
        /// <returns>Error code.</returns>
        public Error StopService()
        {
            return UnRegisterService();
        }

        /// <summary>
        /// Start waveform streaming for the given waveform streams.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized wavefrom stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error StartWaveformStreams(byte[] waveformStreamSpecifications)
        {
            Error error = Error.NoError;

            // Starting requires a deployed configuration. Stopping does not check for one.
            error = CheckDeployed();
            if (error.IsError)
            {
                return error;
            }

            WaveformStreamSpecification[] specifications;
            // A payload that cannot be read returns here, before any count is touched.
            if ((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            // Every specification in the batch is checked before any count changes, so a single
            // bad path leaves all counts unchanged. The data type is not checked here.
            if ((error = ValidateSpecifications(specifications)).IsError)
            {
                return error;
            }

            // These two lists stay index-aligned: idsToLV[i] is the id of specsToLV[i].
            // FireStartStopStreamEvent pairs them by position.
            List<WaveformStreamSpecification> specsToLV = new List<WaveformStreamSpecification>();
            List<UInt32> idsToLV = new List<uint>();

            foreach (var spec in specifications)
            {
                // The lock is taken once per specification, so another request can run between two
                // specifications of the same batch.
                lock (_streamToUses)
                {
                    // Example: client A starts S, so S goes to count 1 and is sent to be started.
                    // Client B then starts S, so the count becomes 2 and nothing is sent. If one
                    // batch lists S twice, the first copy adds S and the second raises it to 2.
                    if (_streamToUses.ContainsKey(spec))
                    {
                        // do reference counting so we don't restart existing streams
                        ++_streamToUses[spec];
                    }
                    else
                    {
                        _streamToUses.Add(spec, 1);
                        specsToLV.Add(spec);
                        // Reuses S's id if it ever had one; otherwise the next counter value is
                        // assigned.
                        idsToLV.Add(GetWaveformStreamSpecificationID(spec));
                    }
                }
            }

            // Only specifications whose count went from 0 to 1 are sent. With an empty list this
            // still fails when no handler is attached.
            error = FireStartStopStreamEvent(specsToLV, idsToLV, true);
            if (error.IsError)
            {
                // The streams did not start: take back this request's uses, so a later start
                // starts them again.
                lock (_streamToUses)
                {
                    // Every specification in the request is decremented, including those that were
                    // already running. Example: S was at 1 and the request was for S and T. After
                    // a failure, S goes back from 2 to 1, and T goes from 1 to 0 and is removed.
                    foreach (var spec in specifications)
                    {
                        if (_streamToUses.ContainsKey(spec) && --_streamToUses[spec] == 0)
                        {
                            _streamToUses.Remove(spec);
                        }
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Stop waveform streaming for the given waveform streams.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized waveform stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error StopWaveformStreams(byte[] waveformStreamSpecifications)
        {
            // No deployment check and no validation. A specification that was never started is
            // skipped.
            Error error = Error.NoError;

            WaveformStreamSpecification[] specifications;
            if ((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            List<WaveformStreamSpecification> specsToLV = new List<WaveformStreamSpecification>();
            List<UInt32> idsToLV = new List<uint>();
            foreach (var spec in specifications)
            {
                lock (_streamToUses)
                {
                    if (_streamToUses.ContainsKey(spec))
                    {
                        // Example: a count of 2 becomes 1 and the stream keeps running. A count of
                        // 1 becomes 0, so the entry is removed and the stream is sent to be
                        // stopped.
                        --_streamToUses[spec];

                        // stream is no longer used, mark it for deletion
                        if (_streamToUses[spec] == 0)
                        {
                            _streamToUses.Remove(spec);
                            specsToLV.Add(spec);
                            // The stream received its id when it was started, so this returns that
                            // same id.
                            idsToLV.Add(GetWaveformStreamSpecificationID(spec));
                        }
                    }
                }
            }

            // Counts have already been lowered before the event runs, and they stay lowered
            // whatever this call returns.
            return FireStartStopStreamEvent(specsToLV, idsToLV, false);
        }

        /// <summary>
        /// Check that the specified waveform streams exist and are double waveforms.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized waveform stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error CheckDBLStreamSpecs(byte[] waveformStreamSpecifications)
        {
            WaveformStreamSpecification[] specifications;
            Error error = Error.NoError;
            if((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            // Same checks as a start, plus a requirement that every path is a WF_DBL waveform.
            // Nothing is started or counted.
            return ValidateSpecifications(specifications, WaveformTypeDataType.WF_DBL);
        }

        /// <summary>
        /// Check that the specified waveform streams exist and are complex double waveforms.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized waveform stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error CheckCDBStreamSpecs(byte[] waveformStreamSpecifications)
        {
            WaveformStreamSpecification[] specifications;
            Error error = Error.NoError;
            if ((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            // Same as CheckDBLStreamSpecs, but every path must be a WF_CDB waveform.
            return ValidateSpecifications(specifications, WaveformTypeDataType.WF_CDB);
        }

        /// <summary>
        /// Register a callback handler for waveform data from the specified streams.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized waveform stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error RegisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            Error error = Error.NoError;

            WaveformStreamSpecification[] specifications;
            if ((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            // Registering neither starts streams nor changes their counts. It only ties the
            // caller's channel to the stream ids.
            if ((error = ValidateSpecifications(specifications)).IsError)
            {
                return error;
            }

            foreach (var spec in specifications)
            {
                // Registering before starting is allowed, and this fixes the id that a later start
                // will use.
                UInt32 id = GetWaveformStreamSpecificationID(spec);

                lock (_idDictionaryLock)
                {
                    if (!_idToCallbacks.ContainsKey(id))
                    {
                        _idToCallbacks.Add(id, new List<IWaveformStreamingServiceStatusCallback>());
                    }
                    // The channel comes from OperationContext.Current, so this only works inside a
                    // service operation invoked by a client.
                    _idToCallbacks[id].Add(OperationContext.Current.GetCallbackChannel<IWaveformStreamingServiceStatusCallback>());
                }
            }

            return Error.NoError;
        }

        /// <summary>
        /// Remove the callback handler for waveform data from the specified stream.
        /// </summary>
        /// <param name="waveformStreamSpecifications">Serialized waveform stream specifications.</param>
        /// <returns>Error code.</returns>
        public Error UnregisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            Error error = Error.NoError;

            WaveformStreamSpecification[] specifications;
            if ((error = DeserializeSpecifications(waveformStreamSpecifications, out specifications)).IsError)
            {
                return error;
            }

            // Starts as true, so an empty specifications array replaces the map with an unchanged
            // copy and returns NoError.
            bool hasSubscriber = true;
            Dictionary<UInt32, List<IWaveformStreamingServiceStatusCallback>> copy;
            // The lock is held from the copy to its replacing the map, so a registration made
            // meanwhile is not lost.
            lock (_idDictionaryLock)
            {
                // Each list is copied, so removals change only the copy. If any specification
                // fails, the live map is left exactly as it was.
                copy = _idToCallbacks.ToDictionary(entry => entry.Key, entry => entry.Value.ToList());

                foreach (var spec in specifications)
                {
                    UInt32 id = GetWaveformStreamSpecificationID(spec);
                    List<IWaveformStreamingServiceStatusCallback> callbacks;
                    // A specification counts as removable only when its id has an entry and
                    // RemoveCaller returns true for that list.
                    hasSubscriber = copy.TryGetValue(id, out callbacks) && CallbackSessions<IWaveformStreamingServiceStatusCallback>.RemoveCaller(callbacks);
                    if (!hasSubscriber)
                    {
                        // One failing specification cancels the whole request, including removals
                        // already made for earlier specifications in it, because the copy is
                        // discarded.
                        break;
                    }
                }

                if (hasSubscriber)
                {
                    _idToCallbacks = copy;

                    return Error.NoError;
                }
            }

            // Reached only when some specification had no entry or RemoveCaller returned false for
            // it.
            return new Error(new ArgumentException(Resources.WaveformDataNothingToUnregister));
        }

        /// <summary>
        /// Get data point separations of the given waveforms.
        /// </summary>
        /// <param name="waveformPaths">Paths of waveforms to query.</param>
        /// <param name="dtValues">Array of deltaT values for given waveforms.</param>
        /// <returns>Error code</returns>
        public Error GetWaveformDtValues(string[] waveformPaths, out double[] dtValues)
        {
            // Every early return leaves dtValues empty.
            dtValues = new double[0];
            Error error = Error.NoError;

            if (EGetWaveformDtValues == null)
            {
                // The handler check comes before the deployment check.
                return new Error(ErrorCode.ServiceServerNoDelegateSubscribedErrorCode, "EGetWaveformDtValues");
            }

            // verify deployment
            if ((error = CheckDeployed()).IsError)
            {
                return error;
            }

            // Paths are grouped per target so the handler is asked once per target. queryPositions
            // remembers each query's index in waveformPaths.
            var targetsToWaveforms = new Dictionary<string, List<WaveformQueryMetaData>>();
            var queryPositions = new Dictionary<WaveformQueryMetaData, int>();
            foreach (var path in waveformPaths)
            {
                var node = ServerSystemDefinitionLookup.TheInstance.LookupNode(path);
                if(node == null)
                {
                    return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingPathDoesNotExist, string.Format(Resources.WaveformPathDoesNotExist, path));
                }
                else if (node.WaveformMetaData == null)
                {
                    return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingWaveformMetaDataNotFoundError, string.Format(Resources.WaveformPathDoesNotExist, path));
                }

                if (!targetsToWaveforms.ContainsKey(node.WaveformMetaData.m_targetIndexName))
                {
                    targetsToWaveforms.Add(node.WaveformMetaData.m_targetIndexName, new List<WaveformQueryMetaData>());
                }
                var query = new WaveformQueryMetaData(
                    node.WaveformMetaData.m_waveOffset,
                    node.WaveformMetaData.m_dataType,
                    node.WaveformMetaData.m_targetIndexName,
                    node.Node.NodePath);
                // WaveformQueryMetaData does not override equality, so each new query object is
                // its own key, and a path listed twice gets two positions. Example: paths A
                // (target t1), B (t2), C (t1) get positions 0, 1 and 2; t1 holds [A, C] and t2
                // holds [B].
                queryPositions.Add(query, queryPositions.Count);
                targetsToWaveforms[node.WaveformMetaData.m_targetIndexName].Add(query);
            }

            // The result array is sized only after every path has resolved.
            dtValues = new double[waveformPaths.Length];
            foreach (var targetName in targetsToWaveforms.Keys)
            {
                var targetDtValues = new double[0];
                // Returns at the first failing target. Values from earlier targets may already be
                // written into dtValues.
                if ((error = EGetWaveformDtValues(targetsToWaveforms[targetName].ToArray(), out targetDtValues)).IsError)
                {
                    return error;
                }

                int i = 0;
                foreach(var currWFM in targetsToWaveforms[targetName])
                {
                    int pathIndex = queryPositions[currWFM];
                    // Assumes the handler returns values in the order of the array it was given.
                    // Example: t1 returns [0.001, 0.002], so dtValues[0] = 0.001 and dtValues[2] =
                    // 0.002.
                    dtValues[pathIndex] = targetDtValues[i++];
                }

            }

            return error;
        }

        /// <summary>
        /// Sends waveform data for the specified stream.
        /// </summary>
        /// <param name="data">Return values.</param>
        /// <param name="id">Stream id.</param>
        /// <param name="secondsSinceEpoch">Whole number part of seconds, since 1/1/1970.</param>
        /// <param name="fractionsOfASecond">Fractional part of seconds.</param>
        /// <param name="dt">Delta time of sample.</param>
        /// <param name="sampleOffset">Sample offset of first value in time.</param>
        public void NotifyDBLWaveformData(double[] data, UInt32 id, Int64 secondsSinceEpoch, UInt64 fractionsOfASecond, double dt, UInt64 sampleOffset)
        {
            // The lock is held while every callback runs, so registrations and unregistrations
            // wait until this delivery finishes.
            lock (_idDictionaryLock)
            {
                if (_idToCallbacks.ContainsKey(id))
                {
                    foreach (var callback in _idToCallbacks[id])
                    {
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                var binaryFormatter = new BinaryFormatter();
                                // The id always has a specification here, because ids in
                                // _idToCallbacks come from GetWaveformStreamSpecificationID, which
                                // fills _idToStream. Sending the serialized specification lets the
                                // client tell which of its streams the samples belong to.
                                binaryFormatter.Serialize(ms, _idToStream[id]);
                                callback.NotifyDBLWaveformData(ms.ToArray(), secondsSinceEpoch, fractionsOfASecond, dt, sampleOffset, data);
                            }
                        }
                        catch (Exception) { /* catch invalid operation exceptions */ }
                    }
                }
            }
        }

        /// <summary>
        /// Sends complex waveform data for the specified stream.
        /// </summary>
        /// <param name="realData">Real portion of return values.</param>
        /// <param name="imaginaryData">Imaginary portion of return values.</param>
        /// <param name="id">Stream id.</param>
        /// <param name="secondsSinceEpoch">Whole number part of seconds, since 1/1/1970.</param>
        /// <param name="fractionsOfASecond">Fractional part of seconds.</param>
        /// <param name="dt">Delta time of sample.</param>
        /// <param name="sampleOffset">Sample offset of first value in time.</param>
        public void NotifyCDBWaveformData(double[] realData, double[] imaginaryData, UInt32 id, Int64 secondsSinceEpoch, UInt64 fractionsOfASecond, double dt, UInt64 sampleOffset)
        {
            lock (_idDictionaryLock)
            {
                if (_idToCallbacks.ContainsKey(id))
                {
                    foreach (var callback in _idToCallbacks[id])
                    {
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                var binaryFormatter = new BinaryFormatter();
                                binaryFormatter.Serialize(ms, _idToStream[id]);
                                // Same delivery as the double case, with the real and imaginary
                                // arrays passed separately.
                                callback.NotifyCDBWaveformData(ms.ToArray(), secondsSinceEpoch, fractionsOfASecond, dt, sampleOffset, realData, imaginaryData);
                            }
                        }
                        catch (Exception) { /* catch invalid operation exceptions */ }
                    }
                }
            }

        }

        /// <summary>
        /// Reset the current active streams to none.
        /// </summary>
        public void ClearActiveWFMs()
        {
            lock (_streamToUses)
            {
                // Only the use counts are cleared; ids and callbacks stay. After this, the next
                // start of any specification sends it to be started again.
                _streamToUses.Clear();
            }
        }

        /// <summary>
        /// Called by StartWaveformStreams and GetWaveformDtValues only.
        /// </summary>
        private Error CheckDeployed()
        {
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingServiceServerNotDeployed);
            }
            return Error.NoError;
        }

        private Error ValidateSpecifications(WaveformStreamSpecification[] streamSpecifications)
        {
            // The WF_DBL argument is ignored because the type-check flag is false.
            return ValidateSpecificationsImpl(streamSpecifications, false, WaveformTypeDataType.WF_DBL);
        }

        private Error ValidateSpecifications(WaveformStreamSpecification[] streamSpecifications, WaveformTypeDataType dataType)
        {
            return ValidateSpecificationsImpl(streamSpecifications, true, dataType);
        }

        private Error DeserializeSpecifications(byte[] serializedSpecifications, out WaveformStreamSpecification[] deserializedSpecifications)
        {
            // The binder reads the specifications' own types only; bytes holding any other type
            // give the deserialization error below.
            var binaryFormatter = new BinaryFormatter { Binder = new SpecificationBinder(typeof(WaveformStreamSpecification), typeof(StreamAllData)) };
            // A successful read that yields anything other than a specification array becomes null
            // through the as cast and gives the same error as a SerializationException. Other
            // exception types are not caught here.
            using (var ms = new MemoryStream(serializedSpecifications))
            {
                ms.Position = 0;
                try
                {
                    deserializedSpecifications = binaryFormatter.Deserialize(ms) as WaveformStreamSpecification[];
                }
                catch (SerializationException)
                {
                    deserializedSpecifications = null;
                }
            }

            if (deserializedSpecifications == null)
            {
                return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingDeserializationError, "Waveform streaming specs deserialization error");
            }

            return Error.NoError;
        }

        /// <summary>
        /// Ids count up from 0, one per distinct specification. Example: S gets 0, T gets 1, and
        /// asking for S again returns 0. The post-increment returns the value just stored and then
        /// advances the counter.
        /// </summary>
        private UInt32 GetWaveformStreamSpecificationID(WaveformStreamSpecification spec)
        {
            lock (_idDictionaryLock)
            {
                if (_streamToID.ContainsKey(spec))
                {
                    return _streamToID[spec];
                }

                _streamToID.Add(spec, _idCounter);
                _idToStream.Add(_idCounter, spec);

                return _idCounter++;
            }
        }

        /// <summary>
        /// Returns the first error found, in array order. An empty array passes.
        /// </summary>
        private Error ValidateSpecificationsImpl(WaveformStreamSpecification[] streamSpecifications, bool checkDataType, WaveformTypeDataType dataType)
        {
            ResolvedNodeData node = null;
            foreach (var specification in streamSpecifications)
            {
                node = ServerSystemDefinitionLookup.TheInstance.LookupNode(specification.WaveformPath);
                // node not found   
                if (node == null)
                {
                    return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingPathDoesNotExist, string.Format(Resources.WaveformPathDoesNotExist, specification.WaveformPath));
                }
                else if (node.WaveformMetaData == null)
                {
                    return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingWaveformMetaDataNotFoundError, string.Format(Resources.WaveformPathDoesNotExist, specification.WaveformPath));
                }

                // node data type does not match
                if (checkDataType && (node.WaveformMetaData.m_dataType != dataType))
                {
                    string msg = string.Format(Resources.WaveformDataTypeMismatch, dataType.ToString(), node.WaveformMetaData.m_dataType.ToString());
                    return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingDataTypeMismatchError, msg);
                }

                // Check for Stream Conditions
                if (!(specification.StreamCondition is StreamAllData) || specification.StreamCondition is StreamFirstNSeconds || specification.StreamCondition is StreamNOfMSeconds)
                {
                    WaveformTypeDataType nodeType = node.WaveformMetaData.m_dataType;
                    switch (nodeType)
                    {
                        case WaveformTypeDataType.WF_DBL:
                            // nothing -- always valid

                            break;
                        case WaveformTypeDataType.WF_CDB:
                            if (specification.StreamCondition is StreamInRangeDBL)
                            {
                                return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingInvalidStreamCondition, string.Format(Resources.InvalidStreamCondition, specification.WaveformPath, specification.StreamCondition.ToString()));
                            }
                            break;
                        case WaveformTypeDataType.INVALID:
                        default:
                            break;
                    }
                }
            }
            // all the nodes exist and are the right types
            return Error.NoError;
        }

        private Error FireStartStopStreamEvent(List<WaveformStreamSpecification> specsToLV, List<uint> idsToLV, bool start)
        {
            // A subscribed handler is required even when there is nothing to send.
            if (EStartStopWaveformStreams == null)
            {
                return new Error(ErrorCode.ServiceServerNoDelegateSubscribedErrorCode, "EStartStopWaveformStreams");
            }

            Error error = Error.NoError;
            if (specsToLV.Count != 0)
            {
                // Create mapping from target name to requested waveform streams
                var targetsToWaveforms = new Dictionary<string, List<WaveformStreamMetaData>> ();
                ResolvedNodeData node = null;
                int index = 0;
                foreach (var spec in specsToLV)
                {
                    // Specifications reach this point only after passing validation in a start
                    // request, and the code relies on their paths still resolving to waveform
                    // metadata.
                    node = ServerSystemDefinitionLookup.TheInstance.LookupNode(spec.WaveformPath);

                    if (!targetsToWaveforms.ContainsKey(node.WaveformMetaData.m_targetIndexName))
                    {
                        targetsToWaveforms.Add(node.WaveformMetaData.m_targetIndexName, new List<WaveformStreamMetaData>());
                    }

                    targetsToWaveforms[node.WaveformMetaData.m_targetIndexName].Add(
                        new WaveformStreamMetaData(node.WaveformMetaData.m_waveOffset, node.WaveformMetaData.m_dataType, node.WaveformMetaData.m_targetIndexName, idsToLV[index], spec));
                    // index walks both lists together, so each WaveformStreamMetaData gets the id
                    // that matches its specification.
                    ++index;
                }

                foreach (var targetName in targetsToWaveforms.Keys)
                {
                    // The handler is called once per target with start telling it to start or
                    // stop. The first failure returns, and targets already handled are not undone.
                    if ((error = EStartStopWaveformStreams(targetsToWaveforms[targetName].ToArray(), start)).IsError)
                    {
                        return error;
                    }
                }

                return error;
            }

            return error;
        }

        /// <summary>
        /// Holds the single instance in a nested class so it is created on first access to
        /// Instance.
        /// </summary>
        private class SingletonCreator
        {
            /// <summary>
            /// An explicit static constructor makes the runtime create Instance at first use of
            /// SingletonCreator rather than at an earlier point it chooses.
            /// </summary>
            static SingletonCreator() {}
            internal static readonly ServerWaveformStreamingServices Instance = new ServerWaveformStreamingServices();
        }
    }
}

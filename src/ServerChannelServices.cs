/*
 * Lets service clients subscribe to value changes of readable channels and pushes changed values
 * to them when a target's data block arrives. RegisterChannelValueMonitor and
 * UnRegisterChannelValueMonitor resolve the channel's target index, data offset and dimensions,
 * and only enqueue a request. OnNewData later drains that queue and RefreshQueue under
 * _dictionaryLock, updating a map from target index to data offset to ChannelDetails. It then
 * compares each monitored channel of the reporting target with its stored copy, gathers the
 * changed channels per client and makes one callback per client. Clients whose callback fails with
 * a communication error are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.DataTypes;
using NationalInstruments.VeriStand.InternalContracts;

using Vs = NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ServerChannelServices : ServiceServer<Vs.IChannelServices>, Vs.IChannelServices, Vs.IServiceStatusSubscription, IChannelServicesCallbacks
    {
        /// <summary>
        /// Holds one monitored channel: its element offset and length in the target's data block,
        /// the clients that want it, and the last values sent. Value is the same DataArray object
        /// that ValueChanged updates in place, so it is what clients are sent.
        /// </summary>
        public class ChannelDetails
        {
            private bool _forceRefresh;
            private string _channelName;
            private int _index;
            private int _length;
            private HashSet<IChannelServiceStatusCallback> _registeredClients;
            private DataArray _oldValue;
                        
            public ChannelDetails(string name, int index, int rowDims, int colDims)
            {
                ChannelName = name;
                // The set uses CallbackSessions' comparer, so Contains and Remove identify a
                // client by that comparer.
                RegisteredClients = new HashSet<Vs.IChannelServiceStatusCallback>(CallbackSessions<Vs.IChannelServiceStatusCallback>.Comparer);
                // Starting with a refresh pending makes the first comparison report the channel
                // even if the block holds zeros, which would otherwise match the freshly allocated
                // array.
                _forceRefresh = true;
                _index = index;
                _length = rowDims * colDims;
                _oldValue = new DataArray();
                
                // If it's a scalar we want to send a Dim = null so that on the client side it gets cast to a double.
                // If it's an array, we always send it to R/W as a 2D array where rows and cols may be 1
                if (rowDims == 1 && colDims == 1)
                {
                    _oldValue.Dim = null;
                }
                else
                {
                    _oldValue.Dim = new uint[2];
                    _oldValue.Dim[0] = (uint)rowDims;
                    _oldValue.Dim[1] = (uint)colDims;
                }
                // The value array is sized rowDims * colDims in both cases. For example, 2 by 3
                // gives six doubles with Dim [2, 3], and 1 by 1 gives one double with Dim null.
                _oldValue.Value = new double[rowDims * colDims];
            }

            public string ChannelName
            {
                set { _channelName = value; }
                get { return _channelName; }
            }

            public HashSet<IChannelServiceStatusCallback> RegisteredClients
            {
                get { return _registeredClients; }
                set { _registeredClients = value; }
            }

            public DataArray Value
            {
                get { return _oldValue; }
            }

            /// <summary>
            /// Makes the next ValueChanged copy every element and report a change, even if nothing
            /// differs.
            /// </summary>
            public void SetForceRefresh()
            {
                _forceRefresh = true;
            }

            /// <summary>
            /// Compares _length doubles, starting _index elements (not bytes) past dataArray, with
            /// the stored copy and copies any that differ. It returns true if any element differed
            /// or a refresh was pending. Example: _index 10 and _length 6 read elements 10 to 15,
            /// so the block must reach at least that far.
            /// </summary>
            internal unsafe bool ValueChanged(double* dataArray)
            {
                if (null == dataArray)
                    throw new ArgumentNullException("dataArray");

                bool changed = _forceRefresh;
                double* data = dataArray + _index;

                for (int i = 0; i < _length; i++)
                {
                    // While a refresh is pending, every element is copied. NaN never equals
                    // itself, so a NaN element counts as changed on every pass.
                    if (_forceRefresh || _oldValue.Value[i] != *data)
                    {
                        changed = true;
                        _oldValue.Value[i] = *data;
                    }
                    data++;
                }

                // The refresh flag is used up by one call, whether or not any values changed.
                _forceRefresh = false;

                return changed;
            }
        }

        /// <summary>
        /// Carries one request from a service call to OnNewData, which applies it under the
        /// dictionary lock. Targetindx and Offsetindx are the keys into the monitor map, and
        /// RowDims and ColDims size a new ChannelDetails.
        /// </summary>
        internal class QueueElement
        {
            private int _targetindx;
            private int _index;
            private int _rowDims;
            private int _colDims;
            private RegistrationAction _registerAction;

            public QueueElement(int targetIndex, int index, int rowDims, int colDims, string channelName, Vs.IChannelServiceStatusCallback callback, RegistrationAction action)
            {
                Targetindx = targetIndex;
                _index = index;
                _rowDims = rowDims;
                _colDims = colDims;
                ChannelName = channelName;
                Callback = callback;
                RegistrationAction = action;
            }

            public int Targetindx
            {
                set { _targetindx = value; }
                get { return _targetindx; }
            }

            public int Offsetindx
            {
                get { return _index; }
            }

            public int RowDims
            {
                get { return _rowDims; }
            }

            public int ColDims
            {
                get { return _colDims; }
            }

            public RegistrationAction RegistrationAction
            {
                set { _registerAction = value; }
                get { return _registerAction; }
            }

            public string ChannelName { get; set; }

            public Vs.IChannelServiceStatusCallback Callback { get; set; }
        }

        /// <summary>
        /// OnNewData acts on Register and Unregister elements from RegistrationQueue. A Refresh
        /// element in that queue matches neither branch and is dequeued without effect, while
        /// RefreshQueue elements are handled by their keys whatever their action.
        /// </summary>
        public enum RegistrationAction
        {
            Register = 0,
            Unregister = 1,
            Refresh = 2,
        }

        /// <summary>
        /// The map goes from target index to data offset to the channels at that offset, and it is
        /// changed only while _dictionaryLock is held. Several ChannelDetails can share an offset
        /// when their names differ.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<ChannelDetails>>> _channelMonitorList;
        private readonly object _dictionaryLock = new object();
        /// <summary>
        /// Both queues are wrapped by Queue.Synchronized, so service threads can enqueue while
        /// OnNewData drains them.
        /// </summary>
        private System.Collections.Queue _registrationQueue;
        private System.Collections.Queue _refreshQueue;
        
        private class SingletonCreator
        {
            static SingletonCreator() { }
            internal static readonly ServerChannelServices Instance = new ServerChannelServices();
        }

        private ServerChannelServices()
            : base()
        {
            ChannelMonitorList = new Dictionary<int, Dictionary<int, List<ChannelDetails>>>();
            RegistrationQueue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
            RefreshQueue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
        }

        public static ServerChannelServices Instance
        {
            get
            {
                return SingletonCreator.Instance;
            }
        }

        public System.Collections.Queue RegistrationQueue
        {
            get
            {
                return _registrationQueue;
            }
            private set
            {
                _registrationQueue = value;
            }
        }

        public System.Collections.Queue RefreshQueue
        {
            get { return _refreshQueue; }
            private set { _refreshQueue = value; }
        }

        private Dictionary<int, Dictionary<int, List<ChannelDetails>>> ChannelMonitorList
        {
            get { return _channelMonitorList; }
            set { _channelMonitorList = value; }
        }

        /// <summary>
        /// Queued requests are not cleared, so registrations still waiting in RegistrationQueue are
        /// applied on the next OnNewData.
        /// </summary>
        public void ClearChannelMonitorList()
        {
            lock (_dictionaryLock)
            {
                ChannelMonitorList.Clear();
            }
        }

        #region IService Implementation

        public Error StartService()
        {
            return RegisterService("ChannelServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService() { return UnRegisterService(); }

        #endregion IService Implementation

        /// <summary>
        /// Called with the address of a target's current data block. It first applies all queued
        /// registration changes and refreshes, so a request takes effect on the next data arrival.
        /// It then compares the channels monitored on targetindex and notifies their clients, all
        /// inside one lock.
        /// </summary>
        public unsafe void OnNewData(uint data_address, int targetindex)
        {
            lock (_dictionaryLock)
            {
                // Collects the changed channels per client as name and DataArray, so each client
                // gets a single call per pass.
                Dictionary<IChannelServiceStatusCallback, Dictionary<string, DataArray>> updatedCallbackIndex = new Dictionary<IChannelServiceStatusCallback, Dictionary<string, DataArray>>(CallbackSessions<IChannelServiceStatusCallback>.Comparer);

                // process all the channel registration and un-registration requests
                while (RegistrationQueue.Count != 0)
                {
                    QueueElement qu = (QueueElement)RegistrationQueue.Dequeue();
                    // Creates any missing target and offset level, then either adds the client to
                    // an existing entry with the same name or makes a new entry. A match also
                    // forces a refresh, so the new client gets current values on the next
                    // comparison, which resends them to that entry's other clients as well.
                    if (qu.RegistrationAction == RegistrationAction.Register)
                    {
                        if (ChannelMonitorList.ContainsKey(qu.Targetindx) == false)
                        {
                            // Add a new target index.
                            ChannelMonitorList.Add(qu.Targetindx, new Dictionary<int, List<ChannelDetails>>());
                        }

                        if (ChannelMonitorList[qu.Targetindx].ContainsKey(qu.Offsetindx) == false)
                        {
                            // Add a new offset index
                            ChannelMonitorList[qu.Targetindx].Add(qu.Offsetindx, new List<ChannelDetails>());
                        }

                        bool found = false;
                        foreach (ChannelDetails details in ChannelMonitorList[qu.Targetindx][qu.Offsetindx])
                        {
                            if (details.ChannelName == qu.ChannelName)
                            {
                                details.SetForceRefresh();

                                // Registering the same client twice for one channel leaves a
                                // single entry in the set.
                                if (!details.RegisteredClients.Contains(qu.Callback))
                                {
                                    // channel on the same target on the same offset is already registered, just add the client to the list
                                    details.RegisteredClients.Add(qu.Callback);
                                }
                                found = true;
                            }
                        }

                        if (found == false)
                        {
                            ChannelDetails newChannel = new ChannelDetails(qu.ChannelName, qu.Offsetindx, qu.RowDims, qu.ColDims);
                            newChannel.RegisteredClients.Add(qu.Callback);
                            ChannelMonitorList[qu.Targetindx][qu.Offsetindx].Add(newChannel);
                        }
                    }
                    else if (qu.RegistrationAction == RegistrationAction.Unregister)
                    {
                        // Removes the client from the named entry, then prunes the entry, the
                        // offset and the target as each becomes empty. Requests for keys that are
                        // not in the map are ignored.
                        if (ChannelMonitorList.ContainsKey(qu.Targetindx) &&
                            ChannelMonitorList[qu.Targetindx].ContainsKey(qu.Offsetindx))
                        {
                            ChannelDetails registeredDetail =
                            ChannelMonitorList[qu.Targetindx][qu.Offsetindx].Find(
                                delegate(ChannelDetails c) { return c.ChannelName == qu.ChannelName; });

                            if (registeredDetail != null)
                            {
                                // remove the client
                                registeredDetail.RegisteredClients.Remove(qu.Callback);

                                // if we have zero callback's we should stop publishing the channel
                                if (registeredDetail.RegisteredClients.Count == 0)
                                {
                                    ChannelMonitorList[qu.Targetindx][qu.Offsetindx].Remove(registeredDetail);
                                }
                            }

                            // if we have zero publish channels we should stop sending that channel
                            if (ChannelMonitorList[qu.Targetindx][qu.Offsetindx].Count == 0)
                            {
                                ChannelMonitorList[qu.Targetindx].Remove(qu.Offsetindx);
                            }

                            // if we have zero indexes in the targetindx group we can stop sending that targetindx group
                            if (ChannelMonitorList[qu.Targetindx].Count == 0)
                            {
                                ChannelMonitorList.Remove(qu.Targetindx);
                            }
                        }
                    }
                }

                // Forces a resend of every channel at the given target and offset. Keys that are
                // not in the map are skipped.
                while (RefreshQueue.Count != 0)
                {
                    QueueElement qu = (QueueElement)RefreshQueue.Dequeue();

                    Dictionary<int, List<ChannelDetails>> detailArrayDict;
                    List<ChannelDetails> detailArray;
                    if (ChannelMonitorList.TryGetValue(qu.Targetindx, out detailArrayDict))
                    {
                        if (detailArrayDict.TryGetValue(qu.Offsetindx, out detailArray))
                        {
                            foreach (ChannelDetails details in detailArray)
                            {
                                details.SetForceRefresh();
                            }
                        }
                    }
                }

                // Only channels registered for the target that produced this block are compared
                // against it.
                if (ChannelMonitorList.ContainsKey(targetindex) && ChannelMonitorList[targetindex] != null)
                {
                    unsafe
                    {
                        double* datapointer;

                        // the double* version needs Xplat magic, so create it unsafely
                        UIntPtr addressPtr = new UIntPtr(data_address);
                        // The address arrives as a 32-bit unsigned integer and becomes a double
                        // pointer through UIntPtr. ValueChanged then reads from it at each
                        // channel's element offset.
                        datapointer = (double*)addressPtr.ToPointer();

                        // Any exception not handled inside, including one from ValueChanged, is
                        // discarded here, so OnNewData returns normally and keeps the map changes
                        // already made.
                        try
                        {
                            foreach (KeyValuePair<int, List<ChannelDetails>> kvp in ChannelMonitorList[targetindex])
                            {
                                foreach (ChannelDetails details in kvp.Value)
                                {
                                    if (details.ValueChanged(datapointer))
                                    {
                                        foreach (Vs.IChannelServiceStatusCallback callback in details.RegisteredClients)
                                        {
                                            if (null != callback)
                                            {
                                                if (!updatedCallbackIndex.ContainsKey(callback))
                                                {
                                                    // add a new value
                                                    updatedCallbackIndex.Add(callback, new Dictionary<string, DataArray>());
                                                }

                                                // Dictionary.Add throws if one client would receive
                                                // the same channel name twice in a pass. The outer
                                                // catch then ends the pass without notifying any
                                                // client.
                                                updatedCallbackIndex[callback].Add(details.ChannelName, details.Value);
                                            }
                                        }
                                    }
                                }
                            }

                            // update all the callbacks
                            List<IChannelServiceStatusCallback> callbacksToDelete = new List<IChannelServiceStatusCallback>();
                            // Each client gets one call with all of its changed channels. A
                            // CommunicationException, TimeoutException or ObjectDisposedException
                            // drops that client from every channel on this target, and other
                            // exceptions reach the outer catch.
                            foreach (KeyValuePair<IChannelServiceStatusCallback, Dictionary<string, DataArray>> callback in updatedCallbackIndex)
                            {
                                try
                                {
                                    callback.Key.OnChannelValueChangeNotification(callback.Value);
                                }
                                catch (Exception e) when (e is CommunicationException || e is TimeoutException || e is ObjectDisposedException)
                                {
                                    // there was a communication problem (the call failed, timed out or
                                    // met a closed channel) removing this callback from all lists
                                    callbacksToDelete.Add(callback.Key);

                                    // Entries and offsets are collected first and removed after
                                    // their loops, because a collection cannot change while it is
                                    // being enumerated.
                                    List<int> offsetsToDelete = new List<int>();
                                    foreach (KeyValuePair<int, List<ChannelDetails>> kvp in ChannelMonitorList[targetindex])
                                    {
                                        List<ChannelDetails> channelDetailsToDelete = new List<ChannelDetails>();
                                        foreach (ChannelDetails channelDetails in kvp.Value)
                                        {
                                            // remove the callback
                                            if (channelDetails.RegisteredClients.Contains(callback.Key))
                                            {
                                                channelDetails.RegisteredClients.Remove(callback.Key);

                                                if (channelDetails.RegisteredClients.Count == 0)
                                                {
                                                    channelDetailsToDelete.Add(channelDetails);
                                                }
                                            }
                                        }

                                        // remove any id's that have zero targets
                                        foreach (ChannelDetails channelDetails in channelDetailsToDelete)
                                        {
                                            kvp.Value.Remove(channelDetails);
                                            if (kvp.Value.Count == 0)
                                            {
                                                offsetsToDelete.Add(kvp.Key);
                                            }
                                        }
                                    }

                                    // remove any id's that have zero channels
                                    foreach (int index in offsetsToDelete)
                                    {
                                        ChannelMonitorList[targetindex].Remove(index);
                                        if (ChannelMonitorList[targetindex].Count == 0)
                                        {
                                            ChannelMonitorList.Remove(targetindex);
                                        }
                                    }
                                }
                            }

                            foreach (IChannelServiceStatusCallback key in callbacksToDelete)
                            {
                                updatedCallbackIndex.Remove(key);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        #region IData Implementation
        /// <summary>
        /// Checks the channel and queues a Register request for the calling client. The map changes
        /// only on the next OnNewData, so NoError means the request is queued, not yet monitored.
        /// </summary>
        public Error RegisterChannelValueMonitor(string channelName)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                ResolvedNodeData resolvedNodeData = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);

                int targetindex, offsetindex, rowDims, colDims;
                bool isReadable;

                if (null != resolvedNodeData && null != resolvedNodeData.ChannelMetaData)
                {
                    ResolvedChannelMetaData metaData = resolvedNodeData.ChannelMetaData;
                    // Target index, data offset and dimensions come from the deployed
                    // configuration and later locate the channel inside the target's data block.
                    targetindex = metaData.m_targetIndex;
                    offsetindex = metaData.m_dataOffset;
                    isReadable = metaData.m_isReadable;
                    rowDims = metaData.m_rowDim;
                    colDims = metaData.m_colDim;
                }
                else
                {
                    return new Error(ErrorCode.ChannelNotFound);
                }

                if (isReadable)
                {
                    QueueElement newRegistration = new QueueElement(
                        targetindex,
                        offsetindex,
                        rowDims,
                        colDims,
                        channelName,
                        OperationContext.Current.GetCallbackChannel<IChannelServiceStatusCallback>(),
                        RegistrationAction.Register);

                    RegistrationQueue.Enqueue(newRegistration);
                }
                else
                {
                    // Write-only channels cannot be monitored, so they are refused before anything
                    // is queued.
                    return ErrorCode.ChannelWriteOnly;
                }

                return Error.NoError;
            }
            else
            {
                return ErrorCode.ConfigNotDeployed;
            }
        }

        /// <summary>
        /// Mirrors RegisterChannelValueMonitor but queues an Unregister request. The same
        /// readability check applies, so a write-only channel returns ChannelWriteOnly instead of
        /// queuing a request with no effect.
        /// </summary>
        public Error UnRegisterChannelValueMonitor(string channelName)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                ResolvedNodeData resolvedNodeData = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelName);

                int targetindex, offsetindex, rowDims, colDims;
                bool isReadable;

                if (null != resolvedNodeData && null != resolvedNodeData.ChannelMetaData)
                {
                    ResolvedChannelMetaData metaData = resolvedNodeData.ChannelMetaData;
                    targetindex = metaData.m_targetIndex;
                    offsetindex = metaData.m_dataOffset;
                    rowDims = metaData.m_rowDim;
                    colDims = metaData.m_colDim;
                    isReadable = metaData.m_isReadable;
                }
                else
                {
                    return new Error(ErrorCode.ChannelNotFound);
                }

                if (isReadable)
                {
                    QueueElement newRegistration = new QueueElement(
                        targetindex,
                        offsetindex,
                        rowDims,
                        colDims,
                        channelName,
                        OperationContext.Current.GetCallbackChannel<IChannelServiceStatusCallback>(),
                        RegistrationAction.Unregister);
                    
                    RegistrationQueue.Enqueue(newRegistration);
                }
                else
                {
                    return ErrorCode.ChannelWriteOnly;
                }

                return Error.NoError;
            }
            else
            {
                return ErrorCode.ConfigNotDeployed;
            }
        }
        #endregion IData Implementation
    }
}

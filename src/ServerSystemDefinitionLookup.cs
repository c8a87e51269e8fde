using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// This class is instatiated as a Singleton and consolidates the services that
    /// the runtime server requires from the System Definition API
    /// </summary>
    internal class ServerSystemDefinitionLookup
    {
        //Singleton creator
        private class SingletonCreator
        {
            /// <summary>
            /// The nested class defers construction until TheInstance is first read, and the
            /// runtime makes that initialization happen once across threads.
            /// </summary>
            internal static readonly ServerSystemDefinitionLookup theInstance =
                        new ServerSystemDefinitionLookup();
        }

        public static ServerSystemDefinitionLookup TheInstance
        {
            get { return SingletonCreator.theInstance; }
        }

       //Singleton implementation fields
        private object _activeTargetsUpdateLock = new object();
        private bool _configurationDeployed;

        private RootType                      _sysdef_root;
        private SectionType                   _alias_section;
        private List<TargetType>              _targets;
        private Dictionary<string,TargetState> _targetStateLookup;
        private TargetSectionsType            _targetSection;
        private string                        _calibrationFilePath;

        // System Definition Alarm/Fault ID and data indexing look up tables
        private object _faultIDLock = new object();
        /// <summary>
        /// Both offset caches are guarded by their own locks, so fault and data index lookups do
        /// not block each other.
        /// </summary>
        private OffsetLookupCache _faultID;
        private object _dataIndexLookupLock = new object();
        private OffsetLookupCache _dataIndexLookup;

        // Compiled parameter data
        private ModelDataCache _model_data;

        // look up tables for commonly requested nodes, read and filled by the services' threads
        // under their own lock
        private object _resolvedPathsLock = new object();
        private Dictionary<string,ResolvedNodeData> _resolvedPaths;
        private Dictionary<string, Dictionary<string, string>> _targetAlarmList;

        private Dictionary<string, string> _nodePathToAliasMap;

        /// <summary>
        /// Private so the only instance is the one SingletonCreator builds on first access to
        /// TheInstance.
        /// </summary>
        private ServerSystemDefinitionLookup()
        {
            // set some initial conditions
            _sysdef_root = null;
            _targets = new List<TargetType>();
            _targetStateLookup = new Dictionary<string, TargetState>();
            _alias_section = null;
            _targetSection = null;
            _nodePathToAliasMap = null;
            _resolvedPaths = new Dictionary<string, ResolvedNodeData>();
            _configurationDeployed = false;
            _targetAlarmList = new Dictionary<string, Dictionary<string, string>>();
            // Alarm or fault channels are indexed by fault offset; all other channels are indexed
            // by data offset.
            _faultID = new OffsetLookupCache(ResolvedChannelMetaData.K_FAULT_OFFSET, TravNdMatchChannelFilter.ChannelFilterType.AlarmFault);
            _dataIndexLookup = new OffsetLookupCache(ResolvedChannelMetaData.K_DATA_OFFSET, TravNdMatchChannelFilter.ChannelFilterType.NonAlarmFault);
            _model_data = null;
            _calibrationFilePath = String.Empty;
        }

        /// <summary>
        /// Sets the system definition root for the API to operate on
        /// </summary>
        /// <param name="root">the root object associated with this system definition</param>
        /// <param name="compiler">the compiler object the server is using</param>
        internal void SetSystemDefinitionLookupTableRoot( RootType root, SystemStorageCompiler compiler )
        {
            // if a null root object is passed and reset the state things
            // otherwise if a different root object we deal with the update
            bool configReset = ( ((object)root) != this._sysdef_root );
            // Reference comparison, so passing the same root again keeps every cache, while a
            // different root or null clears them all. A non-null root replaces an old one only
            // after this block has emptied the target list and state table, so targets are never
            // listed twice.
            if( configReset )
            {
                // clear the root  object (this gets set below in this method
                _sysdef_root = null;

                // this gets set when sysDef_root is set (below)
                _targets = new List<TargetType>(); 
                _targetStateLookup = new Dictionary<string,TargetState>();
                _alias_section = null;
                _targetSection = null;

                // clear any cached resolved nodes
                lock (_resolvedPathsLock)
                {
                    _resolvedPaths.Clear();
                    _targetAlarmList.Clear();

                    if (_nodePathToAliasMap != null)
                    {
                        _nodePathToAliasMap.Clear();
                    }
                    // Set to null instead of left empty, so the next LookupChannelAlias rebuilds the
                    // map from the new alias section.
                    _nodePathToAliasMap = null;
                }

                lock (_faultIDLock)
                {
                    _faultID.Clear();
                }
                lock (_dataIndexLookupLock)
                {
                    _dataIndexLookup.Clear();
                }
                ServerChannelServices.Instance.ClearChannelMonitorList();

                // Cleared here and then replaced by a new cache when a non-null root follows.
                if (_model_data != null)
                {
                    _model_data.Clear();
                }
            }

            if( configReset && root != null )
            {
                _sysdef_root = root;

                _model_data = new ModelDataCache(root);

                // Takes the first match as the target section; when nothing matches, indexing the
                // empty result throws before any targets are recorded.
                _targetSection = _sysdef_root.FindNodeMatchGUID("eb379619-68d7-4d81-be90-c0bc511cdc10", false)[0] as TargetSectionsType;

                // stash the deployment targets
                foreach (BaseNodeType tgt  in _targetSection.GetNodeChildren(false, TraversalMode.TopLevelOnly))
                {
                    // A child that is not a TargetType becomes a null entry here, but its name is
                    // still used below for parameter data and state.
                    TargetType deployTgtNode = tgt as TargetType;
                    _targets.Add(deployTgtNode);

                    // cache the signal data from the compiler
                    Dictionary<String, ParameterData> untyped_params;
                    // Parameter data is cached per target name as it is read from the compiler, so
                    // the compiler passed in must be the one that compiled this root.
                    compiler.GetTargetParameterData(tgt.Name, out untyped_params);
                    _model_data.SetTargetParameterData(tgt.Name, untyped_params);

                    // See if the target is disabled
                    bool isDisabled = false;
                    tgt.GetBooleanProperty("Disable Target", out isDisabled);

                    // A disabled target starts out Stopped and the rest start out Reserved; none
                    // is Active until UpdateActiveTargetList says so.
                    TargetState tgtState = isDisabled ? TargetState.Stopped : TargetState.Reserved;

                    // Dictionary.Add throws when two targets share a name, leaving the targets
                    // processed so far registered.
                    _targetStateLookup.Add(tgt.Name, tgtState);
                }


                // find the alias section
                _alias_section = _sysdef_root.FindNodeMatchGUID( "e11f4519-09e6-4fb0-99df-2967c4313d67", false )[0] as SectionType;

                // Cleared again after the new root is in place, so no channel monitor from before
                // the switch stays listed.
                ServerChannelServices.Instance.ClearChannelMonitorList();
            }
        }

        /// <summary>
        /// Sets the system configuration as either deployed (true) or undeployed
        /// (false).
        /// </summary>
        /// <param name="configurationDeployed">true if configuration is deployed, otherwise false</param>
        internal void SetConfigurationDeployedState( bool configurationDeployed )
        {
            _configurationDeployed = configurationDeployed;
        }

        internal bool ConfigurationDeployed
        {
            get { return _configurationDeployed; }
        }

        internal RootType Root
        {
            get { return _sysdef_root; }
        }

        internal SectionType AliasSection
        {
            get { return _alias_section; }
        }

        /// <summary>
        /// The first target in the target section is the default; null when no root is set or it
        /// has no targets.
        /// </summary>
        internal TargetType DefaultTarget
        {
            get
            {
                if( _targets.Count > 0 )
                    return _targets[0];

                return null;
            }
        }

        /// <summary>
        /// Determine if the provided target is active.
        /// </summary>
        /// <param name="target">Target</param>
        /// <returns>True if the target is active, otherwise false.</returns>
        internal bool IsTargetActive(string target)
        {
            TargetState state;
            if (TryGetTargetState(target, out state))
            {
                return state == TargetState.Active;
            }

            return false;
        }

        internal bool TryGetTargetState(string target, out TargetState state)
        {
            lock (_activeTargetsUpdateLock)
            {
                // Holding the same lock as UpdateActiveTargetList keeps reads from running during
                // an add or a state change.
                return _targetStateLookup.TryGetValue(target, out state);
            }
        }

        internal TargetSectionsType TargetSection
        {
            get { return _targetSection; }
        }

        internal string CalibrationFilePath
        {
            set { _calibrationFilePath = value; }
            get { return _calibrationFilePath; }
        }


        internal BaseNodeType FindTarget( string targetNameToFind )
        {
            foreach( BaseNodeType t in _targets )
            {
                if (t.Name == targetNameToFind)
                    return t;
            }

            return null;
        }

        internal string[] TargetNames( )
        {
            string[] tgtNames = new string[_targets.Count];
            int i = 0;
            foreach( TargetType  t in _targets )
            {
                tgtNames[i++] = t.Name;
            }
            return tgtNames;
        }

        /// <summary>
        /// Determines which targets are active and returns their names.
        /// </summary>
        /// <returns>An array of target names which are active</returns>
        internal string[] ActiveTargetNames()
        {
            List<string> activeTargetNames = new List<string>();
            lock (_activeTargetsUpdateLock)
            {
                // The table is walked under the lock because enumerating it during an update would
                // throw.
                foreach (KeyValuePair<string, TargetState> targetState in _targetStateLookup)
                {
                    if (targetState.Value == TargetState.Active)
                    {
                        activeTargetNames.Add(targetState.Key);
                    }
                }
            }

            return activeTargetNames.ToArray();
        }

        /// <summary>
        /// Updates the current active target list with the new specified target and state.
        /// If the specified target name does not exist in the current active target list
        /// then it will be added.
        /// </summary>
        /// <param name="target">Target name to set or add</param>
        /// <param name="state">New state for the target</param>
        internal void UpdateActiveTargetList(string target, TargetState state)
        {
            lock (_activeTargetsUpdateLock)
            {
                // Unknown names are added, so a target missing from the system definition can
                // still get a state here.
                if (!_targetStateLookup.ContainsKey(target))
                {
                    _targetStateLookup.Add(target, state);
                }
                else
                {
                    _targetStateLookup[target] = state;
                }
            }
        }

        /// <summary>
        /// Returns the object containing all parameter data for all targets and models.
        /// </summary>
        internal ModelDataCache ModelData
        {
            get { return _model_data; }
        }

        private bool LookupInCache(string nodePath, out ResolvedNodeData cacheNodeInfo)
        {
            cacheNodeInfo = null;

            // With no root, every cache lookup misses, so nothing is served from a configuration
            // that has been cleared.
            if (((object)_sysdef_root) != null &&
                _resolvedPaths.ContainsKey(nodePath))
            {
                cacheNodeInfo = _resolvedPaths[nodePath];
                return true;
            }

            return false;
        }

        private bool LookupAlarmByNameInCache( string targetName, string alarmName, out ResolvedNodeData cacheNodeInfo )
        {
            cacheNodeInfo = null;

            if ( ((object)_sysdef_root) != null &&
                 _targetAlarmList.ContainsKey(targetName))
            {
                var targetAlarmList = _targetAlarmList[targetName];

                if( targetAlarmList.ContainsKey(alarmName) )
                {
                    string alarmNodePath = targetAlarmList[alarmName];

                    // The alarm table holds node paths, and the node data itself lives only in
                    // _resolvedPaths, which LookupAlarm fills in the same step.
                    cacheNodeInfo = _resolvedPaths[alarmNodePath];
                    return true;
                }
            }

            return false;
        }

        private void AddResultToCache( string nodepath, ResolvedNodeData toCache )
        {
            if( ((object)_sysdef_root) != null )
            {
                // An alarm path already cached under a name spelled differently is replaced.
                _resolvedPaths[nodepath] = toCache;
            }
        }

        internal BaseNodeType ResolveNodeFromPath( string nodepath )
        {
            if( ((object)_sysdef_root) == null )
                return null;
            
            BaseNodeType resolved_node = null;

            // convert the node path into the subpaths to navigate
            string[] pathPieces = StringArrayToNodePathUtils.NodePathToStringArray(nodepath);

            // Searches the root first, then the target section, then the alias section, and the
            // first match wins, so a path found in the root hides the same path in the other two.
            if( !_sysdef_root.FindNode( pathPieces, out resolved_node ) &&
                !TargetSection.FindNode( pathPieces, out resolved_node ) && 
                !_alias_section.FindNode( pathPieces, out resolved_node) )
            {
                resolved_node = null;
            }
            
            return resolved_node;
        }

        internal ResolvedNodeData LookupNode( string nodepath )
        {
            if( ((object)_sysdef_root) == null )
                return null;

            ResolvedNodeData resolved_node = null;

            lock (_resolvedPathsLock)
            {
                // Check to see if already in cache
                if (!LookupInCache(nodepath, out resolved_node))
                {
                    // resolve the path
                    BaseNodeType found_node = null;
                    found_node = ResolveNodeFromPath(nodepath);

                    if( found_node == null )
                        return null;

                    // get the resolved node data
                    resolved_node = ResolvedNodeData.CreateInstance( found_node );

                    // store it off
                    AddResultToCache(nodepath, resolved_node);
                }
            }

            return resolved_node;
        }

        internal ResolvedNodeData LookupAlarm( string targetName, string alarmName )
        {
            if( ((object)_sysdef_root) == null )
                return null;

            ResolvedNodeData resolved_node = null;

            lock (_resolvedPathsLock)
            {
                // Check to see if already in cache
                if ( !LookupAlarmByNameInCache(targetName, alarmName, out resolved_node) )
                {
                    BaseNodeType target = FindTarget(targetName);

                    // An unknown target or an alarm that is not found gives null and caches nothing.
                    if (target != null)
                    {
                        // Keyed by the stored target name; the later Add uses targetName, which is
                        // equal because FindTarget matches names exactly.
                        if( !_targetAlarmList.ContainsKey(target.Name) )
                        {
                            _targetAlarmList.Add(target.Name, new Dictionary<string, string>());
                        }

                        // get the alarm configuration section
                        BaseNodeType alert_config = target.FindNodeMatchGUID("03D3B782-1485-13A6-56F58B35B6CBA484", false)[0];

                        BaseNodeType alarm_node;
                        if (alert_config.FindNode(StringArrayToNodePathUtils.NodePathToStringArray(alarmName), out alarm_node))
                        {
                            // get the resolved node data
                            resolved_node = ResolvedNodeData.CreateInstance(alarm_node);

                            // store it off
                            AddResultToCache(alarm_node.NodePath, resolved_node);
                            // The alarm is cached under the name the caller used, so later lookups
                            // with that name skip the tree search.
                            _targetAlarmList[targetName].Add(alarmName, alarm_node.NodePath);
                        }
                    }
                }
            }

            return resolved_node;
        }

        internal ResolvedNodeData LookupByFaultIndex( string targetName, int faultIndex )
        {
            lock (_faultIDLock)
            {
                return _faultID.Lookup(targetName, faultIndex);
            }
        }

        internal ResolvedNodeData LookupByDataIndex( string target, int dataIndex )
        {
            lock (_dataIndexLookupLock)
            {
                return _dataIndexLookup.Lookup(target, dataIndex);
            }
        }

        internal bool LookupChannelAlias( string channelPath, out string aliasName )
        {
            // The map is built lazily on first use and kept until the root changes.
            lock (_resolvedPathsLock)
            {
                if( _nodePathToAliasMap == null )
                {
                    _nodePathToAliasMap = new Dictionary<string, string>();

                    BaseNodeType[] aliases = AliasSection.FindNodeMatchGUID( "2c11e122-dad9-44da-989c-a66ff203fa31", true );
                    foreach( BaseNodeType a in aliases )
                    {
                        string channelPathRef;
                        a.GetDependentNodeValue( ResolvedNodeData.K_ALIAS_REF_PROP_ID, out channelPathRef );
                        // When several aliases refer to the same channel, only the first one found is
                        // kept.
                        if( !_nodePathToAliasMap.ContainsKey( channelPathRef ) )
                            _nodePathToAliasMap.Add( channelPathRef, a.NodePath );
                    }
                }

                // do look up
                return _nodePathToAliasMap.TryGetValue( channelPath, out aliasName );
            }
        }

        internal Error GetModelNames( string target, out String[] model_names )
        {
            // no configuration, no data...
            if( !_configurationDeployed )
            {
                model_names = new String[] { };
                return new Error( ErrorCode.NoSystemDefinitionAvailable );
            }

            return _model_data.GetModelNames( target, out model_names );
        }

        internal Error GetParameterNames( string target, out String[] parameter_names )
        {
            // no configuration, no data...
            if( !_configurationDeployed )
            {
                parameter_names = new String[] { };
                return new Error( ErrorCode.NoSystemDefinitionAvailable );
            }

            return _model_data.GetParameterNames( target, out parameter_names );
        }

        /// <summary>
        ///   Ask the lookup and data caching mechanism for the read information
        ///   needed to read a param value from the DataLog buffer.
        /// </summary>
        /// <param name="target">target to read a param from</param>
        /// <param name="param_expression">parameter name</param>
        /// <param name="data_offset">byte offset into the DataLog Value Buffer for this param's value</param>
        /// <param name="target_index">identifier for lookup and byte ordering information to
        ///   use when deciphering the value buffer. This is an index for the target slot</param>
        /// <param name="row_dims">(optional) Number of rows for the parameter at the data indices supplied</param>
        /// <param name="col_dims">(optional) Number of cols for the parameter at the data indices supplied</param>
        /// <returns>no error if found, otherwise appropriate bad news</returns>
        internal Error LookupParameterReadInfo( string target, string param_expression,
                                                out Int32 data_offset, out Int32 target_index,
                                                out Int32 row_dims, out Int32 col_dims )
        {
            // no configuration, no data...
            if( !_configurationDeployed )
            {
                // Every out value is -1 when there is no deployed configuration, so a caller that
                // ignores the error never gets a valid offset.
                data_offset = target_index = row_dims = col_dims = -1;
                return new Error( ErrorCode.NoSystemDefinitionAvailable );
            }

            // The cache method takes target_index before data_offset, the reverse of this method's
            // order; the arguments are passed by name to match.
            return _model_data.LookupParameterReadInfo(target, param_expression,
                                                       out target_index, out data_offset,
                                                       out row_dims, out col_dims );
        }

        internal Error GetModelExecutionData( string target, string model,
            out Int32 target_offset, out Int32 cmd_offset, out Int32 time_offset, out Int32 status_offset)
        {
            // no configuration, no data...
            if( !_configurationDeployed )
            {
                target_offset = cmd_offset = time_offset = status_offset = -1;
                return new Error( ErrorCode.NoSystemDefinitionAvailable );
            }

            return _model_data.GetModelExecutionData(target, model,
                        out target_offset, out cmd_offset, out time_offset, out status_offset);
        }

        internal Error GetModelPath( string target, string model, out string model_path )
        {
            // no configuration, no data...
            if( !_configurationDeployed )
            {
                model_path = String.Empty;
                return new Error( ErrorCode.NoSystemDefinitionAvailable );
            }

            return _model_data.GetModelPath( target, model, out model_path );
        }

        internal bool AssertTargetOnline( string target, out Error error )
        {
            // if no configuration
            if ( !ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed )
            {
                error = new Error(ErrorCode.NoSystemDefinitionAvailable);
                return false;
            }

            // should use default target
            if (target == String.Empty)
            {
                TargetType defaultTarget = ServerSystemDefinitionLookup.TheInstance.DefaultTarget;
                if (((object)defaultTarget) == null)
                {
                    error = new Error(ErrorCode.DistributedComponentCannotFindTarget);
                    return false;
                }

                target = defaultTarget.Name;
            }

            TargetState state;

            // invalid target
            if (!ServerSystemDefinitionLookup.TheInstance.TryGetTargetState(target, out state))
            {
                error = new Error(ErrorCode.DistributedComponentCannotFindTarget, target);
                return false;
            }

            // Stopped gets its own error; Reserved, Starting and Stopping all report not active.
            // Active, and any state not listed, falls through as online.
            switch (state)
            {
                case TargetState.Stopped:
                {
                    error = new Error(ErrorCode.DistributedComponentTargetIsStopped, target);
                    return false;
                }

                case TargetState.Reserved:
                case TargetState.Starting:
                case TargetState.Stopping:
                {
                    error = new Error(ErrorCode.DistributedComponentTargetIsNotActive, target);
                    return false;
                }
            }

            // if we made it here then no problems
            error = Error.NoError;
            return true;
        }
    }
}

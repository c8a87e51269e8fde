namespace NationalInstruments.VeriStand.ServerAPI
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using Data;
    using Contracts;
    using SystemStorage;
    using RealTimeSequenceDefinitionApi;
    using NationalInstruments.VeriStand.ClientAPI;
    using NationalInstruments.VeriStand.Compiler;
    #endregion

    /// <summary>
    /// This class is used to describe a set of services that should be available for the real-time target.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Service class.")]
    [SuppressMessage("ReSharper", "UnusedMember.Local", Justification = "Service class.")]
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local", Justification = "Singleton.")]
    [SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Local", Justification = "Service class.")]
    internal class ServerStimulusProfileSessionServices : ServiceServer<IStimulusProfileSessionServices>, IStimulusProfileSessionServices, IServiceStatusSubscription, IStimulusProfileSessionServiceCallbacks
    {
        /// <summary>
        /// Creates the singleton instance of this server.
        /// </summary>
        private class SingletonCreator
        {
            /// <summary>
            /// Explicit static constructor to tell C# compiler not to mark type as before field inits (thread-safe with no performance impact)
            /// </summary>
            static SingletonCreator()
            {
            }

            /// <summary>
            /// The single instance of the Server
            /// </summary>
            internal static readonly ServerStimulusProfileSessionServices theInstance = new ServerStimulusProfileSessionServices();
        }

        #region Fields and Properties

        /// <summary>
        /// Used to create a map of session ID's to their registered reflective memory session ID's
        /// </summary>
        private Dictionary<string, List<ulong>> _dataSessionTable;

        /// <summary>
        /// Prevents a default instance of the <see cref="ServerStimulusProfileSessionServices"/> class from being created.
        /// </summary>
        private ServerStimulusProfileSessionServices()
        {
            // Filled only by DeploySession and emptied only by UndeploySession. The entry for a
            // session lives as long as its reflective memory sessions are registered.
            _dataSessionTable = new Dictionary<string, List<ulong>>();
        }

        #region Singleton Instance

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        /// <remarks>Implemented as per http://msdn.microsoft.com/en-us/library/ff650316.aspx </remarks>
        public static ServerStimulusProfileSessionServices TheInstance
        {
            get
            {
                // The nested creator's static field is initialised by the runtime once, on first
                // access, which gives thread-safe lazy creation without explicit locking.
                return SingletonCreator.theInstance;
            }
        }
        #endregion

        #endregion
        #region Events
        /// <summary>
        /// Delegate for unpacking deployment archives.
        /// </summary>
        /// <param name="zipTargetPaths">the target paths of the packed files to unzip.</param>
        /// <returns>Error code</returns>
        private static Error UnzipPackageFiles(IEnumerable<String> zipTargetPaths)
        {
            var rtrn = Error.NoError;
            try
            {
                foreach (var zipTarget in zipTargetPaths)
                {
                    // Every listed zip must exist. A missing or unreadable one ends the whole loop
                    // with an error, and later zips are not extracted.
                    using (Package zip = Package.Open(zipTarget, FileMode.Open, FileAccess.Read))
                    {
                        foreach (PackagePart part in zip.GetParts())
                        {
                            // Part URIs use '/' and percent-escapes. They are converted to a local
                            // path and reduced to a bare file name, so every part is written flat
                            // beside its zip. Parts with the same file name overwrite one another,
                            // because File.Create truncates.
                            var filename = Path.GetFileName(Uri.UnescapeDataString(part.Uri.OriginalString.Replace('/', Path.DirectorySeparatorChar)));
                            var savePath = Path.Combine(Path.GetDirectoryName(zipTarget), filename);
                            using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream target = File.Create(savePath))
                                {
                                    source.CopyTo(target);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rtrn = new Error(e);
            }

            return rtrn;
        }

        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        private string GetRemoteFileDirectory(string path)
        {
            // The folder is named after the file without its extension. Example:
            // "C:\seq\Ramp.nivsseq" gives FileStore\Ramp.
            var folderName = Path.GetFileNameWithoutExtension(path);
            return Path.Combine(ServerIFileTransferServices.FileStore, folderName);
        }

        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        private string GetRemoteFilePath(string path)
        {
            // Example: "C:\seq\Ramp.nivsseq" gives FileStore\Ramp\Ramp.nivsseq.
            return Path.Combine(GetRemoteFileDirectory(path), Path.GetFileName(path));
        }

        private Error AssertSessionUnlocked(string session_id)
        {
            bool locked;
            // Only the locked flag is used here; the Error returned by IsSessionLocked is not
            // passed on. The flag stays false when no target reports the session.
            IsSessionLocked(session_id, out locked);
            if (locked)
            {
                return new Error(ErrorCode.StimulusProfileSessionIsLocked);
            }

            return Error.NoError;
        }

        /// <summary>
        /// Event to be triggered for native server to create data cache
        /// for passing session data from this service.
        /// </summary>
        /// <param name="target">the target to send the session data to.</param>
        /// <param name="session_data">contains the session data which is to be passed to the target.</param>
        /// <param name="session_id">session ID generated in this service</param>
        /// <returns>Error code</returns>
        public event DCreateSessionDataCache ECreateSessionDataCache;

        /// <summary>
        /// Event to be triggered for native server extension to compile the session
        /// </summary>
        /// <param name="session_id">ID of the session to deploy</param>
        /// <param name="sequence_name">actual name of sequence to deploy against target</param>
        /// <param name="session_data">description and hierarchy of sequences to deploy to the target.</param>
        /// <param name="parser">Parser output of sequence to deploy against target</param>
        /// <param name="data_sessions">Resulting list of reflective memory sessions.</param>
        /// <returns>Error code</returns>
        public event DDeploySequence EDeploySequence;

        /// <summary>
        /// Event to be triggered for native server extension to undeploy the session
        /// </summary>
        public event DUndeploySession EUndeploySession;

        /// <summary>
        /// Event to be triggered for native server to remove session data cache
        /// for passing session data from this service.
        /// </summary>
        /// <param name="target">the target to send the session data to.</param>
        /// <param name="session_id">session ID generated in this service</param>
        /// <returns>Error code</returns>
        public event DRemoveSessionDataCache ERemoveSessionDataCache;

        /// <summary>
        /// Event to be triggered for native server to get the information for for a stimulus profile session
        /// </summary>
        /// <param name="target">the target to send the session data to.</param>
        /// <param name="session_id">session ID generated in this service</param>
        /// <param name="session_data">contains the session data which is to be passed to the target.</param>
        /// <param name="found">flag as to whether the session was found on a given target</param>
        /// <returns>Error code</returns>
        public event DGetSessionData EGetSessionData;

        /// <summary>
        /// Event to be triggered for native server extension to get the return value of a sequence in a deployed stimulus profile session
        /// </summary>
        public event DGetSequenceValue EGetSequenceValue;

        /// <summary>
        /// Event to be triggered for native server extension to get the execution state of a sequence in a deployed stimulus profile session
        /// </summary>
        public event DGetSequenceState EGetSequenceState;

        /// <summary>
        /// Event to be triggered for native server extension to abort a sequence in a deployed stimulus profile session
        /// </summary>
        public event DAbortSequence EAbortSequence;

        /// <summary>
        /// Event to be triggered for native server extension to single step a sequence in a deployed stimulus profile session
        /// </summary>
        public event DSingleStepSequence ESingleStepSequence;

        /// <summary>
        /// Event to be triggered for native server extension to pause a sequence in a deployed stimulus profile session
        /// </summary>
        public event DPauseSequence EPauseSequence;

        /// <summary>
        /// Event to be triggered for native server extension to resume a sequence in a deployed stimulus profile session
        /// </summary>
        public event DRunSequence ERunSequence;

        /// <summary>
        /// Event to be triggered for native server extension to get the current iteration time of a deployed sequence in seconds
        /// </summary>
        public event DGetSequenceTime EGetSequenceTime;

        /// <summary>
        /// Event to be triggered for native server extension to abort a deployed stimulus profile session.
        /// </summary>
        public event DAbortSession EAbortSession;

        /// <summary>
        /// Event to be triggered for native server extension to stop a deployed stimulus profile session.
        /// </summary>
        public event DStopSession EStopSession;

        /// <summary>
        /// Event to be triggered for native server extension to resume a deployed stimulus profile session.
        /// </summary>
        public event DRunSession ERunSession;

        /// <summary>
        /// Event to be triggered for native server extension to lock a deployed stimulus profile session.
        /// </summary>
        public event DLockSession ELockSession;

        /// <summary>
        /// Event to be triggered for native server extension to unlock a deployed stimulus profile session.
        /// </summary>
        public event DUnlockSession EUnlockSession;

        /// <summary>
        /// Event to be triggered for native server extension to check if stimulus profile session is locked
        /// </summary>
        public event DIsSessionLocked EIsSessionLocked;

        /// <summary>
        /// Event to be triggered for native server extension to get all session ids currently deployed.
        /// </summary>
        public event DGetAllDeployedSessions EGetAllDeployedSessions;

        /// <summary>
        /// Event to be triggered for native server extension to pause a deployed stimulus profile session.
        /// </summary>
        public event DPauseSession EPauseSession;

        /// <summary>
        /// Event to be triggered for native server extension to single step a deployed stimulus profile session.
        /// </summary>
        public event DSingleStepSession ESingleStepSession;

        /// <summary>
        /// Event to be triggered for native server extension to stop a single sequence in a deployed stimulus profile session.
        /// </summary>
        public event DStopSequence EStopSequence;

        /// <summary>
        /// Event to be triggered for native server extension to unregister the reflective memory sessions of a stimulus profile session.
        /// </summary>
        public event DUnregisterDataSessions EUnregisterDataSessions;

        /// <summary>
        /// Event that is triggered when the native engine discovers a remote channel for which a reflective memory session needs to be registered.
        /// </summary>
        public event DRegisterDataSessionForChannel ERegisterDataSessionForChannel;
        #endregion

        #region Methods - Contract Implementation
        /// <summary>
        /// Required for overriding from ServiceServer
        /// </summary>
        /// <returns>Error code</returns>
        public Error StartService()
        {
            // The service is registered at the server location under this fixed name. Clients
            // locate it by that name.
            return RegisterService("StimulusProfileSessionServer", ServerServiceLocation.VeriStandServer);
        }
        
        /// <summary>
        /// Required for overriding from ServiceServer
        /// </summary>
        /// <returns>Error code</returns>
        public Error StopService()
        {
            return base.UnRegisterService();
        }

        /// <summary>
        /// This call is used by the client to deploy one or more sequenced compiled against the targets in the system definition.
        /// </summary>
        /// <param name="targets">Targets to execute this sequence on</param>
        /// <param name="session_data">This parameter contains all of the data to run this session.</param>
        /// <param name="auto_start">Set to true if the session should automatically start on deployment</param>
        /// <param name="session_id">Session ID for this session </param>
        /// <returns>
        /// Error Codes
        /// -228899 (SpecifiedTargetNotFound)
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error DeploySession(string[] targets, StimulusProfileSessionData session_data, bool auto_start, out string session_id)
        {
            // Starts as no error so that the per-target results below can be ORed into it.
            var error = Error.NoError;
            // Every operation requires a deployed system definition. Without one, nothing is
            // created and session_id is empty.
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                session_id = string.Empty;
                error = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return error;
            }

            // A new GUID per deployment keeps session IDs unique across calls. This matters
            // because the ID is the key in _dataSessionTable.
            session_id = Guid.NewGuid().ToString();

            if (ECreateSessionDataCache != null)
            {
                foreach (var target in targets)
                {
                    error |= ECreateSessionDataCache(target, session_data, session_id);
                }
            }
            else
            {
                // With no native handler attached, the call returns before any file is unzipped or
                // compiled. Nothing is left to clean up.
                return new Error(ErrorCode.NotYetImplemented);
            }

            if (error)
            {
                return error;
            }

            var session_ids = new List<ulong>();
            var unzipFilePaths = new HashSet<string>();

            if (session_data.Remote_Session)
            {
                // This query is lazy. It runs again each time it is enumerated, by the unzip and
                // by the loop below. Both runs give the same paths because SequenceCalls is not
                // changed in between. Example: a SequencePath ending in "Ramp.nivsseq" maps to
                // FileStore\Ramp\Ramp.zip.
                var zipTargetPaths =
                    from sequence in session_data.SequenceCalls
                    select Path.Combine(this.GetRemoteFileDirectory(sequence.SequencePath), Path.ChangeExtension(Path.GetFileName(sequence.SequencePath), ".zip"));
                error = UnzipPackageFiles(zipTargetPaths);
                // The zip paths are recorded even when unzipping failed, so the cleanup below also
                // removes folders that were partly extracted.
                foreach (var path in zipTargetPaths)
                {
                    unzipFilePaths.Add(path);
                }

                if (error)
                {
                    // On an unzip failure nothing has been compiled or registered yet. Removing
                    // the extracted folders is the only rollback needed.
                    this.CleanupFilesFromFileStore(unzipFilePaths);
                    return error;
                }
            }

            // Compile to the targets
            for (var sequenceIndex = 0; sequenceIndex < session_data.SequenceCalls.Length; sequenceIndex++)
            {
                ChannelInfoInterface channelInterface = null;
                try
                {
                    string sequencePath;
                    if (session_data.Remote_Session)
                    {
                        // A remote session's sequence files live in the file store, in a folder
                        // named after the sequence file, so the client path is mapped to that
                        // copy.
                        sequencePath = GetRemoteFilePath(session_data.SequenceCalls[sequenceIndex].SequencePath);
                        foreach (var paramAssignment in session_data.SequenceCalls[sequenceIndex].ParameterAssignments)
                        {
                            var importedArray = paramAssignment.ParameterValue as ImportedDoubleValueArray;
                            if (importedArray != null)
                            {
                                // This rewrites the parameter's FilePath in place on the caller's
                                // session_data. The rewritten path is also added to the cleanup
                                // set, so its folder is deleted after deployment.
                                importedArray.FilePath = this.GetRemoteFilePath(importedArray.FilePath);
                                unzipFilePaths.Add(importedArray.FilePath);
                            }
                        }
                    }
                    else
                    {
                        sequencePath = session_data.SequenceCalls[sequenceIndex].SequencePath;
                    }

                    channelInterface = new ChannelInfoInterface(this, session_data.SequenceCalls[sequenceIndex].Target);

                    var parser = new RealTimeSequenceDefinitionApi.Compiler(sequencePath, session_data.SequenceCalls[sequenceIndex].Debug, new Dictionary<string, RealTimeSequence>(), channelInterface, true);

                    foreach (var paramAssignment in session_data.SequenceCalls[sequenceIndex].ParameterAssignments)
                    {
                        var channelResource = paramAssignment.ParameterValue as SystemDefinitionChannelResource;
                        if (channelResource != null)
                        {
                            // Only channels that the compiled sequence itself resolved through
                            // GetChannelDataIndex count as referenced. That set is empty until the
                            // compiler above has run, so this check must stay after compilation.
                            if (!channelInterface.IsChannelReferenced(channelResource.Channel))
                            {
                                continue;
                            }
                            else
                            {
                                // A parse with no sequences has no parameter declarations to
                                // check.
                                if (parser.SequenceIndex.Length == 0)
                                {
                                    continue;
                                }

                                // Only the parameters of the first entry in SequenceIndex are
                                // matched against the assignment names.
                                var declaration = parser.SequenceIndex[0].Sequence.Variables.Parameters.Find<ParameterDeclaration>(x => x.Identifier == paramAssignment.ParameterName);
                                if (declaration == null)
                                {
                                    continue;
                                }
                                // A parameter that is mapped to a channel the sequence also
                                // references must be Double. Any other type aborts deployment of
                                // this sequence with a compile error.
                                if (declaration.DataType != DataType.Double)
                                {
                                    string compilerError = string.Format("The parameter {0} is mapped to the channel {1}, which is also referenced as a Channel Reference in the sequence hierarchy. This is only allowed if the parameter data type is Double.", paramAssignment.ParameterName, channelResource.Channel);
                                    throw new VeriStandException(ErrorCode.StimulusProfileSessionCompileError, compilerError);
                                }
                            }
                        }
                    }
                    
                    var newSessionIds = new ulong[0];
                    // The native side may create further reflective memory sessions during
                    // deployment. They are merged into the same list, so one unregister call
                    // covers all of them.
                    error = EDeploySequence(session_id, session_data.SequenceNames[sequenceIndex], session_data.SequenceCalls[sequenceIndex], parser, out newSessionIds);
                    session_ids.AddRange(newSessionIds);
                }
                catch (StimulusProfileCompilationException compilerError)
                {
                    // Compiler events are listed one per line under the sequence's file name, so
                    // the client sees every diagnostic in a single error.
                    var problemBuilder = new StringBuilder(100);
                    problemBuilder.AppendFormat("Error compiling the real-time sequence {0}\r\n\r\n", Path.GetFileName(session_data.SequenceCalls[sequenceIndex].SequencePath));
                    foreach (var compilerEvent in compilerError.Events)
                    {
                        problemBuilder.AppendFormat("{0}: {1}\r\n", compilerEvent.Code, compilerEvent.Message);
                    }
                    error = new Error(ErrorCode.StimulusProfileSessionCompileError, problemBuilder.ToString());
                }
                catch (VeriStandException veriStandException)
                {
                    // Covers failures from the channel interface as well, such as a missing
                    // target, a path that is not a channel, or a failed remote channel
                    // registration.
                    error = new Error(veriStandException);
                }
                catch (Exception exception)
                {
                    error = new Error(ErrorCode.StimulusProfileSessionCustomDeploymentError, exception.Message);
                }
                finally
                {
                    // The reflective memory sessions that channel lookups registered during
                    // compilation, also when compilation failed, are kept with this session and
                    // unregistered on undeploy.
                    if (channelInterface != null)
                    {
                        session_ids.AddRange(channelInterface.ReflectiveMemorySessions);
                    }
                }

                // Deployment stops at the first failing sequence. Sequences deployed earlier stay
                // in place until the undeploy below removes them.
                if (error)
                {
                    break;
                }
            }

            // The extracted files are removed whether deployment succeeded or failed. They are
            // only needed while compiling.
            if (session_data.Remote_Session)
            {
                this.CleanupFilesFromFileStore(unzipFilePaths);
            }

            // if sequences got deployed, save the info in the table.
            if (session_ids.Count > 0)
            {
                // The table entry is stored before the rollback below, so UndeploySession can find
                // and unregister the sessions of a partly deployed session. The key is a fresh
                // GUID, so Add does not meet a duplicate.
                _dataSessionTable.Add(session_id, session_ids);
            }

            if (error)
            {
                // Rollback uses the normal undeploy path. The returned session_id is cleared, so a
                // failed deployment never hands the caller a usable ID.
                this.UndeploySession(targets, session_id);
                session_id = string.Empty;
            }
            else if (auto_start)
            {
                error = this.RunSession(targets, session_id);
            }

            return error;
        }

        private void CleanupFilesFromFileStore(IEnumerable<string> filepaths)
        {
            // Each path is turned into its containing folder, and that whole folder is deleted
            // recursively. Several paths in the same folder delete it once, and later checks find
            // it gone.
            foreach (var deletingFolder in filepaths.Select(Path.GetDirectoryName))
            {
                if (Directory.Exists(deletingFolder))
                {
                    Directory.Delete(deletingFolder, true);
                }
            }
        }

        /// <summary>
        /// This call is used to un-deploy sequence(s) against the system definition targets. 
        /// </summary>
        /// <param name="targets">Targets to execute this sequence on</param>
        /// <param name="session_id">Session ID of session to be undeployed.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error UndeploySession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }

            // A locked session cannot be undeployed. This includes the rollback in DeploySession,
            // although a session that was just created there has not been locked.
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            // Undeploy, cache removal and unregistration are all attempted and their errors
            // combined. One failing step does not skip the others.
            rtrn |= EUndeploySession(targets, session_id);

            foreach (var target in targets)
            {
                rtrn |= ERemoveSessionDataCache(target, session_id);
            }

            List<ulong> sessionIds;
            if (_dataSessionTable.TryGetValue(session_id, out sessionIds))
            {
                rtrn |= EUnregisterDataSessions(sessionIds.ToArray());
                // The table entry is removed even if unregistration reported an error, so a repeat
                // undeploy does not unregister the same IDs again.
                _dataSessionTable.Remove(session_id);
            }

            // Clients are told about the undeploy only when every step succeeded.
            if (rtrn)
            {
                return rtrn;
            }

            NotifyOnSessionUndeploy(session_id);

            return rtrn;
        }

        /// <summary>
        /// This call is fired by the client to get information about a session
        /// </summary>
        /// <param name="session_id">Session ID to get data for.</param>
        /// <param name="session_data">the data for a session that is being requested</param>
        /// <param name="found">whether or not the session has been found on a target</param>
        /// <returns>
        /// Error Codes
        ///     -228899
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error GetSessionData(string session_id, out StimulusProfileSessionData session_data, out bool found)
        {
            var rtrn = Error.NoError;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                session_data = null;
                found = false;
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty,  Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }

            // This placeholder is what the caller gets if no target is asked. Each target's call
            // overwrites it, so when no target finds the session, the last target's output is
            // returned.
            session_data = new VeriStand.Contracts.StimulusProfileSessionData(string.Empty, new string[] { }, new SequenceCallInfoType[] { }, string.Empty, false);
            found = false;
            foreach (var target in ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames())
            {
                // Targets are asked in order, and the first one that finds the session wins.
                // Errors from targets asked earlier are still ORed into the result.
                rtrn |= EGetSessionData(target, session_id, out session_data, out found);
                if (found) 
                {
                    break;
                }
            }

            return rtrn;
        }

        /// <summary>
        /// This call is used to get the return value of a sequence that is deployed in a session.
        /// </summary>
        /// <param name="target">Target to get the sequence's return value from.</param>
        /// <param name="session_id">ID of the session which contains the sequence whose return value is to be read.</param>
        /// <param name="sequence_name">Name of the sequence for which we need the return value.</param>
        /// <param name="return_value">Return value of the sequence of interest.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error GetSequenceReturnValue(string target, string session_id, string sequence_name, out DataValue return_value)
        {
            var rtrn = Error.NoError;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                return_value = new VoidValue();
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty,  Properties.Resources.NotDeployedErrorMessage);
            }
            else
            {
                // return_value is preset so the out parameter is assigned on every path before the
                // native call.
                return_value = new VoidValue();
                rtrn = EGetSequenceValue(target, session_id, sequence_name, 0, 1, out return_value);
            }
            return rtrn;
        }

        /// <summary>
        /// This call is used to get the execution state of a sequence that is deployed in a session.
        /// </summary>
        /// <param name="target">Target to get the sequence's return value from.</param>
        /// <param name="session_id">ID of the session which contains the sequence whose return value is to be read.</param>
        /// <param name="sequence_name">Name of the sequence for which we need the return value.</param>
        /// <param name="sequence_state">Value of the sequence state of interest.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error GetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                sequence_state = 0;
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty,  Properties.Resources.NotDeployedErrorMessage);
            }
            else
            {
                sequence_state = 0;
                rtrn = EGetSequenceState(target, session_id, sequence_name, out sequence_state);
            }

            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to abort a sequence in a session. This sequence must already be deployed.
        /// </summary>
        /// <param name="target">Target to abort the sequence on.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be aborted.</param>
        /// <param name="sequence_name">Name of the sequence to be aborted.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error AbortSequence(string target, string session_id, string sequence_name)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }

            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = EAbortSequence(target, session_id, sequence_name);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to single step a sequence in a session. This sequence must already be deployed.
        /// </summary>
        /// <param name="target">Target to single step the sequence on.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be single stepped.</param>
        /// <param name="sequence_name">Name of the sequence to be single stepped.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error SingleStepSequence(string target, string session_id, string sequence_name)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = ESingleStepSequence(target, session_id, sequence_name);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to pause a sequence in a session. This sequence must already be deployed.
        /// </summary>
        /// <param name="target">Target to pause the sequence on.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be paused</param>
        /// <param name="sequence_name">Name of the sequence to be paused.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error PauseSequence(string target, string session_id, string sequence_name)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = EPauseSequence(target, session_id, sequence_name);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to resume a sequence in a session. This sequence must already be deployed.
        /// </summary>
        /// <param name="target">Target to run the sequence on.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be paused</param>
        /// <param name="sequence_name">Name of the sequence to be resumed.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error RunSequence(string target, string session_id, string sequence_name)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = ERunSequence(target, session_id, sequence_name);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to get the current iteration time of a sequence in a session, in seconds. This sequence must already be deployed.
        /// </summary>
        /// <param name="target">Target to get the sequence time from.</param>
        /// <param name="session_id">ID of the session which contains the sequence whose time is to be read.</param>
        /// <param name="sequence_name">Name of the sequence for wich we need the current iteration time.</param>
        /// <param name="time">The time of the sequence.</param>
        /// <returns>
        /// Error Codes
        /// -307651
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error GetSequenceTime(string target, string session_id, string sequence_name, out double time)
        {
            // NaN marks "no time available". It is returned when the configuration is missing or
            // the native call yields no values.
            time = Double.NaN;
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
            }
            else
            {
                var time_array = new double [] {};
                rtrn = EGetSequenceTime(target, session_id, sequence_name, out time_array);
                // Only the first element is used. An empty array yields NaN instead of an index
                // exception.
                time = (time_array.Length > 0) ? time_array[0] : Double.NaN;
            }
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to stop a sequence in a session.
        /// </summary>
        /// <param name="target">Target contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be stopped.</param>
        /// <param name="sequence_name">Name of the sequence to be stopped.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error StopSequence(string target, string session_id, string sequence_name)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = EStopSequence(target, session_id, sequence_name);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to abort a deployed session.
        /// </summary>
        /// <param name="targets">Targets contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be aborted.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error AbortSession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = EAbortSession(targets, session_id);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to stop a deployed session.
        /// </summary>
        /// <param name="targets">Targets contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be stopped.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error StopSession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = EStopSession(targets, session_id);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to resume a deployed session.
        /// </summary>
        /// <param name="targets">Targets contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be resumed.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error RunSession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }

            rtrn = ERunSession(targets, session_id);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to pause a deployed session.
        /// </summary>
        /// <param name="targets">Targets contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be paused.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error PauseSession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }
            
            rtrn = EPauseSession(targets, session_id);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to single step a deployed session.
        /// </summary>
        /// <param name="targets">Targets contained in the session.</param>
        /// <param name="session_id">ID of the session which contains the sequence to be single stepped.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error SingleStepSession(string[] targets, string session_id)
        {
            Error rtrn;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            
            rtrn = AssertSessionUnlocked(session_id);
            if (rtrn)
            {
                return rtrn;
            }
            
            rtrn = ESingleStepSession(targets, session_id);
            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to lock a deployed session.
        /// </summary>
        /// <param name="session_id">ID of the session to lock.</param>
        /// <param name="old_password">Previous session lock password.</param>
        /// <param name="new_password">Desired session lock password.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        public Error LockSession(string session_id, string old_password, string new_password)
        {
            var rtrn = Error.NoError;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }

            // The lock request goes to every active target, not only the ones hosting the session.
            // Each target's error is ORed into the result.
            foreach (var target in ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames())
            {
                rtrn |= ELockSession(target, session_id, old_password, new_password);
            }

            return rtrn;
        }

        /// <summary>
        /// This call is used by the client to unlock a deployed session.
        /// </summary>
        /// <param name="session_id">ID of the session to unlock.</param>
        /// <param name="password">Session's password.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        public Error UnlockSession(string session_id, string password)
        {
            var rtrn = Error.NoError;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }

            // Like locking, the unlock is sent to every active target and the errors are combined.
            foreach (var target in ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames())
            {
                rtrn |= EUnlockSession(target, session_id, password);
            }

            return rtrn;
        }

        /// <summary>
        /// Gets whether or not a session is locked.
        /// </summary>
        /// <param name="session_id">ID of the session.</param>
        /// <param name="locked">Whether or not the session is locked.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        [SuppressMessage("ReSharper", "ConvertMethodToExpressionBody", Justification = "Part of API")]
        public Error IsSessionLocked(string session_id, out bool locked)
        {
            // Preset so that callers see "unlocked" when the configuration is missing or no target
            // knows the session.
            locked = false;
            // there is no deployed session for audit mode. So we need to check if session was found on targets first.
            bool session_found = false;
            var rtrn = Error.NoError;
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                 rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                 return rtrn;
            }

            foreach (var target in ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames())
            {
                // Each call overwrites locked. The value kept is from the first target that found
                // the session, or from the last target asked if none did.
                rtrn |= EIsSessionLocked(target, session_id, out locked, out session_found);
                if (session_found)
                {
                    break;
                }
            }

            return rtrn;
        }

        /// <summary>
        /// Gets all the deployed session IDs
        /// </summary>
        /// <param name="session_ids">Deployed session IDs</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        public Error GetAllDeployedSessions(out string[] session_ids)
        {
            var rtrn = Error.NoError;
            session_ids = new string[] { };
            var deployed_session_ids = new List<string>();
            if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                rtrn = new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
                return rtrn;
            }
            else if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                foreach (var target in ServerSystemDefinitionLookup.TheInstance.ActiveTargetNames())
                {
                    // Reset before each call, so a target that assigns nothing does not add the
                    // previous target's IDs again.
                    session_ids = new string[] { };
                    rtrn |= EGetAllDeployedSessions(target, out session_ids);
                    deployed_session_ids.AddRange(session_ids);
                }
                // A session deployed to several targets is reported by each of them. Distinct
                // leaves one entry per session ID.
                session_ids = deployed_session_ids.Distinct().ToArray();
            }

            return rtrn;
        }

        /// <summary>
        /// Gets the target that owns the specified channel is hosted.
        /// </summary>
        /// <param name="channel">The absolute channel path.</param>
        /// <param name="target">The name of the target that owns the specified channel.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        public Error GetOwningTarget(string channel, out string target)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                var channelNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(channel);
                if(channelNode == null)
                {
                    target = string.Empty;
                    // An unknown path and a node that is not a channel are reported as different
                    // error codes.
                    return new Error(ErrorCode.SpecifiedChannelNotFound, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "channel", channel));
                }

                if (channelNode.ChannelMetaData == null)
                {
                    target = string.Empty;
                    return new Error(ErrorCode.SpecifiedPathIsNotAChannel, channel, string.Format(CultureInfo.CurrentCulture, Properties.Resources.NotAChannelErrorMessage, channel));
                }

                // The owning target comes from the channel's metadata, not from the path text.
                target = channelNode.ChannelMetaData.m_targetIndexName;
                return Error.NoError;
            }
            else
            {
                target = string.Empty;
                return new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
            }
        }

        /// <summary>
        /// Gets the default target.
        /// </summary>
        /// <param name="target">The name of the default target.</param>
        /// <returns>
        /// Error Code
        /// n/a
        /// </returns>
        public Error GetDefaultTarget(out string target)
        {
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                // DefaultTarget is read only after confirming that a configuration is deployed.
                target = ServerSystemDefinitionLookup.TheInstance.DefaultTarget.Name;
                return Error.NoError;
            }
            else
            {
                target = string.Empty;
                return new Error(ErrorCode.NoDeployedConfiguration, string.Empty, Properties.Resources.NotDeployedErrorMessage);
            }
        }
        #endregion

        #region Methods - Callback Implementation
        /// <summary>
        /// Clients are notified when there is a change in the execution state of sequences in a deployed session.
        /// </summary>
        /// <param name="session_id">ID of session on which the sequence state change occurred</param>
        /// <param name="sequence_name">Name of sequence on which state has changed</param>
        /// <param name="state">New state of the sequence</param>
        /// <param name="aborted">Flag that reports if sequence has been aborted</param>
        public void NotifyOnSequenceStateChange(string session_id, string sequence_name, byte state, bool aborted)
        {
            // Callbacks is locked for the whole broadcast, so the set of subscribers cannot change
            // while it is being enumerated.
            lock (Callbacks)
            {
                foreach (var kvp in Callbacks)
                {
                    // A failure in one client's callback is swallowed, so the remaining
                    // subscribers are still notified.
                    try
                    {
                        // Subscribers that do not implement the status callback interface are
                        // skipped silently.
                        var thisCallback = kvp.Value as IStimulusProfileSessionServiceStatusCallback;
                        if (thisCallback != null)
                        {
                            thisCallback.OnSequenceStateChange(session_id, sequence_name, state, aborted);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Clients are notified when a sequence in a deployed session has completed execution.
        /// </summary>
        /// <param name="session_id">ID of the session on which the sequence completed</param>
        /// <param name="sequence_name">Name of the sequence on which the completion has occurred</param>
        /// <param name="return_value">return value of the sequence</param>
        /// <param name="aborted">Flag that indicates if the sequence was aborted</param>
        /// <param name="error_code">number indicating error that may have interrupted execution of the sequence</param>
        /// <param name="error_source">name of the sequence where the error occurred</param>
        public void NotifyOnSequenceComplete(string session_id, string sequence_name, DataValue return_value, bool aborted, int error_code, string error_source)
        {
            // Same locking and per-client isolation as the state-change broadcast.
            lock (Callbacks)
            {
                foreach (var kvp in Callbacks)
                {
                    try
                    {
                        var thisCallback = kvp.Value as IStimulusProfileSessionServiceStatusCallback;
                        if (thisCallback != null)
                        {
                            thisCallback.OnSequenceComplete(session_id, sequence_name, return_value, aborted, error_code, error_source);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Clients are notified when a session has been undeployed, so that they know that even if a fault has been seen by an active call, it was caused by an undeployment.
        /// </summary>
        /// <param name="session_id">Session ID of the session that was undeployed</param>
        public void NotifyOnSessionUndeploy(string session_id)
        {
            // Same locking and per-client isolation as the other broadcasts.
            lock (Callbacks)
            {
                foreach (var kvp in Callbacks)
                {
                    try
                    {
                        var thisCallback = kvp.Value as IStimulusProfileSessionServiceStatusCallback;
                        if (thisCallback != null)
                        {
                            thisCallback.OnSessionUndeploy(session_id);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        #endregion

        internal Error GetDataIndexForRemoteChannel(TargetType target, ChannelType channel, out ulong sessionId, out int dataIndex)
        {
            // The sentinels UInt64.MaxValue and -1 are what callers get when no handler is
            // attached.
            sessionId = UInt64.MaxValue;
            dataIndex = -1;

            var rtrn = Error.NoError;
            // if ERegisterDataSessionForChannel is null, return an error.
            var handler = ERegisterDataSessionForChannel;
            if (handler != null)
            {
                rtrn = handler(target, channel, out sessionId, out dataIndex);
            }
            else
            {
                // The event's name is used as the error detail, so the missing native handler can
                // be identified.
                rtrn = new Error(ErrorCode.UnableToSendIPCRequest, "ERegisterDataSessionForChannel");
            }

            return rtrn;
        }

        #region Compiler Implementation for Native Services
        /// <summary>
        /// Implementation of IGetChannelInfo.
        /// </summary>
        private class ChannelInfoInterface : IGetChannelInfo
        {
            private List<ulong> _reflectiveMemorySessions;
            private TargetType _target;
            private ServerStimulusProfileSessionServices _service;
            private HashSet<string> _referencedChannels;

            /// <summary>
            /// Initializes a new instance of the <see cref="ChannelInfoInterface"/> class.
            /// </summary>
            /// <param name="service">Instance of the stimulus profile session server that's compiling a session.</param>
            /// <param name="executionTarget">The name of the target on which the caller's sequences will run.</param>
            /// <exception cref="VeriStandException">1) There is no deployed configuration (NoDeployedConfiguration).
            /// 2) The execution target was not found in the configuration.</exception>
            public ChannelInfoInterface(ServerStimulusProfileSessionServices service, string executionTarget)
            {
                // This throws instead of returning an Error. DeploySession catches
                // VeriStandException and turns it into the returned error.
                if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
                {
                    throw new VeriStandException(new Error(ErrorCode.NoDeployedConfiguration));
                }

                _service = service;
                _reflectiveMemorySessions = new List<ulong>();
                // The name must resolve to a TargetType; any other node type counts as not found.
                _target = ServerSystemDefinitionLookup.TheInstance.FindTarget(executionTarget) as TargetType;
                if (_target == null)
                {
                    throw new VeriStandException(new Error(ErrorCode.TargetNotFound, executionTarget));
                }
                // Filled by GetChannelDataIndex. It records which channels this compilation
                // actually resolved, and IsChannelReferenced reads it.
                _referencedChannels = new HashSet<string>();
            }

            /// <summary>
            /// Returns all reflective memory sessions that were created during the lifetime of this object.
            /// </summary>
            public List<ulong> ReflectiveMemorySessions
            {
                get
                {
                    return _reflectiveMemorySessions;
                }
            }

            /// <summary>
            /// Determines if the specified channel exists
            /// </summary>
            /// <param name="channelPath">The absolute path to the channel</param>
            /// <returns>bool True if the specified channel exists; otherwise, false.</returns>
            public bool DoesChannelExist(string channelPath)
            {
                var channelNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelPath);
                return channelNode != null && channelNode.ChannelMetaData != null;
            }

            /// <summary>
            /// Determines if the specified channel is faultable
            /// </summary>
            /// <param name="channelPath">The absolute path of the channel</param>
            /// <returns>bool True if the specified channel is faultable, otherwise, false.</returns>
            public bool IsChannelFaultable(string channelPath)
            {
                // A channel counts as faultable only if it is relative to the execution target and
                // has a non-negative fault offset.
                return GetChannelFaultIndex(channelPath) >= 0;
            }

            /// <summary>
            /// Gets the data index of the specified channel.
            /// </summary>
            /// <param name="channelPath">The absolute path of the channel.</param>
            /// <returns>The offset of the channel.</returns>
            public int GetChannelDataIndex(string channelPath)
            {
                var chanMetaData = GetChannelMetaData(channelPath);
                // A negative offset means the channel is not in this target's local data. It is
                // then resolved through a reflective memory session registered with the native
                // server.
                int result = ChannelLookupUtils.GetChannelDataOffset(_target, chanMetaData.m_channelNode);
                if(result < 0)
                {
                    result = GetDataIndexForRemoteChannel(chanMetaData.m_channelNode);
                }
                // The node path is recorded only after a successful lookup. A throwing remote
                // registration leaves the channel unrecorded.
                _referencedChannels.Add(chanMetaData.m_channelNode.NodePath);
                return result;
            }

            /// <summary>
            /// Gets the fault index of the specified channel.
            /// </summary>
            /// <param name="channelPath">The absolute path of the channel.</param>
            /// <returns>The offset of the channel, or -1 if it is not faultable.</returns>
            public int GetChannelFaultIndex(string channelPath)
            {
                var chanMetaData = GetChannelMetaData(channelPath);
                // Fault indices are given only for channels relative to the execution target.
                // Channels on other targets get -1 regardless of their stored offset.
                if (chanMetaData.m_channelNode.IsNodeRelative(_target))
                {
                    return chanMetaData.m_faultOffset;
                }
                else
                {
                    return -1;
                }
            }

            /// <summary>
            /// Determines whether the specified channel is writable.
            /// </summary>
            /// <param name="channelPath">The channel path.</param>
            /// <returns>
            ///   <c>true</c> if the specified channel is writable; otherwise, <c>false</c>.
            /// </returns>
            public bool IsChannelWritable(string channelPath)
            {
                var chanMetaData = GetChannelMetaData(channelPath);
                // Writes are allowed only to channels relative to the execution target, even when
                // the channel itself is writable.
                return chanMetaData.m_channelNode.IsNodeRelative(_target) && chanMetaData.m_iswritable;
            }

            /// <summary>
            /// Determines if the specified channel is of the given type.
            /// </summary>
            /// <param name="channelPath">The channel path.</param>
            /// <param name="type">The type to check channel against.</param>
            /// <returns>True if the channel is of the specified type; otherwise, false.</returns>
            /// <exception cref="NotImplementedException">if type is not Scalar or Vector</exception>
            public bool IsChannelOfType(string channelPath, ChannelSizeType type)
            {
                var chanMetaData = GetChannelMetaData(channelPath);
                var rowDimension = chanMetaData.m_rowDim;
                var columnDimension = chanMetaData.m_colDim;

                switch (type)
                {
                    case ChannelSizeType.Scalar:
                        // Example: a 1x1 channel is scalar; 1x4 is not.
                        return columnDimension == 1 && rowDimension == 1;

                    case ChannelSizeType.Vector:
                        // Exactly one dimension must be 1 and the other greater than 1. Example:
                        // 1x5 or 5x1 is a vector, while 1x1 and 2x3 are not.
                        return (columnDimension == 1 || rowDimension == 1) && (columnDimension > 1 || rowDimension > 1);

                    default:
                        // Only Scalar and Vector are supported; any other size type throws.
                        throw new NotImplementedException("Unsupported channel type: " + type.ToString());
                }
            }

            /// <summary>
            /// Returns the number of bytes for the vector of the specified channel.
            /// </summary>
            /// <param name="channelPath">The absolute path of the referenced channel</param>
            /// <returns>An int containing the number of bytes</returns>
            public int GetVectorChannelSize(string channelPath)
            {
                var chanMetaData = GetChannelMetaData(channelPath);
                // Each element is a double of 8 bytes. Example: a 1x8 channel gives 1*8*8 = 64
                // bytes.
                return chanMetaData.m_rowDim * chanMetaData.m_colDim * sizeof(double);
            }

            /// <summary>
            /// Determines if the specified channel is referenced by any sequences in the current session.
            /// </summary>
            /// <param name="channelPath">The absolute path of the channel.</param>
            /// <returns>True if the channel is referenced by any sequences</returns>
            public bool IsChannelReferenced(string channelPath)
            {
                // An unknown path or a non-channel node throws VeriStandException here instead of
                // returning false. In DeploySession that fails the sequence's deployment.
                var resolvedChannel = GetChannelMetaData(channelPath);

                return resolvedChannel != null && _referencedChannels.Contains(resolvedChannel.m_channelNode.NodePath);
            }

            private int GetDataIndexForRemoteChannel(ChannelType channel)
            {
                ulong sessionId;
                int dataIndex;
                var error = _service.GetDataIndexForRemoteChannel(_target, channel, out sessionId, out dataIndex);
                if (error)
                {
                    // A failed registration is thrown, so it stops compilation of the current
                    // sequence. DeploySession reports it as that sequence's error.
                    throw new VeriStandException(error);
                }

                // The session ID is kept only after a successful registration, so it can be
                // unregistered when the session is undeployed.
                _reflectiveMemorySessions.Add(sessionId);
                return dataIndex;
            }

            /// <summary>
            /// Retrieves information about the specified channel
            /// </summary>
            /// <param name="channelPath">The absolute path to the channel</param>
            /// <returns>A <see cref="ResolvedChannelMetaData"/> instance containing information about the specified channel</returns>
            /// <exception cref="VeriStandException">if channelPath does not specify a channel</exception>
            internal static ResolvedChannelMetaData GetChannelMetaData(string channelPath)
            {
                var resolvedNode = ServerSystemDefinitionLookup.TheInstance.LookupNode(channelPath);
                // A node counts as a channel only when it carries channel metadata. Other nodes
                // throw SpecifiedPathIsNotAChannel.
                if (resolvedNode != null && resolvedNode.ChannelMetaData != null)
                {
                    return resolvedNode.ChannelMetaData;
                }

                throw new VeriStandException(new Error(ErrorCode.SpecifiedPathIsNotAChannel, channelPath));
            }    
        }
        #endregion
    }
}

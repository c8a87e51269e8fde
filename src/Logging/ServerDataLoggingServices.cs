using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Contracts.Logging;
using NationalInstruments.VeriStand.ServerAPI.Implementation.Utility;
using NationalInstruments.VeriStand.ServerAPI.Properties;

namespace NationalInstruments.VeriStand.ServerAPI.Logging
{
   /// <summary>
   /// Per-session state kept in the server's session table. Only the file map has its own lock;
   /// every other field is read and written by callers that hold the server's _sessionTableLock.
   /// </summary>
   internal class LogSessionData
   {
      private string name;
      private string currentFile;
      private DataLoggingSessionState state;

      private HashSet<string> completedFiles;
      private DataLoggingSpecification logSpecification;
      private Error lastError;

      private Dictionary<string, string> fileMap;
      private object fileMapLock;

      internal LogSessionData(string name, DataLoggingSpecification logSpecification)
      {
         this.name = name;
         this.logSpecification = logSpecification;

         this.currentFile = string.Empty;
         // A new session reports Error until a SetSessionState callback supplies another state.
         this.state = DataLoggingSessionState.Error;

         this.completedFiles = new HashSet<string>();
         this.lastError = null;

         this.fileMap = new Dictionary<string, string>();
         this.fileMapLock = new object();
      }

      internal string Name { get { return this.name; } }
      internal DataLoggingSpecification LogSpecification { get { return this.logSpecification; } }

      internal string CurrentFile
      {
         get { return this.currentFile; }
         set
         {
            if (value != this.currentFile)
            {
               this.currentFile = value;
            }
         }
      }
      internal DataLoggingSessionState State
      {
         get { return this.state; }
         set
         {
            if (value != this.state)
            {
               this.state = value;
            }
         }
      }
      /// <summary>
      /// Returns a copy, so callers cannot change the stored set. Order is not defined, and a path
      /// added twice appears once.
      /// </summary>
      internal string[] CompletedLogFiles
      {
         get
         {
            var set = new string[this.completedFiles.Count];
            this.completedFiles.CopyTo(set);
            return set;
         }
      }
      internal Error LastError
      {
         // Never null; when no error has been recorded, this is NoError.
         get { return this.lastError ?? Error.NoError; }
      }

      internal void AddCompletedLogFile(string logFilePath)
      {
         this.completedFiles.Add(logFilePath);
      }
      /// <summary>
      /// Only an error whose IsError is set replaces the stored one. Null or a non-error leaves the
      /// previous error in place and returns false, so the caller sends no notification. A stored
      /// error is never cleared.
      /// </summary>
      internal bool SetLastError(Error error)
      {
         if (error != null && error.IsError)
         {
            this.lastError = error;
            return true;
         }
         return false;
      }
      /// <summary>
      /// Dictionary.Add throws on a duplicate name, so callers check HasFileMap first; the first
      /// path recorded for a name is kept.
      /// </summary>
      internal void AddFileMap(string fileName, string filePath)
      {
         lock(this.fileMapLock)
         {
            this.fileMap.Add(fileName, filePath);
         }
      }
      /// <summary>
      /// On a miss, TryGetValue leaves filePath null, not the empty string set above.
      /// </summary>
      internal bool GetFileMap(string fileName, out string filePath)
      {
         filePath = string.Empty;
         lock (this.fileMapLock)
         {
            return this.fileMap.TryGetValue(fileName, out filePath);
         }
      }
      internal bool HasFileMap(string fileName)
      {
         lock (this.fileMapLock)
         {
            return this.fileMap.ContainsKey(fileName);
         }
      }
   }

   /// <summary>
   /// Singleton data logging server. Sessions are keyed by name. The Notify methods lock Callbacks
   /// and are called while _sessionTableLock is held, so code holding Callbacks must not then take
   /// _sessionTableLock.
   /// </summary>
   internal class ServerDataLoggingServices : ServiceServer<IDataLoggingServices>, IDataLoggingServices, IDataLoggingServiceCallbacks
   {
      private Dictionary<string, LogSessionData> _sessionTable;
      private object _sessionTableLock;

      private ServerDataLoggingServices()
      {
         _sessionTable = new Dictionary<string, LogSessionData>();
         _sessionTableLock = new object();
      }


      /// <summary>
      /// The nested class's static initializer creates the one instance once, even when several
      /// threads touch Instance first.
      /// </summary>
      public static ServerDataLoggingServices Instance { get { return SingletonCreator.Instance; } }

      /// <summary>
      /// Sends a stop notification for every session and then drops them all. The stop handler is
      /// not called and temporary files are not deleted here.
      /// </summary>
      public void ClearSessionTable()
      {
         lock (_sessionTableLock)
         {
            foreach (var sessionDataPair in _sessionTable)
               NotifyDataLoggingSessionStop(sessionDataPair.Key, CheckForTemporaryLogFiles(sessionDataPair.Value.CompletedLogFiles, sessionDataPair.Value));

            _sessionTable.Clear();
         }
      }

      /// <summary>
      /// Handles the EStartDataLoggingSession event.
      /// </summary>
      public event DStartDataLoggingSession EStartDataLoggingSession;

      /// <summary>
      /// Handles the EStopDataLoggingSession event.
      /// </summary>
      public event DStopDataLoggingSession EStopDataLoggingSession;

      /// <summary>
      /// Start a data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.  This name is used to identify the session when it is stopped or queried.</param>
      /// <param name="dataLoggingSpecification">Data logging specification.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error StartDataLoggingSession(string sessionName, DataLoggingSpecification dataLoggingSpecification)
      {
         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         // The session is added before the start handler runs. The server-to-server callbacks
         // ignore names that are not in the table, so they can only record files, state and errors
         // for a session that is already present.
         lock (_sessionTableLock)
         {
            if (_sessionTable.ContainsKey(sessionName))
               return new Error(ErrorCode.DataLoggingSessionExistsError, sessionName);

            _sessionTable[sessionName] = new LogSessionData(sessionName, dataLoggingSpecification);
         }

         if (EStartDataLoggingSession != null)
         {
            var error = EStartDataLoggingSession(sessionName);
            // Subscribers get the start notification even when the handler failed. In that case a
            // stop notification follows, and StopDataLoggingSession with clearSession set removes
            // the entry and deletes any temporary files.
            NotifyDataLoggingSessionStart(sessionName);

            // only stop the session if there is an error during the Start.
            if (error)
            {
               string[] logFilePath;
               StopDataLoggingSession(sessionName, true, out logFilePath);
            }
            return error;
         }
         else
         {
            return new Error(ErrorCode.FunctionNotRegisteredError, "EStartDataLoggingSession");
         }
      }

      /// <summary>
      /// Start a data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.  This name is used to identify the session when it is stopped or queried.</param>
      /// <param name="dataLoggingSpecification">Data logging specification.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error StartDataLoggingSession(string sessionName, byte [] dataLoggingSpecification)
      {
         DataLoggingSpecification spec = null;
         // The binder reads the specification's own types only; bytes holding any other type give
         // the deserialization error below.
         BinaryFormatter formatter = new BinaryFormatter { Binder = new SpecificationBinder(typeof(DataLoggingSpecification)) };
         using (MemoryStream memStream = new MemoryStream(dataLoggingSpecification))
         {
            memStream.Position = 0L;
            try
            {
               // A payload whose root object is not a DataLoggingSpecification yields null from
               // the cast. A SerializationException is also turned into null, so both report the
               // same error. Other exceptions propagate.
               spec = formatter.Deserialize(memStream) as DataLoggingSpecification;
            }
            catch (SerializationException)
            {
               spec = null;
            }
         }

         if (spec == null)
            return new Error(ErrorCode.UnknownCoreError, "Data logging spec deserialization error");

         return StartDataLoggingSession(sessionName, spec);
      }

      /// <summary>
      /// Stops a data logging session that was previously started with StartDataLoggingSession.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="clearSession">Clear the session.</param>
      /// <param name="logFilePaths">List of log file paths.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths)
      {
         // Set first so that every early return hands back a non-null array.
         logFilePaths = new string[0];

         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         // This lock is released before the stop handler runs, so callbacks from other threads,
         // such as AddCompletedLogFile, are not blocked while it runs.
         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);
         }

         Error stopError;
         if (EStopDataLoggingSession != null)
         {
            stopError = EStopDataLoggingSession(sessionName);
         }
         else
         {
            return new Error(ErrorCode.FunctionNotRegisteredError, "EStopDataLoggingSession");
         }

         lock (_sessionTableLock)
         {
            // The session may have been cleared by another caller while the stop handler ran.
            LogSessionData sessionData;
            if (!_sessionTable.TryGetValue(sessionName, out sessionData))
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);

            // Read after the stop handler returns, so files it closed during the stop are
            // included. For sessions with temporary files, callers receive file names only.
            logFilePaths = sessionData.CompletedLogFiles;
            logFilePaths = CheckForTemporaryLogFiles(logFilePaths, sessionData);
            NotifyDataLoggingSessionStop(sessionName, logFilePaths);
         }

         // ClearDataLoggingSession takes the lock again and checks the session on its own. Its
         // result is not returned; the caller gets the stop handler's error.
         if (clearSession)
         {
            ClearDataLoggingSession(sessionName);
         }

         return stopError;
      }

      /// <summary>
      /// Clears a logging session and deletes any temporary TDMS files.
      /// </summary>
      /// <param name="sessionName">The session name of the session to be cleared.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error ClearDataLoggingSession(string sessionName)
      {
         var logFilePaths = new string[0];

         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         LogSessionData sessionData;
         lock (_sessionTableLock)
         {
            // The entry is removed under the lock, but the files are deleted after it is released,
            // so a slow disk does not hold up other sessions.
            if (_sessionTable.TryGetValue(sessionName, out sessionData))
            {
               logFilePaths = _sessionTable[sessionName].CompletedLogFiles;
               _sessionTable.Remove(sessionName);
            }
            else
            {
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);
            }
         }

         // Files are deleted only for sessions that create temporary log files. CompletedLogFiles
         // holds full paths here, because the reduction to file names is applied only when paths
         // are handed out.
         if (sessionData != null && sessionData.LogSpecification != null && sessionData.LogSpecification.CreateTemporaryLogFiles)
         {
            try
            {
               // Each log file is deleted first, then its index file; for example C:\logs\run.tdms
               // is followed by C:\logs\run.tdms_index. File.Delete ignores a missing file. The
               // first exception stops the remaining deletions and is returned, and the session is
               // already gone.
               logFilePaths.ToList().ForEach(File.Delete);
               logFilePaths.Select(x => Path.ChangeExtension(x, ".tdms_index")).ToList().ForEach(File.Delete);
            }
            catch (Exception e)
            {
               var deleteError = new Error(e);
               return deleteError;
            }
         }

         return Error.NoError;
      }

      /// <summary>
      /// Gets the file path for the specific log file in the session.
      /// </summary>
      /// <param name="sessionName">The target session name.</param>
      /// <param name="logFileName">Log file name.</param>
      /// <param name="logFilePath">Output path to the specific log file.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetLogFilePath(string sessionName, string logFileName, out string logFilePath)
      {
         var error = Error.NoError;
         logFilePath = string.Empty;
         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         lock (_sessionTableLock)
         {
            LogSessionData sessionData;
            // File names resolve only if CheckForTemporaryLogFiles has handed them out before;
            // that is where the map entries are created. An unknown session and an unknown name
            // share one error code and differ only in the message.
            if (_sessionTable.TryGetValue(sessionName, out sessionData))
            {
               if (!sessionData.GetFileMap(logFileName, out logFilePath))
                  return new Error(ErrorCode.LogFileDoesNotExistError, string.Format(CultureInfo.CurrentCulture, Resources.InvalidLogFileName, logFileName));
            }
            else
            {
               return new Error(ErrorCode.LogFileDoesNotExistError, string.Format(CultureInfo.CurrentCulture, Resources.InvalidSession, sessionName));
            }
         }
         return error;
      }


      /// <summary>
      /// Gets the names of the data logging sessions that are currently registered with the data logging server.
      /// </summary>
      /// <param name="sessionNames">List of data logging session names.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetAllDataLoggingSessionsNames(out string[] sessionNames)
      {
         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
         {
            sessionNames = new string[0];
            return new Error(ErrorCode.NotDeployedError);
         }

         lock (_sessionTableLock)
         {
            // Copied under the lock, so the result is a snapshot that later starts and stops do
            // not change.
            sessionNames = new string[_sessionTable.Count];
            _sessionTable.Keys.CopyTo(sessionNames, 0);
         }
         return Error.NoError;
      }

      /// <summary>
      /// Gets the current log file path, size and start time for the specified data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePath">Log file path.  This is empty if no file is created by the session.</param>
      /// <param name="size">Current file size (in bytes) of the log file.</param>
      /// <param name="startTime">Time the log file was first created.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime)
      {
         // These defaults are returned when the session has no current file or the file is
         // missing.
         logFilePath = string.Empty;
         size = 0;
         startTime = new DateTime(1904, 1, 1);

         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);

            var sessionData = _sessionTable[sessionName];

            logFilePath = sessionData.CurrentFile;
            if (!string.IsNullOrEmpty(logFilePath))
            {
               // Size and creation time are read from the full path before it may be reduced to a
               // bare file name below. CreationTime is local time.
               var fInfo = new FileInfo(logFilePath);

               // IF the file doesn't exist, just return the default values.
               if (fInfo.Exists)
               {
                  size = fInfo.Length;
                  startTime = fInfo.CreationTime;
               }
            }

            // For sessions with temporary files, only the file name is reported, and it is added
            // to the file map so GetLogFilePath can resolve it.
            logFilePath = CheckForTemporaryLogFiles(new [] {logFilePath}, sessionData)[0];
         }

         return Error.NoError;
      }

      /// <summary>
      /// Gets the state of the specified data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="state">Integer value corresponding to the DataLoggingSessionState enum.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetDataLoggingSessionState(string sessionName, out int state)
      {
         // 0 is returned whenever the lookup fails.
         state = 0;

         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);

            state = (int)_sessionTable[sessionName].State;
         }

         return Error.NoError;
      }

      /// <summary>
      /// Gets the complete log files for the given session name.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePaths">Log file paths.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths)
      {
         logFilePaths = new string[0];

         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            return new Error(ErrorCode.NotDeployedError);

         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);

            var sessionData = _sessionTable[sessionName];
            logFilePaths = CheckForTemporaryLogFiles(_sessionTable[sessionName].CompletedLogFiles, sessionData);
         }
         return Error.NoError;
      }

      /// <summary>
      /// Gets the data logging session specification for the associated session name.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="dataLoggingSpecification">Session specification.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetDataLoggingSessionSpecification(string sessionName, out DataLoggingSpecification dataLoggingSpecification)
      {
         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
         {
            dataLoggingSpecification = null;
            return new Error(ErrorCode.NotDeployedError);
         }

         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
            {
               dataLoggingSpecification = null;
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);
            }

            // Hands out the stored instance, not a copy.
            dataLoggingSpecification = _sessionTable[sessionName].LogSpecification;
         }
         return Error.NoError;
      }

      /// <summary>
      /// Gets the data logging session specification for the associated session name.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="dataLoggingSpecification">Session specification.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetDataLoggingSessionSpecification(string sessionName, out byte[] dataLoggingSpecification)
      {
         DataLoggingSpecification spec;
         var err = GetDataLoggingSessionSpecification(sessionName, out spec);
         if (err)
         {
            dataLoggingSpecification = new byte[] { };
            return err;
         }

         // Serialized with BinaryFormatter, the same format the byte[] overload of
         // StartDataLoggingSession reads.
         BinaryFormatter formatter = new BinaryFormatter();
         using (MemoryStream memStream = new MemoryStream())
         {
            formatter.Serialize(memStream, spec);
            dataLoggingSpecification = memStream.ToArray();
         }

         return Error.NoError;
      }

      /// <summary>
      /// Gets the last error associated with the specified logging session. If there is no error, then the error return
      /// value is an Error object where the IsError property is set to false.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="lastError">Output error.</param>
      /// <returns>Error object indicating success or failure.</returns>
      public Error GetLastError(string sessionName, out Error lastError)
      {
         if (!ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
         {
            lastError = null;
            return new Error(ErrorCode.NotDeployedError);
         }

         lock (_sessionTableLock)
         {
            if (!_sessionTable.ContainsKey(sessionName))
            {
               lastError = null;
               return new Error(ErrorCode.DataLoggingSessionDoesNotExistError, sessionName);
            }

            // LastError is never null, so the fallback here does not change the result.
            lastError = _sessionTable[sessionName].LastError ?? Error.NoError;
         }
         return Error.NoError;
      }

      public Error StartService()
      {
         // Registered under a fixed service name that clients use to find this service.
         return RegisterService("DataLoggingServer", ServerServiceLocation.VeriStandServer);
      }

      public Error StopService()
      {
         return UnRegisterService();
      }

      /// <summary>
      /// This function is a ServerToServer callback that is called when a log file is closed.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePath">Log file path that is closed.</param>
      public void AddCompletedLogFile(string sessionName, string logFilePath)
      {
         lock (_sessionTableLock)
         {
            LogSessionData sessionData;
            // Reports for sessions that are not in the table, for example after a clear, are
            // dropped without an error. The full path is stored; subscribers get the reduced name.
            if (_sessionTable.TryGetValue(sessionName, out sessionData))
            {
               sessionData.AddCompletedLogFile(logFilePath);
               logFilePath = CheckForTemporaryLogFiles(new [] {logFilePath}, sessionData)[0];
               NotifyLogFileClosed(sessionName, logFilePath);
            }
         }
      }

      /// <summary>
      /// This function is a ServerToServer callback that is called when a log file is opened.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePath">Log file path that is opened.</param>
      public void SetCurrentLogFile(string sessionName, string logFilePath)
      {
         lock (_sessionTableLock)
         {
            LogSessionData sessionData;
            // A repeated report of the same path sends no second notification. The comparison uses
            // the full path, before any reduction.
            if (_sessionTable.TryGetValue(sessionName, out sessionData) && sessionData.CurrentFile != logFilePath)
            {
               sessionData.CurrentFile = logFilePath;
               logFilePath = CheckForTemporaryLogFiles(new[] { logFilePath }, sessionData)[0];
               NotifyLogFileOpened(sessionName, logFilePath);
            }
         }
      }

      /// <summary>
      /// This function is a ServerToServer callback that is called when the state of a session changes.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="state">New session state.</param>
      public void SetSessionState(string sessionName, DataLoggingSessionState state)
      {
         lock (_sessionTableLock)
         {
            LogSessionData sessionData;
            // Subscribers are notified only on an actual state change.
            if (_sessionTable.TryGetValue(sessionName, out sessionData) && sessionData.State != state)
            {
               sessionData.State = state;
               NotifyDataLoggingSessionStateChange(sessionName, state);
            }
         }
      }

      /// <summary>
      /// This function is a ServerToServer callback that is called when a session reports an error.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="error">Error reported.</param>
      public void SetLogError(string sessionName, Error error)
      {
         lock (_sessionTableLock)
         {
            LogSessionData sessionData;
            // SetLastError returns true only for an error with IsError set, so other values are
            // neither stored nor forwarded.
            if (_sessionTable.TryGetValue(sessionName, out sessionData) && sessionData.SetLastError(error))
            {
               NotifyDataLoggingError(sessionName, error);
            }
         }
      }

      /// <summary>
      /// This function is a ServerToServer callback that is called when a log file are completed or failed to be generated.
      /// </summary>
      /// <param name="paths">The paths of the new log files.</param>
      /// <param name="source">Source file path is used if the new file is generated through offline operation. It is empty if the log file is normal log.</param>
      /// <param name="target">Target file path is used if the new file is generated through offline operation, it is empty if the log file is normal log.</param>
      public void NotifyNewLogFilesComplete(string[] paths, string source, string target)
      {
         // This notice is not tied to a session, so the session table lock is not taken.
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               // Subscribers that are not status callbacks are skipped. An exception from one
               // subscriber is swallowed so the rest are still notified. The same pattern is used
               // in every Notify method below.
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnNewLogFilesComplete(paths, source, target);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers that a log file has been closed.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePath">Log file path.</param>
      internal void NotifyLogFileClosed(string sessionName, string logFilePath)
      {
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnLogFileClosed(sessionName, logFilePath);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers that a log file has been opened.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="logFilePath">Log file path.</param>
      internal void NotifyLogFileOpened(string sessionName, string logFilePath)
      {
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnLogFileOpened(sessionName, logFilePath);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers of a change in data logging state.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="state">DataLogging session state enum.</param>
      internal void NotifyDataLoggingSessionStateChange(string sessionName, DataLoggingSessionState state)
      {
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnDataLoggingSessionStateChange(sessionName, (int)state);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers of a start of data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      internal void NotifyDataLoggingSessionStart(string sessionName)
      {
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnDataLoggingSessionStart(sessionName);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers of the termination of a data logging session.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="filePaths">Complete file paths.</param>
      internal void NotifyDataLoggingSessionStop(string sessionName, string[] filePaths)
      {
         lock (Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnDataLoggingSessionStop(sessionName, filePaths);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// This function is only accessible from the server to notify callback subscribers of a logging error.
      /// </summary>
      /// <param name="sessionName">Session name.</param>
      /// <param name="error">Error reported.</param>
      internal void NotifyDataLoggingError(string sessionName, Error error)
      {
         lock(Callbacks)
         {
            foreach (var callback in Callbacks)
            {
               try
               {
                  (callback.Value as IDataLoggingServiceStatusCallback)?.OnDataLoggingError(sessionName, error);
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// For sessions with temporary files, returns a new array of bare file names in the same
      /// order and records each name's full path for GetLogFilePath. For example, D:\tmp\a1.tdms
      /// becomes a1.tdms. When two paths share a file name, the first path recorded is the one the
      /// name resolves to. Otherwise the input array itself is returned. A null array throws.
      /// </summary>
      private string[] CheckForTemporaryLogFiles(string[] logFilePaths, LogSessionData sessionData)
      {
         if (sessionData != null && sessionData.LogSpecification != null && sessionData.LogSpecification.CreateTemporaryLogFiles)
         {
            var modifiedLogFilePaths = new string[logFilePaths.Length];
            for (int i = 0; i < logFilePaths.Length; i++)
            {
               modifiedLogFilePaths[i] = Path.GetFileName(logFilePaths[i]);
               if (!sessionData.HasFileMap(modifiedLogFilePaths[i]))
               {
                  sessionData.AddFileMap(modifiedLogFilePaths[i], logFilePaths[i]);
               }
            }

            return modifiedLogFilePaths;
         }

         return logFilePaths;
      }

      private class SingletonCreator
      {
         internal static readonly ServerDataLoggingServices Instance = new ServerDataLoggingServices();
      }
   }
}

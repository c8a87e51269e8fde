// Stand-in for the vendor's data logging service contract (absent assembly): logging sessions on the server.
namespace NationalInstruments.VeriStand.Contracts.Logging
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Data logging service: starts, stops and queries logging sessions. Specifications travel
    /// as binary-serialized (BinaryFormatter) DataLoggingSpecification objects.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDataLoggingServiceStatusCallback))]
    public interface IDataLoggingServices : IServiceStatusSubscription
    {
        /// <summary>Starts a session from a serialized specification.</summary>
        [OperationContract]
        Error StartDataLoggingSession(string sessionName, byte[] dataLoggingSpecification);

        /// <summary>Stops a session; returns its log files.</summary>
        [OperationContract]
        Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths);

        /// <summary>Removes a stopped session.</summary>
        [OperationContract]
        Error ClearDataLoggingSession(string sessionName);

        /// <summary>Full path of a session's log file.</summary>
        [OperationContract]
        Error GetLogFilePath(string sessionName, string logFileName, out string logFilePath);

        /// <summary>Names of all sessions.</summary>
        [OperationContract]
        Error GetAllDataLoggingSessionsNames(out string[] sessionNames);

        /// <summary>Path, size and start time of a session's current log file.</summary>
        [OperationContract]
        Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime);

        /// <summary>State of a session (DataLoggingSessionState as int).</summary>
        [OperationContract]
        Error GetDataLoggingSessionState(string sessionName, out int state);

        /// <summary>Completed log files of a session.</summary>
        [OperationContract]
        Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths);

        /// <summary>Serialized specification of a session.</summary>
        [OperationContract]
        Error GetDataLoggingSessionSpecification(string sessionName, out byte[] dataLoggingSpecification);

        /// <summary>Last error of a session.</summary>
        [OperationContract]
        Error GetLastError(string sessionName, out Error lastError);
    }
}

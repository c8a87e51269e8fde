// Stand-in for the vendor's data logging callback contract (absent assembly): what the logging service pushes to clients.
namespace NationalInstruments.VeriStand.Contracts.Logging
{
    using System.ServiceModel;

    /// <summary>
    /// Data logging service: session and log file events.
    /// </summary>
    public interface IDataLoggingServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>Log files were completed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnNewLogFilesComplete(string[] paths, string source, string target);

        /// <summary>A session closed a log file.</summary>
        [OperationContract(IsOneWay = true)]
        void OnLogFileClosed(string sessionName, string logFilePath);

        /// <summary>A session opened a log file.</summary>
        [OperationContract(IsOneWay = true)]
        void OnLogFileOpened(string sessionName, string logFilePath);

        /// <summary>A session's state changed (DataLoggingSessionState as int).</summary>
        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStateChange(string sessionName, int state);

        /// <summary>A session started.</summary>
        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStart(string sessionName);

        /// <summary>A session stopped.</summary>
        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStop(string sessionName, string[] logFilePaths);

        /// <summary>A session failed.</summary>
        [OperationContract(IsOneWay = true)]
        void OnDataLoggingError(string sessionName, Error error);
    }
}

// Stand-in for the vendor's client-side logging specification (absent assembly): everything a host
// needs to run one logging session, sent as a binary-serialized object.
using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// State of a logging session, reported to clients as an int.
    /// </summary>
    public enum DataLoggingSessionState
    {
        /// <summary>The session failed (also the state before the host reports one).</summary>
        Error,

        /// <summary>The file is open; the start trigger has not fired yet.</summary>
        WaitingForStartTrigger,

        /// <summary>Values are written to the file.</summary>
        Logging,

        /// <summary>The session stopped writing.</summary>
        Stopped,
    }

    /// <summary>
    /// How a log is split into several files; the parameterless form writes one file.
    /// </summary>
    [Serializable]
    public class SegmentingSpecification
    {
        /// <summary>
        /// No segmenting: one log file per session.
        /// </summary>
        public SegmentingSpecification()
        {
        }

        /// <summary>False: the whole session goes to one file.</summary>
        public bool IsSegmented => false;
    }

    /// <summary>
    /// A logging session: the file, start and stop triggers, segmenting, rate and buffer size.
    /// </summary>
    [Serializable]
    public class DataLoggingSpecification
    {
        /// <summary>
        /// Creates the specification from its parts, held as given.
        /// </summary>
        /// <param name="logFile">The log file to write.</param>
        /// <param name="startTrigger">Trigger that starts writing.</param>
        /// <param name="preStartDuration">Seconds of data before the start trigger to include.</param>
        /// <param name="rearmStartTrigger">Whether the start trigger is armed again after a stop.</param>
        /// <param name="stopTrigger">Trigger that stops writing.</param>
        /// <param name="postStopDuration">Seconds of data after the stop trigger to include.</param>
        /// <param name="segmenting">How the log is split into files.</param>
        /// <param name="includeTimestamps">Whether an explicit timestamp channel is written.</param>
        /// <param name="createTemporaryLogFiles">Whether the files are temporary, deleted when the session is cleared.</param>
        /// <param name="rate">Logging rate in Hz.</param>
        /// <param name="bufferSize">Samples buffered per channel.</param>
        public DataLoggingSpecification(
            TdmsLogFile logFile,
            Trigger startTrigger,
            double preStartDuration,
            bool rearmStartTrigger,
            Trigger stopTrigger,
            double postStopDuration,
            SegmentingSpecification segmenting,
            bool includeTimestamps,
            bool createTemporaryLogFiles,
            double rate,
            int bufferSize)
        {
            LogFile = logFile;
            StartTrigger = startTrigger;
            PreStartDuration = preStartDuration;
            RearmStartTrigger = rearmStartTrigger;
            StopTrigger = stopTrigger;
            PostStopDuration = postStopDuration;
            Segmenting = segmenting;
            IncludeTimestamps = includeTimestamps;
            CreateTemporaryLogFiles = createTemporaryLogFiles;
            Rate = rate;
            BufferSize = bufferSize;
            StopLogOnDataLoss = true;
        }

        /// <summary>The log file to write.</summary>
        public TdmsLogFile LogFile { get; }

        /// <summary>Trigger that starts writing.</summary>
        public Trigger StartTrigger { get; }

        /// <summary>Seconds of data before the start trigger to include.</summary>
        public double PreStartDuration { get; }

        /// <summary>Whether the start trigger is armed again after a stop.</summary>
        public bool RearmStartTrigger { get; }

        /// <summary>Trigger that stops writing.</summary>
        public Trigger StopTrigger { get; }

        /// <summary>Seconds of data after the stop trigger to include.</summary>
        public double PostStopDuration { get; }

        /// <summary>How the log is split into files.</summary>
        public SegmentingSpecification Segmenting { get; }

        /// <summary>Whether an explicit timestamp channel is written.</summary>
        public bool IncludeTimestamps { get; }

        /// <summary>Whether the files are temporary, deleted when the session is cleared.</summary>
        public bool CreateTemporaryLogFiles { get; }

        /// <summary>Logging rate in Hz.</summary>
        public double Rate { get; }

        /// <summary>Samples buffered per channel.</summary>
        public int BufferSize { get; }

        /// <summary>Whether logging stops when data is lost (default true).</summary>
        public bool StopLogOnDataLoss { get; set; }
    }
}

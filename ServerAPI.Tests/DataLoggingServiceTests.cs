/*
 * Tests of logging through both services: sessions of the logging service, whose specification is
 * sent as BinaryFormatter bytes, and the data service's logging, described by a LogInfoType.
 * Values are written meanwhile with a data client, and the tab-separated log files the engine
 * writes are then read back. Callbacks are recorded as text events and awaited with Saw, in the
 * order the tests expect them. Each log goes to a new temporary directory. Sessions left running
 * are stopped in finally, and a test that undeploys deploys the example definition again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Contracts.Logging;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// Data logging: sessions of the logging service and the data service's logging, written by the
    /// engine to plain log files.
    /// </summary>
    public class DataLoggingServiceTests
    {
        private const string Output = "Targets/Controller/Generators/Output";
        private const string Feedback = "Targets/Controller/Generators/Feedback";

        /// <summary>Records the logging callbacks as "event:session[:detail]".</summary>
        private class LogCallback : IDataLoggingServiceStatusCallback, IDataServicesCallback
        {
            /// <summary>
            /// Events arrive on callback threads, and the tests take them in order.
            /// </summary>
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            public void OnNewLogFilesComplete(string[] paths, string source, string target) => Events.Add("complete:" + string.Join(",", paths));
            public void OnLogFileClosed(string sessionName, string logFilePath) => Events.Add("closed:" + sessionName + ":" + logFilePath);
            public void OnLogFileOpened(string sessionName, string logFilePath) => Events.Add("opened:" + sessionName + ":" + logFilePath);
            /// <summary>
            /// The state is cast to DataLoggingSessionState, so events read like
            /// "state:Run:Logging".
            /// </summary>
            public void OnDataLoggingSessionStateChange(string sessionName, int state) => Events.Add("state:" + sessionName + ":" + (DataLoggingSessionState)state);
            public void OnDataLoggingSessionStart(string sessionName) => Events.Add("start:" + sessionName);
            public void OnDataLoggingSessionStop(string sessionName, string[] logFilePaths) => Events.Add("stop:" + sessionName + ":" + string.Join(",", logFilePaths));
            /// <summary>
            /// The errors and system or target notifications do nothing here, because no test waits
            /// on them.
            /// </summary>
            public void OnDataLoggingError(string sessionName, Error error) { }
            public void OnSystemStateChange(byte state) { }
            public void OnGatewayStatusNotification(string status) { }
            public void OnGatewayErrorNotification(Error error) { }
            public void OnTargetStateChange(string target, byte state) { }

            /// <summary>Waits for an event; false when it does not come within 5 s.</summary>
            public bool Saw(string expected)
            {
                string e;
                // Events other than the expected one are taken and dropped. A test must therefore
                // wait for events in the order they are sent.
                while (Events.TryTake(out e, TimeSpan.FromSeconds(5)))
                {
                    if (e == expected)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private static byte[] Specification(string file, bool temporary, params string[] channels)
        {
            // Log files are overwritten, and every channel goes into one group, "Stimulus".
            var log = new TdmsLogFile(file, FileConflictOperation.OVERWRITE_FILE);
            TdmsChannelGroup group = log.AddChannelGroup("Stimulus");
            foreach (string channel in channels)
            {
                // Each channel is named by the last segment of its path. "Aliases/EngineSpeed"
                // becomes the column "Stimulus/EngineSpeed".
                group.AddChannel(channel.Split('/').Last(), channel);
            }
            // The temporary flag is passed through, and the 100 is what the first test reads back
            // as Rate.
            var spec = new DataLoggingSpecification(log, new DefaultTrigger(true), 0, false, new DefaultTrigger(false), 0, new SegmentingSpecification(), false, temporary, 100, 1024);
            using (var stream = new MemoryStream())
            {
                // The service takes the specification as serialized bytes, so it is serialized
                // here with BinaryFormatter.
                new BinaryFormatter().Serialize(stream, spec);
                return stream.ToArray();
            }
        }

        /// <summary>Writes values to the channels through the data service, holding each for 0.15 s.</summary>
        private static void WriteMeanwhile(params double[] values)
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", new LogCallback());
            foreach (double value in values)
            {
                // Feedback gets the negated value. The data service test's trigger relies on this.
                Assert.False(data.SetMultipleChannelValues(new[] { Output, Feedback }, new[] { value, -value }).IsError);
                Thread.Sleep(150);
            }
        }

        private static string TempFile(string name)
        {
            // A new directory for each call, so runs do not collide and a bare file name such as
            // "temporary.log" names exactly one file.
            string file = Path.Combine(Path.GetTempPath(), "LoggingTests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        [Fact]
        public void ASessionLogsTheValuesWrittenMeanwhileAndTheQueriesReportIt()
        {
            var callback = new LogCallback();
            var logging = TestGateway.Client<IDataLoggingServices>("DataLoggingServer", callback);
            logging.SubscribeServiceClosingEvt();
            string file = TempFile("session.log");
            try
            {
                Assert.False(logging.StartDataLoggingSession("Run", Specification(file, false, Output, "Aliases/EngineSpeed")).IsError);
                // The file is reported as opened before the session is reported as started.
                Assert.True(callback.Saw("opened:Run:" + file));
                Assert.True(callback.Saw("start:Run"));
                WriteMeanwhile(1.5, 2.5);

                Assert.False(logging.GetAllDataLoggingSessionsNames(out string[] names).IsError);
                Assert.Contains("Run", names);
                Assert.False(logging.GetCurrentLogFileInfo("Run", out string current, out long size, out DateTime started).IsError);
                Assert.Equal(file, current);
                // A nonzero size shows the engine has already written to the file.
                Assert.True(size > 0);
                Assert.False(logging.GetDataLoggingSessionState("Run", out int state).IsError);
                Assert.Equal(DataLoggingSessionState.Logging, (DataLoggingSessionState)state);
                Assert.False(logging.GetDataLoggingSessionSpecification("Run", out byte[] bytes).IsError);
                // The specification comes back as the same type, with the file path and rate that
                // were sent.
                var spec = (DataLoggingSpecification)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
                Assert.Equal(file, spec.LogFile.FilePath);
                Assert.Equal(100, spec.Rate);
                Assert.False(logging.GetLastError("Run", out Error last).IsError);
                Assert.False(last.IsError);

                // Stopping with false keeps the session, so its complete files and Stopped state
                // can still be queried.
                Assert.False(logging.StopDataLoggingSession("Run", false, out string[] files).IsError);
                Assert.Equal(new[] { file }, files);
                Assert.True(callback.Saw("complete:" + file));
                Assert.True(callback.Saw("stop:Run:" + file));
                Assert.False(logging.GetAllCompleteLogFiles("Run", out string[] complete).IsError);
                Assert.Equal(new[] { file }, complete);
                logging.GetDataLoggingSessionState("Run", out state);
                Assert.Equal(DataLoggingSessionState.Stopped, (DataLoggingSessionState)state);

                string[] lines = File.ReadAllLines(file);
                // The header names the columns by group and channel name, after a Time column.
                Assert.Contains("Time\tStimulus/Output\tStimulus/EngineSpeed", lines);
                // The second column holds the Output values written meanwhile.
                Assert.Contains(lines, l => l.Split('\t').ElementAtOrDefault(1) == "1.5");
                Assert.Contains(lines, l => l.Split('\t').ElementAtOrDefault(1) == "2.5");
            }
            finally
            {
                // Stopping with true also removes the session, so the Clear at 707 finds no
                // session.
                logging.StopDataLoggingSession("Run", true, out string[] files);
                logging.UnsubscribeServiceClosingEvt();
            }
            Assert.Equal(new Error(ErrorCode.DataLoggingSessionDoesNotExistError), logging.ClearDataLoggingSession("Run"));
        }

        [Fact]
        public void TemporaryLogFilesAreReportedByNameAndDeletedWhenCleared()
        {
            var logging = TestGateway.Client<IDataLoggingServices>("DataLoggingServer", new LogCallback());
            string file = TempFile("temporary.log");

            Assert.False(logging.StartDataLoggingSession("Temporary", Specification(file, true, Output)).IsError);
            Assert.False(logging.StopDataLoggingSession("Temporary", false, out string[] files).IsError);
            // A temporary session reports its files by name only. GetLogFilePath maps such a name
            // back to the full path.
            Assert.Equal(new[] { "temporary.log" }, files);
            Assert.False(logging.GetLogFilePath("Temporary", "temporary.log", out string path).IsError);
            Assert.Equal(file, path);
            // A file name the session does not have is refused.
            Assert.Equal(new Error(ErrorCode.LogFileDoesNotExistError), logging.GetLogFilePath("Temporary", "other.log", out path));

            Assert.False(logging.ClearDataLoggingSession("Temporary").IsError);
            // Clearing the session deletes its temporary file.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void TheDataServiceLogsAConfigurationWithGroupsPropertiesAndTrigger()
        {
            var data = TestGateway.Client<IDataServices2>("DataServer", new LogCallback());
            string file = TempFile("configuration.log");
            var configuration = new LogInfoType
            {
                file_path = file,
                replace_file = true,
                description = "Bench run",
                root_properties = new[] { new KeyValuePair<string, string>("Operator", "Ada") },
                channels = new[]
                {
                    new LogChannelType { channel_group = "Out", channel_name = "Stimulus", channel_path = Output, properties = new[] { new KeyValuePair<string, string>("Sensor", "S1") } },
                    new LogChannelType { channel_group = "In", channel_name = "Response", channel_path = Feedback },
                },
                trigger_type = 2,
                trigger_channel = Feedback,
                low_limit = -5,
                high_limit = -1,
                rate = 100,
            };

            Assert.False(data.StartDataLogging("Configuration", configuration).IsError);
            WriteMeanwhile(0, 4.25, 0);
            Assert.False(data.StopDataLogging("Configuration").IsError);

            string[] lines = File.ReadAllLines(file);
            // The description is the first line of the file.
            Assert.Equal("# Description: Bench run", lines[0]);
            Assert.Contains("# Operator=Ada", lines);
            // Each channel gets a header line with its path and its properties, including units.
            Assert.Contains("# Out/Stimulus: " + Output + "; Sensor=S1; Units=V", lines);
            Assert.Contains("Time\tOut/Stimulus\tIn/Response", lines);
            Assert.Contains(lines, l => l.EndsWith("\t4.25\t-4.25"));
            Assert.DoesNotContain(lines, l => l.EndsWith("\t0\t0"));
            // A configuration stopped once no longer exists as a session.
            Assert.Equal(new Error(ErrorCode.DataLoggingSessionDoesNotExistError), data.StopDataLogging("Configuration"));
        }

        [Fact]
        public void DuplicateUnknownAndMissingChannelSessionsGiveTheirErrors()
        {
            var logging = TestGateway.Client<IDataLoggingServices>("DataLoggingServer", new LogCallback());
            var data = TestGateway.Client<IDataServices2>("DataServer", new LogCallback());
            string file = TempFile("twice.log");
            try
            {
                Assert.False(logging.StartDataLoggingSession("Twice", Specification(file, false, Output)).IsError);
                // A second start under a name still in use is refused, even with the same
                // specification.
                Assert.Equal(new Error(ErrorCode.DataLoggingSessionExistsError), logging.StartDataLoggingSession("Twice", Specification(file, false, Output)));
            }
            finally
            {
                logging.StopDataLoggingSession("Twice", true, out string[] files);
            }

            var unknown = new Error(ErrorCode.DataLoggingSessionDoesNotExistError);
            Assert.Equal(unknown, logging.StopDataLoggingSession("Nobody", true, out string[] none));
            Assert.Equal(unknown, logging.GetDataLoggingSessionState("Nobody", out int state));
            Assert.Equal(unknown, logging.GetCurrentLogFileInfo("Nobody", out string path, out long size, out DateTime time));
            // An unknown session in GetLogFilePath gives the missing-file error rather than the
            // missing-session one.
            Assert.Equal(new Error(ErrorCode.LogFileDoesNotExistError), logging.GetLogFilePath("Nobody", "x.log", out path));

            var notFound = new Error(VeriStandGatewayErrors.ChannelNotFound);
            // A specification with one unknown channel is refused as a whole.
            Assert.Equal(notFound, logging.StartDataLoggingSession("Missing", Specification(TempFile("missing.log"), false, Output, "Targets/Controller/Nowhere")));
            logging.GetAllDataLoggingSessionsNames(out string[] names);
            // The refused start leaves no session behind.
            Assert.DoesNotContain("Missing", names);
            var configuration = new LogInfoType { file_path = TempFile("missing.log"), channels = new[] { new LogChannelType { channel_group = "G", channel_name = "N", channel_path = "Nowhere" } }, rate = 10 };
            Assert.Equal(notFound, data.StartDataLogging("Missing", configuration));
        }

        [Fact]
        public void ASpecificationOfAnotherTypeIsRefusedAndNothingOfItIsBuilt()
        {
            var logging = TestGateway.Client<IDataLoggingServices>("DataLoggingServer", new LogCallback());
            // The count of Foreign objects built is taken before the call. An equal count after it
            // shows that reading the bytes built no Foreign object.
            int built = Foreign.Built;
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, new Foreign());

            // Bytes holding another type are refused with UnknownCoreError.
            Assert.Equal(new Error(ErrorCode.UnknownCoreError), logging.StartDataLoggingSession("Foreign", stream.ToArray()));
            Assert.Equal(built, Foreign.Built);
        }

        [Fact]
        public void UndeployingStopsAndClearsTheSessionsAndCallsNeedADeployment()
        {
            var callback = new LogCallback();
            var logging = TestGateway.Client<IDataLoggingServices>("DataLoggingServer", callback);
            var data = TestGateway.Client<IDataServices2>("DataServer", new LogCallback());
            logging.SubscribeServiceClosingEvt();
            string file = TempFile("undeployed.log");
            var engine = TestGateway.Instance.Engine;
            Assert.False(logging.StartDataLoggingSession("Undeployed", Specification(file, false, Output)).IsError);
            // Undeploying while the session logs must stop it. The stop event at 819 shows this.
            engine.Undeploy();
            try
            {
                Assert.True(callback.Saw("stop:Undeployed:" + file));
                var notDeployed = new Error(ErrorCode.NotDeployedError);
                // Without a deployment, session calls answer NotDeployedError, while the data
                // service answers with the gateway's NotDeployed.
                Assert.Equal(notDeployed, logging.StartDataLoggingSession("Undeployed", Specification(file, false, Output)));
                Assert.Equal(notDeployed, logging.GetDataLoggingSessionState("Undeployed", out int state));
                Assert.Equal(notDeployed, logging.StopDataLoggingSession("Undeployed", true, out string[] files));
                Assert.Equal(new Error(VeriStandGatewayErrors.NotDeployed), data.StartDataLogging("Undeployed", new LogInfoType { file_path = file }));
            }
            finally
            {
                // Redeploys the example definition whatever happened, so later tests have a
                // system.
                Assert.Null(engine.Deploy(TestGateway.ExampleFile("SystemDefinition.xml")));
                logging.UnsubscribeServiceClosingEvt();
            }
            logging.GetAllDataLoggingSessionsNames(out string[] names);
            // After redeployment no session survives, yet the file written before undeploying
            // still holds its header.
            Assert.Empty(names);
            Assert.Contains(File.ReadAllLines(file), l => l.StartsWith("Time\t"));
        }
    }
}

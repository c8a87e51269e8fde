/*
 * Tests the stimulus profile session service through clients whose Pushes callback turns each push
 * into a line such as "Set Running" or "Set complete aborted". Session builds a session from
 * alternating sequence names and files, assigning Value=2.5 to each call on Controller. Tests
 * deploy it to Controller, run single sequences or whole sessions, and read the lines back in
 * order. They also check engine data offset 97, where the tests expect a run of the example
 * sequence to leave 2.5. Further tests cover a remote session whose zipped sequence is uploaded
 * through the file transfer service, locking with a password, compile errors for unknown channels,
 * and the errors for unknown sessions, sequences and channels. Most tests undeploy their session
 * in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using Gateway;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The stimulus profile session service: sessions of real-time sequences deployed, run on command,
    /// reported to subscribed clients, locked and undeployed.
    /// </summary>
    public class StimulusProfileSessionServiceTests
    {
        private const string Output = "Targets/Controller/User Channels/Sequence Output";
        /// <summary>
        /// The target list taken by session-wide calls such as DeploySession, RunSession and
        /// UndeploySession.
        /// </summary>
        private static readonly string[] Controller = { "Controller" };

        /// <summary>Records the pushes of the service as lines like "Set Running" or "Set complete aborted".</summary>
        private class Pushes : IStimulusProfileSessionServiceStatusCallback
        {
            /// <summary>
            /// Filled from callback threads and taken in arrival order by Next, so tests can assert
            /// exact sequences of states.
            /// </summary>
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            /// <summary>
            /// The value of the last completion, written before its line is queued, so it is ready
            /// once Next has returned that line.
            /// </summary>
            public DataValue Returned;
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            /// <summary>
            /// Casts the state byte to SequenceState, so a line reads like "Hold Paused"; the
            /// aborted flag adds " aborted".
            /// </summary>
            public void OnSequenceStateChange(string id, string name, byte state, bool aborted) => Lines.Add(name + " " + (SequenceState)state + (aborted ? " aborted" : ""));
            public void OnSequenceComplete(string id, string name, DataValue value, bool aborted, int code, string source)
            {
                Returned = value;
                Lines.Add(name + " complete" + (aborted ? " aborted" : ""));
            }
            public void OnSessionUndeploy(string id) => Lines.Add("undeployed " + id);
            /// <summary>
            /// Waits up to ten seconds and returns "nothing" instead of throwing.
            /// </summary>
            public string Next() => Lines.TryTake(out string line, 10000) ? line : "nothing";
        }

        private static IStimulusProfileSessionServices Client(Pushes pushes)
        {
            var client = TestGateway.Client<IStimulusProfileSessionServices>("StimulusProfileSessionServer", pushes);
            client.SubscribeServiceClosingEvt();
            return client;
        }

        /// <summary>
        /// Writes a small sequence with a Double parameter Value, a Double return type, one channel
        /// alias Out mapped to the given path, and the given steps. The name also forms the file
        /// name, so "Hold" becomes session-tests-Hold.xml in the temp folder, and two calls with
        /// the same name write the same file.
        /// </summary>
        private static string SequenceFile(string name, string steps, string channel = Output)
        {
            string file = Path.Combine(Path.GetTempPath(), "session-tests-" + name + ".xml");
            File.WriteAllText(file, "<Sequence Name='" + name + "' ReturnType='Double'><Parameters><Parameter Name='Value' DataType='Double'/></Parameters>"
                + "<Channels><Channel Name='Out' Path='" + channel + "'/></Channels><Steps>" + steps + "</Steps></Sequence>");
            return file;
        }

        private static StimulusProfileSessionData Session(bool remote, params string[] namesAndFiles)
        {
            // Even positions are sequence names and odd positions are files: ("A", a, "B", b)
            // gives names {A, B} and two calls in the same order.
            var names = namesAndFiles.Where((_, i) => i % 2 == 0).ToArray();
            var calls = namesAndFiles.Where((_, i) => i % 2 == 1).Select(file => new SequenceCallInfoType
            {
                SequencePath = file,
                Target = "Controller",
                ParameterAssignments = new[] { new SequenceParameterAssignment { ParameterName = "Value", ParameterValue = 2.5 } },
            }).ToArray();
            return new StimulusProfileSessionData("Test", names, calls, string.Empty, remote);
        }

        private static string Deploy(IStimulusProfileSessionServices client, StimulusProfileSessionData data)
        {
            // The false is the auto-start flag that ASessionDeployedWithAutoStartRunsByItself sets
            // to true; on success the session id comes back.
            Error error = client.DeploySession(Controller, data, false, out string id);
            Assert.False(error.IsError, error.ToString());
            return id;
        }

        private static double Output97() => TestGateway.Instance.Engine.Read(0, 97);

        [Fact]
        public void ADeployedSessionRunsItsSequenceReportsStateAndCompletionAndUndeploys()
        {
            var pushes = new Pushes();
            var client = Client(pushes);
            // Offset 97 is zeroed first, so reading 2.5 afterwards can only come from this run.
            TestGateway.Instance.Engine.Write(0, 97, 0);
            string id = Deploy(client, Session(false, "Set", TestGateway.ExampleFile("Sequence.xml")));

            Assert.False(client.GetAllDeployedSessions(out string[] ids).IsError);
            Assert.Contains(id, ids);
            Assert.False(client.GetSessionData(id, out StimulusProfileSessionData data, out bool found).IsError);
            Assert.True(found);
            Assert.Equal(new[] { "Set" }, data.SequenceNames);

            Assert.False(client.RunSequence("Controller", id, "Set").IsError);
            // One run pushes three lines in order: Running, then Stopped, then the completion.
            Assert.Equal("Set Running", pushes.Next());
            Assert.Equal("Set Stopped", pushes.Next());
            Assert.Equal("Set complete", pushes.Next());
            Assert.Equal(2.5, ((DoubleValue)pushes.Returned).Value);
            Assert.Equal(2.5, Output97());

            Assert.False(client.GetSequenceReturnValue("Controller", id, "Set", out DataValue value).IsError);
            Assert.Equal(2.5, ((DoubleValue)value).Value);
            Assert.False(client.GetSequenceState("Controller", id, "Set", out byte state).IsError);
            Assert.Equal((byte)SequenceState.Stopped, state);
            Assert.False(client.GetSequenceTime("Controller", id, "Set", out double time).IsError);
            Assert.InRange(time, 0.1, 5);

            Assert.False(client.UndeploySession(Controller, id).IsError);
            // Undeploying pushes "undeployed" followed by the id, and the id leaves the deployed
            // list.
            Assert.Equal("undeployed " + id, pushes.Next());
            client.GetAllDeployedSessions(out ids);
            Assert.DoesNotContain(id, ids);
        }

        [Fact]
        public void ASessionDeployedWithAutoStartRunsByItself()
        {
            var pushes = new Pushes();
            var client = Client(pushes);
            Error error = client.DeploySession(Controller, Session(false, "Set", TestGateway.ExampleFile("Sequence.xml")), true, out string id);
            try
            {
                Assert.False(error.IsError, error.ToString());
                // With auto-start the same three lines arrive without any RunSequence call.
                Assert.Equal(new[] { "Set Running", "Set Stopped", "Set complete" }, Enumerable.Range(0, 3).Select(_ => pushes.Next()));
                Assert.Equal(2.5, ((DoubleValue)pushes.Returned).Value);
            }
            finally
            {
                client.UndeploySession(Controller, id);
            }
        }

        [Fact]
        public void SequenceCommandsPauseResumeStepStopAndAbortOneSequence()
        {
            var pushes = new Pushes();
            var client = Client(pushes);
            // Hold waits 60 seconds before it returns, so it stays running while the pause, stop
            // and abort commands arrive.
            string id = Deploy(client, Session(false, "Set", TestGateway.ExampleFile("Sequence.xml"), "Hold", SequenceFile("Hold", "<Wait Seconds='60'/><Return Value='1'/>")));
            try
            {
                client.RunSequence("Controller", id, "Hold");
                client.PauseSequence("Controller", id, "Hold");
                client.RunSequence("Controller", id, "Hold");
                client.StopSequence("Controller", id, "Hold");
                client.RunSequence("Controller", id, "Hold");
                client.AbortSequence("Controller", id, "Hold");
                // Substring(5) cuts off the five characters "Hold " so that only the states are
                // compared; Stop yields Stopped and complete, while Abort yields their aborted
                // variants.
                Assert.Equal(new[] { "Running", "Paused", "Running", "Stopped", "complete", "Running", "Stopped aborted", "complete aborted" },
                    Enumerable.Range(0, 8).Select(_ => pushes.Next().Substring(5)));

                TestGateway.Instance.Engine.Write(0, 97, 0);
                // A single step from rest leaves Set paused, and that first step has already
                // written 2.5 to offset 97.
                client.SingleStepSequence("Controller", id, "Set");
                Assert.Equal("Set Paused", pushes.Next());
                Assert.Equal(2.5, Output97());
                client.SingleStepSequence("Controller", id, "Set");
                // Two more steps run Set to its end, pushing Stopped and complete.
                client.SingleStepSequence("Controller", id, "Set");
                Assert.Equal("Set Stopped", pushes.Next());
                Assert.Equal("Set complete", pushes.Next());
            }
            finally
            {
                client.UndeploySession(Controller, id);
            }
        }

        [Fact]
        public void SessionCommandsDriveEverySequenceOfTheSession()
        {
            var pushes = new Pushes();
            var client = Client(pushes);
            string hold = SequenceFile("Hold", "<Wait Seconds='60'/><Return Value='1'/>");
            // The same file is deployed under two names; each session command pushes A's line
            // before B's.
            string id = Deploy(client, Session(false, "A", hold, "B", hold));
            try
            {
                client.RunSession(Controller, id);
                client.PauseSession(Controller, id);
                client.StopSession(Controller, id);
                // After the stop, a single step of the session pauses both sequences again, and
                // the abort then ends both with aborted lines.
                client.SingleStepSession(Controller, id);
                client.AbortSession(Controller, id);
                Assert.Equal(new[] { "A Running", "B Running", "A Paused", "B Paused", "A Stopped", "A complete", "B Stopped", "B complete",
                    "A Paused", "B Paused", "A Stopped aborted", "A complete aborted", "B Stopped aborted", "B complete aborted" },
                    Enumerable.Range(0, 14).Select(_ => pushes.Next()));
            }
            finally
            {
                client.UndeploySession(Controller, id);
            }
        }

        [Fact]
        public void ARemoteSessionCompilesTheSequenceUnzippedFromTheFileStore()
        {
            string zip = Path.Combine(Path.GetTempPath(), "RemoteSet.zip");
            // Builds a zip package with one part, /RemoteSet.xml, holding the example sequence.
            using (Package package = Package.Open(zip, FileMode.Create))
            {
                PackagePart part = package.CreatePart(new Uri("/RemoteSet.xml", UriKind.Relative), "text/xml");
                using (Stream stream = part.GetStream())
                {
                    byte[] sequence = File.ReadAllBytes(TestGateway.ExampleFile("Sequence.xml"));
                    stream.Write(sequence, 0, sequence.Length);
                }
            }
            // The bytes are read only after the using block has disposed the package, so the zip
            // on disk is complete.
            byte[] bytes = File.ReadAllBytes(zip);
            NetTcpBinding binding = TestGateway.Binding();
            binding.TransferMode = TransferMode.Streamed;
            var files = new ChannelFactory<IFileTransferServices>(binding, new EndpointAddress(TestGateway.Address("IFileTransferServer"))).CreateChannel();
            // The zip is uploaded under the name RemoteSet.zip with its MD5 checksum, as in the
            // file transfer tests.
            using (var message = new FileTransferMessage { FileInfo = new FileTransferInfo { FileName = "RemoteSet.zip", Checksum = MD5.Create().ComputeHash(bytes) }, FileData = new MemoryStream(bytes) })
            {
                Assert.True(files.UploadFile(message).UploadSucceeded);
            }

            var client = Client(new Pushes());
            // The remote flag is true, so the sequence path is resolved through the uploaded file
            // rather than as a local file.
            string id = Deploy(client, Session(true, "Set", "/client/sequences/RemoteSet.xml"));
            Assert.False(client.GetSequenceState("Controller", id, "Set", out byte _).IsError);
            Assert.False(client.UndeploySession(Controller, id).IsError);
            // After undeploy, the RemoteSet folder that the upload went to no longer exists.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "ELNELIO", "IFileTransfers", "RemoteSet")));
        }

        [Fact]
        public void ALockedSessionRefusesCommandsUntilUnlockedWithItsPassword()
        {
            var client = Client(new Pushes());
            string id = Deploy(client, Session(false, "Set", TestGateway.ExampleFile("Sequence.xml")));
            var locked = new Error(ErrorCode.StimulusProfileSessionIsLocked);
            try
            {
                // The second argument is the current password, empty for a session that has never
                // been locked, and the third is the new one.
                Assert.False(client.LockSession(id, string.Empty, "secret").IsError);
                Assert.False(client.IsSessionLocked(id, out bool isLocked).IsError);
                Assert.True(isLocked);
                Assert.Equal(locked, client.RunSequence("Controller", id, "Set"));
                Assert.Equal(locked, client.RunSession(Controller, id));
                // While locked, even UndeploySession is refused.
                Assert.Equal(locked, client.UndeploySession(Controller, id));
                Assert.Equal(new Error(ErrorCode.StimulusProfileSessionWrongPassword), client.UnlockSession(id, "guess"));
                // Changing the password also requires the current one.
                Assert.Equal(new Error(ErrorCode.StimulusProfileSessionWrongPassword), client.LockSession(id, "guess", "other"));
            }
            finally
            {
                // Unlocks in finally so the session can be undeployed below even if an assertion
                // failed.
                Assert.False(client.UnlockSession(id, "secret").IsError);
            }
            client.IsSessionLocked(id, out bool stillLocked);
            Assert.False(stillLocked);
            Assert.False(client.UndeploySession(Controller, id).IsError);
        }

        [Fact]
        public void ASequenceReferencingAnUnknownChannelFailsToDeployWithTheCompileError()
        {
            var client = Client(new Pushes());
            string file = SequenceFile("Lost", "<Write Channel='Out' Value='1'/><Return Value='1'/>", "Targets/Controller/User Channels/Nowhere");
            client.GetAllDeployedSessions(out string[] before);

            Error error = client.DeploySession(Controller, Session(false, "Lost", file), true, out string id);

            Assert.Equal(new Error(ErrorCode.StimulusProfileSessionCompileError), error);
            // The error's Source names the channel that could not be found.
            Assert.Contains("Targets/Controller/User Channels/Nowhere", error.Source);
            // A failed deploy returns an empty id and leaves the deployed list as it was.
            Assert.Equal(string.Empty, id);
            client.GetAllDeployedSessions(out string[] after);
            Assert.Equal(before, after);
        }

        [Fact]
        public void AFailedCompilationUnregistersTheChannelSessionsItRegisteredOnOtherTargets()
        {
            var client = Client(new Pushes());
            var engine = TestGateway.Instance.Engine;
            EngineTarget bench = engine.FindTarget("Bench");
            string file = Path.Combine(Path.GetTempPath(), "session-tests-Remote.xml");
            // The sequence maps one channel on Bench and one channel on Controller that does not
            // exist.
            File.WriteAllText(file, "<Sequence Name='Remote' ReturnType='Double'><Channels><Channel Name='Time' Path='Targets/Bench/System Channels/System Time'/>"
                + "<Channel Name='Lost' Path='Targets/Controller/User Channels/Nowhere'/></Channels><Steps><Return Value='1'/></Steps></Sequence>");
            // Records the engine's data session count, then makes Bench active. After the failed
            // compile, the count must be the same again.
            int sessions = engine.DataSessionCount;
            engine.SetTargetState(bench, NationalInstruments.VeriStand.ClientAPI.TargetState.Active);
            try
            {
                Error error = client.DeploySession(Controller, Session(false, "Remote", file), false, out string id);

                Assert.Equal(new Error(ErrorCode.StimulusProfileSessionCompileError), error);
                Assert.Equal(sessions, engine.DataSessionCount);
            }
            finally
            {
                // Bench is stopped again, whatever the outcome.
                engine.SetTargetState(bench, NationalInstruments.VeriStand.ClientAPI.TargetState.Stopped);
            }
        }

        [Fact]
        public void UnknownSessionsSequencesAndChannelsGiveTheirErrors()
        {
            var client = Client(new Pushes());
            string id = Deploy(client, Session(false, "Set", TestGateway.ExampleFile("Sequence.xml")));
            try
            {
                Assert.Equal(new Error(ErrorCode.StimulusProfileSessionNotFound), client.RunSequence("Controller", "no-such-session", "Set"));
                Assert.Equal(new Error(ErrorCode.StimulusProfileSessionNotFound), client.StopSession(Controller, "no-such-session"));
                Assert.Equal(new Error(ErrorCode.StimulusProfileSequenceNotFound), client.GetSequenceState("Controller", id, "Other", out byte _));
                client.GetSessionData("no-such-session", out StimulusProfileSessionData _, out bool found);
                Assert.False(found);
            }
            finally
            {
                client.UndeploySession(Controller, id);
            }
            // These lookups need no session, so they run after the finally block.
            Assert.Equal(new Error(ErrorCode.SpecifiedChannelNotFound), client.GetOwningTarget("Targets/Controller/User Channels/Nowhere", out string _));
            // A section path exists but is not a channel, which gives a separate error.
            Assert.Equal(new Error(ErrorCode.SpecifiedPathIsNotAChannel), client.GetOwningTarget("Targets/Controller/User Channels", out string _));
        }

        [Fact]
        public void GetOwningTargetAndGetDefaultTargetNameTheController()
        {
            var client = Client(new Pushes());

            // The owner of the Output channel and the default target are both expected to be
            // Controller.
            Assert.False(client.GetOwningTarget(Output, out string owner).IsError);
            Assert.False(client.GetDefaultTarget(out string target).IsError);

            Assert.Equal("Controller", owner);
            Assert.Equal("Controller", target);
        }
    }
}

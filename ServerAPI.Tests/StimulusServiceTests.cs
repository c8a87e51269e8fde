/*
 * Exercises the data service's stimulus profile manager through a duplex net.tcp client. Each test
 * reserves the manager to get a task number, runs or is refused test files with that number, and
 * unreserves in a finally block so that later tests find the manager free. The assertions pin down
 * the states (Idle, Reserved, Running and back to Reserved), the result code, and the results file
 * written into the given folder. They also cover the checks made before a run starts and the rule
 * that only the reserving task may act. Some tests write altered copies of the example test file
 * or system definition by plain text replacement; tests never run in parallel, so they share one
 * manager and engine in turn.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Gateway;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The stimulus profile manager of the data service: reserving it and running test files.
    /// </summary>
    public class StimulusServiceTests
    {
        /// <summary>
        /// Each call opens a new channel; QuietCallback absorbs the data service's pushes without
        /// acting on them.
        /// </summary>
        private static IDataServices2 Data() => TestGateway.Client<IDataServices2>("DataServer", new QuietCallback());

        private static string TempFolder()
        {
            // A GUID in "N" form (32 hex digits, no hyphens) makes the folder unique per call, so
            // results files of different tests and runs cannot collide.
            string folder = Path.Combine(Path.GetTempPath(), "StimulusTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Waits until the manager no longer runs; returns its state.</summary>
        private static StimulusState WaitWhileRunning(IDataServices2 data)
        {
            byte state = 0;
            // The loop stops on the first failed query, on any state other than Running, or after
            // 100 polls; with the 100 ms sleep that caps the wait at about ten seconds.
            for (int i = 0; i < 100 && !data.GetStimulusProfileManagerState(out state).IsError && state == (byte)StimulusState.Running; i++)
            {
                Thread.Sleep(100);
            }
            // The last state read is returned even when polling stopped on an error or on the
            // timeout, so the caller must compare it with the state it expects.
            return (StimulusState)state;
        }

        [Fact]
        public void AReservedTaskRunsATestFileAndReportsItsStateAndResult()
        {
            var data = Data();
            string file = TestGateway.ExampleFile("Stimulus.nivstest");
            string folder = TempFolder();
            Assert.False(data.ReserveStimulusProfileManager(out uint task).IsError);
            try
            {
                Assert.NotEqual(0u, task);
                // The call returns while the profile is still running, which the Running state and
                // file checks just below rely on.
                Assert.False(data.RunStimulusProfile(task, file, folder, 0, true, false).IsError);
                data.GetStimulusProfileManagerState(out byte state);
                Assert.Equal(StimulusState.Running, (StimulusState)state);
                Assert.False(data.GetStimulusProfileFile(out string running).IsError);
                Assert.Equal(file, running);

                // A finished run leaves the manager Reserved, not Idle: the task keeps ownership
                // until it unreserves.
                Assert.Equal(StimulusState.Reserved, WaitWhileRunning(data));
                Assert.False(data.GetStimulusProfileResult(out byte result, out string resultFile).IsError);
                Assert.Equal(StimulusResult.Passed, (StimulusResult)result);
                // The results file is named after the test file plus " Results.txt", inside the
                // results folder: Stimulus.nivstest gives folder/Stimulus Results.txt.
                Assert.Equal(Path.Combine(folder, "Stimulus Results.txt"), resultFile);
                string[] lines = File.ReadAllLines(resultFile);
                // The first line is tab-separated: step, channel, value and verdict; the last line
                // carries the overall result.
                Assert.Equal("Raise\tTargets/Controller/Generators/Output\t2.5\tpassed", lines[0]);
                Assert.Equal("Result: Passed", lines[lines.Length - 1]);
                // After the run has ended, the channel the step raised to 2.5 must read 0 again.
                data.GetMultipleChannelValues(new[] { "Targets/Controller/Generators/Output" }, out double[] values);
                Assert.Equal(0, values[0]);
            }
            finally
            {
                // Runs even when an assertion above throws, so the manager is released for later
                // tests; only here is the release itself checked.
                Assert.False(data.UnreserveStimulusProfileManager(task).IsError);
            }
            // Only after unreserving does the state return to Idle.
            data.GetStimulusProfileManagerState(out byte idle);
            Assert.Equal(StimulusState.Idle, (StimulusState)idle);
        }

        /// <summary>
        /// Serves the model service's duplex contract with empty handlers, so a model client can be
        /// opened just to read parameters.
        /// </summary>
        private class ModelCallback : IModelServiceStatusCallback
        {
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            public void NotifyParameterChange(string target, string parameter, DataArray value) { }
            public void NotifyMultipleParameterChanges(string target, string[] parameters, DataArray[] values) { }
            public void OnSignalValuesReceived(string target, string model, int[] indexes, double[] values, Error error) { }
        }

        [Fact]
        public void ParameterFilesAreAppliedBeforeTheRunAndAMissingOneIsRefused()
        {
            var data = Data();
            var models = TestGateway.Client<IModelServices2>("ModelServer", new ModelCallback());
            string folder = TempFolder();
            string parameters = Path.Combine(folder, "Parameters.txt");
            // A one-line parameter file that sets Gain on the Controller target.
            File.WriteAllText(parameters, "Gain = 7.75\n");
            Assert.False(data.ReserveStimulusProfileManager(out uint task).IsError);
            try
            {
                string file = TestGateway.ExampleFile("Stimulus.nivstest");
                // A parameter file that does not exist fails the run with file-not-found before it
                // starts, and the reservation stays, so the same task runs again below.
                Assert.Equal(new Error(ErrorCode.VSFEErrorFileNotFound), data.RunStimulusProfile(task, file, folder, 0, true, false, new[] { Path.Combine(folder, "Missing.txt") }));
                // The disabled target Bench takes no parameters: its error is ignored as the test file asks.
                file = Path.Combine(folder, "Ignoring.nivstest");
                File.WriteAllText(file, File.ReadAllText(TestGateway.ExampleFile("Stimulus.nivstest")).Replace("Errors\" Type=\"Bool\" Value=\"false", "Errors\" Type=\"Bool\" Value=\"true"));
                Error run = data.RunStimulusProfile(task, file, folder, 0, true, false, new[] { parameters });
                Assert.False(run.IsError, run.ToString());
                // Gain already reads 7.75 right after RunStimulusProfile returns, so parameter
                // files are applied before the call returns.
                Assert.False(models.GetMultipleParameterValues("Controller", new[] { "Gain" }, out double[] gain).IsError);
                Assert.Equal(7.75, gain[0]);
                // The run must end before the finally unreserves the manager.
                Assert.Equal(StimulusState.Reserved, WaitWhileRunning(data));
            }
            finally
            {
                data.UnreserveStimulusProfileManager(task);
            }
        }

        [Fact]
        public void StoppingARunAbortsItAndRecordsItsResult()
        {
            var data = Data();
            string folder = TempFolder();
            string file = Path.Combine(folder, "Long.nivstest");
            // Every Value="0.3" becomes 60, which stretches the run so that it is surely still
            // running when stopped.
            File.WriteAllText(file, File.ReadAllText(TestGateway.ExampleFile("Stimulus.nivstest")).Replace("Value=\"0.3\"", "Value=\"60\""));
            Assert.False(data.ReserveStimulusProfileManager(out uint task).IsError);
            try
            {
                // An empty results folder makes the results file land beside the test file (see
                // the path checked below).
                Assert.False(data.RunStimulusProfile(task, file, string.Empty, 0, true, false).IsError);
                // Even the owning task is refused with InUse while its own run is under way.
                Assert.Equal(new Error(ErrorCode.StimulusProfileManagerInUse), data.RunStimulusProfile(task, file, string.Empty, 0, true, false));
                // Stop acts at once: right after it returns, the state is Reserved and an Aborted
                // result is already recorded.
                Assert.False(data.StopStimulusProfile(task).IsError);

                data.GetStimulusProfileManagerState(out byte state);
                Assert.Equal(StimulusState.Reserved, (StimulusState)state);
                data.GetStimulusProfileResult(out byte result, out string resultFile);
                Assert.Equal(StimulusResult.Aborted, (StimulusResult)result);
                Assert.Equal(Path.Combine(folder, "Long Results.txt"), resultFile);
                Assert.Equal("Result: Aborted", File.ReadAllLines(resultFile).Last());
            }
            finally
            {
                data.UnreserveStimulusProfileManager(task);
            }
        }

        [Fact]
        public void OnlyTheReservingTaskMayRunStopOrUnreserve()
        {
            var data = Data();
            string file = TestGateway.ExampleFile("Stimulus.nivstest");
            var notReserved = new Error(ErrorCode.StimulusProfileManagerNotReserved);
            // Before any reservation, task 1 is refused with NotReserved for both run and stop.
            Assert.Equal(notReserved, data.RunStimulusProfile(1, file, string.Empty, 0, true, false));
            Assert.Equal(notReserved, data.StopStimulusProfile(1));

            Assert.False(data.ReserveStimulusProfileManager(out uint task).IsError);
            try
            {
                var inUse = new Error(ErrorCode.StimulusProfileManagerInUse);
                // A second reservation is refused and yields task 0, consistent with a granted
                // task never being 0.
                Assert.Equal(inUse, data.ReserveStimulusProfileManager(out uint other));
                Assert.Equal(0u, other);
                // task + 1 stands for any task but the owner (uint arithmetic wraps, so
                // uint.MaxValue + 1 gives 0); run, stop and unreserve are all refused with InUse
                // rather than NotReserved, and the state stays Reserved.
                Assert.Equal(inUse, data.RunStimulusProfile(task + 1, file, string.Empty, 0, true, false));
                Assert.Equal(inUse, data.StopStimulusProfile(task + 1));
                Assert.Equal(inUse, data.UnreserveStimulusProfileManager(task + 1));
                data.GetStimulusProfileManagerState(out byte state);
                Assert.Equal(StimulusState.Reserved, (StimulusState)state);
            }
            finally
            {
                data.UnreserveStimulusProfileManager(task);
            }
        }

        [Fact]
        public void AMissingTestFileOrChannelIsRefused()
        {
            var data = Data();
            string folder = TempFolder();
            string badChannel = Path.Combine(folder, "Bad.nivstest");
            // Renames one channel the file refers to, so it names a channel the deployed
            // definition lacks.
            File.WriteAllText(badChannel, File.ReadAllText(TestGateway.ExampleFile("Stimulus.nivstest")).Replace("Generators/Feedback", "Generators/Nowhere"));
            Assert.False(data.ReserveStimulusProfileManager(out uint task).IsError);
            try
            {
                // A missing .nivstest file and a missing .xml file fail with different codes.
                Assert.Equal(new Error(VeriStandGatewayErrors.DataServiceFailed), data.RunStimulusProfile(task, Path.Combine(folder, "Missing.nivstest"), folder, 0, true, false));
                Assert.Equal(new Error(ErrorCode.VSFEErrorFileNotFound), data.RunStimulusProfile(task, Path.Combine(folder, "Missing.xml"), folder, 0, true, false));
                Error error = data.RunStimulusProfile(task, badChannel, folder, 0, true, false);
                Assert.Equal(new Error(ErrorCode.SpecifiedChannelNotFound), error);
                // Besides its code, the refusal's Source must contain "Hold".
                Assert.Contains("Hold", error.Source);
                // None of the three refusals starts a run or drops the reservation.
                data.GetStimulusProfileManagerState(out byte state);
                Assert.Equal(StimulusState.Reserved, (StimulusState)state);
            }
            finally
            {
                data.UnreserveStimulusProfileManager(task);
            }
        }

        [Fact]
        public void ASystemDefinitionWithoutAGeneratorCannotRunTestFiles()
        {
            var data = Data();
            var engine = TestGateway.Instance.Engine;
            string file = Path.Combine(TempFolder(), "NoGenerators.xml");
            // Retyping every Generators section as a plain Section yields a definition with no
            // generator.
            File.WriteAllText(file, File.ReadAllText(TestGateway.ExampleFile("SystemDefinition.xml")).Replace("Type=\"Generators\"", "Type=\"Section\""));
            engine.Undeploy();
            try
            {
                // Deploy returns null on success; an error text would fail this assertion.
                Assert.Null(engine.Deploy(file));
                // Task 1 is not reserved here, yet the refusal is not NotReserved as in the test
                // above, so the missing generator is detected before the reservation is checked.
                Assert.Equal(new Error(4294659383), data.RunStimulusProfile(1, TestGateway.ExampleFile("Stimulus.nivstest"), string.Empty, 0, true, false));
            }
            finally
            {
                // Restores the example definition whatever happened, since every later test relies
                // on the one shared engine.
                engine.Undeploy();
                Assert.Null(engine.Deploy(TestGateway.ExampleFile("SystemDefinition.xml")));
            }
        }
    }
}

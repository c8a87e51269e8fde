/*
 * Tests the model service for the example model Engine on target Controller through two shared
 * clients. Writer makes the changes. Reader carries the Heard recorder as its callback, so
 * subscriptions and pushes are checked on a different client from the one that changes values. The
 * tests cover execution state and time as they appear in engine data, the parameter list with
 * dimensions, change notices while subscribed and again after a target reconnects, saving and
 * restoring model state, parameter files, signal values arriving through the callback, and the
 * error codes for unknown names. Because the clients and engine are shared across tests, several
 * tests undo their subscriptions, execution state or Engine/Limits in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SharedUtilities;
using Xunit;

#pragma warning disable 618 // the overloads without a target are jobs of the service too

namespace ServerAPI.Tests
{
    /// <summary>
    /// The model service: the example model "Engine" of target Controller (command, time and
    /// status at data offsets 8, 9, 10; parameters Gain, Engine/Table (1x3), Engine/Limits (2x2);
    /// signals 0 and 1 at offsets 74 and 75).
    /// </summary>
    public class ModelServiceTests
    {
        private const string Target = "Controller";

        /// <summary>Records what the service pushes, as "parameter=v,v" and "signal i,i=v,v" texts.</summary>
        public class Recorder : IModelServiceStatusCallback
        {
            /// <summary>
            /// A BlockingCollection lets callback threads add pushes while the test thread waits
            /// for them in Next.
            /// </summary>
            public readonly BlockingCollection<string> Pushes = new BlockingCollection<string>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            /// <summary>
            /// A push reads as name=values; for example, Gain set to 3 gives "Gain=3" because
            /// string.Join formats the double 3.0 as "3".
            /// </summary>
            public void NotifyParameterChange(string target, string parameter, DataArray value) => Pushes.Add(parameter + "=" + string.Join(",", value.Value));
            public void NotifyMultipleParameterChanges(string target, string[] parameters, DataArray[] values) => Pushes.Add(string.Join(";", parameters.Select((p, i) => p + "=" + string.Join(",", values[i].Value))));
            /// <summary>
            /// For indexes {1, 0}, values {3.25, 12.5} and error code 0, this records "signal
            /// 1,0=3.25,12.5 0".
            /// </summary>
            public void OnSignalValuesReceived(string target, string model, int[] indexes, double[] values, Error error) => Pushes.Add("signal " + string.Join(",", indexes) + "=" + string.Join(",", values) + " " + error.Code);

            public string Next()
            {
                // Waits up to ten seconds and returns "nothing" instead of throwing, so a missing
                // push shows up as a mismatched string.
                return Pushes.TryTake(out string push, TimeSpan.FromSeconds(10)) ? push : "nothing";
            }

            public Recorder Cleared()
            {
                // Empties the queue without waiting and returns the recorder, so it can be called
                // inline before pushes are expected.
                while (Pushes.TryTake(out _)) { }
                return this;
            }
        }

        /// <summary>
        /// One static recorder is shared by every test that uses Reader, which is why tests clear
        /// it before they expect a push.
        /// </summary>
        private static readonly Recorder Heard = new Recorder();
        /// <summary>
        /// Lazy creates each client on first use only. Writer gets a recorder of its own, which no
        /// test reads.
        /// </summary>
        private static readonly Lazy<IModelServices2> Writer = new Lazy<IModelServices2>(() => TestGateway.Client<IModelServices2>("ModelServer", new Recorder()));
        private static readonly Lazy<IModelServices2> Reader = new Lazy<IModelServices2>(() => TestGateway.Client<IModelServices2>("ModelServer", Heard));

        private static void Ok(Error error)
        {
            Assert.False(error.IsError, error.ToString());
        }

        private static DataArray[] Read(params string[] parameters)
        {
            // Values come back in the order the names were given, so callers index the result by
            // position.
            Ok(Reader.Value.GetMultipleParameterDataArrayValues(Target, parameters, out DataArray[] values));
            return values;
        }

        [Fact]
        public void AModelsStateAndTimeComeBackAtTheirOwnOffsets()
        {
            var engine = TestGateway.Instance.Engine;
            Ok(Writer.Value.GetModelList(Target, out string[] models));
            Assert.Equal(new[] { "Engine" }, models);
            Ok(Writer.Value.GetModelList(out string[] defaults));
            Assert.Equal(models, defaults);
            try
            {
                // After state 2 is set, the engine's data offsets 8, 9 and 10 must read 2, the
                // reported time, and 2.
                Ok(Writer.Value.SetModelExecutionState(Target, "Engine", 2));
                Ok(Reader.Value.GetModelExecutionState(Target, "Engine", out double time, out byte status));
                Assert.Equal(2, status);
                Assert.True(time > 0);
                Assert.Equal(new[] { 2, time, 2 }, new[] { engine.Read(0, 8), engine.Read(0, 9), engine.Read(0, 10) });

                // The overloads without a target reach the same model, and the model time must not
                // go backwards between the two reads.
                Ok(Writer.Value.SetModelExecutionState("Engine", 1));
                Ok(Reader.Value.GetModelExecutionState("Engine", out double later, out status));
                Assert.Equal(1, status);
                Assert.True(later >= time);
            }
            finally
            {
                // Puts the model back to state 0 even on failure, so other tests start from the
                // same state.
                Writer.Value.SetModelExecutionState(Target, "Engine", 0);
            }
        }

        [Fact]
        public void ParametersAreListedWithTheirDimensionsAndInitialValues()
        {
            Ok(Reader.Value.GetParametersList(Target, out string[] names, out uint[] rows, out uint[] columns));
            // Names come back in declaration order, with rows and columns in parallel arrays: Gain
            // is 1x1, Table 1x3 and Limits 2x2.
            Assert.Equal(new[] { "Gain", "Engine/Table", "Engine/Limits" }, names);
            Assert.Equal(new uint[] { 1, 1, 2 }, rows);
            Assert.Equal(new uint[] { 1, 3, 2 }, columns);
            Ok(Reader.Value.GetParametersList(out string[] defaults));
            Assert.Equal(names, defaults);
            Assert.True(Reader.Value.DoesParameterExist(Target, "Engine/Limits"));
            // Lookup needs the full path, so the short name "Limits" is not found.
            Assert.False(Reader.Value.DoesParameterExist(Target, "Limits"));

            Ok(Reader.Value.GetParameterVectorValues(Target, "Engine/Limits", out uint rowDim, out uint colDim, out double[] values));
            // The two dimensions of Limits and then its initial values 0, 100, -5 and 5 are
            // compared as one sequence.
            Assert.Equal(new object[] { 2u, 2u, 0.0, 100.0, -5.0, 5.0 }, new object[] { rowDim, colDim }.Concat(values.Cast<object>()));
        }

        [Fact]
        public void AParameterOneClientSetsIsReadBackByAnotherAndItsSubscribersAreTold()
        {
            // Drops pushes left over from earlier tests before subscribing.
            Heard.Cleared();
            Ok(Reader.Value.RegisterForParameterValueChange(Target, "Gain"));
            try
            {
                Ok(Writer.Value.SetMultipleParameterValues(Target, new[] { "Gain" }, new[] { 3.0 }));
                Assert.Equal("Gain=3", Heard.Next());
                Ok(Reader.Value.UnregisterForParameterValueChange(Target, "Gain"));
                // Gain is set to 4 and Table is changed while Reader holds no subscription, so
                // neither change should be pushed.
                Ok(Writer.Value.SetMultipleParameterValues(Target, new[] { "Gain" }, new[] { 4.0 }));
                Ok(Writer.Value.SetParameterVectorValues(Target, "Engine/Table", new[] { 7.0, 8, 9 }));

                // Registers with an empty parameter name; the next push expected after this is the
                // Limits change alone.
                Ok(Reader.Value.RegisterForParameterValueChange(Target, string.Empty));
                // The values are given with the 2x2 dimensions that Limits is listed with.
                var limits = new DataArray { Value = new[] { 1.0, 2, 3, 4 }, Dim = new uint[] { 2, 2 } };
                Ok(Writer.Value.SetParameterValues(Target, new[] { "Engine/Limits" }, new[] { limits }));
                Assert.Equal("Engine/Limits=1,2,3,4", Heard.Next()); // and not Gain=4, set while unsubscribed

                // Values set through Writer are read back through Reader: Gain is 4, and Table is
                // 7, 8, 9 with its 1x3 shape kept.
                Ok(Reader.Value.GetMultipleParameterValues(Target, new[] { "Gain" }, out double[] gain));
                Assert.Equal(new[] { 4.0 }, gain);
                DataArray[] values = Read("Engine/Table", "Engine/Limits");
                Assert.Equal(new[] { 7.0, 8, 9 }, values[0].Value);
                Assert.Equal(new uint[] { 1, 3 }, values[0].Dim);
                Assert.Equal(new uint[] { 2, 2 }, values[1].Dim);
            }
            finally
            {
                Reader.Value.UnregisterForParameterValueChange(Target, string.Empty);
                // Puts Limits back to its initial values; this DataArray sets no Dim.
                Writer.Value.SetParameterValues(Target, new[] { "Engine/Limits" }, new[] { new DataArray { Value = new[] { 0.0, 100, -5, 5 } } });
            }
            // Gain was already unregistered inside the try block, so unregistering it a second
            // time gives an error.
            Assert.True(Reader.Value.UnregisterForParameterValueChange(Target, "Gain").IsError);
        }

        [Fact]
        public void SubscribersAreToldTheValuesAgainWhenTheTargetReconnects()
        {
            // Borrows the data services client held by FaultServiceTests to disconnect and
            // reconnect the target.
            var data = FaultServiceTests.Data.Value;
            // Gain is set to 6 before the recorder is cleared and the subscription made, so the
            // push after the reconnect can only be the value being sent again.
            Ok(Writer.Value.SetMultipleParameterValues(Target, new[] { "Gain" }, new[] { 6.0 }));
            Heard.Cleared();
            Ok(Reader.Value.RegisterForParameterValueChange(Target, "Gain"));
            try
            {
                Ok(data.DisconnectTarget(Target, false));
                Ok(data.ReconnectToSystem(Target, false, 1000, string.Empty));
                Assert.Equal("Gain=6", Heard.Next());
            }
            finally
            {
                // Reconnects once more in case the test stopped between the disconnect and the
                // reconnect.
                data.ReconnectToSystem(Target, false, 1000, string.Empty);
                Reader.Value.UnregisterForParameterValueChange(Target, "Gain");
            }
        }

        [Fact]
        public void ARestoredStateEqualsTheSavedOne()
        {
            string file = Path.GetTempFileName();
            string[] names = { "Gain", "Engine/Table", "Engine/Limits" };
            try
            {
                Ok(Writer.Value.SetParameterVectorValues(Target, "Engine/Table", new[] { 0.5, 1.5, 2.5 }));
                // As used here, true saves the model state to the file and false, at the later
                // call, restores it from the file.
                Ok(Writer.Value.SaveRestoreModelState(Target, "Engine", file, true));
                // This snapshot, taken right after the save, is the baseline the restored values
                // must match.
                DataArray[] saved = Read(names);
                Ok(Writer.Value.SetMultipleParameterValues(Target, new[] { "Gain" }, new[] { 9.0 }));
                Ok(Writer.Value.SetParameterVectorValues(Target, "Engine/Table", new[] { 0.0, 0, 0 }));

                Ok(Writer.Value.SaveRestoreModelState("Engine", file, false));
                // Only the Value arrays are compared, one parameter after another.
                Assert.Equal(saved.Select(v => v.Value), Read(names).Select(v => v.Value));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AParameterFileSetsOnlyTheTargetsParameters()
        {
            // The example parameter file is expected to leave Gain at 2.5 and Table at 1, 2, 3.
            Ok(Writer.Value.UpdateParametersFromFile(Target, new[] { TestGateway.ExampleFile("Parameters.txt") }));

            DataArray[] values = Read("Gain", "Engine/Table");
            Assert.Equal(new[] { 2.5 }, values[0].Value);
            Assert.Equal(new[] { 1.0, 2, 3 }, values[1].Value);
        }

        [Fact]
        public void AParameterFileTheHandlerCannotReadGivesItsErrorAndChangesNothing()
        {
            string file = Path.Combine(Path.GetTempPath(), "malformed-parameters.txt");
            // Writes a parameter file whose contents the handler must refuse; the test then checks
            // that Gain is unchanged, so a refused file is not applied in part.
            File.WriteAllText(file, "Gain = 4\nEngine/Table = 1;2;3\n");
            try
            {
                double[] before = Read("Gain")[0].Value;
                Assert.True(Writer.Value.UpdateParametersFromFile(Target, new[] { file }).IsError);
                Assert.Equal(before, Read("Gain")[0].Value);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SignalValuesArriveLaterThroughTheCallback()
        {
            var engine = TestGateway.Instance.Engine;
            Reader.Value.SubscribeServiceClosingEvt();
            Heard.Cleared();
            // Signals 0 and 1 sit at engine data offsets 74 and 75, as the class describes.
            engine.Write(0, 74, 12.5);
            engine.Write(0, 75, 3.25);

            // The call only returns an Error; the values come later through
            // OnSignalValuesReceived, in the requested order, so asking for {1, 0} yields 3.25
            // then 12.5 with code 0.
            Ok(Reader.Value.GetSignalValues(Target, "Engine", new[] { 1, 0 }));
            Assert.Equal("signal 1,0=3.25,12.5 0", Heard.Next());
            // Index 9 is not a signal of Engine and gives the could-not-find code at once.
            Assert.Equal((int)ServerResources.ServerError_CouldNotFindX, Reader.Value.GetSignalValues(Target, "Engine", new[] { 9 }).Code);
        }

        [Fact]
        public void UnknownTargetsModelsParametersAndFilesGiveTheirErrors()
        {
            var models = Writer.Value;
            int notFound = (int)ServerResources.ServerError_CouldNotFindX;
            Assert.Equal(notFound, models.GetModelList("Nowhere", out _).Code);
            // An unknown target in SetMultipleParameterValues gives a different code from the one
            // GetModelList gives for the same target.
            Assert.Equal((int)ErrorCode.VSFEErrorIDTranslationMissing, models.SetMultipleParameterValues("Nowhere", new[] { "Gain" }, new[] { 1.0 }).Code);
            Assert.Equal(notFound, models.GetModelExecutionState(Target, "Nope", out _, out _).Code);
            Assert.Equal(notFound, models.SaveRestoreModelState(Target, "Nope", Path.GetTempPath(), true).Code);
            // An unknown model in GetSignalValues has its own code, not the could-not-find one.
            Assert.Equal((int)ErrorCode.VSFEErrorSendValueToNonExistantModel, models.GetSignalValues(Target, "Nope", new[] { 0 }).Code);
            Assert.Equal(notFound, models.SetMultipleParameterValues(Target, new[] { "Nope" }, new[] { 1.0 }).Code);
            // Table holds three values, so a vector of one value is refused.
            Assert.True(models.SetParameterVectorValues(Target, "Engine/Table", new[] { 1.0 }).IsError, "vector");

            string missing = Path.Combine(Path.GetTempPath(), "no-such-parameters.txt");
            // A missing file gives file-not-found both when parameters are updated from it and
            // when state is restored from it.
            Assert.Equal((int)ErrorCode.VSFEErrorFileNotFound, models.UpdateParametersFromFile(Target, new[] { missing }).Code);
            Assert.Equal((int)ErrorCode.VSFEErrorFileNotFound, models.SaveRestoreModelState(Target, "Engine", missing, false).Code);
        }
    }
}

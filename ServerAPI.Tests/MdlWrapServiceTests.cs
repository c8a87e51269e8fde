/*
 * Starts the model-wrapper service in-process through its singleton, registers a status callback,
 * and takes one example model through every stage. The stages are wrapper load, library and model
 * initialization, queries for IO, signals and parameters, parameter reads, and teardown. Each
 * query returns 0 on success and fills out-values that the test compares with the example model
 * description. The test calls load, library and model in that order and finalizes them in reverse
 * before stopping the service. The callback is then checked to see that registering it brought the
 * stop notice.
 */
using System;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The model-wrapper service, started in-process as the program that loads a model wrapper
    /// starts it (its pipe endpoint has no client on Mono).
    /// </summary>
    public class MdlWrapServiceTests
    {
        /// <summary>
        /// Keeps the stop notice in a plain field that is read right after StopService returns, so
        /// the test expects the notice to have arrived by then.
        /// </summary>
        private class ClosingCallback : IServiceStatusCallback
        {
            public bool Closed;
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { Closed = true; }
        }

        [Fact]
        public void TheStartedServiceAnswersFromTheModelDescriptionAndTellsARegisteredCallbackOfItsStop()
        {
            var service = ServerMdlWrapServices.TheInstance;
            Error error = service.StartService("MdlWrapServiceTests");
            Assert.False(error.IsError, error.ToString());
            var callback = new ClosingCallback();
            try
            {
                service.RegisterCallback("test", callback);
                IntPtr module = service.LoadMDLWrapDLL();
                int library = service.InitializeLibrary(TestGateway.ExampleFile("Model.xml"));
                // Any positive library handle counts as success; every later model call takes this
                // handle.
                Assert.True(library > 0);

                Assert.Equal(0, service.InitializeModel(library, 10, out double timestep, out int inports, out int outports, out int tasks));
                Assert.Equal((0.001, 1, 2, 1), (timestep, inports, outports, tasks));
                // Queries external IO 2 and expects IO index 1, named Temperature, with type 1.
                Assert.Equal(0, service.GetExtIOSpec(library, 2, out int ioIndex, out string name, out _, out int type, out int[] dims));
                Assert.Equal((1, "Temperature", 1), (ioIndex, name, type));
                // The signal index is passed by ref: it goes in as 0, and the test expects s0 with
                // block Engine/Torque and the index to come back as -1.
                int signal = 0;
                Assert.Equal(0, service.GetSignalSpec(library, ref signal, out string id, out string block, out _, out name, out _, out dims));
                Assert.Equal(("s0", "Engine/Torque", "torque", -1), (id, block, name, signal));
                // Likewise, parameter 1 is expected to give p1 named Table with dimensions 1 by 3,
                // and the index comes back as -1.
                int parameter = 1;
                Assert.Equal(0, service.GetParamSpec(library, ref parameter, out id, out name, out _, out dims));
                Assert.Equal(("p1", "Table", -1), (id, name, parameter));
                Assert.Equal(new[] { 1, 3 }, dims);
                // Passing -1 is expected to yield both parameter indices, 0 and 1.
                Assert.Equal(0, service.GetParameterIndices(library, -1, out int[] indices));
                Assert.Equal(new[] { 0, 1 }, indices);
                Assert.Equal(0, service.GetParameter(library, 0, 0, out double gain));
                Assert.Equal(2.5, gain);
                // Reading parameter 1 with its dimensions {1, 3} returns the three table values 1,
                // 2 and 3.
                Assert.Equal(0, service.GetParameterValue(library, 1, new[] { 1, 3 }, out double[] table));
                Assert.Equal(new[] { 1.0, 2, 3 }, table);
                // With 1 as the argument, a single entry comes back: id p0, name Gain, value 2.5.
                Assert.Equal(0, service.GetParameters(library, 1, out indices, out string[] ids, out string[] names, out _, out _, out double[][] values));
                Assert.Equal(("p0", "Gain", 2.5), (ids.Single(), names.Single(), values.Single().Single()));
                Assert.Equal(0, service.GetModelBitness(library, out int bitness));
                Assert.Equal(64, bitness);

                // Teardown runs in reverse order of setup: model, then library, then the loaded
                // wrapper module.
                service.FinalizeModel(library);
                service.FinalizeLibrary(library);
                Assert.True(service.UnloadMDLWrapDLL(module));
            }
            finally
            {
                // Stops the singleton even when an assertion fails, so the service can be started
                // again elsewhere and the callback still gets its notice.
                service.StopService();
            }
            Assert.True(callback.Closed);
        }
    }
}

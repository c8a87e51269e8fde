// Stand-in for the vendor's native model-wrapper library (absent assembly): instead of loading a
// compiled model, it loads a plain XML description of one and answers the model queries from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace NationalInstruments.VeriStand.Internal
{
    /// <summary>
    /// Model library calls. <see cref="InitializeLibrary"/> reads a model description file:
    /// <code>
    /// &lt;Model timestep="0.01" bitness="64"&gt;
    ///   &lt;Tasks&gt;&lt;Task tid="0" period="0.01"/&gt;&lt;/Tasks&gt;
    ///   &lt;Inports&gt;&lt;Port name="In1" tid="0" dims="1 1"/&gt;&lt;/Inports&gt;
    ///   &lt;Outports&gt;&lt;Port name="Out1" tid="0" dims="1 1"/&gt;&lt;/Outports&gt;
    ///   &lt;Signals&gt;&lt;Signal id="s0" block="Model/Gain" port="0" name="y" datatype="0" dims="1 1"/&gt;&lt;/Signals&gt;
    ///   &lt;Parameters&gt;&lt;Parameter id="p0" name="Gain" datatype="0" dims="2 2" values="1 2 3 4"/&gt;&lt;/Parameters&gt;
    /// &lt;/Model&gt;
    /// </code>
    /// Every section and attribute is optional: timestep 0, bitness of this process, tid 0, port 0,
    /// datatype 0, dims "1 1", values all zero; names and ids default to empty. Numbers use the invariant
    /// culture; lists are separated by spaces or commas; a values list must hold exactly the product of
    /// the dims. Returns: 0 success, <see cref="UnknownLibrary"/>, <see cref="IndexOutOfRange"/>,
    /// <see cref="DimensionMismatch"/>, <see cref="LoadFailed"/>; InitializeLibrary returns a
    /// positive library handle or one of these codes.
    /// </summary>
    public static class MdlWrapInternal
    {
        /// <summary>The library handle is not one handed out (or it was finalized).</summary>
        public const int UnknownLibrary = -1;

        /// <summary>An index is outside the model's lists.</summary>
        public const int IndexOutOfRange = -2;

        /// <summary>Dimensions given do not match the parameter's.</summary>
        public const int DimensionMismatch = -3;

        /// <summary>The model description file is missing or not of the form above.</summary>
        public const int LoadFailed = -4;

        private static readonly object Sync = new object();
        private static readonly HashSet<long> Modules = new HashSet<long>();
        private static readonly Dictionary<int, ModelDescription> Libraries = new Dictionary<int, ModelDescription>();
        private static long nextModule = 1;
        private static int nextLibrary = 1;

        /// <summary>
        /// Loads the wrapper; returns a non-zero module handle.
        /// </summary>
        public static IntPtr LoadMDLWrapDLL()
        {
            lock (Sync)
            {
                long handle = nextModule++;
                Modules.Add(handle);
                return new IntPtr(handle);
            }
        }

        /// <summary>
        /// Unloads a module handle from <see cref="LoadMDLWrapDLL"/>; true if it was loaded.
        /// </summary>
        public static bool UnloadMDLWrapDLL(IntPtr libModule)
        {
            lock (Sync)
            {
                return Modules.Remove(libModule.ToInt64());
            }
        }

        /// <summary>
        /// Loads the model description at <paramref name="libPath"/>; returns its library handle (&gt; 0)
        /// or <see cref="LoadFailed"/>.
        /// </summary>
        public static int InitializeLibrary(string libPath)
        {
            ModelDescription model;
            try
            {
                model = ModelDescription.Load(libPath);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException
                || e is FormatException || e is OverflowException || e is ArgumentException || e is NotSupportedException)
            {
                return LoadFailed;
            }
            lock (Sync)
            {
                int handle = nextLibrary++;
                Libraries.Add(handle, model);
                return handle;
            }
        }

        /// <summary>
        /// Releases a library handle.
        /// </summary>
        public static void FinalizeLibrary(int library)
        {
            lock (Sync)
            {
                Libraries.Remove(library);
            }
        }

        /// <summary>
        /// Initializes the model to run until <paramref name="finalTime"/> and reports its timestep and
        /// its numbers of inports, outports and tasks.
        /// </summary>
        public static int InitializeModel(int library, double finalTime, out double timestep, out int numberOfInports, out int numberOfOutports, out int numberOfTasks)
        {
            timestep = 0;
            numberOfInports = numberOfOutports = numberOfTasks = 0;
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            lock (model)
            {
                model.Initialized = true;
                model.FinalTime = finalTime;
            }
            timestep = model.Timestep;
            numberOfInports = model.Inports.Count;
            numberOfOutports = model.Outports.Count;
            numberOfTasks = model.TaskCount;
            return 0;
        }

        /// <summary>
        /// Ends the model's run (the library stays loaded).
        /// </summary>
        public static void FinalizeModel(int library)
        {
            ModelDescription model = Find(library);
            if (model != null)
            {
                lock (model)
                {
                    model.Initialized = false;
                }
            }
        }

        /// <summary>
        /// External IO at position <paramref name="taskIndex"/> of the list of inports followed by
        /// outports: its index within its kind, name, task id, type (0 inport, 1 outport) and dims.
        /// </summary>
        public static int GetExtIOSpec(int library, int taskIndex, out int ioIndex, out string name, out int tid, out int type, out int[] dims)
        {
            ioIndex = tid = type = 0;
            name = string.Empty;
            dims = new int[0];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            if (taskIndex < 0 || taskIndex >= model.Inports.Count + model.Outports.Count)
            {
                return IndexOutOfRange;
            }
            bool isInport = taskIndex < model.Inports.Count;
            ioIndex = isInport ? taskIndex : taskIndex - model.Inports.Count;
            PortSpec port = isInport ? model.Inports[ioIndex] : model.Outports[ioIndex];
            name = port.Name;
            tid = port.Tid;
            type = isInport ? 0 : 1;
            dims = (int[])port.Dims.Clone();
            return 0;
        }

        /// <summary>
        /// Signal at position <paramref name="sigIdx"/>; on success <paramref name="sigIdx"/> moves to
        /// the next position, or -1 after the last signal.
        /// </summary>
        public static int GetSignalSpec(int library, ref int sigIdx, out string id, out string blkname, out int portnum, out string signalName, out int datatype, out int[] dims)
        {
            id = blkname = signalName = string.Empty;
            portnum = datatype = 0;
            dims = new int[0];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            if (sigIdx < 0 || sigIdx >= model.Signals.Count)
            {
                return IndexOutOfRange;
            }
            SignalSpec signal = model.Signals[sigIdx];
            id = signal.Id;
            blkname = signal.Block;
            portnum = signal.Port;
            signalName = signal.Name;
            datatype = signal.DataType;
            dims = (int[])signal.Dims.Clone();
            sigIdx = sigIdx + 1 < model.Signals.Count ? sigIdx + 1 : -1;
            return 0;
        }

        /// <summary>
        /// Parameter at position <paramref name="parameterIndex"/>; on success the index moves to the
        /// next position, or -1 after the last parameter.
        /// </summary>
        public static int GetParamSpec(int library, ref int parameterIndex, out string id, out string parameterName, out int dataType, out int[] dims)
        {
            id = parameterName = string.Empty;
            dataType = 0;
            dims = new int[0];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            if (parameterIndex < 0 || parameterIndex >= model.Parameters.Count)
            {
                return IndexOutOfRange;
            }
            ParameterSpec parameter = model.Parameters[parameterIndex];
            id = parameter.Id;
            parameterName = parameter.Name;
            dataType = parameter.DataType;
            dims = (int[])parameter.Dims.Clone();
            parameterIndex = parameterIndex + 1 < model.Parameters.Count ? parameterIndex + 1 : -1;
            return 0;
        }

        /// <summary>
        /// Indices (positions) of the first <paramref name="maxNumOfIndicesToRetrieve"/> parameters
        /// (all of them when negative).
        /// </summary>
        public static int GetParameterIndices(int library, int maxNumOfIndicesToRetrieve, out int[] indices)
        {
            indices = new int[0];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            indices = Enumerable.Range(0, Limit(maxNumOfIndicesToRetrieve, model.Parameters.Count)).ToArray();
            return 0;
        }

        /// <summary>
        /// Element <paramref name="subindex"/> (in the order of the values list) of parameter
        /// <paramref name="index"/>.
        /// </summary>
        public static int GetParameter(int library, int index, int subindex, out double value)
        {
            value = 0;
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            if (index < 0 || index >= model.Parameters.Count)
            {
                return IndexOutOfRange;
            }
            double[] values = model.Parameters[index].Values;
            if (subindex < 0 || subindex >= values.Length)
            {
                return IndexOutOfRange;
            }
            value = values[subindex];
            return 0;
        }

        /// <summary>
        /// All values of parameter <paramref name="index"/>; <paramref name="dimensions"/>, when given,
        /// must describe as many elements as the parameter has.
        /// </summary>
        public static int GetParameterValue(int library, int index, int[] dimensions, out double[] valueArray)
        {
            valueArray = new double[0];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            if (index < 0 || index >= model.Parameters.Count)
            {
                return IndexOutOfRange;
            }
            ParameterSpec parameter = model.Parameters[index];
            if (dimensions != null && dimensions.Length > 0 && Product(dimensions) != parameter.Values.Length)
            {
                return DimensionMismatch;
            }
            valueArray = (double[])parameter.Values.Clone();
            return 0;
        }

        /// <summary>
        /// Full description of the first <paramref name="maxNumOfParameters"/> parameters (all of them
        /// when negative).
        /// </summary>
        public static int GetParameters(int library, int maxNumOfParameters, out int[] paramIndices, out string[] ids, out string[] names, out int[] dataTypes, out int[][] dims, out double[][] values)
        {
            paramIndices = new int[0];
            ids = names = new string[0];
            dataTypes = new int[0];
            dims = new int[0][];
            values = new double[0][];
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            List<ParameterSpec> selected = model.Parameters.Take(Limit(maxNumOfParameters, model.Parameters.Count)).ToList();
            paramIndices = Enumerable.Range(0, selected.Count).ToArray();
            ids = selected.Select(p => p.Id).ToArray();
            names = selected.Select(p => p.Name).ToArray();
            dataTypes = selected.Select(p => p.DataType).ToArray();
            dims = selected.Select(p => (int[])p.Dims.Clone()).ToArray();
            values = selected.Select(p => (double[])p.Values.Clone()).ToArray();
            return 0;
        }

        /// <summary>
        /// Bitness the model was built for (32 or 64).
        /// </summary>
        public static int GetModelBitness(int library, out int bitness)
        {
            bitness = 0;
            ModelDescription model = Find(library);
            if (model == null)
            {
                return UnknownLibrary;
            }
            bitness = model.Bitness;
            return 0;
        }

        private static ModelDescription Find(int library)
        {
            lock (Sync)
            {
                Libraries.TryGetValue(library, out ModelDescription model);
                return model;
            }
        }

        private static int Limit(int max, int count)
        {
            return max < 0 ? count : Math.Min(max, count);
        }

        private static long Product(int[] dims)
        {
            long product = 1;
            foreach (int d in dims)
            {
                product *= d;
            }
            return product;
        }

        private sealed class PortSpec
        {
            public string Name;
            public int Tid;
            public int[] Dims;
        }

        private sealed class SignalSpec
        {
            public string Id;
            public string Block;
            public int Port;
            public string Name;
            public int DataType;
            public int[] Dims;
        }

        private sealed class ParameterSpec
        {
            public string Id;
            public string Name;
            public int DataType;
            public int[] Dims;
            public double[] Values;
        }

        private sealed class ModelDescription
        {
            public double Timestep;
            public int Bitness;
            public int TaskCount;
            public List<PortSpec> Inports;
            public List<PortSpec> Outports;
            public List<SignalSpec> Signals;
            public List<ParameterSpec> Parameters;
            public bool Initialized;
            public double FinalTime;

            public static ModelDescription Load(string path)
            {
                XElement root = XDocument.Load(path).Root;
                if (root == null || root.Name.LocalName != "Model")
                {
                    throw new FormatException("The root element is not Model.");
                }
                return new ModelDescription
                {
                    Timestep = Double(root, "timestep", 0),
                    Bitness = Int(root, "bitness", IntPtr.Size * 8),
                    TaskCount = Items(root, "Tasks", "Task").Count(),
                    Inports = Items(root, "Inports", "Port").Select(ReadPort).ToList(),
                    Outports = Items(root, "Outports", "Port").Select(ReadPort).ToList(),
                    Signals = Items(root, "Signals", "Signal").Select(e => new SignalSpec
                    {
                        Id = Text(e, "id"),
                        Block = Text(e, "block"),
                        Port = Int(e, "port", 0),
                        Name = Text(e, "name"),
                        DataType = Int(e, "datatype", 0),
                        Dims = Dims(e),
                    }).ToList(),
                    Parameters = Items(root, "Parameters", "Parameter").Select(ReadParameter).ToList(),
                };
            }

            private static PortSpec ReadPort(XElement e)
            {
                return new PortSpec { Name = Text(e, "name"), Tid = Int(e, "tid", 0), Dims = Dims(e) };
            }

            private static ParameterSpec ReadParameter(XElement e)
            {
                int[] dims = Dims(e);
                long count = Product(dims);
                string text = (string)e.Attribute("values");
                double[] values = text == null
                    ? new double[count]
                    : Split(text).Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (values.Length != count)
                {
                    throw new FormatException("Parameter values do not match its dims.");
                }
                return new ParameterSpec { Id = Text(e, "id"), Name = Text(e, "name"), DataType = Int(e, "datatype", 0), Dims = dims, Values = values };
            }

            private static IEnumerable<XElement> Items(XElement root, string section, string item)
            {
                return root.Elements().Where(s => s.Name.LocalName == section)
                    .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == item));
            }

            private static string Text(XElement e, string name)
            {
                return (string)e.Attribute(name) ?? string.Empty;
            }

            private static int Int(XElement e, string name, int fallback)
            {
                string text = (string)e.Attribute(name);
                return text == null ? fallback : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            private static double Double(XElement e, string name, double fallback)
            {
                string text = (string)e.Attribute(name);
                return text == null ? fallback : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private static int[] Dims(XElement e)
            {
                string text = (string)e.Attribute("dims") ?? "1 1";
                int[] dims = Split(text).Select(d => int.Parse(d, NumberStyles.Integer, CultureInfo.InvariantCulture)).ToArray();
                if (dims.Length == 0 || dims.Any(d => d < 0))
                {
                    throw new FormatException("Invalid dims.");
                }
                return dims;
            }

            private static string[] Split(string text)
            {
                return text.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}

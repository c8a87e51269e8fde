// Stand-in for the vendor's real-time sequence compiler (absent assembly): compiles a sequence file (plain XML, see
// stubs/Gateway/Example/Sequence.xml) and the sequences it calls, resolving channels through the host.
namespace RealTimeSequenceDefinitionApi
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>
    /// One compiled sequence of a compilation, with the file it came from.
    /// </summary>
    public class SequenceIndexEntry
    {
        internal SequenceIndexEntry(string path, RealTimeSequence sequence)
        {
            Path = path;
            Sequence = sequence;
        }

        /// <summary>Gets the full path of the sequence file.</summary>
        public string Path { get; }

        /// <summary>Gets the compiled sequence.</summary>
        public RealTimeSequence Sequence { get; }
    }

    /// <summary>
    /// Compiles a sequence file and every sequence it calls. The constructor does the work and throws
    /// <see cref="StimulusProfileCompilationException"/> with all diagnostics if any part fails.
    /// </summary>
    /// <remarks>
    /// File form: a root &lt;Sequence Name="..." ReturnType="Void|Boolean|Int32|UInt32|Int64|UInt64|Double"&gt; holding
    /// &lt;Parameters&gt; (&lt;Parameter Name DataType [Default]&gt;), &lt;Channels&gt; (&lt;Channel Name Path
    /// [Size="Scalar|Vector"]&gt;) and &lt;Steps&gt; (&lt;Write Channel Value&gt;, &lt;Fault Channel Value&gt;,
    /// &lt;Wait Seconds&gt;, &lt;Call Sequence&gt; with &lt;Argument Parameter Value&gt; children, &lt;Return
    /// [Value]&gt;). A Value is a number, a space-separated list of numbers (vector), true/false or a parameter name.
    /// A called sequence's path is relative to the calling file's folder.
    /// </remarks>
    public class Compiler
    {
        private readonly Dictionary<string, RealTimeSequence> _compiled;
        private readonly IGetChannelInfo _channelInfo;
        private readonly bool _resolveChannels;
        private readonly List<CompilerEvent> _events = new List<CompilerEvent>();
        private readonly List<SequenceIndexEntry> _index = new List<SequenceIndexEntry>();
        private readonly HashSet<string> _inProgress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compiles the sequence at <paramref name="path"/>.
        /// </summary>
        /// <param name="path">The sequence file.</param>
        /// <param name="debug">Whether the sequence is deployed for debugging (kept for the deployer).</param>
        /// <param name="compiledSequences">Compiled sequences by full file path; reused when present, filled with
        /// every sequence compiled without error.</param>
        /// <param name="channelInfo">Answers channel questions for the execution target.</param>
        /// <param name="resolveChannels">Whether to ask <paramref name="channelInfo"/> about referenced channels;
        /// false only parses and type-checks.</param>
        public Compiler(string path, bool debug, Dictionary<string, RealTimeSequence> compiledSequences, IGetChannelInfo channelInfo, bool resolveChannels)
        {
            _compiled = compiledSequences ?? throw new ArgumentNullException(nameof(compiledSequences));
            _channelInfo = channelInfo ?? throw new ArgumentNullException(nameof(channelInfo));
            _resolveChannels = resolveChannels;
            Debug = debug;

            CompileFile(path, null, 0);
            SequenceIndex = _index.ToArray();
            if (_events.Count > 0)
            {
                throw new StimulusProfileCompilationException(_events);
            }
        }

        /// <summary>Gets whether the sequence is deployed for debugging.</summary>
        public bool Debug { get; }

        /// <summary>Gets the compiled sequences: the top-level one first, then the called ones in call order.</summary>
        public SequenceIndexEntry[] SequenceIndex { get; }

        private static int LineOf(XObject node)
        {
            return node is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : 0;
        }

        private void Report(CompilerEventCode code, string file, int line, string message)
        {
            var where = line > 0 ? string.Format(CultureInfo.InvariantCulture, "{0}({1})", Path.GetFileName(file), line) : Path.GetFileName(file);
            _events.Add(new CompilerEvent(code, where + ": " + message, file, line));
        }

        private RealTimeSequence CompileFile(string path, string callerFile, int callerLine)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(string.IsNullOrEmpty(callerFile) ? path : Path.Combine(Path.GetDirectoryName(callerFile), path));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                Report(CompilerEventCode.FileNotFound, callerFile ?? path ?? string.Empty, callerLine, "The sequence path '" + path + "' is not valid.");
                return null;
            }

            if (_inProgress.Contains(fullPath))
            {
                Report(CompilerEventCode.RecursiveCall, callerFile ?? fullPath, callerLine, "The sequence '" + fullPath + "' calls itself.");
                return null;
            }

            if (_compiled.TryGetValue(fullPath, out var cached))
            {
                AddToIndex(fullPath, cached);
                return cached;
            }

            XDocument document;
            try
            {
                document = XDocument.Load(fullPath, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                Report(CompilerEventCode.InvalidXml, fullPath, ex.LineNumber, ex.Message);
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Report(CompilerEventCode.FileNotFound, callerFile ?? fullPath, callerLine, "The sequence file '" + fullPath + "' cannot be read: " + ex.Message);
                return null;
            }

            var root = document.Root;
            var name = (string)root.Attribute("Name");
            if (root.Name.LocalName != "Sequence" || string.IsNullOrEmpty(name))
            {
                Report(CompilerEventCode.InvalidSequence, fullPath, LineOf(root), "The root element must be <Sequence> with a Name.");
                return null;
            }

            var errorsBefore = _events.Count;
            var returnType = DataType.Void;
            var returnTypeText = (string)root.Attribute("ReturnType");
            if (returnTypeText != null && !TryParseType(returnTypeText, out returnType))
            {
                Report(CompilerEventCode.UnknownDataType, fullPath, LineOf(root), "Unknown return type '" + returnTypeText + "'.");
            }

            var sequence = new RealTimeSequence(name, fullPath, returnType);
            AddToIndex(fullPath, sequence);
            _inProgress.Add(fullPath);
            try
            {
                ReadParameters(root, sequence);
                ReadChannels(root, sequence);
                ReadSteps(root, sequence);
            }
            finally
            {
                _inProgress.Remove(fullPath);
            }

            if (_events.Count == errorsBefore)
            {
                _compiled[fullPath] = sequence;
            }

            return sequence;
        }

        private void AddToIndex(string fullPath, RealTimeSequence sequence)
        {
            if (!_index.Any(entry => string.Equals(entry.Path, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                _index.Add(new SequenceIndexEntry(fullPath, sequence));
            }
        }

        private static bool TryParseType(string text, out DataType type)
        {
            return Enum.TryParse(text, true, out type) && Enum.IsDefined(typeof(DataType), type) && !char.IsDigit(text.Trim()[0]) && text.Trim()[0] != '-';
        }

        private static bool IsInteger(DataType type)
        {
            return type == DataType.Int32 || type == DataType.UInt32 || type == DataType.Int64 || type == DataType.UInt64;
        }

        private void ReadParameters(XElement root, RealTimeSequence sequence)
        {
            var file = sequence.FilePath;
            foreach (var element in root.Elements("Parameters").Elements("Parameter"))
            {
                var line = LineOf(element);
                var name = (string)element.Attribute("Name");
                var typeText = (string)element.Attribute("DataType");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(typeText))
                {
                    Report(CompilerEventCode.InvalidSequence, file, line, "A <Parameter> needs Name and DataType.");
                    continue;
                }

                if (!TryParseType(typeText, out var type) || type == DataType.Void)
                {
                    Report(CompilerEventCode.UnknownDataType, file, line, "Parameter '" + name + "' has an unknown data type '" + typeText + "'.");
                    continue;
                }

                if (sequence.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == name) != null)
                {
                    Report(CompilerEventCode.DuplicateName, file, line, "Parameter '" + name + "' is declared twice.");
                    continue;
                }

                double defaultValue = 0;
                var defaultText = (string)element.Attribute("Default");
                if (defaultText != null)
                {
                    var literal = ParseLiteral(defaultText);
                    if (literal == null || literal.Literal.Length != 1 || !Fits(literal, type))
                    {
                        Report(CompilerEventCode.TypeMismatch, file, line, "Default '" + defaultText + "' does not fit parameter '" + name + "' of type " + type + ".");
                        continue;
                    }

                    defaultValue = literal.Literal[0];
                }

                sequence.Variables.Parameters.Add(new ParameterDeclaration(name, type, defaultValue));
            }
        }

        private void ReadChannels(XElement root, RealTimeSequence sequence)
        {
            var file = sequence.FilePath;
            foreach (var element in root.Elements("Channels").Elements("Channel"))
            {
                var line = LineOf(element);
                var name = (string)element.Attribute("Name");
                var path = (string)element.Attribute("Path");
                var sizeText = (string)element.Attribute("Size") ?? "Scalar";
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
                {
                    Report(CompilerEventCode.InvalidSequence, file, line, "A <Channel> needs Name and Path.");
                    continue;
                }

                if (!Enum.TryParse(sizeText, true, out ChannelSizeType size) || !Enum.IsDefined(typeof(ChannelSizeType), size) || char.IsDigit(sizeText.Trim()[0]))
                {
                    Report(CompilerEventCode.InvalidSequence, file, line, "Channel '" + name + "' has an unknown Size '" + sizeText + "'.");
                    continue;
                }

                if (sequence.Channels.Any(c => c.Name == name))
                {
                    Report(CompilerEventCode.DuplicateName, file, line, "Channel '" + name + "' is declared twice.");
                    continue;
                }

                var reference = new ChannelReference(name, path, size);
                if (_resolveChannels)
                {
                    if (!_channelInfo.DoesChannelExist(path))
                    {
                        Report(CompilerEventCode.UnknownChannel, file, line, "The channel '" + path + "' does not exist.");
                        continue;
                    }

                    if (!_channelInfo.IsChannelOfType(path, size))
                    {
                        Report(CompilerEventCode.ChannelSizeMismatch, file, line, "The channel '" + path + "' is not a " + size.ToString().ToLowerInvariant() + " channel.");
                        continue;
                    }

                    if (size == ChannelSizeType.Vector)
                    {
                        reference.VectorSize = _channelInfo.GetVectorChannelSize(path);
                    }

                    reference.DataIndex = _channelInfo.GetChannelDataIndex(path);
                }

                sequence.Channels.Add(reference);
            }
        }

        private void ReadSteps(XElement root, RealTimeSequence sequence)
        {
            var file = sequence.FilePath;
            foreach (var element in root.Elements("Steps").Elements())
            {
                var line = LineOf(element);
                if (!Enum.TryParse(element.Name.LocalName, false, out StepKind kind) || !Enum.IsDefined(typeof(StepKind), kind) || char.IsDigit(element.Name.LocalName[0]))
                {
                    Report(CompilerEventCode.UnknownStep, file, line, "Unknown step <" + element.Name.LocalName + ">.");
                    continue;
                }

                var step = new SequenceStep(kind, line);
                bool ok;
                switch (kind)
                {
                    case StepKind.Write:
                    case StepKind.Fault:
                        ok = ReadChannelStep(element, sequence, step);
                        break;
                    case StepKind.Wait:
                        step.Value = ReadOperand(element, "Seconds", sequence);
                        ok = step.Value != null && CheckFits(step.Value, DataType.Double, file, line, "Seconds");
                        break;
                    case StepKind.Call:
                        ok = ReadCall(element, sequence, step);
                        break;
                    default:
                        ok = ReadReturn(element, sequence, step);
                        break;
                }

                if (ok)
                {
                    sequence.Steps.Add(step);
                }
            }
        }

        private bool ReadChannelStep(XElement element, RealTimeSequence sequence, SequenceStep step)
        {
            var file = sequence.FilePath;
            var alias = (string)element.Attribute("Channel");
            var channel = sequence.Channels.FirstOrDefault(c => c.Name == alias);
            if (channel == null)
            {
                // A channel whose declaration failed has been reported already.
                Report(CompilerEventCode.UnknownIdentifier, file, step.Line, "The step refers to an undeclared or unresolved channel '" + alias + "'.");
                return false;
            }

            step.Channel = channel;
            step.Value = ReadOperand(element, "Value", sequence);
            if (step.Value == null)
            {
                return false;
            }

            if (channel.Size == ChannelSizeType.Vector)
            {
                var count = channel.VectorSize / sizeof(double);
                if (step.Value.Literal == null || (_resolveChannels && step.Value.Literal.Length != count))
                {
                    Report(CompilerEventCode.TypeMismatch, file, step.Line, "The vector channel '" + channel.Path + "' needs a list of " + count + " numbers.");
                    return false;
                }
            }
            else if (!CheckFits(step.Value, DataType.Double, file, step.Line, "Value"))
            {
                return false;
            }

            if (!_resolveChannels)
            {
                return true;
            }

            if (step.Kind == StepKind.Write)
            {
                if (!_channelInfo.IsChannelWritable(channel.Path))
                {
                    Report(CompilerEventCode.ChannelNotWritable, file, step.Line, "The channel '" + channel.Path + "' cannot be written from this target.");
                    return false;
                }
            }
            else
            {
                if (!_channelInfo.IsChannelFaultable(channel.Path))
                {
                    Report(CompilerEventCode.ChannelNotFaultable, file, step.Line, "The channel '" + channel.Path + "' cannot be faulted from this target.");
                    return false;
                }

                channel.FaultIndex = _channelInfo.GetChannelFaultIndex(channel.Path);
            }

            return true;
        }

        private bool ReadCall(XElement element, RealTimeSequence sequence, SequenceStep step)
        {
            var file = sequence.FilePath;
            var target = (string)element.Attribute("Sequence");
            if (string.IsNullOrEmpty(target))
            {
                Report(CompilerEventCode.InvalidSequence, file, step.Line, "A <Call> needs a Sequence.");
                return false;
            }

            var callee = CompileFile(target, file, step.Line);
            if (callee == null)
            {
                return false;
            }

            step.Called = callee;
            var ok = true;
            foreach (var argument in element.Elements("Argument"))
            {
                var line = LineOf(argument);
                var name = (string)argument.Attribute("Parameter");
                var declaration = callee.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == name);
                if (declaration == null)
                {
                    Report(CompilerEventCode.UnknownIdentifier, file, line, "The sequence '" + callee.Name + "' has no parameter '" + name + "'.");
                    ok = false;
                    continue;
                }

                if (step.Arguments.ContainsKey(name))
                {
                    Report(CompilerEventCode.DuplicateName, file, line, "The parameter '" + name + "' is assigned twice.");
                    ok = false;
                    continue;
                }

                var value = ReadOperand(argument, "Value", sequence);
                if (value == null || !CheckFits(value, declaration.DataType, file, line, "Value"))
                {
                    ok = false;
                    continue;
                }

                step.Arguments.Add(name, value);
            }

            return ok;
        }

        private bool ReadReturn(XElement element, RealTimeSequence sequence, SequenceStep step)
        {
            var file = sequence.FilePath;
            var hasValue = element.Attribute("Value") != null;
            if (sequence.ReturnType == DataType.Void)
            {
                if (hasValue)
                {
                    Report(CompilerEventCode.TypeMismatch, file, step.Line, "The sequence returns no value.");
                    return false;
                }

                return true;
            }

            if (!hasValue)
            {
                Report(CompilerEventCode.TypeMismatch, file, step.Line, "The sequence must return a " + sequence.ReturnType + " value.");
                return false;
            }

            step.Value = ReadOperand(element, "Value", sequence);
            return step.Value != null && CheckFits(step.Value, sequence.ReturnType, file, step.Line, "Value");
        }

        private Operand ReadOperand(XElement element, string attribute, RealTimeSequence sequence)
        {
            var text = ((string)element.Attribute(attribute))?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                Report(CompilerEventCode.InvalidSequence, sequence.FilePath, LineOf(element), "<" + element.Name.LocalName + "> needs " + attribute + ".");
                return null;
            }

            var literal = ParseLiteral(text);
            if (literal != null)
            {
                return literal;
            }

            var parameter = sequence.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == text);
            if (parameter == null)
            {
                Report(CompilerEventCode.UnknownIdentifier, sequence.FilePath, LineOf(element), "'" + text + "' is neither a number nor a parameter.");
                return null;
            }

            return new Operand(parameter.Identifier, null, parameter.DataType);
        }

        private static Operand ParseLiteral(string text)
        {
            text = text.Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return new Operand(null, new[] { text.Length == 4 ? 1.0 : 0.0 }, DataType.Boolean);
            }

            var parts = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }

            return values.Length == 0 ? null : new Operand(null, values, DataType.Double);
        }

        private static bool Fits(Operand value, DataType target)
        {
            if (target == DataType.Boolean || value.Type == DataType.Boolean)
            {
                return target == value.Type;
            }

            if (target == DataType.Double)
            {
                return true;
            }

            if (value.Literal != null)
            {
                // A literal fits an integer type when it is whole and in range.
                return value.Literal.All(v => v == Math.Floor(v) && v >= MinOf(target) && v <= MaxOf(target));
            }

            // A parameter fits another integer type; a Double parameter would be narrowed.
            return IsInteger(value.Type);
        }

        private static double MinOf(DataType type)
        {
            return type == DataType.Int32 ? int.MinValue : type == DataType.Int64 ? long.MinValue : 0;
        }

        private static double MaxOf(DataType type)
        {
            return type == DataType.Int32 ? int.MaxValue : type == DataType.UInt32 ? uint.MaxValue : type == DataType.Int64 ? long.MaxValue : ulong.MaxValue;
        }

        private bool CheckFits(Operand value, DataType target, string file, int line, string what)
        {
            // Only a vector channel's Write or Fault takes a list; everything else takes one value.
            if ((value.Literal == null || value.Literal.Length == 1) && Fits(value, target))
            {
                return true;
            }

            var shown = value.Parameter ?? string.Join(" ", value.Literal.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            Report(CompilerEventCode.TypeMismatch, file, line, what + " '" + shown + "' of type " + value.Type + " does not fit type " + target + ".");
            return false;
        }
    }
}

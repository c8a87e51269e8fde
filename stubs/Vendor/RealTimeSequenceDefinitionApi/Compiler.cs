// Stand-in for the vendor's real-time sequence compiler (absent assembly): compiles a sequence file (plain XML, see
// stubs/Gateway/Example/Sequence.xml), resolving its channels through the host.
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
    /// One compiled sequence of a compilation.
    /// </summary>
    public class SequenceIndexEntry
    {
        internal SequenceIndexEntry(RealTimeSequence sequence)
        {
            Sequence = sequence;
        }

        /// <summary>Gets the compiled sequence.</summary>
        public RealTimeSequence Sequence { get; }
    }

    /// <summary>
    /// Compiles a sequence file. The constructor does the work and throws
    /// <see cref="StimulusProfileCompilationException"/> with all diagnostics if it fails.
    /// </summary>
    /// <remarks>
    /// File form: a root &lt;Sequence Name="..." ReturnType="Void|Boolean|Double"&gt; holding &lt;Parameters&gt;
    /// (&lt;Parameter Name DataType [Default]&gt;), &lt;Channels&gt; (&lt;Channel Name Path [Size="Scalar|Vector"]&gt;,
    /// Path '/'-joined node names below the root) and &lt;Steps&gt; (&lt;Write Channel Value&gt;, &lt;Fault Channel
    /// Value&gt;, &lt;Wait Seconds&gt;, &lt;Return [Value]&gt;). A Value is a number, a space-separated list of
    /// numbers (vector channel), true/false or a parameter name.
    /// </remarks>
    public class Compiler
    {
        private readonly IGetChannelInfo _channelInfo;
        private readonly List<CompilerEvent> _events = new List<CompilerEvent>();
        private string _file;

        /// <summary>
        /// Compiles the sequence at <paramref name="path"/>.
        /// </summary>
        /// <param name="path">The sequence file.</param>
        /// <param name="debug">Whether the sequence is deployed for debugging (kept for the deployer).</param>
        /// <param name="compiledSequences">Receives the compiled sequence by full file path.</param>
        /// <param name="channelInfo">Answers channel questions for the execution target.</param>
        /// <param name="resolveChannels">Whether to resolve channels; only true is supported.</param>
        public Compiler(string path, bool debug, Dictionary<string, RealTimeSequence> compiledSequences, IGetChannelInfo channelInfo, bool resolveChannels)
        {
            if (!resolveChannels)
            {
                throw new NotSupportedException("The compiler stand-in always resolves channels.");
            }
            _channelInfo = channelInfo;
            Debug = debug;
            var sequence = CompileFile(path);
            if (_events.Count > 0)
            {
                throw new StimulusProfileCompilationException(_events);
            }
            compiledSequences[sequence.FilePath] = sequence;
            SequenceIndex = new[] { new SequenceIndexEntry(sequence) };
        }

        /// <summary>Gets whether the sequence is deployed for debugging.</summary>
        public bool Debug { get; }

        /// <summary>Gets the compiled sequences (the one compiled).</summary>
        public SequenceIndexEntry[] SequenceIndex { get; }

        private static int LineOf(XObject node)
        {
            return node is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : 0;
        }

        private void Report(CompilerEventCode code, int line, string message)
        {
            _events.Add(new CompilerEvent(code, string.Format(CultureInfo.InvariantCulture, "{0}({1}): {2}", Path.GetFileName(_file), line, message)));
        }

        private RealTimeSequence CompileFile(string path)
        {
            _file = path ?? string.Empty;
            XDocument document;
            try
            {
                _file = Path.GetFullPath(path);
                document = XDocument.Load(_file, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                Report(CompilerEventCode.InvalidXml, ex.LineNumber, ex.Message);
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Report(CompilerEventCode.FileNotFound, 0, "The sequence file '" + path + "' cannot be read: " + ex.Message);
                return null;
            }

            var root = document.Root;
            var name = (string)root.Attribute("Name");
            var returnTypeText = (string)root.Attribute("ReturnType") ?? "Void";
            if (root.Name.LocalName != "Sequence" || string.IsNullOrEmpty(name))
            {
                Report(CompilerEventCode.InvalidSequence, LineOf(root), "The root element must be <Sequence> with a Name.");
                return null;
            }
            if (!TryParseType(returnTypeText, out DataType returnType))
            {
                Report(CompilerEventCode.UnknownDataType, LineOf(root), "Unknown return type '" + returnTypeText + "'.");
            }

            var sequence = new RealTimeSequence(name, _file, returnType);
            ReadParameters(root, sequence);
            ReadChannels(root, sequence);
            ReadSteps(root, sequence);
            return sequence;
        }

        private static bool TryParseType(string text, out DataType type)
        {
            return Enum.TryParse(text, true, out type) && Enum.IsDefined(typeof(DataType), type) && char.IsLetter(text.Trim()[0]);
        }

        private void ReadParameters(XElement root, RealTimeSequence sequence)
        {
            foreach (var element in root.Elements("Parameters").Elements("Parameter"))
            {
                var line = LineOf(element);
                var name = (string)element.Attribute("Name");
                var typeText = (string)element.Attribute("DataType") ?? string.Empty;
                if (string.IsNullOrEmpty(name) || !TryParseType(typeText, out DataType type) || type == DataType.Void)
                {
                    Report(CompilerEventCode.UnknownDataType, line, "A <Parameter> needs a Name and a DataType Boolean or Double.");
                    continue;
                }
                if (sequence.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == name) != null)
                {
                    Report(CompilerEventCode.DuplicateName, line, "Parameter '" + name + "' is declared twice.");
                    continue;
                }

                var literal = ParseLiteral((string)element.Attribute("Default") ?? "0");
                if (literal == null || !CheckFits(literal, type, line, "Default"))
                {
                    continue;
                }
                sequence.Variables.Parameters.Add(new ParameterDeclaration(name, type, literal.Literal[0]));
            }
        }

        private void ReadChannels(XElement root, RealTimeSequence sequence)
        {
            foreach (var element in root.Elements("Channels").Elements("Channel"))
            {
                var line = LineOf(element);
                var name = (string)element.Attribute("Name");
                var path = (string)element.Attribute("Path");
                var sizeText = (string)element.Attribute("Size") ?? "Scalar";
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)
                    || !Enum.TryParse(sizeText, true, out ChannelSizeType size) || !Enum.IsDefined(typeof(ChannelSizeType), size) || !char.IsLetter(sizeText[0]))
                {
                    Report(CompilerEventCode.InvalidSequence, line, "A <Channel> needs a Name, a Path and a Size Scalar or Vector.");
                    continue;
                }
                if (sequence.Channels.Any(c => c.Name == name))
                {
                    Report(CompilerEventCode.DuplicateName, line, "Channel '" + name + "' is declared twice.");
                    continue;
                }
                if (!_channelInfo.DoesChannelExist(path))
                {
                    Report(CompilerEventCode.UnknownChannel, line, "The channel '" + path + "' does not exist.");
                    continue;
                }
                if (!_channelInfo.IsChannelOfType(path, size))
                {
                    Report(CompilerEventCode.ChannelSizeMismatch, line, "The channel '" + path + "' is not a " + size.ToString().ToLowerInvariant() + " channel.");
                    continue;
                }

                var reference = new ChannelReference(name, path, size);
                reference.Count = size == ChannelSizeType.Vector ? _channelInfo.GetVectorChannelSize(path) / sizeof(double) : 1;
                reference.DataIndex = _channelInfo.GetChannelDataIndex(path);
                sequence.Channels.Add(reference);
            }
        }

        private void ReadSteps(XElement root, RealTimeSequence sequence)
        {
            foreach (var element in root.Elements("Steps").Elements())
            {
                var line = LineOf(element);
                if (!Enum.TryParse(element.Name.LocalName, false, out StepKind kind) || !Enum.IsDefined(typeof(StepKind), kind) || !char.IsLetter(element.Name.LocalName[0]))
                {
                    Report(CompilerEventCode.UnknownStep, line, "Unknown step <" + element.Name.LocalName + ">.");
                    continue;
                }

                var step = new SequenceStep(kind);
                bool ok;
                if (kind == StepKind.Write || kind == StepKind.Fault)
                {
                    ok = ReadChannelStep(element, sequence, step, line);
                }
                else if (kind == StepKind.Wait)
                {
                    step.Value = ReadOperand(element, "Seconds", sequence);
                    ok = step.Value != null && CheckFits(step.Value, DataType.Double, line, "Seconds");
                }
                else if (sequence.ReturnType == DataType.Void || element.Attribute("Value") == null)
                {
                    ok = sequence.ReturnType == DataType.Void && element.Attribute("Value") == null;
                    if (!ok)
                    {
                        Report(CompilerEventCode.TypeMismatch, line, "The sequence returns " + sequence.ReturnType + ": <Return> must match.");
                    }
                }
                else
                {
                    step.Value = ReadOperand(element, "Value", sequence);
                    ok = step.Value != null && CheckFits(step.Value, sequence.ReturnType, line, "Value");
                }

                if (ok)
                {
                    sequence.Steps.Add(step);
                }
            }
        }

        private bool ReadChannelStep(XElement element, RealTimeSequence sequence, SequenceStep step, int line)
        {
            var alias = (string)element.Attribute("Channel");
            step.Channel = sequence.Channels.FirstOrDefault(c => c.Name == alias);
            if (step.Channel == null)
            {
                Report(CompilerEventCode.UnknownIdentifier, line, "The step refers to an undeclared or unresolved channel '" + alias + "'.");
                return false;
            }

            step.Value = ReadOperand(element, "Value", sequence);
            var path = step.Channel.Path;
            if (step.Value == null)
            {
                return false;
            }
            if (step.Channel.Size == ChannelSizeType.Vector && (step.Value.Literal == null || step.Value.Literal.Length != step.Channel.Count))
            {
                Report(CompilerEventCode.TypeMismatch, line, "The vector channel '" + path + "' needs a list of " + step.Channel.Count + " numbers.");
                return false;
            }
            if (step.Channel.Size == ChannelSizeType.Scalar && !CheckFits(step.Value, DataType.Double, line, "Value"))
            {
                return false;
            }

            if (step.Kind == StepKind.Write && !_channelInfo.IsChannelWritable(path))
            {
                Report(CompilerEventCode.ChannelNotWritable, line, "The channel '" + path + "' cannot be written from this target.");
                return false;
            }
            if (step.Kind == StepKind.Fault)
            {
                if (!_channelInfo.IsChannelFaultable(path))
                {
                    Report(CompilerEventCode.ChannelNotFaultable, line, "The channel '" + path + "' cannot be faulted from this target.");
                    return false;
                }
                step.Channel.FaultIndex = _channelInfo.GetChannelFaultIndex(path);
            }
            return true;
        }

        private Operand ReadOperand(XElement element, string attribute, RealTimeSequence sequence)
        {
            var text = ((string)element.Attribute(attribute))?.Trim();
            var operand = string.IsNullOrEmpty(text) ? null : ParseLiteral(text);
            if (operand == null && !string.IsNullOrEmpty(text))
            {
                var parameter = sequence.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == text);
                operand = parameter == null ? null : new Operand(parameter.Identifier, null, parameter.DataType);
            }
            if (operand == null)
            {
                Report(CompilerEventCode.UnknownIdentifier, LineOf(element), "<" + element.Name.LocalName + "> needs " + attribute + ": a number or a parameter.");
            }
            return operand;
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

        private bool CheckFits(Operand value, DataType target, int line, string what)
        {
            // One value only (lists go to vector channels); Boolean and Double do not mix.
            if ((value.Literal == null || value.Literal.Length == 1) && (value.Type == DataType.Boolean) == (target == DataType.Boolean))
            {
                return true;
            }
            var shown = value.Parameter ?? string.Join(" ", value.Literal.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            Report(CompilerEventCode.TypeMismatch, line, what + " '" + shown + "' of type " + value.Type + " does not fit type " + target + ".");
            return false;
        }
    }
}

// Stand-in for the vendor's real-time sequence compiler (absent assembly): a compiled sequence and its declarations.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Collections.Generic;
    using RealTimeSequenceDefinitionApi;

    /// <summary>Data type of a parameter or of a sequence's return value.</summary>
    public enum DataType
    {
        /// <summary>No value (return type only).</summary>
        Void = 0,

        /// <summary>true/false, held as 1/0.</summary>
        Boolean = 1,

        /// <summary>64-bit floating point.</summary>
        Double = 6,
    }

    /// <summary>A declared parameter of a sequence.</summary>
    public class ParameterDeclaration
    {
        internal ParameterDeclaration(string identifier, DataType dataType, double defaultValue)
        {
            Identifier = identifier;
            DataType = dataType;
            DefaultValue = defaultValue;
        }

        /// <summary>Gets the parameter's name.</summary>
        public string Identifier { get; }

        /// <summary>Gets the parameter's type.</summary>
        public DataType DataType { get; }

        /// <summary>Gets the value used when the caller assigns none (Boolean as 1/0).</summary>
        public double DefaultValue { get; }
    }

    /// <summary>A compiled sequence: declarations, resolved channel references and steps.</summary>
    public class RealTimeSequence
    {
        internal RealTimeSequence(string name, string filePath, DataType returnType)
        {
            Name = name;
            FilePath = filePath;
            ReturnType = returnType;
        }

        /// <summary>Gets the sequence's name.</summary>
        public string Name { get; }

        /// <summary>Gets the full path of the file it was compiled from.</summary>
        public string FilePath { get; }

        /// <summary>Gets the type of the value the sequence returns.</summary>
        public DataType ReturnType { get; }

        /// <summary>Gets the declared variables (parameters).</summary>
        public SequenceVariables Variables { get; } = new SequenceVariables();

        /// <summary>Gets the channel references, resolved against the execution target.</summary>
        public List<ChannelReference> Channels { get; } = new List<ChannelReference>();

        /// <summary>Gets the steps in execution order.</summary>
        public List<SequenceStep> Steps { get; } = new List<SequenceStep>();
    }
}

namespace RealTimeSequenceDefinitionApi
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>The variables a sequence declares.</summary>
    public class SequenceVariables
    {
        /// <summary>Gets the parameters, in declaration order.</summary>
        public DeclarationCollection Parameters { get; } = new DeclarationCollection();
    }

    /// <summary>An ordered list of declarations searchable by declaration type.</summary>
    public class DeclarationCollection : IEnumerable<ParameterDeclaration>
    {
        private readonly List<ParameterDeclaration> _items = new List<ParameterDeclaration>();

        /// <summary>Returns the first declaration of type T that matches, or null.</summary>
        public T Find<T>(Predicate<T> match) where T : ParameterDeclaration
        {
            foreach (var item in _items)
            {
                if (item is T typed && match(typed))
                {
                    return typed;
                }
            }
            return null;
        }

        /// <summary>Returns an enumerator over the declarations.</summary>
        public IEnumerator<ParameterDeclaration> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Add(ParameterDeclaration item) => _items.Add(item);
    }

    /// <summary>A channel a sequence refers to, with the indices the host gave for it.</summary>
    public class ChannelReference
    {
        internal ChannelReference(string name, string path, ChannelSizeType size)
        {
            Name = name;
            Path = path;
            Size = size;
            FaultIndex = -1;
        }

        /// <summary>Gets the name steps use for the channel.</summary>
        public string Name { get; }

        /// <summary>Gets the channel's absolute path.</summary>
        public string Path { get; }

        /// <summary>Gets the channel's shape.</summary>
        public ChannelSizeType Size { get; }

        /// <summary>Gets the number of values (1 for a scalar).</summary>
        public int Count { get; internal set; }

        /// <summary>Gets the channel's index in the data buffer.</summary>
        public int DataIndex { get; internal set; }

        /// <summary>Gets the channel's index in the fault buffer, or -1 if no step faults it.</summary>
        public int FaultIndex { get; internal set; }
    }

    /// <summary>What a step does.</summary>
    public enum StepKind
    {
        /// <summary>Write Value to Channel.</summary>
        Write,

        /// <summary>Fault Channel to Value.</summary>
        Fault,

        /// <summary>Wait Value seconds.</summary>
        Wait,

        /// <summary>End the sequence, returning Value if the return type is not Void.</summary>
        Return,
    }

    /// <summary>A value in a step: a literal or a parameter.</summary>
    public class Operand
    {
        internal Operand(string parameter, double[] literal, DataType type)
        {
            Parameter = parameter;
            Literal = literal;
            Type = type;
        }

        /// <summary>Gets the parameter read, or null for a literal.</summary>
        public string Parameter { get; }

        /// <summary>Gets the literal values (one for a scalar), or null for a parameter.</summary>
        public double[] Literal { get; }

        /// <summary>Gets the operand's type.</summary>
        public DataType Type { get; }
    }

    /// <summary>One compiled step.</summary>
    public class SequenceStep
    {
        internal SequenceStep(StepKind kind)
        {
            Kind = kind;
        }

        /// <summary>Gets what the step does.</summary>
        public StepKind Kind { get; }

        /// <summary>Gets the channel written or faulted (Write, Fault).</summary>
        public ChannelReference Channel { get; internal set; }

        /// <summary>Gets the value (Write, Fault, Wait, Return with a value).</summary>
        public Operand Value { get; internal set; }
    }
}

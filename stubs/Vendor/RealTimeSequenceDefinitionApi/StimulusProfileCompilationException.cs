// Stand-in for the vendor's real-time sequence compiler (absent assembly): compilation failure and its diagnostics.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.Collections.Generic;
    using RealTimeSequenceDefinitionApi;

    /// <summary>Thrown by the compiler when a sequence cannot be compiled; carries every diagnostic.</summary>
    [Serializable]
    public class StimulusProfileCompilationException : Exception
    {
        /// <summary>Initializes a new instance with the diagnostics that made compilation fail.</summary>
        public StimulusProfileCompilationException(List<CompilerEvent> events)
            : base(events[0].Message)
        {
            Events = events.AsReadOnly();
        }

        /// <summary>Gets the diagnostics, in the order they were found.</summary>
        public IReadOnlyList<CompilerEvent> Events { get; }
    }
}

namespace RealTimeSequenceDefinitionApi
{
    /// <summary>Kind of a compiler diagnostic.</summary>
    public enum CompilerEventCode
    {
        /// <summary>The sequence file does not exist or cannot be read.</summary>
        FileNotFound = 1,

        /// <summary>The file is not well-formed XML.</summary>
        InvalidXml = 2,

        /// <summary>The XML is not a sequence (missing element or attribute).</summary>
        InvalidSequence = 3,

        /// <summary>A data type name is not known.</summary>
        UnknownDataType = 4,

        /// <summary>A parameter or channel name is declared twice.</summary>
        DuplicateName = 5,

        /// <summary>A referenced channel does not exist.</summary>
        UnknownChannel = 6,

        /// <summary>A channel does not have the declared shape.</summary>
        ChannelSizeMismatch = 7,

        /// <summary>A step writes a channel the target may not write.</summary>
        ChannelNotWritable = 8,

        /// <summary>A step faults a channel that is not faultable.</summary>
        ChannelNotFaultable = 9,

        /// <summary>A step names a channel or parameter that is not declared.</summary>
        UnknownIdentifier = 10,

        /// <summary>A value's type does not fit where it is used.</summary>
        TypeMismatch = 11,

        /// <summary>A step element is not known.</summary>
        UnknownStep = 13,
    }

    /// <summary>One compiler diagnostic.</summary>
    [System.Serializable]
    public class CompilerEvent
    {
        internal CompilerEvent(CompilerEventCode code, string message)
        {
            Code = code;
            Message = message;
        }

        /// <summary>Gets the kind of diagnostic.</summary>
        public CompilerEventCode Code { get; }

        /// <summary>Gets the text, naming the file and line.</summary>
        public string Message { get; }
    }
}

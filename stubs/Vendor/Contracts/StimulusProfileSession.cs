// Stand-in for the vendor's stimulus profile session data (absent assembly): the sequences a session deploys and their parameters.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A session to deploy: named sequence calls, local or remote (files in the server's file store).
    /// </summary>
    [DataContract]
    [KnownType(typeof(ImportedDoubleValueArray))]
    [KnownType(typeof(SystemDefinitionChannelResource))]
    public class StimulusProfileSessionData
    {
        /// <summary>
        /// Creates session data; sequenceNames and sequenceCalls are matched by index.
        /// </summary>
        public StimulusProfileSessionData(string name, string[] sequenceNames, SequenceCallInfoType[] sequenceCalls, string description, bool remoteSession)
        {
            Name = name;
            SequenceNames = sequenceNames ?? new string[0];
            SequenceCalls = sequenceCalls ?? new SequenceCallInfoType[0];
            Description = description;
            Remote_Session = remoteSession;
        }

        /// <summary>Gets the session's name.</summary>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>Gets the names of the sequence calls.</summary>
        [DataMember]
        public string[] SequenceNames { get; private set; }

        /// <summary>Gets the sequence calls.</summary>
        [DataMember]
        public SequenceCallInfoType[] SequenceCalls { get; private set; }

        /// <summary>Gets the session's description.</summary>
        [DataMember]
        public string Description { get; private set; }

        /// <summary>Gets whether the sequence files were uploaded to the server's file store.</summary>
        [DataMember]
        public bool Remote_Session { get; private set; }
    }

    /// <summary>
    /// One sequence call: the sequence file, the target it runs on and its parameter values.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ImportedDoubleValueArray))]
    [KnownType(typeof(SystemDefinitionChannelResource))]
    public class SequenceCallInfoType
    {
        /// <summary>Gets or sets the sequence file's path.</summary>
        [DataMember]
        public string SequencePath { get; set; }

        /// <summary>Gets or sets the target the sequence runs on.</summary>
        [DataMember]
        public string Target { get; set; }

        /// <summary>Gets or sets whether the sequence is compiled for debugging.</summary>
        [DataMember]
        public bool Debug { get; set; }

        /// <summary>Gets or sets the parameter values.</summary>
        [DataMember]
        public SequenceParameterAssignment[] ParameterAssignments { get; set; } = new SequenceParameterAssignment[0];
    }

    /// <summary>
    /// A value given to a sequence parameter: an <see cref="ImportedDoubleValueArray"/>, a
    /// <see cref="SystemDefinitionChannelResource"/> or a plain value.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ImportedDoubleValueArray))]
    [KnownType(typeof(SystemDefinitionChannelResource))]
    public class SequenceParameterAssignment
    {
        /// <summary>Gets or sets the parameter's name.</summary>
        [DataMember]
        public string ParameterName { get; set; }

        /// <summary>Gets or sets the value.</summary>
        [DataMember]
        public object ParameterValue { get; set; }
    }

    /// <summary>
    /// A parameter value read from a file of doubles.
    /// </summary>
    [DataContract]
    public class ImportedDoubleValueArray
    {
        /// <summary>Gets or sets the file's path.</summary>
        [DataMember]
        public string FilePath { get; set; }
    }

    /// <summary>
    /// A parameter value that is a system definition channel.
    /// </summary>
    [DataContract]
    public class SystemDefinitionChannelResource
    {
        /// <summary>Gets or sets the channel's path.</summary>
        [DataMember]
        public string Channel { get; set; }
    }
}

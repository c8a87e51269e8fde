// Stand-in for the vendor's alarm data types (absent assembly): an alarm's settings and state as clients see them.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Settings and state of one alarm.
    /// </summary>
    [DataContract]
    public class AlarmInfoType
    {
        /// <summary>Gets or sets the alarm's group number.</summary>
        [DataMember]
        public uint GroupNumber { get; set; }

        /// <summary>Gets or sets the alarm's full path.</summary>
        [DataMember]
        public string FullName { get; set; }

        /// <summary>Gets or sets the alarm's name.</summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>Gets or sets the procedure run when the alarm trips (empty = none).</summary>
        [DataMember]
        public string ProcedureName { get; set; }

        /// <summary>Gets or sets how long the condition must hold before the alarm trips.</summary>
        [DataMember]
        public double DelayDuration { get; set; }

        /// <summary>Gets or sets the value at which the alarm tripped.</summary>
        [DataMember]
        public double TripValue { get; set; }

        /// <summary>Gets or sets the priority.</summary>
        [DataMember]
        public uint Priority { get; set; }

        /// <summary>Gets or sets the state (2 = tripped).</summary>
        [DataMember]
        public byte State { get; set; }

        /// <summary>Gets or sets the mode.</summary>
        [DataMember]
        public byte Mode { get; set; }

        /// <summary>Gets or sets the set flag.</summary>
        [DataMember]
        public AlarmFlagDataType SetFlag { get; set; }

        /// <summary>Gets or sets the acknowledge flag.</summary>
        [DataMember]
        public AlarmFlagDataType AcknowledgeFlag { get; set; }

        /// <summary>Gets or sets the cleared flag.</summary>
        [DataMember]
        public AlarmFlagDataType ClearedFlag { get; set; }

        /// <summary>Gets or sets whether the high limit is a constant (else a channel).</summary>
        [DataMember]
        public bool HighLimitIsConstant { get; set; }

        /// <summary>Gets or sets the constant high limit.</summary>
        [DataMember]
        public double HighLimit { get; set; }

        /// <summary>Gets or sets the high limit channel.</summary>
        [DataMember]
        public string HighLimitChannelName { get; set; }

        /// <summary>Gets or sets whether the low limit is a constant (else a channel).</summary>
        [DataMember]
        public bool LowLimitIsConstant { get; set; }

        /// <summary>Gets or sets the constant low limit.</summary>
        [DataMember]
        public double LowLimit { get; set; }

        /// <summary>Gets or sets the low limit channel.</summary>
        [DataMember]
        public string LowLimitChannelName { get; set; }

        /// <summary>Gets or sets the channel the alarm watches.</summary>
        [DataMember]
        public string WatchChannel { get; set; }
    }

    /// <summary>
    /// One flag of an alarm: whether it is raised, its value and when it last changed.
    /// </summary>
    [DataContract]
    public class AlarmFlagDataType
    {
        /// <summary>
        /// Creates a flag.
        /// </summary>
        public AlarmFlagDataType(bool state, double value, DateTime timestamp)
        {
            State = state;
            Value = value;
            Timestamp = timestamp;
        }

        /// <summary>Gets whether the flag is raised.</summary>
        [DataMember]
        public bool State { get; private set; }

        /// <summary>Gets the flag's value.</summary>
        [DataMember]
        public double Value { get; private set; }

        /// <summary>Gets when the flag last changed.</summary>
        [DataMember]
        public DateTime Timestamp { get; private set; }
    }

    /// <summary>
    /// Which parts of an alarm changed.
    /// </summary>
    [Flags]
    public enum AlarmFlag
    {
        /// <summary>The set flag.</summary>
        Set = 1,

        /// <summary>The acknowledge flag.</summary>
        Acknowledge = 2,

        /// <summary>The cleared flag.</summary>
        Cleared = 4,

        /// <summary>Everything.</summary>
        All = Set | Acknowledge | Cleared,
    }

    /// <summary>
    /// Acknowledgement to apply to alarms.
    /// </summary>
    public enum AcknowledgementStatus
    {
        /// <summary>Not acknowledged.</summary>
        Unacknowledged = 0,

        /// <summary>Acknowledged.</summary>
        Acknowledged = 1,
    }
}

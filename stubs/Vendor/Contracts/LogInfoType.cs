// Stand-in for the vendor's data logging request (absent assembly): a log file and its channels as a client describes them.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A data logging request: file, properties, channels, trigger and rate.
    /// </summary>
    [DataContract]
    public class LogInfoType
    {
        /// <summary>Gets or sets the log file's path.</summary>
        [DataMember]
        public string file_path { get; set; }

        /// <summary>Gets or sets whether an existing file is replaced (else appended to).</summary>
        [DataMember]
        public bool replace_file { get; set; }

        /// <summary>Gets or sets the file-level properties (name, value).</summary>
        [DataMember]
        public KeyValuePair<string, string>[] root_properties { get; set; } = new KeyValuePair<string, string>[0];

        /// <summary>Gets or sets the file's description.</summary>
        [DataMember]
        public string description { get; set; }

        /// <summary>Gets or sets the channels to log.</summary>
        [DataMember]
        public LogChannelType[] channels { get; set; } = new LogChannelType[0];

        /// <summary>Gets or sets the trigger: 0 none, 1 start out of range / stop in range, 2 the reverse.</summary>
        [DataMember]
        public int trigger_type { get; set; }

        /// <summary>Gets or sets the trigger channel.</summary>
        [DataMember]
        public string trigger_channel { get; set; }

        /// <summary>Gets or sets the trigger range's low limit.</summary>
        [DataMember]
        public double low_limit { get; set; }

        /// <summary>Gets or sets the trigger range's high limit.</summary>
        [DataMember]
        public double high_limit { get; set; }

        /// <summary>Gets or sets the logging rate (Hz).</summary>
        [DataMember]
        public double rate { get; set; }
    }

    /// <summary>
    /// One channel of a data logging request.
    /// </summary>
    [DataContract]
    public class LogChannelType
    {
        /// <summary>Gets or sets the group the channel is logged in.</summary>
        [DataMember]
        public string channel_group { get; set; }

        /// <summary>Gets or sets the name the channel is logged under.</summary>
        [DataMember]
        public string channel_name { get; set; }

        /// <summary>Gets or sets the channel's path in the system definition.</summary>
        [DataMember]
        public string channel_path { get; set; }

        /// <summary>Gets or sets the channel-level properties (name, value).</summary>
        [DataMember]
        public KeyValuePair<string, string>[] properties { get; set; } = new KeyValuePair<string, string>[0];
    }
}

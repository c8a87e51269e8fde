// Stand-in for the vendor's client-side logging specification (absent assembly): the log file to write,
// its properties, and its channel groups.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// What to do when the log file already exists.
    /// </summary>
    public enum FileConflictOperation
    {
        OVERWRITE_FILE,
        APPEND_TO_FILE,
    }

    /// <summary>
    /// Data type of a log file, group or channel property.
    /// </summary>
    public enum TdmsPropertyDataType
    {
        String,
    }

    /// <summary>
    /// One named, typed property (value kept as text).
    /// </summary>
    [Serializable]
    public sealed class TdmsProperty
    {
        /// <summary>
        /// Creates a property.
        /// </summary>
        public TdmsProperty(string name, TdmsPropertyDataType dataType, string value)
        {
            Name = name;
            DataType = dataType;
            Value = value;
        }

        /// <summary>Property name.</summary>
        public string Name { get; }

        /// <summary>Property data type.</summary>
        public TdmsPropertyDataType DataType { get; }

        /// <summary>Property value as text.</summary>
        public string Value { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }

    /// <summary>
    /// A log file: its path, what to do if it exists, its properties, description and channel groups.
    /// Written in a plain text form (see <see cref="Open"/>): a header of '#' lines, then one
    /// tab-separated line per sample: the seconds since the session started, then each channel's
    /// value in group and channel order (invariant culture).
    /// </summary>
    [Serializable]
    public class TdmsLogFile
    {
        private readonly List<TdmsProperty> properties = new List<TdmsProperty>();
        private readonly List<TdmsChannelGroup> groups = new List<TdmsChannelGroup>();

        /// <summary>
        /// Creates a log file description for <paramref name="path"/>.
        /// </summary>
        public TdmsLogFile(string path, FileConflictOperation conflictOperation)
        {
            FilePath = path;
            ConflictOperation = conflictOperation;
            Description = string.Empty;
        }

        /// <summary>Path of the log file.</summary>
        public string FilePath { get; }

        /// <summary>What to do when the file exists.</summary>
        public FileConflictOperation ConflictOperation { get; }

        /// <summary>Description of the log file.</summary>
        public string Description { get; set; }

        /// <summary>File-level properties, in the order added.</summary>
        public ReadOnlyCollection<TdmsProperty> Properties => properties.AsReadOnly();

        /// <summary>Channel groups, in the order added.</summary>
        public ReadOnlyCollection<TdmsChannelGroup> ChannelGroups => groups.AsReadOnly();

        /// <summary>
        /// Adds a file-level property.
        /// </summary>
        public void AddProperty(string name, TdmsPropertyDataType dataType, string value)
        {
            properties.Add(new TdmsProperty(name, dataType, value));
        }

        /// <summary>
        /// Opens the file for the samples (appended to an existing file when so asked) and writes
        /// the header: "# Description: ...", "# name=value" per file property, "# group/channel:
        /// path; name=value; ..." per channel, and the column line "Time", "group/channel", ....
        /// </summary>
        public TextWriter Open()
        {
            bool append = ConflictOperation == FileConflictOperation.APPEND_TO_FILE && File.Exists(FilePath);
            var writer = new StreamWriter(FilePath, append);
            if (!append)
            {
                writer.WriteLine("# Description: " + Description);
                properties.ForEach(p => writer.WriteLine("# " + p));
                var channels = groups.SelectMany(g => g.Channels.Select(c => new { Column = g.Name + "/" + c.Name, Channel = c })).ToList();
                channels.ForEach(c => writer.WriteLine("# " + string.Join("; ", new[] { c.Column + ": " + c.Channel.Path }.Concat(c.Channel.Properties.Select(p => p.ToString())))));
                writer.WriteLine(string.Join("\t", new[] { "Time" }.Concat(channels.Select(c => c.Column))));
            }
            writer.Flush();
            return writer;
        }

        /// <summary>
        /// Returns the group of that name, or null if there is none.
        /// </summary>
        public TdmsChannelGroup GetChannelGroup(string name)
        {
            return groups.FirstOrDefault(g => g.Name == name);
        }

        /// <summary>
        /// Adds a channel group and returns it.
        /// </summary>
        public TdmsChannelGroup AddChannelGroup(string name)
        {
            var group = new TdmsChannelGroup(name);
            groups.Add(group);
            return group;
        }
    }

    /// <summary>
    /// A channel group of a log file.
    /// </summary>
    [Serializable]
    public class TdmsChannelGroup
    {
        private readonly List<TdmsChannel> channels = new List<TdmsChannel>();
        private readonly List<TdmsProperty> properties = new List<TdmsProperty>();

        /// <summary>
        /// Creates an empty group.
        /// </summary>
        public TdmsChannelGroup(string name)
        {
            Name = name;
        }

        /// <summary>Group name.</summary>
        public string Name { get; }

        /// <summary>Channels, in the order added.</summary>
        public ReadOnlyCollection<TdmsChannel> Channels => channels.AsReadOnly();

        /// <summary>Group properties, in the order added.</summary>
        public ReadOnlyCollection<TdmsProperty> Properties => properties.AsReadOnly();

        /// <summary>
        /// Adds a channel logged under <paramref name="name"/> from the system channel at <paramref name="path"/>.
        /// </summary>
        public TdmsChannel AddChannel(string name, string path)
        {
            var channel = new TdmsChannel(name, path);
            channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Adds a group property.
        /// </summary>
        public void AddProperty(string name, TdmsPropertyDataType dataType, string value)
        {
            properties.Add(new TdmsProperty(name, dataType, value));
        }
    }

    /// <summary>
    /// A logged channel: its name in the file, the system channel path it logs, and its properties.
    /// </summary>
    [Serializable]
    public class TdmsChannel
    {
        private readonly List<TdmsProperty> properties = new List<TdmsProperty>();

        /// <summary>
        /// Creates a channel.
        /// </summary>
        public TdmsChannel(string name, string path)
        {
            Name = name;
            Path = path;
        }

        /// <summary>Channel name in the log file.</summary>
        public string Name { get; }

        /// <summary>Path of the system channel that is logged.</summary>
        public string Path { get; }

        /// <summary>Channel properties, in the order added.</summary>
        public ReadOnlyCollection<TdmsProperty> Properties => properties.AsReadOnly();

        /// <summary>
        /// Adds a channel property.
        /// </summary>
        public void AddProperty(string name, TdmsPropertyDataType dataType, string value)
        {
            properties.Add(new TdmsProperty(name, dataType, value));
        }
    }
}

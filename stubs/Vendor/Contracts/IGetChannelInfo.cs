// Stand-in for the vendor's real-time sequence compiler (absent assembly): the channel questions the compiler asks its host.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.Collections.Generic;

    /// <summary>
    /// Shape of a channel a sequence refers to.
    /// </summary>
    public enum ChannelSizeType
    {
        /// <summary>A single value (1x1).</summary>
        Scalar = 0,

        /// <summary>A row or column of values (1xN or Nx1, N > 1).</summary>
        Vector = 1,
    }

    /// <summary>
    /// Answers the compiler's questions about the channels a sequence references. Paths are absolute
    /// ('/'-joined node names from the root).
    /// </summary>
    public interface IGetChannelInfo
    {
        /// <summary>
        /// Gets the reflective memory sessions created while channels were resolved.
        /// </summary>
        List<ulong> ReflectiveMemorySessions { get; }

        /// <summary>
        /// Returns whether the path names a channel.
        /// </summary>
        bool DoesChannelExist(string channelPath);

        /// <summary>
        /// Returns whether the channel can be faulted from the execution target.
        /// </summary>
        bool IsChannelFaultable(string channelPath);

        /// <summary>
        /// Returns the channel's index in the data buffer and records it as referenced.
        /// </summary>
        int GetChannelDataIndex(string channelPath);

        /// <summary>
        /// Returns the channel's index in the fault buffer, or -1.
        /// </summary>
        int GetChannelFaultIndex(string channelPath);

        /// <summary>
        /// Returns whether the execution target may write the channel.
        /// </summary>
        bool IsChannelWritable(string channelPath);

        /// <summary>
        /// Returns whether the channel has the given shape.
        /// </summary>
        bool IsChannelOfType(string channelPath, ChannelSizeType type);

        /// <summary>
        /// Returns the size in bytes of a vector channel.
        /// </summary>
        int GetVectorChannelSize(string channelPath);

        /// <summary>
        /// Returns whether a compiled sequence resolved the channel's data index.
        /// </summary>
        bool IsChannelReferenced(string channelPath);
    }
}

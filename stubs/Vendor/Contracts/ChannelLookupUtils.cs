// Stand-in for the vendor's channel lookup helper (absent assembly).
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>Channel questions asked relative to a target.</summary>
    public static class ChannelLookupUtils
    {
        /// <summary>
        /// The channel's "_rt.Data.Offset" when the channel lies below the target, else -1 (also
        /// when the property is missing).
        /// </summary>
        public static int GetChannelDataOffset(TargetType target, ChannelType channel)
        {
            int offset;
            if (channel != null && channel.IsNodeRelative(target) && channel.GetI32Property("_rt.Data.Offset", out offset))
            {
                return offset;
            }
            return -1;
        }
    }
}

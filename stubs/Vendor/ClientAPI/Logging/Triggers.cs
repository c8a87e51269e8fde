// Stand-in for the vendor's client-side logging triggers (absent assembly): when a logging session
// starts and stops writing.
using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Base of the start and stop triggers of a logging session.
    /// </summary>
    [Serializable]
    public abstract class Trigger
    {
    }

    /// <summary>
    /// A trigger with no condition: it fires at once (true) or never (false), so a start trigger of
    /// true logs from the session start and a stop trigger of false logs until the session is stopped.
    /// </summary>
    [Serializable]
    public class DefaultTrigger : Trigger
    {
        /// <summary>
        /// Creates the trigger.
        /// </summary>
        public DefaultTrigger(bool firesImmediately)
        {
            FiresImmediately = firesImmediately;
        }

        /// <summary>True: fires as soon as it is armed; false: never fires.</summary>
        public bool FiresImmediately { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return FiresImmediately ? "Immediate" : "Never";
        }
    }

    /// <summary>
    /// Fires when the value of a channel enters [low, high] (whenInRange true) or leaves it (false).
    /// </summary>
    [Serializable]
    public class InRangeTrigger : Trigger
    {
        /// <summary>
        /// Creates the trigger.
        /// </summary>
        public InRangeTrigger(string channel, double lowLimit, double highLimit, bool whenInRange)
        {
            Channel = channel;
            LowLimit = lowLimit;
            HighLimit = highLimit;
            WhenInRange = whenInRange;
        }

        /// <summary>Path of the channel watched.</summary>
        public string Channel { get; }

        /// <summary>Low limit (inclusive).</summary>
        public double LowLimit { get; }

        /// <summary>High limit (inclusive).</summary>
        public double HighLimit { get; }

        /// <summary>True: fires while the value is within the limits; false: while it is outside them.</summary>
        public bool WhenInRange { get; }

        /// <summary>
        /// Whether the trigger condition holds for <paramref name="value"/>.
        /// </summary>
        public bool IsMet(double value)
        {
            bool inRange = value >= LowLimit && value <= HighLimit;
            return inRange == WhenInRange;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format("{0} {1} [{2}, {3}]", Channel, WhenInRange ? "in" : "outside", LowLimit, HighLimit);
        }
    }
}

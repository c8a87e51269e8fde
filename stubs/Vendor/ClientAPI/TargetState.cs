// Stand-in for the vendor's client-side target state (absent assembly): the run state of one target.
namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Run state of a target (sent to clients as a byte).
    /// </summary>
    public enum TargetState : byte
    {
        /// <summary>Not connected.</summary>
        Unconnected = 0,

        /// <summary>Connected and running.</summary>
        Active = 1,

        /// <summary>Stopped (e.g. disabled).</summary>
        Stopped = 2,

        /// <summary>Reserved by the system, not yet running.</summary>
        Reserved = 3,

        /// <summary>Starting up.</summary>
        Starting = 4,

        /// <summary>Shutting down.</summary>
        Stopping = 5,
    }
}

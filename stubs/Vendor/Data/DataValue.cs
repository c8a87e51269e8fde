// Stand-in for the vendor's sequence value (absent assembly): the value a real-time sequence returns.
namespace NationalInstruments.VeriStand.Data
{
    using System;
    using System.Runtime.Serialization;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>
    /// A value returned by a sequence; derived types say which kind.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(VoidValue))]
    [KnownType(typeof(DoubleValue))]
    public abstract class DataValue
    {
    }

    /// <summary>
    /// A numeric value (a Boolean as 1/0).
    /// </summary>
    [Serializable]
    [DataContract]
    public class DoubleValue : DataValue
    {
        /// <summary>Gets or sets the value.</summary>
        [DataMember]
        public double Value { get; set; }
    }
}

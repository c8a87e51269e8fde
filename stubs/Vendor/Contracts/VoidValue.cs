// Stand-in for the vendor's empty sequence value (absent assembly): the value of a sequence that returns nothing.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.Runtime.Serialization;
    using NationalInstruments.VeriStand.Data;

    /// <summary>
    /// No value: what a sequence without a return value gives.
    /// </summary>
    [Serializable]
    [DataContract]
    public class VoidValue : DataValue
    {
    }
}

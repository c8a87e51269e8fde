// Stand-in for the vendor's array value (absent assembly): a scalar, vector or matrix of doubles.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A value of doubles: Dim null = scalar (Value holds one element), else [rows, cols] with
    /// Value in row-major order.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DataArray
    {
        /// <summary>Gets or sets the dimensions: null for a scalar, else [rows, cols].</summary>
        [DataMember]
        public uint[] Dim { get; set; }

        /// <summary>Gets or sets the elements.</summary>
        [DataMember]
        public double[] Value { get; set; }

        /// <summary>
        /// Sets this value to a copy of the vector as one row: Dim [1, n].
        /// </summary>
        public void FromVector(double[] vector)
        {
            if (vector == null)
            {
                throw new ArgumentNullException(nameof(vector));
            }

            Value = (double[])vector.Clone();
            Dim = new uint[] { 1, (uint)vector.Length };
        }
    }
}

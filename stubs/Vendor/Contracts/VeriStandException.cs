// Stand-in for the vendor's exception type (absent assembly): an exception carrying an error value.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;

    /// <summary>
    /// Exception that carries an <see cref="VeriStand.Error"/>; new Error(exception) gives it back.
    /// </summary>
    [Serializable]
    public class VeriStandException : Exception
    {
        /// <summary>
        /// Wraps an error value.
        /// </summary>
        public VeriStandException(Error error)
            : base(error?.ToString())
        {
            Error = error ?? Error.NoError;
        }

        /// <summary>
        /// Creates the error from a code and a message.
        /// </summary>
        public VeriStandException(ErrorCode code, string message)
            : base(message)
        {
            Error = new Error(code, string.Empty, message);
        }

        /// <summary>
        /// Gets the carried error.
        /// </summary>
        public Error Error { get; }
    }
}

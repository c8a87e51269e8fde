// Stand-in for the vendor's error value (absent assembly): the code/message/source record every service operation returns.
namespace NationalInstruments.VeriStand
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of an operation: a code (negative = error, 0 = none, positive = warning), the source
    /// (where it was raised, or the detail it concerns) and a message. Converts to true when it is
    /// an error. Constructors with one string take it as the source; with two, source then message.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class Error : IEquatable<Error>
    {
        /// <summary>
        /// Creates an error from a code.
        /// </summary>
        public Error(ErrorCode code)
            : this((int)code, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from a code and its source.
        /// </summary>
        public Error(ErrorCode code, string source)
            : this((int)code, source, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from a code, its source and a message.
        /// </summary>
        public Error(ErrorCode code, string source, string message)
            : this((int)code, source, message)
        {
        }

        /// <summary>
        /// Creates an error from a 32-bit status word (e.g. 4294659383 is -307913).
        /// </summary>
        public Error(uint code)
            : this(unchecked((int)code), string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from a 32-bit status word and its source.
        /// </summary>
        public Error(uint code, string source)
            : this(unchecked((int)code), source, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from a 32-bit status word, its source and a message.
        /// </summary>
        public Error(uint code, string source, string message)
            : this(unchecked((int)code), source, message)
        {
        }

        /// <summary>
        /// Creates an error from a signed code.
        /// </summary>
        public Error(int code)
            : this(code, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from a signed code and its source.
        /// </summary>
        public Error(int code, string source)
            : this(code, source, string.Empty)
        {
        }

        /// <summary>
        /// Creates an error from an exception: the error an exception of this library carries, or
        /// a generic failure with the exception's message and type as source.
        /// </summary>
        public Error(Exception exception)
        {
            var carried = (exception as Contracts.VeriStandException)?.Error;
            if (carried != null)
            {
                Code = carried.Code;
                Source = carried.Source;
                Message = carried.Message;
            }
            else
            {
                Code = (int)ErrorCode.UnknownCoreError;
                Source = exception?.GetType().FullName ?? string.Empty;
                Message = exception?.Message ?? string.Empty;
            }
        }

        private Error(int code, string source, string message)
        {
            Code = code;
            Source = source ?? string.Empty;
            Message = message ?? string.Empty;
        }

        /// <summary>
        /// Gets the value meaning no error (code 0).
        /// </summary>
        public static Error NoError => new Error(0);

        /// <summary>
        /// Gets the code: negative = error, 0 = none, positive = warning.
        /// </summary>
        [DataMember(Order = 0)]
        public int Code { get; private set; }

        /// <summary>
        /// Gets the text describing the error (may be empty).
        /// </summary>
        [DataMember(Order = 1)]
        public string Message { get; private set; }

        /// <summary>
        /// Gets where the error was raised (may be empty).
        /// </summary>
        [DataMember(Order = 2)]
        public string Source { get; private set; }

        /// <summary>
        /// Gets whether this is an error (negative code).
        /// </summary>
        public bool IsError => Code < 0;

        /// <summary>
        /// Gets whether this is a warning (positive code).
        /// </summary>
        public bool IsWarning => Code > 0;

        /// <summary>
        /// True when the value is an error; null is no error.
        /// </summary>
        public static implicit operator bool(Error error)
        {
            return error != null && error.IsError;
        }

        /// <summary>
        /// Wraps a code as an error without message.
        /// </summary>
        public static implicit operator Error(ErrorCode code)
        {
            return new Error(code);
        }

        /// <summary>
        /// Merges two results: the first one if it is an error, else the second (null counts as no
        /// error).
        /// </summary>
        public static Error operator |(Error first, Error second)
        {
            if (first != null && first.IsError)
            {
                return first;
            }

            return second ?? first ?? NoError;
        }

        /// <summary>
        /// Compares two results by code; null equals only null.
        /// </summary>
        public static bool operator ==(Error left, Error right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            return left.Code == right.Code;
        }

        /// <summary>
        /// Negation of ==.
        /// </summary>
        public static bool operator !=(Error left, Error right)
        {
            return !(left == right);
        }

        /// <inheritdoc/>
        public bool Equals(Error other)
        {
            return this == other;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return Equals(obj as Error);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return Code;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            string name = Enum.IsDefined(typeof(ErrorCode), Code) ? " (" + Enum.GetName(typeof(ErrorCode), Code) + ")" : string.Empty;
            string text = Code == 0
                ? "No error"
                : string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}", IsError ? "Error" : "Warning", Code, name);
            if (!string.IsNullOrEmpty(Message))
            {
                text += ": " + Message;
            }

            if (!string.IsNullOrEmpty(Source))
            {
                text += " [" + Source + "]";
            }

            return text;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Message = Message ?? string.Empty;
            Source = Source ?? string.Empty;
        }
    }
}

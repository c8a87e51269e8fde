using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Matches callback channels by the client session they belong to. Under Mono each call hands
    /// out a new callback channel object, which equals neither the one handed out before nor
    /// itself, so subscribers cannot be found by the object.
    /// </summary>
    internal sealed class CallbackSessions<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly CallbackSessions<T> Comparer = new CallbackSessions<T>();

        private static readonly ConditionalWeakTable<T, string> Ids = new ConditionalWeakTable<T, string>();

        /// <summary>Removes the first subscriber of the calling client's session.</summary>
        /// <returns>True if one was removed.</returns>
        internal static bool RemoveCaller(List<T> subscribers)
        {
            int index = subscribers.FindIndex(c => Id(c) == OperationContext.Current.SessionId);
            if (index >= 0)
            {
                subscribers.RemoveAt(index);
            }
            return index >= 0;
        }

        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y) || (Id(x) != null && Id(x) == Id(y));
        }

        public int GetHashCode(T callback)
        {
            return Id(callback)?.GetHashCode() ?? RuntimeHelpers.GetHashCode(callback);
        }

        private static string Id(T callback)
        {
            // The id is kept from the first look: a channel that was aborted no longer tells it.
            return callback == null ? null : Ids.GetValue(callback, c => (c as IContextChannel)?.SessionId);
        }
    }
}

using System;
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Key of a subscription: a target and the name of an item on that target.
    /// </summary>
    internal class TargetNameKey
    {
        /// <summary>Creates a key of a target and a name.</summary>
        public TargetNameKey(string target, string name)
        {
            Target = target;
            Name = name;
        }

        /// <summary>The name of the target.</summary>
        public string Target { get; }

        /// <summary>The name of the item on the target.</summary>
        public string Name { get; }

        /// <summary>
        /// Compares two keys by target and name.
        /// </summary>
        internal class EqualityComparer : IEqualityComparer<TargetNameKey>
        {
            public bool Equals(TargetNameKey x, TargetNameKey y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return string.Equals(x.Target, y.Target, StringComparison.Ordinal) && string.Equals(x.Name, y.Name, StringComparison.Ordinal);
            }

            public int GetHashCode(TargetNameKey key)
            {
                return ((key.Target ?? string.Empty).GetHashCode() * 397) ^ (key.Name ?? string.Empty).GetHashCode();
            }
        }
    }
}

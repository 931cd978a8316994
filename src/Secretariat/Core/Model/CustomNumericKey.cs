/*
 * Gives a numeric key its identity from NumericAlias alone. Keys with the same alias compare equal
 * and hash alike whatever their DisplayKey or Action, so hash-based collections treat them as one
 * entry.
 */
using System;

namespace Secretariat.Core.Model
{
    public class CustomNumericKey : IEquatable<CustomNumericKey>
    {
        public string DisplayKey { get; set; }
        public int NumericAlias { get; set; }
        public KeyAction Action { get; set; }

        public bool Equals(CustomNumericKey other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return NumericAlias == other.NumericAlias;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a derived key never equals a base key with
            // the same alias.
            if (obj.GetType() != GetType()) return false;
            return Equals((CustomNumericKey) obj);
        }

        public override int GetHashCode()
        {
            return NumericAlias;
        }

        public static bool operator ==(CustomNumericKey left, CustomNumericKey right)
        {
            // This resolves to static object.Equals, which returns true for two nulls and false
            // for one null before calling the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(CustomNumericKey left, CustomNumericKey right)
        {
            return !Equals(left, right);
        }
    }
}

/*
 * Base for stored objects whose equality rests on Id, falling back to ReservedName with any
 * "sys__" marker stripped. New<T> builds an instance and runs InitializeNew, which stamps both
 * local timestamps with one UTC instant and assigns an Id. That call must come before anything
 * else sets Id, because it throws once an Id is present.
 */
using System;
using Microsoft.WindowsAzure.MobileServices;

namespace Secretariat.Core.Model
{
    public abstract class DataObject : IEquatable<DataObject>, IDataObject
    {
        public System.DateTimeOffset? LocalCreated { get; set; }
        public System.DateTimeOffset? LocalUpdated { get; set; }

        public string Id { get; set; }

        public string ReservedName { get; set; }

        public bool Equals(DataObject other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // An object without an Id equals only itself, even when its ReservedName matches.
            if (Id is null) return false;

            var equals = string.Equals(Id, other.Id);
            if (equals)
                return true;

            if (ReservedName is object)
            {
                if (ReservedName == other.ReservedName)
                    return true;
                // Only this side's marker is stripped here, so "sys__Inbox" equals "Inbox". The
                // opposite order, "Inbox" against "sys__Inbox", is handled by the next branch,
                // which strips both.
                if (ReservedName.Contains("sys__"))
                    return ReservedName.Replace("sys__", string.Empty) == other.ReservedName;
                if (other.ReservedName is object && other.ReservedName.Contains("sys__"))
                    return ReservedName.Replace("sys__", string.Empty) ==
                           other.ReservedName.Replace("sys__", string.Empty);
            }

            // This is always false here, since a matching Id already returned.
            return equals;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DataObject) obj);
        }

        public override int GetHashCode()
        {
            // Objects may be equal through either identifier or reserved name, so no single
            // field can be hashed consistently; all objects share one bucket.
            return 0;
        }

        public static bool operator ==(DataObject left, DataObject right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(DataObject left, DataObject right)
        {
            return !Equals(left, right);
        }

        public static T New<T>() where T : IDataObject
        {
            // T needs a public parameterless constructor, or Activator throws.
            return InitializeNew(Activator.CreateInstance<T>());
        }

        protected static T InitializeNew<T>(T dataObject) where T : IDataObject
        {
            dataObject.InitializeNew();
            return dataObject;
        }

        public virtual void InitializeNew()
        {
            var now = System.DateTimeOffset.UtcNow;
            // Timestamps are written before the Id check, so a repeated call overwrites them and
            // then throws.
            LocalUpdated = LocalCreated = now;
            if (Id != null) throw new InvalidOperationException("Object was already initialized previously with an ID");
            Id = UUID.New();
        }

        public T InitializeNew<T>()
        {
            this.InitializeNew();
            // Casting through object lets any T compile, but a T that the runtime type cannot
            // convert to fails with InvalidCastException.
            return (T) (object) this;
        }
    }
}

/*
 * Holds a trait value entered on a form, with ids linking it to its trait, form and linked value.
 * Subclasses supply Hash, and a helper moves a timestamp relative to the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    public static class RelativeTime
    {
        public static DateTimeOffset AdjustToRelativeDate(this DateTimeOffset value, DateTimeOffset? relativeDate = null)
        {
            // Keeps the gap between value and the reference time and applies it to now: a value
            // two hours before relativeDate becomes two hours before now; without relativeDate the
            // result is about value itself.
            var diff = value - (relativeDate ?? DateTimeOffset.Now);
            return DateTimeOffset.Now.Add(diff);
        }
    }

    public abstract class TraitData : TenantObject
    {
        private FormData _formData;
        private Trait _trait;

        public String TraitId { get; set; }
        public String FormDataId { get; set; }
        public String LinkedDataId { get; set; }
        public bool? IsFirst { get; set; }
        public bool? IsSkipped { get; set; }

        public abstract byte[] Hash();

        [JsonIgnore]
        public virtual Trait Trait
        {
            get
            {
                return _trait;
            }
            set
            {
                _trait = value;
                // Only a trait with an id updates TraitId, so setting null or an unsaved trait
                // keeps the previous TraitId, unlike the FormData and LinkedData setters, which
                // clear their ids.
                if (value?.Id != null)
                {
                    this.TraitId = value.Id;
                }
            }
        }

        [JsonIgnore]
        public virtual FormData FormData
        {
            get
            {
                return _formData;
            }
            set
            {
                _formData = value;
                FormDataId = value?.Id;
            }
        }
    }

    /// <summary>
    /// Types LinkedData to T and keeps LinkedDataId in step with it; only the id is serialized.
    /// </summary>
    public abstract class TraitData<T> : TraitData where T : TraitData
    {
        private T _linkedData;

        [JsonIgnore]
        public T LinkedData
        {
            get
            {
                return _linkedData;
            }
            set
            {
                _linkedData = value;
                LinkedDataId = value?.Id;
            }
        }
    }


    public class TraitGroupTraitData : TraitData
    {
        public ICollection<string> ValueIds { get; set; }
        [JsonIgnore]
        public IEnumerable<Trait> Value { get; set; }

        public override byte[] Hash()
        {
            // ValueIds must not be null. The UTF-8 bytes of the ids are joined in order with no
            // separator and hashed once, so changing the order changes the hash.
            return LorroMex.Core.FnvHash.Compute32(this.ValueIds.Aggregate(Enumerable.Empty<byte>(), (acc, id) => acc.Concat(System.Text.Encoding.UTF8.GetBytes(id))));
        }
    }
}

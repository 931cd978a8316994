using System.Text;
using LorroMex.Core;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for FormData traits
    /// </summary>
    public class FormDataTraitData : TraitData<FormDataTraitData>
    {
        private FormData _value;

        /// <summary>
        /// FormData reference
        /// </summary>
        [JsonIgnore]
        public virtual FormData Value 
        {
            // Serialization carries only ValueId, because the reference is JsonIgnore.
            get => _value;
            set
            {
                _value = value;
                // An Id-less FormData leaves ValueId unchanged, so the hash keeps tracking the old
                // id.
                if (value?.Id != null)
                {
                    //
                    // Keep primary and foreign keys in sync
                    //
                    ValueId = value.Id;
                }
            }
        }

        /// <summary>
        /// Value id (primary key in FormData)
        /// </summary>
        public string ValueId { get; set; }

        /// <summary>
        /// Hashes the id only, so edits inside the referenced FormData do not change this hash. A
        /// null id hashes like an empty one.
        /// </summary>
        public override byte[] Hash() => Encoding.UTF8.GetBytes(ValueId ?? string.Empty).Compute32();
   }
}

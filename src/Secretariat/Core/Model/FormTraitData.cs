using System.Text;
using LorroMex.Core;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for Form traits
    /// </summary>
    public class FormTraitData : TraitData<FormTraitData>
    {
        /// <summary>
        /// Both Value.Id and ValueId are included in the hash below, so setting the reference
        /// without the id changes the hash.
        /// </summary>
        [JsonIgnore]
        public virtual Form Value { get; set; }

        /// <summary>
        /// Value id
        /// </summary>
        public string ValueId { get; set; }

        /// <summary>
        /// The two ids are joined with no separator, so "ab"+"c" and "a"+"bc" produce the same hash
        /// input.
        /// </summary>
        public override byte[] Hash() => Encoding.UTF8.GetBytes($"{Value?.Id}{ValueId}").Compute32();
   }
}

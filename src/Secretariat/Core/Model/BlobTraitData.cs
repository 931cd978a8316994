using LorroMex;
using LorroMex.Core;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for blob traits
    /// </summary>
    public class BlobTraitData : TraitData<BlobTraitData>
    {
        public byte[] Value { get; set; }
        /// <summary>
        /// Unlike the Value getter, Hash dereferences Value, so it needs Value to be non-null
        /// before it is called.
        /// </summary>
        public override byte[] Hash() => Value.Compute32();
    }
}

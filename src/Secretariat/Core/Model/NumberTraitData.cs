/*
 * Holds a nullable long trait value, set from a plain long by New.
 */
using LorroMex;
using LorroMex.Core;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for number traits with long representation
    /// </summary>
    public class NumberTraitData : TraitData<NumberTraitData>
    {
        public long? Value { get; set; }

        internal static NumberTraitData New(long value)
        {
            var dataObject = New<NumberTraitData>();
               
            dataObject.Value = value;
               
            return dataObject;
        }

        /// <summary>
        /// The value's little-endian bytes go through Compute32, and null hashes the same as 0.
        /// </summary>
        public override byte[] Hash() => (Value ?? 0).GetBytes(Endianness.LittleEndian).Compute32();
   }
}

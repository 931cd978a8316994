/*
 * A trait value held as one string, with a hash that ignores letter case.
 */
using System;
using System.Text;

namespace Secretariat.Core.Model
{
    public class StringTraitData : TraitData<StringTraitData>
    {
        public string Value { get; set; }

        public new static StringTraitData New(string value)
        {
            var result = DataObject.New<StringTraitData>();
            result.Value = value;
            return result;
        }

        public override byte[] Hash()
        {
            // Null is hashed as an empty string and the value is lower-cased first, so "Abc",
            // "ABC" and "abc" give the same hash, and null gives the same hash as "".
            return LorroMex.Core.FnvHash.Compute32(Encoding.UTF8.GetBytes(this.Value?.ToLower() ?? ""));
        }
    }
}

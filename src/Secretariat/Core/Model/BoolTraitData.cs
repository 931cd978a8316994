/*
 * Stores a nullable boolean trait value. New sets it from a plain bool, and Hash reduces it to a
 * single byte.
 */
namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for boolean traits
    /// </summary>
    public class BoolTraitData : TraitData<BoolTraitData>
    {
        public bool? Value { get; set; }
   
        internal static BoolTraitData New(bool value)
        {
            var dataObject = New<BoolTraitData>();
            dataObject.Value = value;
            return dataObject;
        }

        /// <summary>
        /// Null hashes the same as false, since both give {0}; true gives {1}.
        /// </summary>
        public override byte[] Hash() => new byte[1] {(byte) ((Value ?? false) ? 1 : 0)};
   }
}

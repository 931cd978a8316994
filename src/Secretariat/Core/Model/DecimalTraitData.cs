/*
 * Holds a nullable double trait value, set from a plain double by New.
 */
using LorroMex;
using LorroMex.Core;

namespace Secretariat.Core.Model
{
   /// <summary>
   /// Data struct for decimal number traits
   /// </summary>
   public class DecimalTraitData : TraitData<DecimalTraitData>
   {
      public double? Value { get; set; }

      internal static DecimalTraitData New(double value)
      {
         var dataObject = New<DecimalTraitData>();
   
         dataObject.Value = value;

         return dataObject;
      }
   
      /// <summary>
      /// Unlike the long and date traits, this hash is the raw little-endian bytes of the double
      /// and is not passed through Compute32; null hashes like 0.
      /// </summary>
      public override byte[] Hash() => (Value ?? 0).GetBytes(Endianness.LittleEndian);
   }
}

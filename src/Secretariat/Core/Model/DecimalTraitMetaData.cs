using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
   /// <summary>
   /// Settings for number traits with double representation
   /// </summary>
   public class DecimalTraitMetaData
   {
      /// <summary>
      /// Same short keys as NumericTraitMetaData, but as doubles, so both metadata types can read
      /// the same JSON.
      /// </summary>
      [Newtonsoft.Json.JsonProperty(PropertyName = "min", NullValueHandling = NullValueHandling.Ignore)]
      public double? MinValue { get; set; }

      [Newtonsoft.Json.JsonProperty(PropertyName = "max", NullValueHandling = NullValueHandling.Ignore)]
      public double? MaxValue { get; set; }

      [Newtonsoft.Json.JsonProperty(PropertyName = "inc", NullValueHandling = NullValueHandling.Ignore)]
      public double? Increment { get; set; }

      [Newtonsoft.Json.JsonProperty(PropertyName = "default", NullValueHandling = NullValueHandling.Ignore)]
      public double? DefaultValue { get; set; }

      /// <summary>
      /// This property controls the precision of floating point numbers. 
      /// Used to list the places values after the decimal point to the 
      /// right of a number
      /// </summary>
      [Newtonsoft.Json.JsonProperty(PropertyName = "pre", NullValueHandling = NullValueHandling.Ignore)]
      public int? Precision { get; set; }
   }
}

/*
 * Integer settings for number traits. They are written to JSON under the short names min, max, inc
 * and default, and null members are left out.
 */
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
   /// <summary>
   /// Settings for number traits with integer representation
   /// </summary>
   public class NumericTraitMetaData
   {
      [Newtonsoft.Json.JsonProperty(PropertyName = "min", NullValueHandling = NullValueHandling.Ignore)]
      public long? MinValue { get; set; }

      [Newtonsoft.Json.JsonProperty(PropertyName = "max", NullValueHandling = NullValueHandling.Ignore)]
      public long? MaxValue { get; set; }

      /// <summary>
      /// Increment is an int, while the bounds and the default are longs.
      /// </summary>
      [Newtonsoft.Json.JsonProperty(PropertyName = "inc", NullValueHandling = NullValueHandling.Ignore)]
      public int? Increment { get; set; }

      [Newtonsoft.Json.JsonProperty(PropertyName = "default", NullValueHandling = NullValueHandling.Ignore)]
      public long? DefaultValue { get; set; }
   }
}

/*
 * Settings for a trait that points at form data. The two optional members are left out of the JSON
 * when null, while FormId is always written.
 */
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
   /// <summary>
   /// Metadata for the FormData trait
   /// </summary>
   public class FormDataTraitMetaData
   {
      public string FormId { get; set; }

      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public string ReservedFormName { get; set; }

      [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
      public bool? NewFormDataOnly { get; set; }
   }
}

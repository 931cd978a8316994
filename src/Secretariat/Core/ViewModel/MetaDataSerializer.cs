/*
 * Converts MetaData to and from JSON. Writing emits only its Data dictionary as a plain object.
 * Reading accepts either an inline object or a string holding JSON and rebuilds the dictionary
 * from it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class MetaDataSerializer : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var metaData = (MetaData) value;
            JObject obj = JObject.FromObject(metaData.Data);

            obj.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Both input shapes are turned into JSON text so that one DeserializeObject call
            // handles them; the string token "{\"a\":1}" and the object {"a":1} yield the same
            // dictionary.
            string objString;
            var s = reader.Value as string;
            if (s != null)
                objString = s;
            else if (reader.TokenType == JsonToken.StartObject)
                objString = JObject.Load(reader).ToString();
            else
                objString = Convert.ToString(reader.Value);

            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string,object>>(objString);

            return new MetaData() { Data = dict };

        }

        public override bool CanConvert(Type objectType)
        {
            // Matches the exact type only, not subclasses.
            return objectType == typeof(MetaData);
        }
    }
}

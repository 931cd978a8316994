/*
 * Base for read-only Newtonsoft converters that reduce a JSON token to text and hand it to Create.
 * Strings pass through unchanged, whole objects are re-serialized, and other scalars go through
 * Convert.ToString. Writing is switched off because CanWrite returns false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Secretariat.Core.Model
{
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Create an instance of objectType, based properties in the JSON object
        /// </summary>
        /// <param name="objectType">type of object expected</param>
        /// <param name="serialized">contents of JSON object that will be deserialized</param>
        protected abstract T Create(Type objectType, string serialized);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Matches only the exact type T, not subtypes.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(T) == objectType;
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null returns null without calling Create.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            string content;
            switch ((reader.Value))
            {
                case string value:
                    content = value;
                    break;
                // An object token carries no Value, so the whole object is loaded, which moves the
                // reader past it, and then turned back into JSON text.
                case var _ when reader.TokenType == JsonToken.StartObject:
                    content = JObject.Load(reader).ToString();
                    break;
                default:
                    // Numbers and booleans become text; for example, the number 1568073600 becomes
                    // "1568073600".
                    content = Convert.ToString(reader.Value);
                    break;
            }
            return Create(objectType, content);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Used to store meta data to store reverse lookups on external relations
    /// </summary>
    public class MetaData
    {
        /// <summary>
        /// Data is used to store reverse lookups on external relations
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();


        /// <summary>
        /// Serialized version of the Data metadata
        ///
        /// Do not use this, this is for the serializer
        /// </summary>
        [JsonProperty("serialized")]
        public string Serialized
        {
            // Only the JSON text of Data is stored, under the "serialized" key, while Data itself
            // is JsonIgnore. An empty dictionary is written as null.
            get
            {
                // Non-ASCII characters are escaped in the JSON, so each char fits in its low byte
                // before Base64 and the text survives the round trip.
                return (Data == null || Data.Count == 0) ? null : Convert.ToBase64String(JsonConvert.SerializeObject(Data,
                                new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii })
                            .ToCharArray()
                            .Select(c => (byte) c).ToArray());
            }
            set
            {
                // A null or empty value keeps the existing Data rather than clearing it.
                if (string.IsNullOrEmpty(value))
                    return;

                // When the value is not valid Base64, the exception is caught and the text is
                // parsed as plain JSON.
                try
                {
                    value = new string(Convert.FromBase64String(value)
                        .Select(b => (char) b).ToArray());
                }
                catch (Exception e)
                {
                }
                // Values come back as JSON.NET types, such as long for integers and JObject for
                // objects, not as their original CLR types.
                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(value);
                Data = data ?? new Dictionary<string, object>();
            }
        }

        public MetaData Add(string key, object value)
        {
            // Throws on a duplicate key; use the indexer to overwrite. Returns this so calls can
            // be chained.
            Data.Add(key, value);
            return this;
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Data.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            Data.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)Data).Contains(item);
        }

        public bool ContainsKey(string key)
        {
            // The only member that tolerates a null Data; the others throw.
            return Data?.ContainsKey(key) == true;
        }

        public bool Remove(string key)
        {
            return Data.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)Data).Remove(item);
        }

        public bool TryGetValue(string key, out object value)
        {
            return Data.TryGetValue(key, out value);
        }

        public object this[string key]
        {
            // Reading a missing key throws KeyNotFoundException; use TryGetValue when the key may
            // be absent.
            get => Data[key];
            set => Data[key] = value;
        }
    }
}

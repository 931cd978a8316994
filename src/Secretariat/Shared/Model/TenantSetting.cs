/*
 * A tenant-owned setting stored under primary and secondary keys with its value as text; the
 * generic subclass gives typed access by converting that text and caching the result.
 */
using Secretariat.Core.Model;
using Newtonsoft.Json;

namespace Secretariat.Shared.Model
{
    public class TenantSetting : TenantObject
    {
        public string PrimaryKey { get; set; }
        public string SecondaryKey { get; set; }
        public string StringValue { get; set; }

        /// <summary>
        /// Round-trips through JSON to get a plain TenantSetting; Value is ignored by JSON, so only
        /// StringValue carries the value.
        /// </summary>
        public TenantSetting GetNonGeneric()
        {
            return JsonConvert.DeserializeObject<TenantSetting>(
                            JsonConvert.SerializeObject(this)
                        );
        }

    }

    public class TenantSetting<T> : TenantSetting
    {
        private T _value = default(T);

        [JsonIgnore]
        public T Value
        {
            get
            {
                // A cached default counts as unread, so a stored value equal to default, such as 0
                // for int, is re-read from StringValue on each get.
                if (Equals(_value, default(T)))
                {
                    if (typeof(T) == typeof(string))
                        _value = (T)(object)StringValue;
                    else
                        _value = DeserializeValue(StringValue);
                }
                return _value;
            }
            set
            {
                // Writes whenever the value changes or the cache still holds default.
                if (!Equals(_value, value) || Equals(_value, default(T)))
                {
                    _value = value;
                    // Strings are written as plain text, matching the getter; other values are written as JSON.
                    StringValue = typeof(T) == typeof(string)
                        ? (string)(object)value
                        : JsonConvert.SerializeObject(value);
                }
            }
        }

        private T DeserializeValue(string stringValue)
        {
            if (string.IsNullOrWhiteSpace(stringValue))
                return default(T);
            return JsonConvert.DeserializeObject<T>(stringValue);
        }


    }
}

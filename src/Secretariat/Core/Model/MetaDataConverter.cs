/*
 * Turns the text gathered by JsonCreationConverter back into a MetaData through an ordinary JSON
 * deserialize.
 */
using System;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    class MetaDataConverter : JsonCreationConverter<MetaData>
    {
        protected override MetaData Create(Type objectType, string serialized)
        {
            return JsonConvert.DeserializeObject<MetaData>(serialized);
        }
    }
}

/*
 * Reads a JSON value as Unix seconds into a DateTimeOffset, working on the text the base converter
 * extracts.
 */
using System;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    class DateTimeOffsetConverter : JsonCreationConverter<DateTimeOffset?>
    {
        protected override DateTimeOffset? Create(Type objectType, string value)
        {
            // The value is parsed as a double and then truncated, so "1.9" becomes 1 second.
            return DateTimeOffset.FromUnixTimeSeconds((long)Convert.ToDouble(value));
        }
    }
}

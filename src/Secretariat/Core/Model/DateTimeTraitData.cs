/*
 * Holds a nullable DateTimeOffset trait value. Hash works on whole Unix seconds, so sub-second
 * parts and the offset don't change it.
 */
using System;
using LorroMex;
using LorroMex.Core;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Data value for datetime traits
    /// </summary>
    public class DateTimeTraitData : TraitData<DateTimeTraitData>
    {
        public DateTimeOffset? Value { get; set; }

        public static DateTimeTraitData New(DateTimeOffset value)
        {
            var dataObject = New<DateTimeTraitData>();
            dataObject.Value = value;
            return dataObject;
        }

        /// <summary>
        /// Null hashes like the Unix epoch, because both give 0 seconds.
        /// </summary>
        public override byte[] Hash() =>
            (Value?.ToUnixTimeSeconds() ?? 0).GetBytes(Endianness.LittleEndian).Compute32();
    }
}

/*
 * Turns GUIDs into short string ids.
 */
using System;

namespace Secretariat.Core.Model
{
    public static class UUID
    {
        /// <summary>
        /// 16 GUID bytes give 24 Base64 characters ending in "=="; taking the first 22 drops that
        /// padding, and the swaps remove "/" and "+".
        /// </summary>
        public static string ToUuid(this Guid guid) => System.Convert.ToBase64String(guid.ToByteArray())
            .Replace("/", "_")
            .Replace("+", "-")
            .Substring(0, 22);

        public static string New() => Guid.NewGuid().ToUuid();
    }
}

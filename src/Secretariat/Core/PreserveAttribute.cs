/*
 * Marker attribute with no members, allowed on any target.
 */
using System;

namespace Secretariat.Core
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}

/*
 * Newtonsoft contract resolver that hides chosen JSON properties for each declaring type.
 * IgnoreProperty registers names, and CreateProperty marks matching properties as ignored when
 * contracts are built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Secretariat.Core
{
    public class PropertyRenameAndIgnoreSerializerContractResolver : DefaultContractResolver
    {
        private readonly Dictionary<Type, HashSet<string>> _ignores = new Dictionary<Type, HashSet<string>>();

        /// <summary>
        /// Repeated calls add to the same set, and duplicate names are harmless; register names
        /// before serializing, because the base resolver caches the contracts it has built.
        /// </summary>
        public void IgnoreProperty(Type type, params string[] jsonPropertyNames)
        {
            if (!_ignores.ContainsKey(type))
                _ignores[type] = new HashSet<string>();

            foreach (var prop in jsonPropertyNames)
                _ignores[type].Add(prop);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // The match is on the exact declaring type and on the JSON name after any rename, so a
            // property inherited from a base class is hidden only when it is registered under that
            // base type.
            if (_ignores.TryGetValue(property.DeclaringType, out var names) && names.Contains(property.PropertyName))
            {
                property.ShouldSerialize = i => false;
                property.Ignored = true;
            }

            return property;
        }
    }
}

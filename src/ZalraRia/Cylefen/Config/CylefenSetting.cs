using System;
using System.Collections.Generic;
using ZalraRia.Cylefen.Doors;

namespace ZalraRia.Cylefen.Config
{
    /// <summary>One setting, whatever its value is. Everything that handles settings works with this type.</summary>
    public abstract class CylefenSetting
    {
        private protected CylefenSetting(
            string section,
            string key,
            SettingScope scope,
            string description,
            IReadOnlyList<string>? choices)
        {
            // Section and key join into Id, so surrounding whitespace would make two settings that
            // look alike but differ; such names are refused rather than trimmed.
            if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
            {
                throw new ArgumentException("Expected a trimmed section name.", nameof(section));
            }

            if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
            {
                throw new ArgumentException("Expected a trimmed key.", nameof(key));
            }

            // A number cast to SettingScope that names no member is refused here.
            if (!Enum.IsDefined(typeof(SettingScope), scope))
            {
                throw new ArgumentException("Unknown scope.", nameof(scope));
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("Expected a description.", nameof(description));
            }

            Section = section;
            Key = key;
            Scope = scope;
            Description = description;
            // Choices is never null, so callers can test for an empty list instead.
            Choices = choices ?? NoChoices;
        }

        /// <summary>The human-facing section of the generated config file.</summary>
        public string Section { get; }

        /// <summary>The human-facing key, together with the section, its one identity.</summary>
        public string Key { get; }

        /// <summary>Section and key together.</summary>
        public string Id => Section + "." + Key;

        public SettingScope Scope { get; }

        public string Description { get; }

        /// <summary>Only local preferences can be locked.</summary>
        public bool Lockable => Scope == SettingScope.Local;

        /// <summary>What the in-game list can offer, in order; empty unless the setting is a choice.</summary>
        public IReadOnlyList<string> Choices { get; }

        public abstract Type ValueType { get; }

        public abstract object DefaultValue { get; }

        public abstract object? SafeValue { get; }

        public abstract object? Minimum { get; }

        public abstract object? Maximum { get; }

        public abstract object NormalizeBoxed(object? value);

        public override string ToString() => Id + " (" + Scope + ")";

        /// <summary>A yes-or-no preference, or a cheat with <paramref name="safe"/> as the value that costs nothing.</summary>
        public static CylefenSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope, string description, bool? safe = null)
            => new(section, key, scope, description, defaultValue, safe, null, v => v);

        public static CylefenSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description, int? safe = null)
        {
            // The check allows min equal to max, which pins the value. Normalize clamps, so with
            // min 0 and max 10, 15 becomes 10 and -3 becomes 0.
            if (min > max)
            {
                throw new ArgumentException("Minimum above maximum.", nameof(min));
            }

            return new(section, key, scope, description, defaultValue, safe, (min, max), v => Math.Min(max, Math.Max(min, v)));
        }

        public static CylefenSetting<float> Number(string section, string key, float defaultValue, float min, float max, SettingScope scope, string description, float? safe = null)
        {
            // Written as !(min <= max) so that a NaN bound also fails, since every comparison with
            // NaN is false.
            if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
            {
                throw new ArgumentException("Expected a finite range.", nameof(min));
            }

            // A NaN or infinite value falls back to the default rather than a bound; with range
            // 0.25 to 20, 25 becomes 20 and NaN becomes the default.
            return new(section, key, scope, description, defaultValue, safe, (min, max),
                v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>
        /// One of a fixed list of choices. The in-game list offers each member's <b>name</b>, not its number.
        /// </summary>
        public static CylefenSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description)
            where TEnum : struct, Enum
            => new(section, key, scope, description, defaultValue, null, null,
                v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue,
                Enum.GetNames(typeof(TEnum)));

        public static CylefenSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string, string> normalize)
        {
            // The rule is applied to the default when the setting is built, so a missing rule
            // fails at once instead of on first use.
            if (normalize is null)
            {
                throw new ArgumentNullException(nameof(normalize));
            }

            return new(section, key, scope, description, defaultValue, null, null, normalize);
        }

        private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();
    }

    /// <summary>A setting that knows its value type.</summary>
    public sealed class CylefenSetting<T> : CylefenSetting
    {
        private readonly Func<T, T> normalize;
        private readonly bool hasSafe;
        private readonly (T Minimum, T Maximum)? range;

        internal CylefenSetting(
            string section,
            string key,
            SettingScope scope,
            string description,
            T defaultValue,
            object? safe,
            (T Minimum, T Maximum)? range,
            Func<T, T> normalize,
            IReadOnlyList<string>? choices = null)
            : base(section, key, scope, description, choices)
        {
            // The rule must be set before it checks the default just below.
            this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
            this.range = range;

            // A default that the rule would change is a mistake of the code rather than of whoever edits the file,
            // so it is refused here instead of being quietly replaced.
            if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
            {
                throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
            }

            Default = defaultValue;

            // The cast of safe to T throws when a safe value of another type is passed.
            if (scope == SettingScope.Cheat)
            {
                if (safe is null)
                {
                    throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
                }

                // A cheat's default is its safe side.
                if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
                {
                    throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
                }

                Safe = (T)safe;
                hasSafe = true;
            }
            else if (safe is not null)
            {
                throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
            }
            else
            {
                // A preference keeps its default in Safe, but SafeValue still reports null because
                // hasSafe stays false.
                Safe = defaultValue;
            }
        }

        public T Default { get; }

        /// <summary>What a player is enforced down to. For a preference there is nothing to enforce, so this is the default.</summary>
        public T Safe { get; }

        /// <summary>Brings a value inside what the setting's rule accepts.</summary>
        public T Normalize(T value) => normalize(value);

        public override Type ValueType => typeof(T);

        public override object DefaultValue => Default!;

        /// <summary>
        /// Null means there is nothing to enforce, since only cheats set hasSafe.
        /// </summary>
        public override object? SafeValue => hasSafe ? Safe : null;

        public override object? Minimum => range is { } r ? r.Minimum : null;

        public override object? Maximum => range is { } r ? r.Maximum : null;

        /// <summary>
        /// A value of any other type, null included, becomes the default rather than being
        /// converted; a boxed int given to a float setting is replaced, not cast.
        /// </summary>
        public override object NormalizeBoxed(object? value) => value is T typed ? Normalize(typed) : Default;
    }

    /// <summary>One door kind's auto-door settings.</summary>
    public sealed class DoorKindSettings
    {
        internal DoorKindSettings(DoorKind kind)
        {
            Kind = kind;

            const string description = "When doors of this kind open by themselves: OpenAllDoors, OnlyOpenSelfmadeDoors (built by you), OnlyOpenAllPlayerMadeDoors (built by any player) or DoNotOpenAutomatically.";

            // The section depends only on the kind, so two kinds with the same Section would yield
            // settings with the same Id.
            var section = "Doors: " + kind.Section;
            // Without a game name the description starts straight with the shared text.
            var from = kind.GameName is null ? "" : "In game: " + kind.GameName + ". ";

            Mechanic = CylefenSetting.Choice(section, "Automation Mechanic", kind.DefaultMechanic, SettingScope.Local,
                from + description);

            OpenDistance = CylefenSetting.Number(section, "Open Distance", kind.DefaultOpenDistance, 0.25f, 20f, SettingScope.Local,
                "Meters from the door at which it opens.");

            // The range matches Open Distance, so any valid open distance is also a valid close
            // distance.
            CloseDistance = CylefenSetting.Number(section, "Close Distance", kind.DefaultCloseDistance, 0.25f, 20f, SettingScope.Local,
                "Meters from the door beyond which it closes again. Raised to Open Distance when set lower.");

            // Kinds without a key check get no setting, so CheckForKey stays null and Entries
            // leaves it out.
            if (kind.HasCheckForKey)
            {
                CheckForKey = CylefenSetting.Toggle(section, "Check for Key", kind.DefaultCheckForKey, SettingScope.Local,
                    "Doors of this kind that need a key open by themselves only when this is on and you carry the key.");
            }
        }

        public DoorKind Kind { get; }

        public CylefenSetting<AutomationMechanic> Mechanic { get; }

        public CylefenSetting<float> OpenDistance { get; }

        public CylefenSetting<float> CloseDistance { get; }

        /// <summary>Present only on a kind with a check-for-key switch.</summary>
        public CylefenSetting<bool>? CheckForKey { get; }

        /// <summary>The settings a door of this kind owns, in order.</summary>
        internal IEnumerable<CylefenSetting> Entries()
        {
            // The order here is the order the kind's settings are listed in: mechanic, open,
            // close, then the key check when present.
            yield return Mechanic;
            yield return OpenDistance;
            yield return CloseDistance;

            if (CheckForKey is not null)
            {
                yield return CheckForKey;
            }
        }
    }
}

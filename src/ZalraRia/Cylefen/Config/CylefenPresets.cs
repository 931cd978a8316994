/*
 * Builds two preset groups, one for sleep settings and one for auto-door settings, and builds them
 * only on the first read of All. Each group pairs a preset selector setting with three presets:
 * CyriBexDefault, Vanilla and Relaxed. Each preset maps the group's member settings to boxed
 * values. Every preset starts as a copy of all members' defaults and then overwrites a few
 * entries, so all three presets of a group hold the same keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Doors;

namespace ZalraRia.Cylefen.Config
{
    public static class CylefenPresets
    {
        /// <summary>
        /// Lazy defers Create until the first read of All, and every later read returns the same
        /// list.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<CylefenPresetGroup>> groups = new(Create);

        /// <summary>Every preset group, built once on first use.</summary>
        public static IReadOnlyList<CylefenPresetGroup> All => groups.Value;

        private static IReadOnlyList<CylefenPresetGroup> Create()
        {
            var sleepMembers = new CylefenSetting[]
            {
                CylefenSettings.Sleep.UseVanillaSleepWindow,
                CylefenSettings.Sleep.SleepStart,
                CylefenSettings.Sleep.PartialSleepBoost,
                CylefenSettings.Sleep.BonusMultiplier,
                CylefenSettings.Sleep.BonusIncrementScale,
                CylefenSettings.Sleep.BoostFadeSeconds,
                CylefenSettings.Sleep.WakeAtWindowEnd,
            };

            // Vanilla turns the game's own sleep window on and partial-sleep boost off, and the
            // other five members keep their defaults.
            var sleepVanilla = Defaults(sleepMembers);
            sleepVanilla[CylefenSettings.Sleep.UseVanillaSleepWindow] = true;
            sleepVanilla[CylefenSettings.Sleep.PartialSleepBoost] = false;

            var sleepRelaxed = Defaults(sleepMembers);
            sleepRelaxed[CylefenSettings.Sleep.BonusMultiplier] = 1f;
            sleepRelaxed[CylefenSettings.Sleep.BonusIncrementScale] = 30f;
            sleepRelaxed[CylefenSettings.Sleep.BoostFadeSeconds] = 5f;

            // The members are the auto-door switch, then each door kind's open and close distance
            // in DoorKinds.All order. Mechanic and check-for-key settings are left out of the
            // presets.
            var doorMembers = new[] { CylefenSettings.Doors.EnableAutoDoor }
                .Concat(DoorKinds.All.SelectMany(k => new CylefenSetting[]
                {
                    CylefenSettings.Door(k).OpenDistance, CylefenSettings.Door(k).CloseDistance,
                }))
                .ToArray();

            var doorVanilla = Defaults(doorMembers);
            doorVanilla[CylefenSettings.Doors.EnableAutoDoor] = false;

            var doorRelaxed = Defaults(doorMembers);
            // Relaxed swaps in each kind's previous distances, which are stored as given, without
            // Normalize.
            foreach (var kind in DoorKinds.All)
            {
                doorRelaxed[CylefenSettings.Door(kind).OpenDistance] = kind.PreviousOpenDistance;
                doorRelaxed[CylefenSettings.Door(kind).CloseDistance] = kind.PreviousCloseDistance;
            }

            return new[]
            {
                Group(CylefenSettings.Sleep.Preset, sleepMembers, sleepVanilla, sleepRelaxed),
                Group(CylefenSettings.Doors.Preset, doorMembers, doorVanilla, doorRelaxed),
            };
        }

        /// <summary>Every default, which is what <c>CyriBexDefault</c> is.</summary>
        private static Dictionary<CylefenSetting, object> Defaults(IEnumerable<CylefenSetting> members)
            => members.ToDictionary(s => s, s => s.DefaultValue);

        /// <summary>
        /// The default preset is rebuilt from the members rather than shared, so each preset is a
        /// separate dictionary.
        /// </summary>
        private static CylefenPresetGroup Group(
            CylefenSetting<SettingsPreset> selector,
            CylefenSetting[] members,
            Dictionary<CylefenSetting, object> vanilla,
            Dictionary<CylefenSetting, object> relaxed)
            => new(selector, new Dictionary<SettingsPreset, IReadOnlyDictionary<CylefenSetting, object>>
            {
                [SettingsPreset.CyriBexDefault] = Defaults(members),
                [SettingsPreset.Vanilla] = vanilla,
                [SettingsPreset.Relaxed] = relaxed,
            });
    }
}

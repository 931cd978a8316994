/*
 * Declares every mod setting as a static field grouped into section classes, and lazily builds a
 * profile-ordered list and a case-insensitive id index over them. It also resolves cheat values
 * against a server block and parses the server's comma list of locked ids. The all array gathers
 * the section fields and each door kind's entries from DoorKindSettings, and byId indexes that
 * array. So Find, and through it LockList.Parse, recognise only settings listed there.
 * CylefenCheats reads Testing Mode and its two offsets through the settings' own normalizers.
 * LockList.Parse resolves each token via Find and then widens locked preset selectors into their
 * lockable members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Doors;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cylefen.Torches;

namespace ZalraRia.Cylefen.Config
{
    /// <summary>
    /// Every Cylefen setting, in one place: identity, type, bounds, scope, section, label
    /// and player description. The values themselves are plain <see cref="CylefenSetting"/> instances.
    /// </summary>
    public static class CylefenSettings
    {
        /// <summary>
        /// Ends in a colon and a space, so it never equals the plain Doors.Section value "Doors".
        /// </summary>
        public const string DoorSectionPrefix = "Doors: ";

        /// <summary>Every setting, in profile order.</summary>
        public static IReadOnlyList<CylefenSetting> All => all.Value;

        /// <summary>The setting with this id (<see cref="CylefenSetting.Id"/>), or null.</summary>
        public static CylefenSetting Find(string id) =>
            id != null && byId.Value.TryGetValue(id.Trim(), out var s) ? s : null;

        /// <summary>The per-kind settings for one door kind.</summary>
        public static DoorKindSettings Door(DoorKind kind)
        {
            // The null check sits inside the TryGetValue argument, so a null kind raises
            // ArgumentNullException before any lookup. A kind missing from the table built from
            // DoorKinds.All raises ArgumentException. Find returns null in that case; this method
            // throws instead.
            if (!doors.Value.TryGetValue(kind ?? throw new ArgumentNullException(nameof(kind)),
                    out var settings))
                throw new ArgumentException("Unknown door kind.", nameof(kind));
            return settings;
        }

        /// <summary>
        /// Holds one DoorKindSettings per entry of DoorKinds.All, built on first use by either Door
        /// or the all list. Lazy keeps the table single, so both callers share the same per-kind
        /// objects and their settings. If DoorKinds.All held the same kind twice, ToDictionary
        /// would throw on that first use.
        /// </summary>
        static readonly Lazy<IReadOnlyDictionary<DoorKind, DoorKindSettings>> doors =
            new Lazy<IReadOnlyDictionary<DoorKind, DoorKindSettings>>(() =>
                DoorKinds.All.ToDictionary(k => k, k => new DoorKindSettings(k)));

        /// <summary>
        /// Profile order is the fixed run from Sleep through door basics, then every door kind's
        /// entries in DoorKinds.All order, then the server lock list last. Reading the nested
        /// fields here runs those classes' static initializers. A setting declared in a section but
        /// not added to this array is absent from All, Find and lock parsing. Building this array
        /// reads doors.Value, so it also builds the per-kind table.
        /// </summary>
        static readonly Lazy<CylefenSetting[]> all = new Lazy<CylefenSetting[]>(() => new CylefenSetting[]
        {
            Sleep.Preset, Sleep.Enabled, Sleep.UseVanillaSleepWindow, Sleep.SleepStart,
            Sleep.PartialSleepBoost, Sleep.BonusMultiplier, Sleep.BonusIncrementScale,
            Sleep.BoostFadeSeconds, Sleep.WakeAtWindowEnd, Sleep.SleepInAnyBed,
            Sleep.StandUpOnRespawn, Sleep.NearestOwnedBedRespawn, Sleep.QuickRespawn,
            Sleep.OwnedBedMapPins, Sleep.SleepAnyTime, Sleep.TestingMode, Sleep.FakeTotalPlayers,
            Sleep.SimulatePlayersInBed, Hud.Show, Hud.CompactAbove, Stations.ProtectCookingTimers,
            Stations.ProtectSmelterTimers, Stations.ProtectCropTimers, Stations.ProtectMeadTimers,
            Stations.ProtectPickableTimers, Ocean.DecoupleWaterWaveSpeed,
            Ocean.CalmOceanDuringSleep, Ocean.OceanCalmMultiplier,
            Ocean.PreventBoatSleepImpactDamage, Ocean.SuppressBoatImpactScreenShake,
            Torches.Enabled, Torches.FirePieces, Torches.HeldTorchWarms,
            Torches.EnvironmentAffectsTorch, Torches.ColdBiomeAffectsTorch, Torches.BurnRate,
            Torches.EndlessTorches, Torches.FuelFreeFires, Torches.SmokelessFires,
            Torches.TorchesNightOnly, Torches.TorchPieces, Torches.TorchMargin,
            Torches.TorchSwitchKey,
            Seasons.NightLength, Seasons.FuelBurn, Seasons.TorchHeat,
            Doors.Preset, Doors.AutoDoorsAllowed, Doors.EnableAutoDoor,
            Doors.KeepOpenWhileOthersNear, Doors.ToggleKey,
        }.Concat(DoorKinds.All.SelectMany(k => doors.Value[k].Entries()))
         .Concat(new CylefenSetting[] { Server.LockedPlayerSettings }).ToArray());

        /// <summary>
        /// Keys are each setting's Id compared without case, so two ids that differ only in case
        /// collide and ToDictionary throws on the first Find. Because it is built from all.Value,
        /// the first Find forces the whole list and every section class.
        /// </summary>
        static readonly Lazy<Dictionary<string, CylefenSetting>> byId =
            new Lazy<Dictionary<string, CylefenSetting>>(() =>
                all.Value.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Every member here is ServerAuthoritative or Cheat scope except Show Owned Beds on Map,
        /// which is Local.
        /// </summary>
        public static class Sleep
        {
            public const string Section = "Sleep";

            /// <summary>
            /// Key "Preset" is also used by Doors.Preset; both sit in All, so their Ids must differ
            /// for byId to build. This selector is ServerAuthoritative. The door preset is Local.
            /// </summary>
            public static readonly CylefenSetting<SettingsPreset> Preset =
                CylefenSetting.Choice<SettingsPreset>(Section, "Preset", SettingsPreset.CyriBexDefault,
                    SettingScope.ServerAuthoritative,
                    "Host or server: applies sleep window, partial boost, both rate factors, fade "
                    + "and morning wake rules live. CyriBexDefault: noon start, 0.6 x 20 rate, "
                    + "3-second fade. Vanilla: native sleep window and no partial boost. Relaxed: "
                    + "noon start, 1 x 30 rate, 5-second fade. Custom keeps individual values; editing "
                    + "a member selects Custom. Saved values are preserved on load.");

            public static readonly CylefenSetting<bool> Enabled =
                CylefenSetting.Toggle(Section, "Enabled", true, SettingScope.ServerAuthoritative,
                    "Cylefen's multiplayer sleep. Off: the game's own sleep and no sleep HUD.");
            public static readonly CylefenSetting<bool> UseVanillaSleepWindow =
                CylefenSetting.Toggle(Section, "Use Vanilla Sleep Window", false, SettingScope.ServerAuthoritative,
                    "On: the game's sleep window and skip rule, and no partial sleep boost.");
            /// <summary>
            /// The upper bound 0.99 rather than 1 keeps the start a fraction strictly inside one
            /// day.
            /// </summary>
            public static readonly CylefenSetting<float> SleepStart =
                CylefenSetting.Number(Section, "Sleep Start", 0.5f, 0f, 0.99f, SettingScope.ServerAuthoritative,
                    "Day fraction from which beds can be used (0.5 is noon). Sleep ends at morning (0.25).");
            public static readonly CylefenSetting<bool> PartialSleepBoost =
                CylefenSetting.Toggle(Section, "Partial Sleep Boost", true, SettingScope.ServerAuthoritative,
                    "While some but not all players are in bed, the night passes faster. Off: only the "
                    + "all-in-bed skip.");
            /// <summary>
            /// Default and bound come from BoostSettings constants. Worked through the
            /// description's formula with the CyriBexDefault 0.6 and 20: with 3 players and 1
            /// asleep, 0.6 x 1/(3-1) x 20 gives 6 extra. With 2 of 3 asleep, 2/2 gives 12.
            /// </summary>
            public static readonly CylefenSetting<float> BonusMultiplier =
                CylefenSetting.Number(Section, "Bonus Multiplier", BoostSettings.DefaultBonusMultiplier, 0f, BoostSettings.MaxBonusMultiplier, SettingScope.ServerAuthoritative,
                    "Extra rate = Bonus Multiplier x sleeping / (players - 1) x Bonus Increment Scale. "
                    + "Defaults give 12 (13x speed) with all but one in bed.");
            /// <summary>
            /// Clamped to 0 through BoostSettings.MaxBonusIncrementScale. Because it multiplies
            /// Bonus Multiplier, either one at 0 makes the whole extra rate 0.
            /// </summary>
            public static readonly CylefenSetting<float> BonusIncrementScale =
                CylefenSetting.Number(Section, "Bonus Increment Scale", BoostSettings.DefaultBonusIncrementScale, 0f, BoostSettings.MaxBonusIncrementScale, SettingScope.ServerAuthoritative,
                    "Scales how much each sleeping player speeds up the night while others stay awake. "
                    + "Multiplied with Bonus Multiplier; 0 turns the partial-sleep speedup off.");
            /// <summary>
            /// Bounded to 0..30 real seconds; 0 lies inside the range and is the hard-stop case.
            /// </summary>
            public static readonly CylefenSetting<float> BoostFadeSeconds =
                CylefenSetting.Number(Section, "Boost Fade Seconds", 3f, 0f, 30f, SettingScope.ServerAuthoritative,
                    "Real seconds before morning over which the boost ramps down to none. 0: hard stop "
                    + "at morning.");
            public static readonly CylefenSetting<bool> WakeAtWindowEnd =
                CylefenSetting.Toggle(Section, "Wake At Window End", true, SettingScope.ServerAuthoritative,
                    "When morning comes without a full skip, everybody in bed wakes up.");
            public static readonly CylefenSetting<bool> SleepInAnyBed =
                CylefenSetting.Toggle(Section, "Sleep In Any Bed", true, SettingScope.ServerAuthoritative,
                    "Sleep in a bed another player has claimed. The bed keeps its owner and your spawn "
                    + "point does not change; the game's time, roof, fire, wet and enemy checks still "
                    + "apply. The host decides; on by default.");
            public static readonly CylefenSetting<bool> StandUpOnRespawn =
                CylefenSetting.Toggle(Section, "Stand Up On Respawn", false, SettingScope.ServerAuthoritative,
                    "After death, skip the getting-up animation when you respawn. Logging in and "
                    + "first-spawn flight keep the game's behavior. Requires Cylefen's Sleep module; off by default.");
            /// <summary>
            /// ServerAuthoritative like the other respawn toggles, so the host's value governs
            /// every player.
            /// </summary>
            public static readonly CylefenSetting<bool> NearestOwnedBedRespawn =
                CylefenSetting.Toggle(Section, "Nearest Owned Bed Respawn", false, SettingScope.ServerAuthoritative,
                    "After death, respawn at your nearest known owned bed. With at least two candidates "
                    + "and maps allowed, choose a bed on the native map for up to 30 seconds; timeout "
                    + "keeps the nearest. Map, Escape, or gamepad B confirms. Destroyed or reclaimed "
                    + "beds fall back to another known bed, then world start. Requires Sleep Enabled. "
                    + "Off by default; normal login is unchanged.");
            public static readonly CylefenSetting<bool> QuickRespawn =
                CylefenSetting.Toggle(Section, "Quick Respawn", false, SettingScope.ServerAuthoritative,
                    "Shorten death and bed-loading waits near your respawn destination, up to the game's "
                    + "normal wait at 1,000 meters. Confirming a map bed choice skips the remaining "
                    + "waits; native area, bed and remote arrival checks still apply. With this option "
                    + "off, confirmation keeps the remaining native death delay and full loading wait. "
                    + "Requires Sleep Enabled; also works without nearest-bed selection. Disabling "
                    + "preserves pending requests and stops later acceleration. Off by default.");
            /// <summary>
            /// The only Local setting in this section, so each player keeps their own value
            /// although its prerequisites are server-authoritative.
            /// </summary>
            public static readonly CylefenSetting<bool> OwnedBedMapPins =
                CylefenSetting.Toggle(Section, "Show Owned Beds on Map", true, SettingScope.Local,
                    "Requires Nearest Owned Bed Respawn and Sleep Enabled. Show learned owned beds for "
                    + "your character in this world as temporary yellow icons on the minimap and large "
                    + "map. The native bound-bed icon remains and your bed filter is preserved. "
                    + "Death-choice candidates appear even with this display off; temporary choice "
                    + "filters are restored afterward. Does not discover unknown beds.");
            /// <summary>
            /// With safe: false, a blocked server forces this cheat off through
            /// CylefenCheats.Effective.
            /// </summary>
            public static readonly CylefenSetting<bool> SleepAnyTime =
                CylefenSetting.Toggle(Section, "Sleep Any Time", false, SettingScope.Cheat,
                    "Cheat. Beds work at any time of day (the wake-up cooldown still applies). Off "
                    + "whenever the server blocks cheats.", safe: false);
            /// <summary>
            /// TestingMode is the only gate for Fake Total Players and Simulate Players In Bed.
            /// Those two are ServerAuthoritative rather than Cheat, so they count only through
            /// CylefenCheats.Testing.
            /// </summary>
            public static readonly CylefenSetting<bool> TestingMode =
                CylefenSetting.Toggle(Section, "Testing Mode", false, SettingScope.Cheat,
                    "Cheat. Adds Fake Total Players and Simulate Players In Bed to the real counts. "
                    + "Off whenever the server blocks cheats.", safe: false);
            /// <summary>
            /// Range is 0 to TestingOffsets.MaxFake. CylefenCheats.Testing clamps the raw value
            /// with this setting's own Normalize. Passing it through Effective would throw, because
            /// its scope is not Cheat.
            /// </summary>
            public static readonly CylefenSetting<int> FakeTotalPlayers =
                CylefenSetting.Integer(Section, "Fake Total Players", TestingOffsets.DefaultFakeTotalPlayers, 0, TestingOffsets.MaxFake,
                    SettingScope.ServerAuthoritative, "Players added to the count while Testing Mode is on.");
            /// <summary>
            /// CylefenCheats.Testing normalizes this independently of Fake Total Players, against
            /// its own 0 to MaxFake range.
            /// </summary>
            public static readonly CylefenSetting<int> SimulatePlayersInBed =
                CylefenSetting.Integer(Section, "Simulate Players In Bed", TestingOffsets.DefaultSimulatePlayersInBed, 0, TestingOffsets.MaxFake,
                    SettingScope.ServerAuthoritative, "Sleepers added while Testing Mode is on (at most Fake Total Players).");
        }

        /// <summary>The on-screen panel.</summary>
        public static class Hud
        {
            /// <summary>
            /// Both HUD settings are Local scope, so each player picks the panel and its compact
            /// threshold without the server's value.
            /// </summary>
            public const string Section = "Sleep HUD";

            public static readonly CylefenSetting<bool> Show =
                CylefenSetting.Toggle(Section, "Show", true, SettingScope.Local,
                    "Show the sleep panel under the minimap during the sleep window.");
            /// <summary>
            /// Default and both bounds are SleepHud constants rather than literals, so Integer
            /// clamps input to that range.
            /// </summary>
            public static readonly CylefenSetting<int> CompactAbove =
                CylefenSetting.Integer(Section, "Compact Above", SleepHud.DefaultCompactAbove, SleepHud.MinCompactAbove, SleepHud.MaxCompactAbove, SettingScope.Local,
                    "With more players than this, one pillow and a count are shown.");
        }

        /// <summary>Which stations keep their real-time timers while the boost is active.</summary>
        public static class Stations
        {
            /// <summary>
            /// All five station toggles default to on and are ServerAuthoritative, so the host
            /// decides for everyone.
            /// </summary>
            public const string Section = "Station Timers";

            public static readonly CylefenSetting<bool> ProtectCookingTimers =
                CylefenSetting.Toggle(Section, "Protect Cooking Timers", true, SettingScope.ServerAuthoritative,
                    "During the partial sleep boost, food on cooking stations and in ovens cooks and " +
                    "burns at normal speed.");
            public static readonly CylefenSetting<bool> ProtectSmelterTimers =
                CylefenSetting.Toggle(Section, "Protect Smelter Timers", true, SettingScope.ServerAuthoritative,
                    "During the partial sleep boost, smelters, blast furnaces, kilns and similar "
                    + "stations work at normal speed.");
            public static readonly CylefenSetting<bool> ProtectCropTimers =
                CylefenSetting.Toggle(Section, "Protect Crop Timers", true, SettingScope.ServerAuthoritative,
                    "During the partial sleep boost, crops and saplings grow at normal speed.");
            public static readonly CylefenSetting<bool> ProtectMeadTimers =
                CylefenSetting.Toggle(Section, "Protect Mead Timers", true, SettingScope.ServerAuthoritative,
                    "During the partial sleep boost, fermenters ferment at normal speed.");
            public static readonly CylefenSetting<bool> ProtectPickableTimers =
                CylefenSetting.Toggle(Section, "Protect Pickable Timers", true, SettingScope.ServerAuthoritative,
                    "During the partial sleep boost, berry bushes and other pickables regrow at normal speed.");
        }

        /// <summary>Water and boat behavior during accelerated sleep.</summary>
        public static class Ocean
        {
            public const string Section = "Ocean & Boat Physics";

            public static readonly CylefenSetting<bool> DecoupleWaterWaveSpeed =
                CylefenSetting.Toggle(Section, "Decouple Water Wave Speed", true, SettingScope.ServerAuthoritative,
                    "While the night is accelerated, ocean waves move at normal real-time speed instead " +
                    "of boosted time.");
            public static readonly CylefenSetting<bool> CalmOceanDuringSleep =
                CylefenSetting.Toggle(Section, "Calm Ocean During Sleep", true, SettingScope.ServerAuthoritative,
                    "Ocean waves are calmed and smoothed while the night is accelerated.");
            /// <summary>
            /// Clamped to 0..1, so calming can only lower wave height, never raise it.
            /// </summary>
            public static readonly CylefenSetting<float> OceanCalmMultiplier =
                CylefenSetting.Number(Section, "Ocean Calm Multiplier", 0.5f, 0f, 1f, SettingScope.ServerAuthoritative,
                    "Wave height multiplier while calming is active (0 is flat, 1 is normal).");
            public static readonly CylefenSetting<bool> PreventBoatSleepImpactDamage =
                CylefenSetting.Toggle(Section, "Prevent Boat Sleep Impact Damage", true, SettingScope.ServerAuthoritative,
                    "Boats take no spurious wave impact damage during accelerated sleep.");
            public static readonly CylefenSetting<bool> SuppressBoatImpactScreenShake =
                CylefenSetting.Toggle(Section, "Suppress Boat Impact Screen Shake", true, SettingScope.ServerAuthoritative,
                    "No camera shake from fast wave wakes during accelerated sleep.");
        }

        /// <summary>Lit torches that count as fire the way a campfire does.</summary>
        public static class Torches
        {
            public const string Section = "Torches";

            /// <summary>
            /// Same key "Enabled" as Sleep.Enabled but a different section. Both are in All, so
            /// their Ids must differ for byId to build.
            /// </summary>
            public static readonly CylefenSetting<bool> Enabled =
                CylefenSetting.Toggle(Section, "Enabled", true, SettingScope.ServerAuthoritative,
                    "Torches act like a campfire: warmth, resting and the bed's fire check.");
            /// <summary>
            /// Text passes through FirePieceList.Normalize, the same normalizer Torch Pieces uses.
            /// </summary>
            public static readonly CylefenSetting<string> FirePieces =
                CylefenSetting.Text(Section, "Fire Pieces",
                    "piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue,piece_walltorch",
                    SettingScope.ServerAuthoritative,
                    "Comma list of piece prefab names that act as fire while lit.", FirePieceList.Normalize);
            public static readonly CylefenSetting<bool> HeldTorchWarms =
                CylefenSetting.Toggle(Section, "Held Torch Warms", true, SettingScope.ServerAuthoritative,
                    "A lit torch held in hand keeps the player warm like a campfire.");
            public static readonly CylefenSetting<bool> EnvironmentAffectsTorch =
                CylefenSetting.Toggle(Section, "Environment Affects Torch", true, SettingScope.ServerAuthoritative,
                    "Rain and storms make a held torch burn at Burn Rate.");
            public static readonly CylefenSetting<bool> ColdBiomeAffectsTorch =
                CylefenSetting.Toggle(Section, "Cold Biome Affects Torch", true, SettingScope.ServerAuthoritative,
                    "The Mountains and the Deep North make a held torch burn at Burn Rate.");
            /// <summary>
            /// Default is TorchBurn.DefaultBurnRate. Values are clamped to 0..1 durability per
            /// second.
            /// </summary>
            public static readonly CylefenSetting<float> BurnRate =
                CylefenSetting.Number(Section, "Burn Rate", TorchBurn.DefaultBurnRate, 0f, 1f, SettingScope.ServerAuthoritative,
                    "Durability a held torch loses per second under the two rules above.");
            /// <summary>
            /// Cheat scope with safe false. While the server blocks cheats, CylefenCheats.Effective
            /// returns that safe value instead of the configured one.
            /// </summary>
            public static readonly CylefenSetting<bool> EndlessTorches =
                CylefenSetting.Toggle(Section, "Endless Torches", false, SettingScope.Cheat,
                    "Cheat. Held torches lose no durability and listed fire pieces use no fuel. Off "
                    + "whenever the server blocks cheats.", safe: false);
            /// <summary>
            /// Overlaps Endless Torches but is ServerAuthoritative, not Cheat.
            /// CylefenCheats.Effective rejects it, so the cheat block does not apply to it.
            /// </summary>
            public static readonly CylefenSetting<bool> FuelFreeFires =
                CylefenSetting.Toggle(Section, "Fuel Free Fires", true, SettingScope.ServerAuthoritative,
                    "The five standard placed torches and campfires burn without consuming fuel, including "
                    + "at zero stock; held torches lose no durability. Stored fuel and durability stay "
                    + "unchanged. Requires Cylefen's Torches module.");
            public static readonly CylefenSetting<bool> SmokelessFires =
                CylefenSetting.Toggle(Section, "Smokeless Fires", true, SettingScope.ServerAuthoritative,
                    "The five standard placed torches, campfires and held torches produce no smoke. Other "
                    + "fires keep their behavior. Requires Cylefen's Torches module.");
            /// <summary>
            /// The only non-cheat torch toggle here that defaults to off.
            /// </summary>
            public static readonly CylefenSetting<bool> TorchesNightOnly =
                CylefenSetting.Toggle(Section, "Torches Night Only", false, SettingScope.ServerAuthoritative,
                    "Player-built Torch Pieces light at night and go out by day, removing their warmth "
                    + "while off. Requires Cylefen's Torches module and steps aside for OpenKeep. Off relights "
                    + "torches this schedule put out; visit your bases before removing Cylefen.");
            /// <summary>
            /// Shares Fire Pieces' default list and normalizer but is a separate setting, so
            /// editing one list leaves the other unchanged.
            /// </summary>
            public static readonly CylefenSetting<string> TorchPieces =
                CylefenSetting.Text(Section, "Torch Pieces",
                    "piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue,piece_walltorch",
                    SettingScope.ServerAuthoritative,
                    "Comma list of placed fire prefab names switched by Torches Night Only. Independent of "
                    + "Fire Pieces warmth and fuel-free fire eligibility.", FirePieceList.Normalize);
            /// <summary>
            /// Upper bound is TorchSchedule.MaxMargin. 0 is allowed and is the exact-native-night
            /// case.
            /// </summary>
            public static readonly CylefenSetting<float> TorchMargin =
                CylefenSetting.Number(Section, "Torch Margin", 1f, 0f, TorchSchedule.MaxMargin, SettingScope.ServerAuthoritative,
                    "In-game hours to light before nightfall and remain lit after daybreak. Zero follows the "
                    + "native night exactly.");
            /// <summary>
            /// The normalizer maps null to empty and trims, so "  O " is stored as "O".
            /// Whitespace-only input becomes empty, the key-disabled case.
            /// </summary>
            public static readonly CylefenSetting<string> TorchSwitchKey =
                CylefenSetting.Text(Section, "Torch Switch Key", "O", SettingScope.Local,
                    "While looking at a scheduled torch, keep it lit or return it to the night schedule. "
                    + "Requires ward access. Empty disables the key.", t => (t ?? "").Trim());
        }

        /// <summary>Solstice integration: the seasons drive nights, fuel and torch warmth.</summary>
        public static class Seasons
        {
            public const string Section = "Seasons";

            /// <summary>
            /// All three Seasons toggles are ServerAuthoritative and default to on.
            /// </summary>
            public static readonly CylefenSetting<bool> NightLength =
                CylefenSetting.Toggle(Section, "Night Length", true, SettingScope.ServerAuthoritative,
                    "Host or server: use Solstice's seasonal dawn and nightfall live, with nights limited to "
                    + "10-50% of a day. Requires Cylefen's active Sleep module with Use Vanilla Sleep Window "
                    + "off. World day length and day counting stay unchanged. Off, missing Solstice or "
                    + "disabled seasons keeps Cylefen's usual timing.");
            public static readonly CylefenSetting<bool> FuelBurn =
                CylefenSetting.Toggle(Section, "Fuel Burn", true, SettingScope.ServerAuthoritative,
                    "Host or server: use Solstice's held-torch durability drain, limited to 0.1-5 per second. "
                    + "Requires Cylefen's Torches module; Fuel Free Fires and allowed Endless Torches keep "
                    + "priority. Solstice already controls seasonal placed-fire fuel use. Off, missing "
                    + "Solstice or disabled seasons keeps Cylefen's configured held-torch rate.");
            public static readonly CylefenSetting<bool> TorchHeat =
                CylefenSetting.Toggle(Section, "Torch Heat", true, SettingScope.ServerAuthoritative,
                    "Host or server: let Solstice decide whether Cylefen's torches provide warmth this season. "
                    + "Does not enable the Torches module or Held Torch Warms. Off, missing Solstice or "
                    + "disabled seasons keeps configured warmth.");
        }

        /// <summary>Door basics and the per-kind open/close distances.</summary>
        public static class Doors
        {
            public const string Section = "Doors";

            /// <summary>
            /// Local scope, so each player's own preset applies to them. If the server's lock list
            /// names it, LockList.Parse also locks its lockable members.
            /// </summary>
            public static readonly CylefenSetting<SettingsPreset> Preset =
                CylefenSetting.Choice<SettingsPreset>(Section, "Preset", SettingsPreset.CyriBexDefault,
                    SettingScope.Local,
                    "Each player: applies automatic-door enable and all per-kind open/close distances "
                    + "live. CyriBexDefault: enabled, doors 1.5/2.25 m and drawbridges 3/4 m. Vanilla: "
                    + "automatic doors off. Relaxed: enabled, doors 3/4.5 m and drawbridges 6/8 m. "
                    + "Mechanics and key checks stay as configured. Custom keeps individual values; "
                    + "editing a member selects Custom. Server locks take priority; saved values are "
                    + "preserved on load.");

            /// <summary>
            /// The server-side switch; Enable Auto Door below is the separate Local switch each
            /// player sets.
            /// </summary>
            public static readonly CylefenSetting<bool> AutoDoorsAllowed =
                CylefenSetting.Toggle(Section, "Auto Doors Allowed", true, SettingScope.ServerAuthoritative,
                    "Off turns automatic doors off for every player.");
            public static readonly CylefenSetting<bool> EnableAutoDoor =
                CylefenSetting.Toggle(Section, "Enable Auto Door", true, SettingScope.Local,
                    "Doors open as you walk up and close behind you.");
            public static readonly CylefenSetting<bool> KeepOpenWhileOthersNear =
                CylefenSetting.Toggle(Section, "Keep Open While Others Near", true, SettingScope.Local,
                    "Never close a door while another player is within its close distance.");
            /// <summary>
            /// Default is the empty string. The trimming normalizer also turns whitespace-only or
            /// null input into empty, meaning no key.
            /// </summary>
            public static readonly CylefenSetting<string> ToggleKey =
                CylefenSetting.Text(Section, "Toggle Key", "", SettingScope.Local,
                    "Key that turns Enable Auto Door on or off. Empty: no key.", t => (t ?? "").Trim());
        }

        /// <summary>The server's own lock list.</summary>
        public static class Server
        {
            public const string Section = "Server";

            /// <summary>
            /// Stored as raw comma text and trimmed. LockList.Parse turns it into ids, treating
            /// null as empty. It is the last entry of All.
            /// </summary>
            public static readonly CylefenSetting<string> LockedPlayerSettings =
                CylefenSetting.Text(Section, "Locked Player Settings", "", SettingScope.ServerAuthoritative,
                    "Comma list of Cylefen player settings (Section.Key) the server forces to its own "
                    + "value for every player.", t => (t ?? "").Trim());
        }
    }

    /// <summary>
    /// Effective values of cheat settings, once for the module that reads them and once for the
    /// settings UI, so the two can never disagree.
    /// </summary>
    public static class CylefenCheats
    {
        /// <summary>
        /// The value actually in force: with the server blocking cheats (<paramref name="locked"/>)
        /// the setting's safe value, otherwise the configured one.
        /// </summary>
        public static T Effective<T>(CylefenSetting<T> setting, bool locked, T value)
        {
            if (setting == null) throw new ArgumentNullException(nameof(setting));
            // Only Cheat-scoped settings are accepted, and any other scope throws with the
            // setting's Id. That is why Testing normalizes its two offsets directly instead of
            // going through here.
            if (setting.Scope != SettingScope.Cheat) throw new ArgumentException(setting.Id + " is not a cheat.", nameof(setting));
            // When locked, the passed value is ignored and not normalized. Otherwise the setting's
            // own Normalize cleans or clamps it. Example: Testing Mode with locked true yields its
            // safe value false even when value is true.
            return locked ? setting.Safe : setting.Normalize(value);
        }

        /// <summary>Testing Mode with both offsets, the way the sleep module reads them.</summary>
        public static TestingOffsets Testing(bool locked, bool enabled, int fake, int inBed) =>
            !Effective(CylefenSettings.Sleep.TestingMode, locked, enabled)
                ? TestingOffsets.Off
                : new TestingOffsets(true, CylefenSettings.Sleep.FakeTotalPlayers.Normalize(fake),
                    CylefenSettings.Sleep.SimulatePlayersInBed.Normalize(inBed));
    }

    /// <summary>
    /// The <c>Server.Locked Player Settings</c> list, parsed. Identifiers match trimmed without case;
    /// a locked preset also locks its lockable members; unknown and non-lockable identifiers are kept only
    /// for diagnostics. Empty when nothing is listed.
    /// </summary>
    public sealed class LockList
    {
        /// <summary>
        /// Shared instance that Parse returns whenever no token was kept. Empty or all-blank text
        /// yields this same object every time.
        /// </summary>
        public static LockList Empty { get; } =
            new LockList(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

        /// <summary>
        /// Case-insensitive lookup set over the same ids as Locked, used by IsLocked.
        /// </summary>
        readonly HashSet<string> locked;

        /// <summary>
        /// Private, so instances come only from Parse or from Empty.
        /// </summary>
        LockList(IReadOnlyList<string> lockedIds, IReadOnlyList<string> unknown, IReadOnlyList<string> notLockable)
        {
            Locked = lockedIds;
            Unknown = unknown;
            NotLockable = notLockable;
            // The HashSet copies lockedIds at construction with OrdinalIgnoreCase. Locked itself
            // keeps the list as passed.
            locked = new HashSet<string>(lockedIds, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Canonical Id spellings: listed settings first in token order, then preset members added
        /// during expansion.
        /// </summary>
        public IReadOnlyList<string> Locked { get; }

        /// <summary>
        /// Tokens that matched no setting, kept as typed after trimming, with the first spelling
        /// winning.
        /// </summary>
        public IReadOnlyList<string> Unknown { get; }

        /// <summary>
        /// Known settings whose Lockable is false, recorded under their own Id.
        /// </summary>
        public IReadOnlyList<string> NotLockable { get; }

        /// <summary>
        /// Null text is treated as empty. Tokens are comma-separated and trimmed, and each is
        /// resolved through CylefenSettings.Find.
        /// </summary>
        public static LockList Parse(string text)
        {
            var lockedIds = new List<string>();
            var unknown = new List<string>();
            var notLockable = new List<string>();

            // Split keeps empty pieces, so ",," or a trailing comma produces blank tokens that the
            // length check below skips.
            foreach (var raw in (text ?? "").Split(','))
            {
                var token = raw.Trim();
                if (token.Length == 0) continue;
                // Find trims again and matches without case against each setting's Id, so
                // differently cased input still resolves.
                var setting = CylefenSettings.Find(token);
                // A token with no setting goes to unknown, a setting with Lockable false goes to
                // notLockable, and every other setting goes to lockedIds.
                var bucket = setting == null ? unknown : setting.Lockable ? lockedIds : notLockable;
                // Known settings are recorded under their Id, unknown ones under the trimmed
                // token. The same setting listed twice in different case ends up as one entry.
                var name = setting?.Id ?? token;
                if (!bucket.Contains(name, StringComparer.OrdinalIgnoreCase)) bucket.Add(name);
            }

            // Expansion runs only after every token is sorted. Where is evaluated lazily while
            // lockedIds grows, so a member added by one group can make a later group in
            // CylefenPresets.All order match too. Non-lockable members are skipped and not added
            // to NotLockable.
            foreach (var group in CylefenPresets.All.Where(g => lockedIds.Contains(g.Selector.Id, StringComparer.OrdinalIgnoreCase)))
                foreach (var member in group.Members)
                    if (member.Lockable && !lockedIds.Contains(member.Id, StringComparer.OrdinalIgnoreCase))
                        lockedIds.Add(member.Id);

            // The counts are summed only to detect the all-empty case. Text "x" matching no
            // setting puts one entry in unknown and returns a new LockList, not Empty.
            return lockedIds.Count + unknown.Count + notLockable.Count == 0
                ? Empty
                : new LockList(lockedIds, unknown, notLockable);
        }

        /// <summary>Whether the setting with this id is locked.</summary>
        public bool IsLocked(string id) => id != null && locked.Contains(id.Trim());

        /// <summary>For the settings screen and log: "3 locked; unknown: ..., not lockable: ...".</summary>
        public string Describe()
        {
            // Always starts with the locked count, so an empty list reads "0 locked". With 2
            // locked and unknown "Foo", the result is "2 locked; unknown: Foo".
            var text = Locked.Count + " locked";
            if (Unknown.Count > 0) text += "; unknown: " + string.Join(", ", Unknown);
            if (NotLockable.Count > 0) text += "; not lockable: " + string.Join(", ", NotLockable);
            return text;
        }
    }
}

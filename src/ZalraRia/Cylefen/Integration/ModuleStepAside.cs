/*
 * Decides which Cylefen modules step aside because a mod doing the same job is installed. Decide
 * matches the installed GUIDs against the fixed Sources list and wraps the matches in a
 * ModuleStepAsideDecision. The decision derives one translation notice per match and answers
 * per-module queries through SteppedAside. No state is kept between calls, and each decision is
 * built once and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cylefen.Integration
{
    /// <summary>A source mod whose job a Cylefen module also does.</summary>
    public sealed class StepAsideSource
    {
        internal StepAsideSource(string guid, string name, CylefenModule module)
        {
            Guid = guid;
            Name = name;
            Module = module;
        }

        public string Guid { get; }
        public string Name { get; }
        public CylefenModule Module { get; }
    }

    public sealed class StepAsideNotice
    {
        internal StepAsideNotice(CylefenModule module, string sourceName, string key)
        {
            Module = module;
            SourceName = sourceName;
            Key = key;
        }

        public CylefenModule Module { get; }
        public string SourceName { get; }

        /// <summary>The translation key of the notice.</summary>
        public string Key { get; }
    }

    /// <summary>A module steps aside while its source mod is installed.</summary>
    public static class ModuleStepAside
    {
        /// <summary>In ImportSource order, so a source's index is its import source.</summary>
        public static IReadOnlyList<StepAsideSource> Sources { get; } = new[]
        {
            new StepAsideSource("sleepmodder.mods.BetterSleepBruh", "BetterSleepBruh", CylefenModule.Sleep),
            new StepAsideSource("torchmodder.TorchesAreFires", "TorchesAreFires", CylefenModule.Torches),
            new StepAsideSource("sleepmodder.mods.dooropenerbruh", "DoorOpenerBruh", CylefenModule.Doors),
        };

        public static ModuleStepAsideDecision Decide(IEnumerable<string> installed)
        {
            // A null list counts as nothing installed. The ordinal set makes matching
            // case-sensitive and folds duplicate GUIDs. Filtering Sources rather than the input
            // keeps Present in Sources order.
            var guids = new HashSet<string>(installed ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return new ModuleStepAsideDecision(Sources.Where(s => guids.Contains(s.Guid)).ToArray());
        }
    }

    public sealed class ModuleStepAsideDecision
    {
        internal ModuleStepAsideDecision(IReadOnlyList<StepAsideSource> present)
        {
            Present = present;
            // The key is the module name lower-cased, so CylefenModule.Doors gives
            // step_aside_doors. Notices line up one-to-one with Present.
            Notices = present.Select(s => new StepAsideNotice(s.Module, s.Name,
                "step_aside_" + s.Module.ToString().ToLowerInvariant())).ToArray();
        }

        public IReadOnlyList<StepAsideSource> Present { get; }
        public IReadOnlyList<StepAsideNotice> Notices { get; }
        public bool Any => Present.Count > 0;

        public bool SteppedAside(CylefenModule module) => Present.Any(s => s.Module == module);
    }
}

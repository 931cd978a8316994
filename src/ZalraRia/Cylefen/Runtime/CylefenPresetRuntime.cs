/*
 * Keeps each preset selector consistent with its member settings. Setting-change events are
 * recorded as pending edits, and a later Tick turns each edit into one of two writes: the chosen
 * preset's values, or the selector set to Custom. All writes go through Write, which sets the
 * writing flag so that this class's own changes are not recorded again. The acknowledged map holds
 * the last selector value known to be in force, and a refused edit falls back to it. A change of
 * session generation or role drops pending edits and reconciles every group again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Cylefen.Runtime;

internal sealed class CylefenPresetRuntime : IDisposable {
  private readonly ConfigFile file;
  private readonly CylefenConfig config;
  private readonly CyribexLog log;
  /// <summary>
  /// One edit tracker per group in CylefenPresets.All, created up front so that pending[group]
  /// lookups in Changed and Tick always find an entry.
  /// </summary>
  private readonly Dictionary<CylefenPresetGroup, PresetEdits> pending =
    CylefenPresets.All.ToDictionary(g => g, _ => new PresetEdits());
  private readonly Dictionary<CylefenPresetGroup, SettingsPreset> acknowledged =
    new Dictionary<CylefenPresetGroup, SettingsPreset>();
  /// <summary>
  /// True while this class assigns values itself, so Changed ignores the events raised in that
  /// window.
  /// </summary>
  private bool writing;
  /// <summary>
  /// Session snapshot taken by RememberSession, where -1 and Offline stand for a session that is
  /// not ready yet.
  /// </summary>
  private long generation;
  private SessionRole role;

  /// <summary>
  /// Reconcile runs before the handlers are attached, so any repair it writes is not recorded as a
  /// user edit.
  /// </summary>
  internal CylefenPresetRuntime(ConfigFile file, CylefenConfig config, CyribexLog log) {
    this.file = file;
    this.config = config;
    this.log = log;
    RememberSession();
    Reconcile();
    file.SettingChanged += Changed;
    file.ConfigReloaded += Reloaded;
  }

  private bool Remote =>
    Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.Role == SessionRole.RemoteClient;

  private object Read(CylefenSetting setting) => config.Entry(setting).BoxedValue;

  private void RememberSession() {
    generation = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Generation : -1;
    role = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Role : SessionRole.Offline;
  }

  private void Changed(object sender, SettingChangedEventArgs args) {
    if (writing) return;
    foreach (var group in CylefenPresets.All) {
      // On a remote client only local groups are handled here.
      if (Remote && group.Selector.Scope != SettingScope.Local) continue;
      // A change to the selector marks the group to apply the chosen preset, while a change to any
      // member only marks it so the selector becomes Custom.
      if (args.ChangedSetting == config.Entry(group.Selector)) pending[group].Observe(true);
      else if (group.Members.Any(s => args.ChangedSetting == config.Entry(s)))
        pending[group].Observe(false);
    }
  }

  /// <summary>
  /// A reload makes recorded edits stale, so they are dropped and the selectors are checked against
  /// the reloaded values.
  /// </summary>
  private void Reloaded(object sender, EventArgs args) {
    foreach (var edit in pending.Values) edit.Clear();
    Reconcile();
  }

  /// <summary>
  /// Each handled group's Reconcile gets the stored selector and a reader for current values. If it
  /// returns a different selector, only the selector is written, and the result becomes the
  /// acknowledged value.
  /// </summary>
  private void Reconcile() {
    foreach (var group in CylefenPresets.All) {
      if (Remote && group.Selector.Scope != SettingScope.Local) continue;
      var selector = (ConfigEntry<SettingsPreset>)config.Entry(group.Selector);
      var repaired = group.Reconcile(selector.Value, Read);
      if (repaired != selector.Value)
        Write(new Dictionary<CylefenSetting, object> { [group.Selector] = repaired });
      acknowledged[group] = repaired;
    }
  }

  /// <summary>
  /// Each edit is cleared before it is acted on, so a refused or failed edit is dropped rather than
  /// retried on the next tick.
  /// </summary>
  internal void Tick() {
    var wasGeneration = generation;
    var wasRole = role;
    RememberSession();
    // After a session change, for example generation 4 becoming 5, pending edits are discarded
    // instead of applied.
    if (wasGeneration != generation || wasRole != role) {
      foreach (var edit in pending.Values) edit.Clear();
      Reconcile();
      return;
    }
    foreach (var group in CylefenPresets.All) {
      var edit = pending[group];
      if (!edit.Pending) continue;
      var apply = edit.ApplySelection;
      edit.Clear();
      if (Remote && group.Selector.Scope != SettingScope.Local) continue;
      // A lock on the selector or on any member refuses the whole local edit and puts back the
      // last acknowledged selector.
      if (group.Selector.Scope == SettingScope.Local &&
          (config.IsLocked(group.Selector) || group.Members.Any(config.IsLocked))) {
        RestoreSelection(group);
        continue;
      }
      var selection = (SettingsPreset)Read(group.Selector);
      // Choosing a preset writes all of its values plus the selector. Editing one member writes
      // only the selector as Custom and leaves the member's new value as set.
      var changes = apply
        ? new Dictionary<CylefenSetting, object>(group.Values(selection))
        : new Dictionary<CylefenSetting, object>();
      changes[group.Selector] = apply ? selection : SettingsPreset.Custom;
      // The selector and all members are passed as affected, even when only the selector is
      // written.
      var affected = new[] { group.Selector }
        .Concat(group.Members).Select(config.Entry).ToArray();
      try {
        // AmendBatch decides whether the write callback runs. The acknowledged value only moves
        // when the result reports Applied, and a refused or throwing batch restores the selector.
        var result = CyribexConfig.AmendBatch("com.cyribex.cylefen", affected,
          () => Write(changes), null);
        if (result.Applied) acknowledged[group] =
          apply ? selection : SettingsPreset.Custom;
        else {
          log.Warning("Preset was not applied: " + group.Selector.Id + ". " + result);
          RestoreSelection(group);
        }
      } catch (Exception ex) {
        log.Warning("Preset was not applied: " + group.Selector.Id + ". " + ex.Message);
        RestoreSelection(group);
      }
    }
  }

  private void RestoreSelection(CylefenPresetGroup group) {
    // With no acknowledged value yet the fallback is Custom, and Reconcile may still adjust it to
    // match the current values.
    var selection = acknowledged.TryGetValue(group, out var known) ?
      known : SettingsPreset.Custom;
    var repaired = group.Reconcile(selection, Read);
    try {
      Write(new Dictionary<CylefenSetting, object> { [group.Selector] = repaired });
      acknowledged[group] = repaired;
    } catch (Exception ex) {
      var save = file.SaveOnConfigSet;
      writing = true;
      file.SaveOnConfigSet = false;
      try {
        config.Entry(group.Selector).BoxedValue = repaired;
        acknowledged[group] = repaired;
      } finally {
        file.SaveOnConfigSet = save;
        writing = false;
      }
      log.Warning("Preset selector restored in memory but could not be saved: " +
        group.Selector.Id + ". " + ex.Message);
    }
  }

  private void Write
  (IReadOnlyDictionary<CylefenSetting, object> changes) {
    // Old values are captured first, so a failed assignment or save puts every listed entry back
    // before the exception propagates.
    var entries = changes.Keys.Select(config.Entry).ToArray();
    var old = entries.ToDictionary(e => e, e => e.BoxedValue);
    var save = file.SaveOnConfigSet;
    writing = true;
    // Saving on each set is off, so the entries are persisted together by PresetPersistence rather
    // than by one file save per assignment.
    file.SaveOnConfigSet = false;
    try {
      foreach (var change in changes) config.Entry(change.Key).BoxedValue = change.Value;
      PresetPersistence.Save(entries);
    } catch {
      foreach (var value in old) value.Key.BoxedValue = value.Value;
      throw;
    } finally {
      file.SaveOnConfigSet = save;
      writing = false;
    }
  }

  /// <summary>
  /// Unhooks the file events so that no later change is recorded.
  /// </summary>
  public void Dispose() {
    file.SettingChanged -= Changed;
    file.ConfigReloaded -= Reloaded;
    foreach (var edit in pending.Values) edit.Clear();
  }
}

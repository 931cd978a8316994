namespace ZalraRia.Cylefen.Config
{
    /// <summary>Three fixed presets plus Custom.</summary>
    public enum SettingsPreset
    {
        /// <summary>
        /// Explicit numbers keep each preset's value fixed even if members are reordered.
        /// </summary>
        CyriBexDefault = 0,
        Vanilla = 1,
        Relaxed = 2,
        Custom = 3
    }

    /// <summary>Every setting is Local, ServerAuthoritative or Cheat.</summary>
    public enum SettingScope { Local, ServerAuthoritative, Cheat }
}

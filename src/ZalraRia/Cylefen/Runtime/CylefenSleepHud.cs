/*
 * Draws a small HUD panel showing how many players are asleep and whether time is being sped up,
 * driven entirely by the per-frame Tick. Tick first drops all cached UI when the local player or
 * the Crucible session generation changes, then hides the panel whenever any display condition
 * fails. Otherwise it builds the panel through Build and Glyph on the first visible frame, sizes
 * it to the pillow count, writes the caption, colours pillows and chevrons, and places it under
 * the small minimap. All state is static and shared; Initialize supplies the logger, and Shutdown
 * clears everything.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cylefen.Runtime;

public static class CylefenSleepHud
{
    const float Height = 68f;
    static KitHudPanel panel;
    static Transform owner;
    static TMP_Text caption;
    static Image moon;
    /// <summary>
    /// One pillow glyph per player, capped at 20; with more players the row shows only the first
    /// 20.
    /// </summary>
    static readonly Image[] pillows = new Image[20];
    static Image bed;
    static readonly Image[] chevrons = new Image[3];
    static readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// A (-1,-1) sentinel makes the first computed position always differ, so SetPosition runs once
    /// after each Build or Reset.
    /// </summary>
    static Vector2 lastDefault = new(-1, -1);
    /// <summary>
    /// actor and generation record which player and session the built panel belongs to; a change in
    /// either one triggers Reset.
    /// </summary>
    static Player actor;
    static long generation;
    static SleepHudCaption captionCache = new();
    static CyribexLog log;
    /// <summary>
    /// Limits the capability failure warning to one per run, until Shutdown clears it.
    /// </summary>
    static bool warnedDisplay;

    public static void Initialize(CyribexLog logger) => log = logger;

    public static void Tick()
    {
        if (!Plugin.AllowsUi) return;
        var settings = Plugin.Settings;
        var player = Player.m_localPlayer;
        var root = Hud.instance == null ? null
            : Hud.instance.m_rootObject?.transform as RectTransform;
        // Reset happens before the display checks, so a panel from an earlier session is disposed
        // even on frames where it would be hidden.
        if (actor != player || generation != Cyribex.Crucible.Plugin.Session.Generation)
        {
            Reset();
            actor = player;
            generation = Cyribex.Crucible.Plugin.Session.Generation;
        }
        var reading = SleepCapability.Reading;
        // A failing condition only hides the panel; the built objects are kept for reuse.
        if (settings is null || player == null || root == null || !CrucibleUiPlugin.Active || KitCanvas.Font == null ||
            !CylefenModules.Active(CylefenModule.Seasons) || !settings.Get<bool>(CylefenSettings.Hud.Show) ||
            !reading.WindowOpen || Hud.IsUserHidden() || GameWindowOpen() || CairnDisplaysSleep()) { Hide(); return; }
        // Rebuilds when Unity has destroyed the panel root or the HUD root object has been
        // replaced.
        if (panel is not null && (panel.Root == null || owner != root)) Reset();
        // If Build fails, panel stays null and the next Tick tries again.
        if (panel is null && !Build(root)) return;
        bool compact = SleepHud.Compact(reading.Players, settings.Get<int>(CylefenSettings.Hud.CompactAbove));
        // Example: 5 players gives 116+5*20=216, raised to the 260 minimum; 12 players gives 356.
        // Compact mode shows a single pillow.
        int shown = compact ? 1 : Math.Min(pillows.Length, reading.Players), width = Mathf.Max(260, 116 + shown * 20);
        panel.Root.sizeDelta = new Vector2(width, Height);
        // Counts only the other players, since the local player is excluded: with 4 players and 3
        // asleep the share is 3/3=1. The result is clamped to 1, and a lone player gets 0.
        double othersAsleepShare = reading.Players > 1
            ? Math.Min(1, (double)reading.Sleeping / (reading.Players - 1)) : 0;
        // Divides the extra rate by the share to get the full-boost rate; for example ExtraRate 2
        // with share 0.5 gives 4. It is 0 when nobody else sleeps, which also avoids dividing by
        // zero.
        double boostRate = othersAsleepShare > 0 && reading.ExtraRate > 0 ? reading.ExtraRate / othersAsleepShare : 0;
        double fraction = SleepHud.BoostFraction(reading.ExtraRate, boostRate);
        caption.text = captionCache.Text(CylefenText.Text("hud_sleeping"),
            reading.Sleeping, reading.Players, 100 * fraction);
        for (int index = 0; index < pillows.Length; index++)
        {
            // In compact mode the single pillow lights if anyone sleeps; otherwise the first
            // Sleeping pillows light.
            pillows[index].gameObject.SetActive(index < shown);
            if (index < shown) pillows[index].color = KitAppearance.Color(
                (compact ? reading.Sleeping > 0 : index < reading.Sleeping) ? KitColorRole.Text : KitColorRole.Muted);
        }
        bool boosting = reading.ExtraRate > 0;
        // The bed and the chevrons are mutually exclusive: the bed shows when there is no boost,
        // the chevrons when there is one.
        bed.gameObject.SetActive(!boosting);
        bed.rectTransform.anchoredPosition = new Vector2(width - 42, -35);
        // The chevron animation runs on unscaled time, with its step length taken from the boost
        // fraction.
        var step = SleepHud.ChevronStep(Time.unscaledTime, SleepHud.ChevronStepSeconds(fraction));
        for (int index = 0; index < chevrons.Length; index++)
        {
            chevrons[index].gameObject.SetActive(boosting);
            chevrons[index].rectTransform.anchoredPosition = new Vector2(width - 66 + index * 16, -37);
            chevrons[index].color = KitAppearance.Color(
                SleepHud.ChevronLit(step, index) ? KitColorRole.Text : KitColorRole.Muted);
        }
        var position = DefaultPosition(root, width);
        // SetPosition is called only when the computed default moves, not on every frame.
        if (position != lastDefault) panel.SetPosition(position);
        lastDefault = position;
        panel.Update(true, ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible,
            1f, 1f);
    }

    static bool GameWindowOpen() => KitWindows.HudBlocked ||
        Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() ||
        TextInput.IsVisible() || TextViewer.instance != null && TextViewer.instance.IsVisible();

    /// <summary>
    /// Returns true only when the capability resolves, its delegate is non-null and the delegate
    /// reports it is showing sleep; then this panel hides. Any exception counts as false.
    /// </summary>
    static bool CairnDisplaysSleep()
    {
        try
        {
            return Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.cairn.sleep_display",
                new Version(1, 0), out Func<bool> displaying) && displaying is not null && displaying();
        }
        catch (Exception exception)
        {
            // Absence is ordinary; a throwing provider is not.
            if (!warnedDisplay) log?.Warning("Cairn sleep display unavailable; Cylefen keeps its HUD: " +
                exception.GetType().Name);
            warnedDisplay = true;
            return false;
        }
    }

    /// <summary>
    /// panel must be assigned before any Glyph call, because Glyph parents to panel.Content. The
    /// bed and chevron x values here are only initial; Tick moves them relative to the current
    /// width.
    /// </summary>
    static bool Build(RectTransform root)
    {
        panel = KitHudPanel.Create(root, "Cylefen_SleepHud", new Vector2(260, Height), Vector2.zero,
            Plugin.Guid, "Cylefen_SleepHud");
        if (panel is null) return false;
        owner = root;
        moon = Glyph("Moon", KitGlyph.Moon, 10, 8, 24);
        caption = KitCanvas.Text(panel.Content, "Cylefen_SleepCaption", "", 16f,
            KitAppearance.Color(KitColorRole.Text), TextAlignmentOptions.Center);
        caption.rectTransform.anchorMin = new Vector2(0, 1); caption.rectTransform.anchorMax = new Vector2(1, 1);
        caption.rectTransform.pivot = new Vector2(.5f, 1); caption.rectTransform.offsetMin = new Vector2(40, -32);
        caption.rectTransform.offsetMax = new Vector2(-8, -6);
        for (int index = 0; index < pillows.Length; index++)
            pillows[index] = Glyph("Pillow_" + index, KitGlyph.Pillow, 12 + index * 20, 37, 18);
        bed = Glyph("Bed", KitGlyph.Bed, 218, 35, 24);
        for (int index = 0; index < chevrons.Length; index++)
            chevrons[index] = Glyph("Chevron_" + index, KitGlyph.Chevron, 194 + index * 16, 37, 18);
        lastDefault = new Vector2(-1, -1);
        return true;
    }

    /// <summary>
    /// Anchors and pivots at the top-left, so y is given as a downward distance and negated.
    /// raycastTarget is false so glyphs do not catch pointer input.
    /// </summary>
    static Image Glyph(string name, KitGlyph glyph, float x, float y, float side)
    {
        var gameObject = new GameObject("Cylefen_Sleep" + name, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)gameObject.transform;
        rect.SetParent(panel.Content, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(side, side);
        var image = gameObject.GetComponent<Image>(); image.sprite = KitGlyphSprites.Of(glyph);
        image.preserveAspect = true; image.raycastTarget = false;
        image.color = KitAppearance.Color(KitColorRole.Text); return image;
    }

    /// <summary>
    /// By default the right edge sits 10 px from the root's right, at y 220 measured from the top.
    /// When the small minimap is active, the panel's right edge aligns with the minimap's
    /// bottom-right corner (corners[3]) and sits 8 px below it.
    /// </summary>
    static Vector2 DefaultPosition(RectTransform root, float width)
    {
        var position = new Vector2(Mathf.Max(0, root.rect.width - width - 10), 220);
        var rect = Minimap.instance == null ? null : Minimap.instance.m_smallRoot?.transform as RectTransform;
        if (rect != null && rect.gameObject.activeInHierarchy)
        {
            rect.GetWorldCorners(corners);
            var local = root.InverseTransformPoint(corners[3]);
            position = new Vector2(local.x - root.rect.xMin - width,
                root.rect.yMax - local.y + 8);
        }
        float lower = KitHudOccupancy.Lowest(Cyribex.Crucible.Plugin.Services.Capabilities,
            Plugin.Guid, position.x, position.x + width);
        // Pushes the panel 8 px below the lowest other HUD occupant that overlaps its x range; a
        // negative result means there is no occupant.
        if (lower >= 0 && position.y < lower + 8) position.y = lower + 8;
        return position;
    }

    /// <summary>
    /// Hiding keeps the panel alive; only Reset disposes it.
    /// </summary>
    static void Hide() => panel?.Update(false, false, 1, 1);

    /// <summary>
    /// A fresh captionCache and the position sentinel make the next Build start with no cached text
    /// or stale placement.
    /// </summary>
    static void Reset()
    {
        panel?.Dispose(); panel = null; owner = null; caption = null; bed = null; moon = null;
        captionCache = new();
        lastDefault = new Vector2(-1, -1);
        Array.Clear(pillows, 0, pillows.Length); Array.Clear(chevrons, 0, chevrons.Length);
    }

    /// <summary>
    /// Beyond Reset, Shutdown also forgets the player, the logger and the once-only warning flag.
    /// </summary>
    public static void Shutdown()
    {
        Reset();
        actor = null;
        log = null;
        warnedDisplay = false;
    }
}

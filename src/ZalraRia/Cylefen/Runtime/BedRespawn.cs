/*
 * Offers a dead local player a timed choice between several owned beds on the large map, and lets
 * a bed's enemy check pass when no locally owned monster is actively tracking the player.
 * OwnedBedChoice holds all state as statics: TryOpen saves the map's zoom, offset and icon
 * filters, and Cleanup puts back only the values nobody else has changed since. While the choice
 * is open, Harmony prefixes replace Minimap.Update, the map's left click and the HUD black screen.
 * A click queues the bed nearest to it, and after a short delay that bed is confirmed, unless a
 * double click cancels it. The deadline or a close key confirms whatever QuickRespawn currently
 * prefers. OwnedBedChoicePresentation draws the ping, enlarged pins, click areas and countdown
 * label, and undoes them on close.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cylefen.Beds;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime {
  [HarmonyPatch(typeof(Bed), nameof(Bed.CheckEnemies))]
  static class BedEnemyWarning {
    /// <summary>
    /// Returns true only when every check passes: the local player is alive and sensed, and owns
    /// its own view. Also, each living hostile non-animal AI must be a locally owned MonsterAI that
    /// is not targeting the player while seeing or hearing them. Any AI without a Character, any
    /// enemy owned elsewhere, any other AI type, or any exception gives false, so the original
    /// check then runs.
    /// </summary>
    internal static bool ConfirmedStale(Player human) {
      if (!human || human != Player.m_localPlayer || human.IsDead() ||
          !CylefenModules.ProductActive(out ConfigBlockReason blocked) || !human.IsSensed()) return false;
      try {
        ZNetView owner = human.GetComponent<ZNetView>();
        if (!owner || !owner.IsValid() || !owner.IsOwner()) return false;
        List<BaseAI> instances = BaseAI.GetAllInstances();
        if (instances == null) return false;
        foreach (BaseAI instance in instances) {
          if (!instance) continue;
          Character actor = instance.GetComponent<Character>();
          if (!actor) return false;
          if (actor.IsDead() || !BaseAI.IsEnemy(actor, human) || instance.GetType() == typeof(AnimalAI)) continue;
          ZNetView aiOwner = instance.GetComponent<ZNetView>();
          if (!aiOwner || !aiOwner.IsValid() || !aiOwner.IsOwner()) return false;
          if (instance.GetType() != typeof(MonsterAI)) return false;
          if (instance.enabled && instance.gameObject.activeInHierarchy &&
              instance.GetTargetCreature() == human && (instance.CanSeeTarget(human) || instance.CanHearTarget(human))) return false;
        }
        return true;
      } catch { return false; }
    }
    [HarmonyPrefix]
    internal static bool Prefix(Player human, ref bool __result, bool __runOriginal) {
      // If an earlier prefix already skipped the original, this one leaves the result alone.
      if (!__runOriginal || !ConfirmedStale(human)) return true;
      // Forces the result to true and skips the original check.
      __result = true;
      return false;
    }
  }

  static class OwnedBedChoice {
    /// <summary>
    /// Distinct, finite candidate beds for the current choice; emptied by Cleanup.
    /// </summary>
    static readonly List<BedPoint> beds = new();
    static Game game;
    static Player actor;
    static Minimap map;
    static Hud hud;
    /// <summary>
    /// The old* fields hold map and loading-screen values to restore on close. screenOwned marks
    /// that BlackScreen has captured the loading screen's state.
    /// </summary>
    static bool open, oldBedFilter, oldPingFilter, oldLoadingActive, screenOwned;
    /// <summary>
    /// deadline is an absolute Time.time value. pendingDue is when a queued click is confirmed.
    /// </summary>
    static float deadline, oldZoom, oldLastZoom, oldLoadingAlpha, pendingDue;
    /// <summary>
    /// Frame on which a close key turns into a confirm, or -1 when none is set.
    /// </summary>
    static int closeFrame = -1;
    static Vector3 oldOffset, deathPoint;
    static BedPoint? pending;

    /// <summary>
    /// Rechecked every frame, so a change of game, player, map, death state or module state, or
    /// another picker's appearance, closes the choice.
    /// </summary>
    internal static bool Active => open && game && game == Game.instance && actor && actor == Player.m_localPlayer &&
      actor.IsDead() && map && map == Minimap.instance && !Game.m_noMap && OwnedBedRespawn.Active && QuickRespawn.ChoiceCurrent && !ForeignPicker(map);
    internal static IReadOnlyList<BedPoint> Beds => beds;
    internal static Minimap Map => map;
    /// <summary>
    /// Rounds up, so 2.1 seconds left shows as 3, and stops at 0 after the deadline.
    /// </summary>
    internal static int SecondsLeft => Mathf.CeilToInt(Mathf.Max(0f, deadline - Time.time));

    /// <summary>
    /// Another picker is detected by an active sibling named Threshold.Destinations beside the
    /// large map image; while it shows, this choice stays out of the way.
    /// </summary>
    static bool ForeignPicker(Minimap owner) {
      if (!owner || !owner.m_mapImageLarge) return false;
      Transform parent = owner.m_mapImageLarge.transform.parent;
      Transform destinations = parent ? parent.Find("Threshold.Destinations") : null;
      return destinations && destinations.gameObject.activeInHierarchy;
    }

    internal static bool TryOpen(Player dead, IReadOnlyList<BedPoint> candidates, Vector3 at) {
      Minimap owner = Minimap.instance;
      if (open || !dead || dead != Player.m_localPlayer || !dead.IsDead() || !owner || !owner.m_hasGenerated ||
          !owner.m_mapImageLarge || !owner.m_biomeNameLarge || owner.m_visibleIconTypes == null ||
          owner.m_visibleIconTypes.Length <= (int)Minimap.PinType.Ping || Game.m_noMap || ZInput.VirtualKeyboardOpen || !Utils.GetMainCamera() ||
          ForeignPicker(owner) || candidates.Count < 2) return false;
      List<BedPoint> finite = new();
      foreach (BedPoint bed in candidates)
        if (BedPoints.Finite(bed) && !BedPoints.Contains(finite, bed)) finite.Add(bed);
      // TryBeginChoice must succeed last, because any earlier return would leave a begun choice
      // without a matching complete or abandon call.
      if (finite.Count < 2 || !QuickRespawn.TryBeginChoice(out float remaining)) return false;
      try {
        game = Game.instance;
        actor = dead;
        map = owner;
        deadline = remaining;
        deathPoint = at;
        // Saves the original filters and view before they are overridden, for Cleanup to restore.
        oldBedFilter = owner.m_visibleIconTypes[(int)Minimap.PinType.Bed];
        oldPingFilter = owner.m_visibleIconTypes[(int)Minimap.PinType.Ping];
        oldZoom = owner.LargeZoom;
        oldLastZoom = owner.m_lastLargeZoom;
        oldOffset = owner.m_mapOffset;
        beds.Clear();
        beds.AddRange(finite);
        open = true;
        pending = null;
        closeFrame = -1;
        owner.m_visibleIconTypes[(int)Minimap.PinType.Bed] = true;
        owner.m_visibleIconTypes[(int)Minimap.PinType.Ping] = true;
        owner.SetMapMode(Minimap.MapMode.Large);
        owner.m_mapOffset = Vector3.zero;
        double span = 0;
        BedPoint origin = new(at.x, at.y, at.z);
        // span is the largest map distance from the death point to any bed.
        foreach (BedPoint bed in beds) span = Math.Max(span, BedPoints.MapDistance(origin, bed));
        double size = owner.m_textureSize * (double)owner.m_pixelSize;
        // Only zooms out, never in. For example, a span of 1000 with a map size of 24576 gives
        // 2500/24576 ≈ 0.10, so an old zoom of 0.2 is kept. A span of 20000 would instead raise
        // the zoom to about 2.03.
        if (size > 0) owner.LargeZoom = Math.Max(oldZoom, (float)(span * 2.5 / size));
        OwnedBedPins.Refresh(owner);
        OwnedBedChoicePresentation.Open(owner, beds[0]);
        return true;
      } catch { Cleanup(); if (QuickRespawn.ChoiceCurrent) CompleteWithCover(); else QuickRespawn.AbandonChoice(); return true; }
    }

    internal static void Tick() {
      if (!open) return;
      if (!Active) { Close(); return; }
      // Reaching the deadline or a close key confirms the current preference rather than
      // cancelling.
      if (Time.time >= deadline || (closeFrame >= 0 && Time.frameCount >= closeFrame)) { Confirm(); return; }
      if (pending.HasValue && Time.time >= pendingDue) {
        BedPoint bed = pending.Value;
        pending = null;
        // The bed is confirmed only if OwnedBedRespawn accepts it as the new preference.
        if (Active && OwnedBedRespawn.Prefer(bed)) Confirm();
      }
    }

    /// <summary>
    /// The map takes input only when no chat, console, text input or menu has focus.
    /// </summary>
    static bool InputFocus() => Active && !ZInput.VirtualKeyboardOpen && !(Chat.instance && Chat.instance.HasFocus()) &&
      !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsActive();

    internal static bool TakesInput() => InputFocus() && !Minimap.InTextInput();

    static void Queue(Vector3 point) {
      if (!TakesInput() || !map) return;
      // The hit radius is the on-screen click area converted to world units, and falls back to the
      // map's pin radius before any area is measured.
      double radius = OwnedBedChoicePresentation.WorldRadius(map);
      if (radius <= 0) radius = map.PinInteractRadius;
      int best = -1;
      double nearest = radius;
      BedPoint queried = new(point.x, point.y, point.z);
      for (int i = 0; i < beds.Count; ++i) {
        double distance = BedPoints.MapDistance(beds[i], queried);
        // Strict comparison: a bed exactly at the radius is not picked, and when two beds are
        // equally close the earlier one wins.
        if (distance < nearest) { nearest = distance; best = i; }
      }
      if (best < 0) return;
      pending = beds[best];
      // The 0.3 s delay lets a double click on the map cancel the pick before it is confirmed.
      pendingDue = Time.time + 0.3f;
    }

    internal static bool LeftClick(Minimap owner) {
      if (!Active || map != owner) return true;
      if (TakesInput()) Queue(owner.ScreenToWorldPoint(ZInput.pointerPosition));
      // While the choice is active, the original click handler and other prefixes ordered after
      // this one are skipped, so clicks cannot set pins or act elsewhere.
      return false;
    }

    /// <summary>
    /// Clears a queued click, so a double click never selects a bed.
    /// </summary>
    internal static void DoubleClick(Minimap owner) { if (open && map == owner) pending = null; }

    /// <summary>
    /// Returns false to replace the whole Minimap.Update with the reduced loop below while the
    /// choice is open for this map. Inactive states close the choice and let the original run.
    /// </summary>
    internal static bool UpdateMap(Minimap owner) {
      if (!open) return true;
      if (!Active) { Close(); return true; }
      if (map != owner) return true;
      if ((closeFrame >= 0 && Time.frameCount >= closeFrame) || Time.time >= deadline) { Confirm(); return false; }
      // With a virtual keyboard or no camera, the frame is skipped but the choice stays open.
      if (ZInput.VirtualKeyboardOpen || !Utils.GetMainCamera()) return false;
      owner.SetMapMode(Minimap.MapMode.Large);
      owner.m_hiddenFrames = 0;
      owner.m_shownFrames += 1;
      owner.inputDelay = Mathf.Max(0f, owner.inputDelay - Time.deltaTime);
      owner.UpdateNameInput();
      // Escape or B while naming a pin ends the naming with an empty name, rather than closing the
      // choice.
      if (InputFocus() && Minimap.InTextInput() && owner.m_namePin != null && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButton("JoyButtonB"))) {
        owner.m_nameInput.text = "";
        owner.OnPinTextEntered("");
      }
      bool input = TakesInput();
      // Close keys are ignored on the first shown frame. When pressed later they schedule a
      // confirm for the next frame, and Tick or UpdateMap then carries it out.
      if (input && owner.m_shownFrames > 1 && (ZInput.GetButtonDown("Map") || ZInput.GetKeyDown(KeyCode.Escape, true) ||
          (ZInput.GetButtonDown("JoyMap") && (!ZInput.GetButton("JoyLTrigger") || !ZInput.GetButton("JoyLBumper"))) ||
          ZInput.GetButtonDown("JoyButtonB"))) closeFrame = Time.frameCount + 1;
      // On a controller, releasing A picks at the screen centre; the map's own input is then off
      // for that frame so the same press is not handled twice.
      bool controller = input && !ZInput.IsMouseActive() && ZInput.GetButtonUp("JoyButtonA") && owner.inputDelay <= 0f;
      if (controller) Queue(owner.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f)));
      owner.UpdateMap(actor, Time.deltaTime, input && !controller);
      owner.UpdateDynamicPins(Time.deltaTime);
      // Pins are enlarged before UpdatePins builds their markers and raised above the map after,
      // so new markers already have the enlarged state.
      OwnedBedChoicePresentation.BeforePins(owner);
      owner.m_pinUpdateRequired = false;
      owner.UpdatePins();
      OwnedBedChoicePresentation.AfterPins(owner);
      owner.UpdateBiome(actor);
      OwnedBedChoicePresentation.Label(owner, SecondsLeft);
      return false;
    }

    /// <summary>
    /// An inactive choice is abandoned; an active one is torn down and then completed.
    /// </summary>
    static void Confirm() { if (!Active) { Close(); return; } Cleanup(); CompleteWithCover(); }
    static void CompleteWithCover() {
      // Read before CompleteChoice, which may change QuickRespawn's state.
      bool quick = QuickRespawn.Active;
      if (!QuickRespawn.CompleteChoice()) { QuickRespawn.AbandonChoice(); return; }
      PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
      CanvasGroup loading = Hud.instance ? Hud.instance.m_loadingScreen : null;
      // When a quick respawn targets a custom spawn point whose area is not loaded yet, the
      // loading screen is shown fully opaque to cover the wait.
      if (quick && profile != null && profile.HaveCustomSpawnPoint() && ZNetScene.instance &&
          !ZNetScene.instance.IsAreaReady(profile.GetCustomSpawnPoint()) && loading) {
        loading.gameObject.SetActive(true);
        loading.alpha = 1f;
      }
    }
    internal static void Close() { Cleanup(); QuickRespawn.AbandonChoice(); }
    static void Cleanup() {
      // Safe to call repeatedly; does nothing once everything is released.
      if (!open && !map && !screenOwned) return;
      open = false;
      pending = null;
      closeFrame = -1;
      Minimap owner = map;
      try { OwnedBedChoicePresentation.Close(owner); }
      finally {
        if (owner) {
          // Filters are put back only if still on, so a filter someone else turned off stays off.
          if (owner.m_visibleIconTypes[(int)Minimap.PinType.Bed]) owner.m_visibleIconTypes[(int)Minimap.PinType.Bed] = oldBedFilter;
          if (owner.m_visibleIconTypes[(int)Minimap.PinType.Ping]) owner.m_visibleIconTypes[(int)Minimap.PinType.Ping] = oldPingFilter;
          // View state is restored only on the current map and only when no other picker is
          // showing, so that picker's view is not disturbed.
          if (owner == Minimap.instance && !ForeignPicker(owner)) {
            // Commits a pin name still being typed, so its pin is not left in edit mode after the
            // map closes.
            if (owner.m_namePin != null && owner.m_nameInput) owner.OnPinTextEntered(owner.m_nameInput.text);
            owner.LargeZoom = oldZoom;
            owner.m_lastLargeZoom = oldLastZoom;
            owner.m_mapOffset = oldOffset;
            if (owner.m_mode == Minimap.MapMode.Large) owner.SetMapMode(Minimap.MapMode.None);
            owner.m_hiddenFrames = 3;
          }
        }
        if (screenOwned && hud && hud.m_loadingScreen) {
          // Restores only values still as BlackScreen left them, keeping any change made since.
          if (hud.m_loadingScreen.alpha == 0f) hud.m_loadingScreen.alpha = oldLoadingAlpha;
          if (!hud.m_loadingScreen.gameObject.activeSelf) hud.m_loadingScreen.gameObject.SetActive(oldLoadingActive);
        }
        screenOwned = false;
        hud = null;
        map = null;
        actor = null;
        game = null;
        beds.Clear();
        // Pins are refreshed after the bed list is cleared, so the map drops the choice's pin
        // state.
        if (owner) OwnedBedPins.Refresh(owner);
      }
    }

    /// <summary>
    /// While the choice is active, hides the loading screen and skips the original black-screen
    /// update so the map stays visible. The first capture for a HUD records what Cleanup restores.
    /// </summary>
    internal static bool BlackScreen(Hud owner) {
      if (!Active) return true;
      if (!owner.m_loadingScreen) return true;
      if (!screenOwned || owner != hud) {
        hud = owner;
        oldLoadingAlpha = owner.m_loadingScreen.alpha;
        oldLoadingActive = owner.m_loadingScreen.gameObject.activeSelf;
        screenOwned = true;
      }
      owner.m_loadingScreen.alpha = 0f;
      owner.m_loadingScreen.gameObject.SetActive(false);
      return false;
    }

    /// <summary>
    /// Diagnostic snapshot of the choice state as an anonymous object.
    /// </summary>
    internal static object Status() {
      List<object> raw = new();
      foreach (BedPoint bed in beds) raw.Add(new { x = bed.X, y = bed.Y, z = bed.Z });
      Vector3 custom = Game.instance?.GetPlayerProfile()?.GetCustomSpawnPoint() ?? Vector3.zero;
      return new {
        active = Active, open, deadline, secondsLeft = SecondsLeft, beds = raw,
        profileSpawn = new { x = custom.x, y = custom.y, z = custom.z },
        deathPoint = new { x = deathPoint.x, y = deathPoint.y, z = deathPoint.z },
        pending = pending.HasValue, pendingDue, mapId = map ? map.GetInstanceID() : 0, mode = map ? map.m_mode.ToString() : "None",
        labelFontSize = OwnedBedChoicePresentation.FontSize,
        labelScreenFontSize = OwnedBedChoicePresentation.ScreenFontSize
      };
    }
  }

  [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
  static class OwnedBedChoiceMapPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(Minimap __instance) => OwnedBedChoice.UpdateMap(__instance);
    [HarmonyPostfix]
    static void After() => OwnedBedChoice.Tick();
  }

  [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
  [HarmonyBefore("com.cyribex.wayfarer", "com.cyribex.threshold")]
  static class OwnedBedChoiceClickPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(Minimap __instance) => OwnedBedChoice.LeftClick(__instance);
  }

  [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
  static class OwnedBedChoiceDoubleClickPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Before(Minimap __instance) => OwnedBedChoice.DoubleClick(__instance);
  }

  [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
  static class OwnedBedChoiceScreenPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Before(Hud __instance) => OwnedBedChoice.BlackScreen(__instance);
  }

  static class OwnedBedChoicePresentation {
    sealed class PinState {
      internal Minimap.PinData Pin;
      internal bool Double, Animate;
      internal RectTransform Rect;
      internal Vector2 Size;
      internal Canvas ForeignCanvas;
    }

    /// <summary>
    /// Original pin settings, keyed by pin and recorded on first enlargement, so Close can restore
    /// them.
    /// </summary>
    static readonly Dictionary<Minimap.PinData, PinState> changed = new();
    /// <summary>
    /// Canvases added by this class; any other canvas on a pin belongs to someone else.
    /// </summary>
    static readonly List<Canvas> canvases = new();
    static readonly List<RectTransform> bubbles = new();
    static readonly Vector3[] corners = new Vector3[4];
    static Minimap.PinData ping;
    static TMPro.TMP_Text label;
    /// <summary>
    /// Most recently created click area, used by WorldRadius.
    /// </summary>
    static RectTransform measured;
    static string lastLabel = "";

    internal static float FontSize => label ? label.fontSize : 0f;
    internal static float ScreenFontSize => label ? label.fontSize * Mathf.Abs(label.transform.lossyScale.y) : 0f;

    internal static void Open(Minimap map, BedPoint nearest) {
      ping = new Minimap.PinData {
        m_type = Minimap.PinType.Ping, m_name = "", m_pos = new Vector3(nearest.X, nearest.Y, nearest.Z),
        m_icon = map.GetSprite(Minimap.PinType.Ping), m_save = false, m_doubleSize = true, m_animate = true
      };
      // The ping is not saved and is removed again in Close.
      map.m_pins.Add(ping);
      map.m_pinUpdateRequired = true;
      Label(map, OwnedBedChoice.SecondsLeft);
    }

    static void Enlarge(Minimap.PinData pin) {
      if (pin == null) return;
      // Only the first call records state, so repeated per-frame calls keep the true original
      // values.
      if (!changed.ContainsKey(pin)) changed[pin] = new PinState {
        Pin = pin, Double = pin.m_doubleSize, Animate = pin.m_animate, Rect = pin.m_uiElement,
        Size = pin.m_uiElement ? pin.m_uiElement.sizeDelta : Vector2.zero,
        ForeignCanvas = pin.m_uiElement ? pin.m_uiElement.GetComponent<Canvas>() : null
      };
      pin.m_doubleSize = true;
      pin.m_animate = true;
    }

    internal static void BeforePins(Minimap map) {
      foreach (Minimap.PinData pin in OwnedBedPins.Drawn) Enlarge(pin);
      Enlarge(map.m_spawnPointPin);
    }

    static void AboveMap(Minimap.PinData pin, Minimap map) {
      RectTransform rect = pin?.m_uiElement;
      if (!rect) return;
      Canvas canvas = rect.GetComponent<Canvas>();
      if (!canvas) {
        Canvas parentCanvas = rect.GetComponentInParent<Canvas>();
        // A pin without its own canvas gets an override-sorting one, one order above the root
        // canvas, so it draws above the map.
        canvas = rect.gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        if (parentCanvas) {
          canvas.sortingLayerID = parentCanvas.rootCanvas.sortingLayerID;
          canvas.sortingOrder = parentCanvas.rootCanvas.sortingOrder + 1;
        }
        canvases.Add(canvas);
      }
      // The click area is added once per marker, found by name.
      if (rect.Find("Cylefen.BedChoice.ClickArea")) return;
      GameObject holder = new GameObject("Cylefen.BedChoice.ClickArea", typeof(RectTransform)) { layer = rect.gameObject.layer };
      RectTransform area = (RectTransform)holder.transform;
      area.SetParent(rect, false);
      area.anchorMin = area.anchorMax = area.pivot = new Vector2(0.5f, 0.5f);
      area.anchoredPosition = Vector2.zero;
      // The square is twice the large pin size. For example, a pin size of 32 gives a 64×64 hit
      // area.
      area.sizeDelta = Vector2.one * (map.m_pinSizeLarge * 2f);
      bubbles.Add(area);
      measured = area;
    }

    internal static void AfterPins(Minimap map) {
      foreach (Minimap.PinData pin in OwnedBedPins.Drawn) AboveMap(pin, map);
      AboveMap(map.m_spawnPointPin, map);
      if (ping?.m_iconElement) ping.m_iconElement.color = new Color(1f, 0.76f, 0.20f, 1f);
    }

    internal static double WorldRadius(Minimap map) {
      // Returns 0 when no area is active, which makes Queue fall back to the map's pin radius.
      if (!measured || !measured.gameObject.activeInHierarchy) return 0;
      measured.GetWorldCorners(corners);
      Vector3 center = (corners[0] + corners[2]) * 0.5f;
      // Half the area's width in screen space, measured horizontally from its centre, is then
      // converted to a world distance.
      Vector3 edge = center + new Vector3((corners[2].x - corners[0].x) * 0.5f, 0, 0);
      Vector3 a = map.ScreenToWorldPoint(center), b = map.ScreenToWorldPoint(edge);
      return BedPoints.MapDistance(new BedPoint(a.x, a.y, a.z), new BedPoint(b.x, b.y, b.z));
    }

    internal static void Label(Minimap map, int seconds) {
      Transform parent = map.m_mapImageLarge.transform;
      // The label is rebuilt when it is missing or the large map image changed parent.
      if (!label || label.transform.parent != parent) {
        if (label) UnityEngine.Object.Destroy(label.gameObject);
        GameObject holder = new GameObject("Cylefen.BedChoice.Label", typeof(RectTransform));
        RectTransform rect = (RectTransform)holder.transform;
        rect.SetParent(parent, false);
        rect.SetAsLastSibling();
        rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.up;
        rect.anchoredPosition = new Vector2(18f, -18f);
        // The width is the map width minus 36, clamped to between 200 and 560. For example, a map
        // 1000 wide gives 560, and one 300 wide gives 264.
        rect.sizeDelta = new Vector2(Mathf.Max(200f, Mathf.Min(560f, map.m_mapImageLarge.rectTransform.rect.width - 36f)), 220f);
        holder.SetActive(false);
        label = holder.AddComponent<TMPro.TextMeshProUGUI>();
        label.font = map.m_biomeNameLarge.font;
        label.fontSharedMaterial = map.m_biomeNameLarge.fontSharedMaterial;
        label.color = map.m_biomeNameLarge.color;
        label.fontSize = 24f;
        label.enableAutoSizing = false;
        label.alignment = TMPro.TextAlignmentOptions.TopLeft;
        label.textWrappingMode = TMPro.TextWrappingModes.Normal;
        label.raycastTarget = false;
        holder.SetActive(true);
        lastLabel = "";
      }
      string value = "<size=180%>" + CylefenText.Format("bed_choice_countdown", seconds) + "</size>\n" +
        CylefenText.Text("bed_choice_nearest") + "\n" + CylefenText.Text("bed_choice_click") + "\n" + CylefenText.Text("bed_choice_keys");
      // Text is reassigned only when it changes, which is about once per second as the countdown
      // ticks.
      if (value == lastLabel) return;
      label.text = value;
      lastLabel = value;
    }

    internal static void Close(Minimap map) {
      if (label) UnityEngine.Object.Destroy(label.gameObject);
      label = null;
      lastLabel = "";
      if (map && ping != null && map.m_pins.Contains(ping)) map.RemovePin(ping);
      ping = null;
      foreach (PinState state in changed.Values) {
        // Size and animation are reset only if still enlarged, keeping later changes made by
        // others.
        bool enlarged = state.Pin.m_doubleSize;
        if (enlarged) state.Pin.m_doubleSize = state.Double;
        if (state.Pin.m_animate) state.Pin.m_animate = state.Animate;
        RectTransform element = state.Pin.m_uiElement;
        bool owned = false;
        // A canvas not created here means someone else manages the marker, so it is kept and only
        // its size restored.
        if (element) foreach (Canvas canvas in element.GetComponents<Canvas>()) if (canvas && !canvases.Contains(canvas)) owned = true;
        if (owned) {
          if (enlarged && state.Rect && state.Rect == element) state.Rect.sizeDelta = state.Size;
          continue;
        }
        // Markers with no foreign canvas are destroyed.
        if (map) map.DestroyPinMarker(state.Pin);
      }
      changed.Clear();
      // Canvases and click areas are destroyed only if Unity has not already destroyed them.
      foreach (Canvas canvas in canvases) if (canvas) UnityEngine.Object.Destroy(canvas);
      foreach (RectTransform mark in bubbles) if (mark) UnityEngine.Object.Destroy(mark.gameObject);
      canvases.Clear();
      bubbles.Clear();
      measured = null;
    }
  }
}

// Stand-in for the game's interface: map with pins, HUD and its loading screen, messages, chat/menu/console windows, input and cursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0 = 0, Death = 4, Bed = 5, Player = 10, Ping = 12 }

    public class PinData
    {
        public PinType m_type;
        public string m_name = "";
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public MapMode m_mode;
    public bool m_hasGenerated = true;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public TMP_Text m_biomeNameLarge;
    public TMP_InputField m_nameInput;
    public PinData m_namePin;
    public PinData m_spawnPointPin;
    public List<PinData> m_pins = new();
    public bool[] m_visibleIconTypes = { true, true, true, true, true, true, true, true, true, true, true, true, true };
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_pinSizeLarge = 32f;
    public float m_removeRadius = 128f;
    public float m_lastLargeZoom = 0.1f;
    public Vector3 m_mapOffset;
    public Vector3 m_mapCenter;
    public bool m_pinUpdateRequired;
    public int m_hiddenFrames;
    public int m_shownFrames;
    public float inputDelay;
    readonly Dictionary<PinType, Sprite> sprites = new();

    public float LargeZoom { get; set; } = 0.1f;
    public float PinInteractRadius => m_removeRadius * LargeZoom * 2f;

    void Awake()
    {
        instance = this;
        m_smallRoot ??= Child("small", typeof(RectTransform));
        m_largeRoot ??= Child("large", typeof(RectTransform));
        if (!m_mapImageLarge) m_mapImageLarge = Child("map", typeof(RectTransform), typeof(RawImage), m_largeRoot).GetComponent<RawImage>();
        if (!m_pinRootLarge) m_pinRootLarge = (RectTransform)Child("pins", typeof(RectTransform), m_mapImageLarge.gameObject).transform;
        if (!m_biomeNameLarge) m_biomeNameLarge = Child("biome", typeof(RectTransform), typeof(TextMeshProUGUI), m_largeRoot).GetComponent<TMP_Text>();
        if (!m_nameInput) m_nameInput = Child("name", typeof(RectTransform), typeof(TMP_InputField), m_largeRoot).GetComponent<TMP_InputField>();
        SetMapMode(MapMode.Small);
    }
    void OnDestroy() { if (instance == this) instance = null; }

    GameObject Child(string name, System.Type a, GameObject parent = null) => Child(name, a, null, parent);
    GameObject Child(string name, System.Type a, System.Type b, GameObject parent = null)
    {
        var go = b == null ? new GameObject(name, a) : new GameObject(name, a, b);
        go.transform.SetParent((parent ? parent : gameObject).transform, false);
        return go;
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
    public static bool InTextInput() => IsOpen() && instance.m_namePin != null;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (m_mode == MapMode.Large) { m_shownFrames++; m_hiddenFrames = 0; } else { m_hiddenFrames++; m_shownFrames = 0; }
        inputDelay = Mathf.Max(0f, inputDelay - Time.deltaTime);
        if (player.TakeInput() && ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateNameInput();
        UpdateMap(player, Time.deltaTime, player.TakeInput());
        UpdateDynamicPins(Time.deltaTime);
        if (m_pinUpdateRequired) { m_pinUpdateRequired = false; UpdatePins(); }
        UpdateBiome(player);
    }

    /// <summary>
    /// This stub only recentres on the player; dt and takeInput are ignored, so there is no panning
    /// or zooming as in the game.
    /// </summary>
    public void UpdateMap(Player player, float dt, bool takeInput) => m_mapCenter = player.transform.position + m_mapOffset;
    public void UpdateBiome(Player player) => m_biomeNameLarge.text = Localization.instance.Localize("$biome_" + player.GetCurrentBiome().ToString().ToLowerInvariant());
    public void UpdateNameInput() => m_nameInput.gameObject.SetActive(m_namePin != null);
    public void UpdateDynamicPins(float dt) => UpdateProfilePins();

    // The spawn-point pin follows the profile's custom spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProfilePins()
    {
        var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && profile.HaveCustomSpawnPoint())
        {
            m_spawnPointPin ??= AddPin(profile.GetCustomSpawnPoint(), PinType.Bed, "", false, false);
            m_spawnPointPin.m_pos = profile.GetCustomSpawnPoint();
        }
        else if (m_spawnPointPin != null) { RemovePin(m_spawnPointPin); m_spawnPointPin = null; }
    }

    // Builds a marker for each pin whose type is shown, and drops markers of hidden types.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (!m_visibleIconTypes[(int)pin.m_type]) { DestroyPinMarker(pin); continue; }
            if (!pin.m_uiElement)
            {
                var marker = new GameObject("pin", typeof(RectTransform), typeof(Image));
                marker.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)marker.transform;
                pin.m_iconElement = marker.GetComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
            }
            pin.m_uiElement.sizeDelta = Vector2.one * (pin.m_doubleSize ? m_pinSizeLarge * 2f : m_pinSizeLarge);
            pin.m_uiElement.localPosition = WorldToMap(pin.m_pos);
        }
    }

    float Scale => LargeZoom * m_textureSize * m_pixelSize / Mathf.Max(1f, m_mapImageLarge.rectTransform.rect.width);
    Vector3 WorldToMap(Vector3 world) => new((world.x - m_mapCenter.x) / Scale, (world.z - m_mapCenter.z) / Scale, 0f);

    public Vector3 ScreenToWorldPoint(Vector3 screen) =>
        new(m_mapCenter.x + (screen.x - Screen.width * 0.5f) * Scale, 0f, m_mapCenter.z + (screen.y - Screen.height * 0.5f) * Scale);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement) Object.Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    public Sprite GetSprite(PinType type)
    {
        if (!sprites.TryGetValue(type, out var sprite)) sprites[type] = sprite = new Sprite { name = type.ToString() };
        return sprite;
    }

    PinData ClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float nearest = radius;
        foreach (var pin in m_pins)
        {
            float d = Vector3.Distance(new Vector3(pin.m_pos.x, 0f, pin.m_pos.z), new Vector3(pos.x, 0f, pos.z));
            if (d < nearest) { nearest = d; best = pin; }
        }
        return best;
    }

    // A click ticks or unticks the pin under the pointer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        var pin = ClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    // A double click places a new pin and asks for its name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        if (m_namePin != null) return;
        m_namePin = AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);
        m_nameInput.text = "";
    }

    public void OnPinTextEntered(string text)
    {
        if (m_namePin == null) return;
        if (string.IsNullOrEmpty(text)) RemovePin(m_namePin); else m_namePin.m_name = text;
        m_namePin = null;
    }
}

// Shows the black loading screen while the local player is missing or dead.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public bool m_userHidden;

    void Awake()
    {
        instance = this;
        if (!m_rootObject) { m_rootObject = new GameObject("hudroot", typeof(RectTransform)); m_rootObject.transform.SetParent(transform, false); }
        if (!m_loadingScreen)
        {
            var screen = new GameObject("LoadingBlack", typeof(RectTransform));
            screen.transform.SetParent(transform, false);
            m_loadingScreen = screen.AddComponent<CanvasGroup>();
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    public static bool IsUserHidden() => instance && instance.m_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (!player || player.IsDead())
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = Mathf.Min(1f, m_loadingScreen.alpha + dt);
            return;
        }
        m_loadingScreen.alpha = Mathf.Max(0f, m_loadingScreen.alpha - dt);
        if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_centerText = "";
    public readonly Queue<string> m_topLeftQueue = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The icon is ignored in this stub, and the text is only stored, not drawn; the game shows
        // the icon beside top-left messages.
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center) m_centerText = text; else m_topLeftQueue.Enqueue(text);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    public static bool IsActive() => IsVisible();
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

// Buttons are read from the keyboard through their key bindings; gamepad buttons have none here.
public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> s_bindings = new() { ["Map"] = KeyCode.M, ["Use"] = KeyCode.E };
    public static bool VirtualKeyboardOpen { get; set; }
    public static Vector3 pointerPosition { get; set; }
    public static bool s_gamepadActive;

    public static bool IsMouseActive() => !s_gamepadActive;
    /// <summary>
    /// logWarning is ignored in this stub; the key is read straight from Unity's Input.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_bindings.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_bindings.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => s_bindings.TryGetValue(name, out var key) && Input.GetKeyUp(key);
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool IsVisible { get; set; }
}

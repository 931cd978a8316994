// Stand-in for the Crucible UI plug-in's kit: notices, HUD panels and their occupancy, canvas text, colours and glyphs.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.22")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        static CrucibleUiPlugin instance;

        /// <summary>The UI plug-in is awake in a process that shows UI.</summary>
        public static bool Active => instance != null && CyribexHeadless.AllowsUi;

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public sealed class KitNotice
    {
        public KitNotice(string text) => Text = text ?? "";
        public string Text { get; }
    }

    public static class KitNotices
    {
        const int Kept = 32;
        static readonly Queue<(string Product, KitNotice Notice)> shown = new();

        /// <summary>Queues the notice for display; only an active product with the UI running can show one.</summary>
        public static void Show(ProductRegistration registration, KitNotice notice)
        {
            if (registration == null || !registration.IsActive || !CrucibleUiPlugin.Active || notice == null) return;
            if (shown.Count == Kept) shown.Dequeue();
            shown.Enqueue((registration.Metadata.Id, notice));
            Debug.Log("[" + registration.Metadata.Name + "] " + notice.Text);
        }
    }

    public enum KitColorRole { Text, Muted }

    public static class KitAppearance
    {
        public static Color Color(KitColorRole role) => role == KitColorRole.Muted
            ? new Color(0.55f, 0.55f, 0.55f, 0.8f) : new Color(0.95f, 0.92f, 0.85f, 1f);
    }

    public enum KitGlyph { Moon, Pillow, Bed, Chevron }

    public static class KitGlyphSprites
    {
        static readonly Dictionary<KitGlyph, Sprite> sprites = new();

        public static Sprite Of(KitGlyph glyph)
        {
            if (!sprites.TryGetValue(glyph, out var sprite) || sprite == null)
                sprites[glyph] = sprite = new Sprite { name = "Kit_" + glyph };
            return sprite;
        }
    }

    public static class KitCanvas
    {
        static TMP_FontAsset font;

        /// <summary>The kit's font, while the UI plug-in runs.</summary>
        public static TMP_FontAsset Font
        {
            get
            {
                if (!CrucibleUiPlugin.Active) return null;
                if (font == null) font = new TMP_FontAsset { name = "Kit_Font" };
                return font;
            }
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            var holder = new GameObject(name, typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var label = holder.AddComponent<TextMeshProUGUI>();
            label.font = Font;
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.raycastTarget = false;
            return label;
        }
    }

    public static class KitWindows
    {
        /// <summary>Set while a kit window covers the HUD.</summary>
        public static bool HudBlocked { get; set; }
    }

    /// <summary>A product's panel on the HUD, placed from the HUD's top-left corner with y measured downward.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        internal static readonly List<KitHudPanel> Live = new();
        readonly CanvasGroup group;

        KitHudPanel(RectTransform root, RectTransform content, string productId)
        {
            Root = root; Content = content; ProductId = productId;
            group = root.GetComponent<CanvasGroup>();
        }

        public RectTransform Root { get; }
        public RectTransform Content { get; }
        public string ProductId { get; }
        public Vector2 Position { get; private set; }
        public bool Visible { get; private set; }

        public static KitHudPanel Create(RectTransform parent, string name, Vector2 size, Vector2 position, string productId, string layoutKey)
        {
            if (parent == null || !CrucibleUiPlugin.Active) return null;
            var root = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(CanvasGroup)).transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = size;
            var content = (RectTransform)new GameObject(name + "_Content", typeof(RectTransform)).transform;
            content.SetParent(root, false);
            content.anchorMin = Vector2.zero;
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0f, 1f);
            content.sizeDelta = Vector2.zero;
            var panel = new KitHudPanel(root, content, productId);
            panel.SetPosition(position);
            Live.Add(panel);
            return panel;
        }

        public void SetPosition(Vector2 position)
        {
            Position = position;
            if (Root != null) Root.anchoredPosition = new Vector2(position.x, -position.y);
        }

        public void Update(bool visible, bool interactive, float opacity, float scale)
        {
            if (Root == null) { Visible = false; return; }
            Visible = visible;
            if (Root.gameObject.activeSelf != visible) Root.gameObject.SetActive(visible);
            if (group != null) group.alpha = Mathf.Max(0f, Mathf.Min(1f, opacity));
            Root.localScale = Vector3.one * scale;
        }

        public void Dispose()
        {
            Live.Remove(this);
            Visible = false;
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }

    public static class KitHudOccupancy
    {
        /// <summary>
        /// The lowest edge of another product's visible panel that overlaps the span from left to right, or -1 when
        /// none does.
        /// </summary>
        public static float Lowest(CapabilityRegistry capabilities, string productId, float left, float right)
        {
            var lowest = -1f;
            foreach (var panel in KitHudPanel.Live.Where(p => p.Visible && p.Root != null && p.ProductId != productId))
            {
                var x = panel.Position.x;
                var width = panel.Root.sizeDelta.x * panel.Root.localScale.x;
                if (x < right && x + width > left)
                    lowest = Mathf.Max(lowest, panel.Position.y + panel.Root.sizeDelta.y * panel.Root.localScale.y);
            }
            return lowest;
        }
    }
}

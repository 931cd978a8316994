// Stand-in for the Unity engine's physics, effects, animation and UI-canvas components.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.one);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// These bounds ignore the transform's scale; Unity's sphere bounds grow with the object's
        /// scale.
        /// </summary>
        public override Bounds bounds => new(transform.position, Vector3.one * (radius * 2f));
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public sealed class ParticleSystem : Component
    {
        bool emitting = true;
        public EmissionModule emission => new(this);
        /// <summary>
        /// Does nothing in this stub; Unity's Clear removes the particles already emitted.
        /// </summary>
        public void Clear(bool withChildren = true) { }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly System.Collections.Generic.Dictionary<string, bool> bools = new();
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
    }

    public sealed class Sprite : Object { }
    public sealed class Material : Object { }
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first camera on any active object; Unity's main is the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None) is { Length: > 0 } all ? all[0] : null;
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Graphic { }
}

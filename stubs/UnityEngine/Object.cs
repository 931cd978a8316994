// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;
        public override string ToString() => name;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj)
        {
            // Destroys at once, children and components included; Unity's Destroy waits until the
            // end of the current frame.
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no ordering here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs on activation here; Unity also calls OnEnable, and OnDisable on
        /// deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) WakeTree();
        }

        void WakeTree()
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToArray()) b.Wake();
            foreach (var child in transform.children.ToArray()) if (child.gameObject.active) child.gameObject.WakeTree();
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour b && activeInHierarchy) b.Wake();
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) c.DestroyComponent();
            transform.SetParent(null);
            destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal virtual void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }

        public T GetComponent<T>() => owner.components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => owner.components.OfType<T>().ToArray();
        /// <summary>
        /// Searches inactive parents too; Unity's default skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.components.OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
            owner?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; Unity calls OnEnable or OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> behaviours = new();
        readonly Dictionary<string, (float due, float rate)> invokes = new();
        bool awake, started;

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            behaviours.Add(this);
            Call("Awake");
        }

        void Call(string method)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) { info.Invoke(this, null); return; }
            }
        }

        internal override void DestroyComponent()
        {
            base.DestroyComponent();
            behaviours.Remove(this);
            invokes.Clear();
            if (awake) Call("OnDestroy");
        }

        public void Invoke(string methodName, float time) => invokes[methodName] = (Time.time + time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes[methodName] = (Time.time + time, repeatRate);
        public bool IsInvoking(string methodName) => invokes.ContainsKey(methodName);
        public void CancelInvoke(string methodName) => invokes.Remove(methodName);

        // One engine frame: due invokes, then Start (first frame) and Update on every enabled, active behaviour.
        internal static void RunFrame()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                foreach (var (methodName, rate) in b.invokes.Where(p => p.Value.due <= Time.time).Select(p => (p.Key, p.Value.rate)).ToArray())
                {
                    if (rate > 0f) b.invokes[methodName] = (Time.time + rate, rate); else b.invokes.Remove(methodName);
                    b.Call(methodName);
                }
                if (!b.started) { b.started = true; b.Call("Start"); }
                if (!b.destroyed) b.Call("Update");
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Vector3 position
        {
            // Adds only positions up the parent chain; Unity's world position also applies the
            // parents' rotation and scale.
            get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform is null ? value : value - parentTransform.position;
        }
        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Matches a direct child's name only; Unity's Find also takes paths separated by slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public void SetAsLastSibling()
        {
            if (parentTransform is null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
        /// <summary>
        /// Subtracts the position only; Unity's also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Stored apart from sizeDelta and anchoredPosition; in Unity, setting the offsets changes
        /// those values and the reverse.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone; Unity's rect also depends on the anchors and the
        /// parent's size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin);
            corners[1] = p + new Vector3(r.xMin, r.yMax);
            corners[2] = p + new Vector3(r.xMax, r.yMax);
            corners[3] = p + new Vector3(r.xMax, r.yMin);
        }
    }
}

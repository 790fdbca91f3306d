// Stand-in for the Unity engine's object model: objects that equal null once destroyed, game
// objects with their components, the transform hierarchy with RectTransform layout, and a frame
// runner (Engine.RunFrame) that does the engine's part of a frame. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy takes effect at once here: a game object leaves its parent's children and a
        /// component leaves its list within this call. Unity waits until the end of the current
        /// frame, so there the object still reads as live for the rest of it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.MarkDestroyed();
            }
            else if (obj is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else if (obj != null) obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        // As in Unity, the component's Awake runs at once.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.Add(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, because nothing here can be inactive. In Unity, false skips
        /// components on inactive game objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(components.OfType<T>());
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 position;
        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public virtual Vector3 localPosition { get => position; set => position = value; }

        // Local values are kept, as with worldPositionStays false: the only way the plug-in uses it.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// A root object gives 0 here, and SetSiblingIndex does nothing on it. In Unity a root's
        /// index is its place among the scene's root objects, and setting it reorders them.
        /// </summary>
        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }

        public Vector3 lossyScale => parent != null ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        // Rotation is left out: nothing in the project turns a transform.
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, p);
            return parent != null ? parent.TransformPoint(inParent) : inParent;
        }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 d = (parent != null ? parent.InverseTransformPoint(world) : world) - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }
    }

    // The anchored position is kept; localPosition is worked out from it, the anchors, the pivot
    // and the parent's rect, so the two always agree.
    public sealed class RectTransform : Transform
    {
        private float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorPoint
        {
            get
            {
                Rect r = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(r.x + r.width * ax, r.y + r.height * ay);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorPoint; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, z); }
            set { Vector2 a = AnchorPoint; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); z = value.z; }
        }

        // In its own space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Rect r = ParentRect;
                float w = r.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = r.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// unscaledTime moves by the same step as deltaTime because there is no time scale here. In
        /// Unity, deltaTime is scaled by Time.timeScale and unscaledTime is not.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's part of a frame: the clock moves on, then Start (once), Update and
    /// LateUpdate run on every live, enabled MonoBehaviour, in the order they were added.</summary>
    public static class Engine
    {
        private static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Add(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Call(mb, "Awake");
        }

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            behaviours = behaviours.Where(b => b != null).ToList();
            var now = behaviours.ToList();
            foreach (MonoBehaviour mb in now)
                if (Live(mb) && started.Add(mb)) Call(mb, "Start");
            foreach (MonoBehaviour mb in now) if (Live(mb)) Call(mb, "Update");
            foreach (MonoBehaviour mb in now) if (Live(mb)) Call(mb, "LateUpdate");
        }

        private static bool Live(MonoBehaviour mb) => mb != null && mb.enabled;

        private static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
                return;
            }
        }
    }
}

// Stand-in for UnityEngine's object model, not Unity itself: plain managed objects with only the
// members SLTCore calls, plus what a host needs to build a scene and advance a frame. Transforms hold
// world positions; a parent only links the hierarchy and does not move its children.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        readonly int _id = ++s_nextId;
        bool _destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => _id;
        /// <summary>Destroys at once rather than at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
        private protected virtual void OnDestroyed() => _destroyed = true;
        public static implicit operator bool(Object? obj) => obj is not null && !obj._destroyed;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new();
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent!.gameObject.activeInHierarchy);
        public GameObject(string name = "GameObject") { this.name = name; transform = new Transform(); Attach(transform); }
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() { var c = new T(); Attach(c); return c; }
        void Attach(Component c) { c.Attach(this); _components.Add(c); }
        internal IEnumerable<T> Components<T>() => _components.Where(c => c).OfType<T>();
        private protected override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in _components) Destroy(c);
        }
    }

    public class Component : Object
    {
        GameObject? _gameObject;
        public GameObject gameObject => _gameObject ?? throw new InvalidOperationException("Component is not attached");
        public Transform transform => gameObject.transform;
        internal virtual void Attach(GameObject owner) { _gameObject = owner; name = owner.name; }
        public T? GetComponentInParent<T>() where T : Component
        {
            // Unlike Unity, whose GetComponentInParent by default skips inactive objects, this
            // walk ignores whether an object is active and drops only destroyed components.
            for (var t = transform; t; t = t.parent!)
                if (t.gameObject.Components<T>().FirstOrDefault() is { } found) return found;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!t || !includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform? parent { get; private set; }
        public void SetParent(Transform? newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    /// <summary>An axis-aligned box collider at its transform's position; rotation does not turn it.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Unlike Unity, which gives empty bounds for a disabled collider or one on an inactive
        /// object, these bounds are the same whatever the collider's state.
        /// </summary>
        public Bounds bounds => new(transform.position + center, size);
        public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal override void Attach(GameObject owner) { base.Attach(owner); All.Add(this); }
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Unlike Unity, nothing simulates this body: gravity and contacts never move it, and
        /// isKinematic is only a stored flag.
        /// </summary>
        public bool isKinematic { get; set; }
    }

    public sealed class Camera : Component
    {
        static readonly List<Camera> s_all = new();
        /// <summary>The first live, active camera whose object is tagged MainCamera.</summary>
        public static Camera? main => s_all.FirstOrDefault(c => c && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");
        internal override void Attach(GameObject owner) { base.Attach(owner); s_all.RemoveAll(c => !c); s_all.Add(this); }
    }

    /// <summary>A clock that the host advances once per frame.</summary>
    public static class Time
    {
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unlike Unity, where realtimeSinceStartup follows the real clock, both values change only
        /// here and are zero before the first Advance.
        /// </summary>
        public static void Advance(float seconds) { unscaledDeltaTime = seconds; realtimeSinceStartupAsDouble += seconds; }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer }

    public static class Application
    {
        /// <summary>
        /// Fixed strings, unlike Unity, which reports the application's and the engine's versions.
        /// </summary>
        public static string version => "stand-in";
        public static string unityVersion => "stand-in";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>Stand-in for the player's rig root: a plain component.</summary>
    public sealed class RigManager : UnityEngine.Component { }
    /// <summary>Stand-in for a breakable prop: a plain component.</summary>
    public sealed class ObjectDestructible : UnityEngine.Component { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Stand-in for an Il2Cpp array: a fixed-size managed array.</summary>
    public abstract class Il2CppArrayBase<T>
    {
        readonly T[] _items;
        protected Il2CppArrayBase(long size) => _items = new T[size];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
    public sealed class Il2CppStructArray<T>(long size) : Il2CppArrayBase<T>(size) where T : struct;
    public sealed class Il2CppReferenceArray<T>(long size) : Il2CppArrayBase<T>(size) where T : class;
}

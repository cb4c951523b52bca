// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Object: identity, names, and "== null once destroyed"; Destroy, Instantiate (a copy), finders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextId;
        private int _instanceId = ++s_nextId;
        internal bool _destroyed;
        private string _name = "";
        /// <summary>Objects that are neither GameObjects nor components (fonts, sprites, status effects...).</summary>
        internal static readonly List<Object> Assets = new List<Object>();

        public Object()
        {
            if (!(this is GameObject) && !(this is Component)) Assets.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public int GetInstanceID() => _instanceId;
        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().Name})";

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _instanceId;

        /// <summary>Destroys now; with a delay, at the first host-loop step at or after it.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsDead(obj)) return;
            if (t > 0f) { HostLoop.DestroyLater(obj, Time.time + t); return; }
            // Without a delay the object is destroyed at once, so obj == null is true right after
            // the call. Unity only marks the object and destroys it after the current frame's
            // update loop, so it stays non-null until then.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsDead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // Destroying a Transform is silently ignored here. Unity refuses it and logs an
                // error.
                case Transform: break; // a transform goes only with its GameObject
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: obj._destroyed = true; Assets.Remove(obj); break;
            }
        }

        /// <summary>Scenes are not modelled: every object already lives until destroyed.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, position, rotation);

        private static T Clone<T>(T original, Transform parent, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (IsDead(original)) throw new ArgumentException("The object to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy._instanceId = ++s_nextId;
                copy.name = original.name + "(Clone)";
                Assets.Add(copy);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = srcGo.CopyTree(map);
            clone.name = srcGo.name + "(Clone)";
            if (parent != null) clone.transform.Reparent(parent);
            if (pos.HasValue) clone.transform.position = pos.Value;
            if (rot.HasValue) clone.transform.rotation = rot.Value;
            clone.FinishCopy(map);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        /// <summary>Live components of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.ComponentList).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake or OnEnable is sent to the new instance in this stub. Unity's
            // ScriptableObject.CreateInstance calls both on creation.
            var so = (T)Activator.CreateInstance(typeof(T), true);
            return so;
        }
    }
}


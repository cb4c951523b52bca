// Stand-in for the game engine's physics, written from the mod's calls; not the real thing.
// Bodies and colliders hold what is set on them; there is no simulation. OverlapSphere is a plain
// distance query over the colliders of active objects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public void WakeUp() { }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The point of the collider nearest to p; a plain collider is its object's position.</summary>
        internal virtual Vector3 Nearest(Vector3 p) => transform.position;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Nearest(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var h = size * 0.5f;
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(c + center);
        }
    }

    public static partial class Physics
    {
        /// <summary>Enabled colliders on active objects that reach within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
            => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.ComponentList).OfType<Collider>()
                .Where(c => c.enabled && Vector3.Distance(c.Nearest(position), position) <= radius).ToArray();

        /// <summary>Nothing collides here, so there is nothing to ignore.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
    }

    public static partial class LayerMask
    {
        // The layers the mod names; the numbers are the stand-in's own.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int> { ["Default"] = 0, ["piece"] = 10 };
        /// <summary>The layer's number, or -1 for a name that is not a layer.</summary>
        public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName ?? "", out var i) ? i : -1;
    }
}

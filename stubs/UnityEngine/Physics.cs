// Stand-in for Unity's physics queries (Physics, Collider, SphereCollider, BoxCollider, RaycastHit, LayerMask): plain geometry over the scene's enabled colliders (spheres, and boxes as axis-aligned boxes).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // Unity's built-in layers and the game's layers that the code asks for by name.
        private static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] game = { "character", "piece", "terrain", "item", "static_solid", "Default_small", "piece_nonsolid", "vehicle", "character_net", "viewblock", "smoke", "hitbox" };
            for (int i = 0; i < game.Length; i++) names[9 + i] = game[i];
            return names;
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; set; }

        public Transform transform => collider == null ? null : collider.transform;
    }

    /// <summary>A collider with no shape of its own is a point at its position plus center.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Vector3 center { get; set; }

        public virtual Bounds bounds => new Bounds(World(center), Vector3.zero);

        internal Vector3 World(Vector3 local) => transform.TransformPoint(local);

        // The distance along the ray where it enters the shape grown by `grow`, and the surface normal there.
        internal virtual bool Hit(Vector3 origin, Vector3 dir, float grow, out float t, out Vector3 normal) =>
            Physics.RayBox(bounds, grow, origin, dir, out t, out normal);

        internal virtual float DistanceTo(Vector3 p)
        {
            Bounds b = bounds;
            Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, p));
            return Vector3.Distance(closest, p);
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        private float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z));

        public override Bounds bounds => new Bounds(World(center), Vector3.one * WorldRadius * 2f);

        internal override bool Hit(Vector3 origin, Vector3 dir, float grow, out float t, out Vector3 normal)
        {
            Vector3 c = World(center);
            float r = WorldRadius + grow;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir);
            float k = m.sqrMagnitude - r * r;
            t = 0f;
            normal = Vector3.zero;
            if (k <= 0f) return false; // starts inside: Unity reports no hit
            float disc = b * b - k;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * t - c).normalized;
            return true;
        }

        internal override float DistanceTo(Vector3 p) => Mathf.Max(0f, Vector3.Distance(World(center), p) - WorldRadius);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(World(center), Vector3.Scale(size, transform.lossyScale));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public const int AllLayers = -1;

        public const int IgnoreRaycastLayer = 1 << 2;

        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return GameObject.All.Where(go => go.activeInHierarchy && (mask & (1 << go.layer)) != 0)
                .SelectMany(go => go.Components.OfType<Collider>())
                .Where(c => c.enabled && !c._destroyed && (withTriggers || !c.isTrigger)).ToList();
        }

        private static List<RaycastHit> Cast(Vector3 origin, float grow, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Colliders(mask, triggers))
            {
                if (c.Hit(origin, dir, grow, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + dir * t - normal * grow, normal = normal, distance = t, collider = c });
                }
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come sorted nearest first; Unity's non-allocating queries give them in no set
        /// order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// A collider the sphere already overlaps at the origin gives no hit here, because both hit
        /// tests reject a start inside the grown shape; Unity reports such colliders with distance
        /// zero.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => c.DistanceTo(position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Slab test against the box grown by `grow`; a ray starting inside reports no hit, as in Unity.
        internal static bool RayBox(Bounds box, float grow, Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Vector3 min = box.min - Vector3.one * grow, max = box.max + Vector3.one * grow;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float a = (min[i] - origin[i]) / dir[i], b = (max[i] - origin[i]) / dir[i];
                if (a > b) (a, b) = (b, a);
                if (a > near)
                {
                    near = a;
                    axis = i;
                }
                far = Mathf.Min(far, b);
            }
            if (near > far || near < 0f || float.IsNegativeInfinity(near)) return false;
            t = near;
            Vector3 n = Vector3.zero;
            n[axis] = dir[axis] > 0f ? -1f : 1f;
            normal = n;
            return true;
        }
    }
}

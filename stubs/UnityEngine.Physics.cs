// Stand-in for Unity's physics (UnityEngine, Unity.Collections, Unity.Jobs): axis-aligned box colliders
// on named layers, queried for real; the batch commands run at once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        static readonly string[] Names = new string[32];

        static LayerMask()
        {
            string[] used = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                "piece", "terrain", "item", "character_trigger", "Default_small", "static_solid", "vehicle", "piece_nonsolid" };
            Array.Copy(used, Names, used.Length);
        }

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => Names[layer] ?? "";

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Shapes.WorldBox(transform, center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    internal static class Shapes
    {
        /// <summary>The world box around a local box, through the transform's position, turn and scale.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * 0.5f;
                Vector3 w = t.TransformPoint(corner);
                lo = Vector3.Min(lo, w);
                hi = Vector3.Max(hi, w);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider m_collider;
        public Collider collider => m_collider;
        public int colliderInstanceID => m_collider is null ? 0 : m_collider.GetInstanceID();
    }

    public struct ColliderHit
    {
        internal Collider m_collider;
        public Collider collider => m_collider;
        public int instanceID => m_collider is null ? 0 : m_collider.GetInstanceID();
    }

    public struct PhysicsScene { }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = -5, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene();

        /// <summary>The live, enabled colliders on the mask's layers, with their world boxes.</summary>
        internal static List<(Collider Collider, Bounds Box)> Colliders(int mask, bool triggers = true)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                .Select(c => (c, c.bounds)).ToList();

        /// <summary>
        /// Unlike Unity, which tests each collider's true shape, this measures distance to the
        /// world-aligned bounding box, so a turned box collider is reached from farther away.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float radius, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(mask, q != QueryTriggerInteraction.Ignore).Where(c => c.Box.Distance(p) <= radius).Select(c => c.Collider).ToArray();

        /// <summary>The colliders within radius of the segment a-b.</summary>
        internal static List<Collider> OverlapCapsule(Vector3 a, Vector3 b, float radius, List<(Collider Collider, Bounds Box)> pool)
        {
            // Unity tests the exact capsule. Here only Steps + 1 = 9 evenly spaced points on a-b
            // are checked against each box, so a box touching the capsule between two samples can
            // be missed.
            const int Steps = 8;
            var found = new List<Collider>();
            Vector3 lo = Vector3.Min(a, b) - Vector3.one * radius, hi = Vector3.Max(a, b) + Vector3.one * radius;
            foreach ((Collider c, Bounds box) in pool)
            {
                Vector3 bl = box.min, bh = box.max;
                if (bl.x > hi.x || bh.x < lo.x || bl.y > hi.y || bh.y < lo.y || bl.z > hi.z || bh.z < lo.z) continue;
                for (int i = 0; i <= Steps; i++)
                {
                    if (box.Distance(a + (b - a) * (i / (float)Steps)) > radius) continue;
                    found.Add(c);
                    break;
                }
            }
            return found;
        }

        /// <summary>Every hit of a ray, or of a sphere swept along it, nearest first; colliders it starts in are not hit.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, List<(Collider Collider, Bounds Box)> pool)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach ((Collider c, Bounds box) in pool)
            {
                Bounds b = box;
                // A sphere sweep is treated as a ray against the box grown by the radius on every
                // side, so near corners it hits sooner than Unity's rounded sweep. Slab also drops
                // colliders the sweep starts inside, where Unity's SphereCastAll reports them at
                // distance zero.
                b.extents += new Vector3(radius, radius, radius);
                if (Slab(b, origin, dir, out float t, out Vector3 normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_collider = c, distance = t, normal = normal, point = origin + dir * t - normal * radius });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float enter, out Vector3 normal)
        {
            enter = float.MinValue;
            float exit = float.MaxValue;
            normal = Vector3.zero;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-7f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                var n = Vector3.zero;
                n[i] = d[i] > 0 ? -1f : 1f;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = n; }
                exit = MathF.Min(exit, t2);
            }
            return enter >= 0f && enter <= exit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, Colliders(layerMask));
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, direction, radius, maxDistance, Colliders(layerMask)).ToArray();
    }

    public struct RaycastCommand
    {
        /// <summary>One batch sees one state of the world, read once per query setting.</summary>
        internal static Func<QueryParameters, List<(Collider Collider, Bounds Box)>> Pools()
        {
            var seen = new Dictionary<(int, bool), List<(Collider, Bounds)>>();
            return q =>
            {
                var key = (q.layerMask, q.hitTriggers != QueryTriggerInteraction.Ignore);
                return seen.TryGetValue(key, out var pool) ? pool : seen[key] = Physics.Colliders(key.Item1, key.Item2);
            };
        }

        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(PhysicsScene scene, Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.queryParameters = queryParameters;
        }

        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands,
            Unity.Collections.NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits)
        {
            // Unity queues a job and fills results only once it completes. This runs every command
            // at once on the calling thread, ignoring minCommandsPerJob, hitMultipleFaces and
            // hitBackfaces.
            var pools = Pools();
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                List<RaycastHit> hits = Physics.Cast(c.from, c.direction, 0f, c.distance, pools(c.queryParameters));
                for (int k = 0; k < maxHits; k++) results[i * maxHits + k] = k < hits.Count ? hits[k] : default;
            }
            return default;
        }
    }

    public struct OverlapCapsuleCommand
    {
        public Vector3 point0, point1;
        public float radius;
        public QueryParameters queryParameters;

        public OverlapCapsuleCommand(PhysicsScene scene, Vector3 point0, Vector3 point1, float radius, QueryParameters queryParameters)
        {
            this.point0 = point0;
            this.point1 = point1;
            this.radius = radius;
            this.queryParameters = queryParameters;
        }

        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<OverlapCapsuleCommand> commands,
            Unity.Collections.NativeArray<ColliderHit> results, int minCommandsPerJob, int maxHits)
        {
            var pools = RaycastCommand.Pools();
            for (int i = 0; i < commands.Length; i++)
            {
                OverlapCapsuleCommand c = commands[i];
                List<Collider> hits = Physics.OverlapCapsule(c.point0, c.point1, c.radius, pools(c.queryParameters));
                for (int k = 0; k < maxHits; k++) results[i * maxHits + k] = k < hits.Count ? new ColliderHit { m_collider = hits[k] } : default;
            }
            return default;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_items;

        public NativeArray(T[] array, Allocator allocator) { m_items = (T[])array.Clone(); }
        public NativeArray(int length, Allocator allocator) { m_items = new T[length]; }

        public bool IsCreated => m_items != null;
        public int Length => m_items.Length;
        public T this[int i] { get => m_items[i]; set => m_items[i] = value; }
        public T[] ToArray() => (T[])m_items.Clone();
        public void Dispose() => m_items = null;
    }
}

namespace Unity.Jobs
{
    /// <summary>The stand-in runs every batch at once, so a handle is always complete.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }
}

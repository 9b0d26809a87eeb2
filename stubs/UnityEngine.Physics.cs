// Stand-in for Unity's physics: colliders (BoxCollider, MeshCollider, CharacterController) as
// world-space boxes, Physics.Raycast / RaycastAll / CheckCapsule over them, CharacterController.Move
// that stops on solid ground, steps up low ledges and is blocked by walls, and trigger entry
// (OnTriggerEnter on the trigger's behaviours) that the host checks after the game's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The collider's world-space box.</summary>
        public abstract Bounds bounds { get; }
        internal bool Solid => enabled && !isTrigger && gameObject.activeInHierarchy;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Mesh.Transform(new Bounds(center, size), transform.localToWorldMatrix);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds =>
            sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Mesh.Transform(sharedMesh.bounds, transform.localToWorldMatrix);
    }

    public sealed class CharacterController : Collider
    {
        private readonly HashSet<Collider> _inside = new HashSet<Collider>();

        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }

        public override Bounds bounds => BoxAt(transform.position);

        private Bounds BoxAt(Vector3 pos)
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(pos + Vector3.Scale(center, s), new Vector3(radius * 2f * s.x, height * s.y, radius * 2f * s.z));
        }

        private IEnumerable<Collider> Others => Object.FindObjectsOfType<Collider>().Where(c => c != this && c.Solid);

        /// <summary>Moves by the motion: sideways first (walls block it, ledges up to stepOffset are
        /// stepped onto), then up or down, stopping under ceilings and on top of the ground.</summary>
        public void Move(Vector3 motion)
        {
            if (!enabled) return;
            Vector3 pos = transform.position;
            var side = new Vector3(motion.x, 0f, motion.z);
            if (side.sqrMagnitude > 0f)
            {
                // Unity's Move slides along a wall it hits. Here a blocked sideways move instead
                // tries the x part alone, then the z part alone, and keeps the first that fits, so
                // a diagonal push into a wall may move along one axis only.
                if (!TrySide(ref pos, side) && !TrySide(ref pos, new Vector3(side.x, 0f, 0f))) TrySide(ref pos, new Vector3(0f, 0f, side.z));
            }
            isGrounded = false;
            Bounds b = BoxAt(pos);
            float dy = motion.y;
            foreach (Collider c in Others)
            {
                Bounds o = c.bounds;
                if (!OverlapXZ(b, o)) continue;
                if (dy <= 0f && o.max.y <= b.min.y + 1e-3f && o.max.y >= b.min.y + dy - 1e-3f)
                {
                    dy = o.max.y - b.min.y;
                    isGrounded = true;
                }
                else if (dy > 0f && o.min.y >= b.max.y - 1e-3f && o.min.y < b.max.y + dy) dy = o.min.y - b.max.y;
            }
            pos.y += dy;
            transform.position = pos;
        }

        private bool TrySide(ref Vector3 pos, Vector3 side)
        {
            Bounds b = BoxAt(pos + side);
            float feet = b.min.y, lift = 0f;
            foreach (Collider c in Others)
            {
                Bounds o = c.bounds;
                if (!OverlapXZ(b, o) || o.max.y <= feet + 1e-3f || o.min.y >= b.max.y) continue;
                if (o.max.y > feet + stepOffset) return false;
                lift = Math.Max(lift, o.max.y - feet);
            }
            pos += side + new Vector3(0f, lift, 0f);
            return true;
        }

        private static bool OverlapXZ(Bounds a, Bounds b) =>
            a.min.x < b.max.x && a.max.x > b.min.x && a.min.z < b.max.z && a.max.z > b.min.z;

        /// <summary>Calls OnTriggerEnter on the behaviours of each trigger this controller has just entered.</summary>
        internal void CheckTriggers()
        {
            Bounds b = bounds;
            var now = Object.FindObjectsOfType<Collider>()
                .Where(c => c.isTrigger && c.enabled && Physics.Overlap(b, c.bounds)).ToList();
            _inside.RemoveWhere(c => !now.Contains(c));
            foreach (Collider t in now)
            {
                if (!enabled || !_inside.Add(t)) continue;
                // GetMethod given only parameter types finds public methods, so a private
                // OnTriggerEnter, which Unity does call, is skipped here. Unlike Unity, the
                // controller's own behaviours get no OnTriggerEnter either.
                foreach (MonoBehaviour mb in t.gameObject.GetComponents<MonoBehaviour>())
                    mb.GetType().GetMethod("OnTriggerEnter", new[] { typeof(Collider) })?.Invoke(mb, new object[] { this });
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);   // all layers but Ignore Raycast

        internal static bool Overlap(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Every hit along the ray, nearest first; a collider the ray starts inside is not hit.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(mask, q))
            {
                Bounds b = c.bounds;
                if (b.Contains(origin)) continue;
                float tmin = 0f, tmax = maxDistance;
                Vector3 n = Vector3.zero;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                    float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    float sign = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                    if (t1 > tmin)
                    {
                        tmin = t1;
                        n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                    }
                    tmax = Math.Min(tmax, t2);
                    miss = tmin > tmax;
                }
                if (!miss) hits.Add(new RaycastHit { point = origin + dir * tmin, normal = n, distance = tmin, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// Unity gives RaycastAll hits in no set order, but this stub returns them sorted by
        /// distance. Code that takes the first element as the nearest works here but not reliably
        /// in Unity.
        /// </summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Whether the capsule's box touches any collider on the mask.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var r = new Vector3(radius, radius, radius);
            Bounds box = Bounds.FromMinMax(Vector3.Min(start, end) - r, Vector3.Max(start, end) + r);
            return Candidates(layerMask, queryTriggerInteraction).Any(c => Overlap(box, c.bounds));
        }
    }
}

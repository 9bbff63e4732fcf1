// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction: queries against the enabled colliders' world boxes,
// and the physics pass that sends OnTriggerEnter/Stay/Exit when boxes start, keep or stop overlapping a trigger.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;
        public static float defaultContactOffset { get; set; } = 0.01f;

        /// <summary>The enabled colliders of active objects, in the order they became live.</summary>
        private static readonly List<Collider> Live = new List<Collider>();
        /// <summary>Trigger pairs that overlapped at the last physics pass, keyed by instance ids (lower first).</summary>
        private static Dictionary<(int, int), (Collider a, Collider b)> _touching = new Dictionary<(int, int), (Collider, Collider)>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterHooks()
        {
            Engine.AddHook(Engine.Phase.PhysicsPass, 0, TriggerPass);
            Engine.AddReset(() =>
            {
                Live.Clear(); _touching.Clear();
                queriesHitTriggers = true; defaultContactOffset = 0.01f;
            });
        }

        internal static void Register(Collider c)
        {
            if (c.registered) return;
            c.registered = true;
            Live.Add(c);
        }

        /// <summary>A disabled or destroyed collider leaves its trigger pairs without OnTriggerExit, as in Unity.</summary>
        internal static void Unregister(Collider c)
        {
            if (!c.registered) return;
            c.registered = false;
            Live.Remove(c);
            foreach (var key in _touching.Where(p => ReferenceEquals(p.Value.a, c) || ReferenceEquals(p.Value.b, c)).Select(p => p.Key).ToList())
                _touching.Remove(key);
        }

        internal static Collider[] LiveColliders() => Live.Where(c => !c.destroyed).ToArray();

        private static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;

        internal static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
            => (layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || HitsTriggers(q));

        // ── Casts ──

        /// <summary>
        /// Where a box of these half extents, moving from its center along <paramref name="dir"/> (unit), first touches
        /// <paramref name="target"/>; false if it starts inside the target (Unity's casts skip those) or misses.
        /// </summary>
        internal static bool CastBox(Bounds target, Vector3 center, Vector3 halfExtents, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 mn = target.min - halfExtents, mx = target.max + halfExtents;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            distance = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-9f)
                {
                    if (center[i] < mn[i] || center[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - center[i]) / dir[i], t2 = (mx[i] - center[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            distance = tmin;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        /// <summary>Every collider that <paramref name="accept"/> takes and that a box cast reaches within maxDistance, nearest first.</summary>
        internal static List<RaycastHit> CastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, float maxDistance, Func<Collider, bool> accept)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            var dir = direction.normalized;
            foreach (var c in LiveColliders())
            {
                if (!accept(c)) continue;
                var b = c.WorldBounds();
                if (!CastBox(b, center, halfExtents, dir, out float t, out Vector3 n) || t > maxDistance) continue;
                var at = center + dir * t;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = halfExtents == Vector3.zero ? at : b.ClosestPoint(at) });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        internal static bool CastFirst(Vector3 center, Vector3 halfExtents, Vector3 direction, float maxDistance, Func<Collider, bool> accept, out RaycastHit hit)
        {
            var all = CastAll(center, halfExtents, direction, maxDistance, accept);
            hit = all.Count > 0 ? all[0] : default;
            return all.Count > 0;
        }

        /// <summary>The enabled colliders that <paramref name="accept"/> takes whose world boxes overlap <paramref name="box"/>.</summary>
        internal static List<Collider> Overlapping(Bounds box, Func<Collider, bool> accept)
            => LiveColliders().Where(c => accept(c) && c.WorldBounds().Intersects(box)).ToList();

        // ── Raycast ──

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Colliders are tested as their axis-aligned world boxes, not their real shapes as in
        /// Unity. A sphere cast likewise sweeps a cube of half extent radius.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, Vector3.zero, direction, maxDistance, c => Accepts(c, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, Vector3.zero, direction, maxDistance, c => Accepts(c, layerMask, queryTriggerInteraction)).ToArray();

        // ── Shape casts (the shape's box swept along the direction) ──

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, Vector3.one * radius, direction, maxDistance, c => Accepts(c, layerMask, queryTriggerInteraction), out hitInfo);

        // ── Overlaps ──

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The rotated box is widened to the axis-aligned box around it, so colliders near its
            // corners are reported that Unity's oriented test would not return.
            var ax = orientation * new Vector3(halfExtents.x, 0, 0);
            var ay = orientation * new Vector3(0, halfExtents.y, 0);
            var az = orientation * new Vector3(0, 0, halfExtents.z);
            var e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return Overlapping(new Bounds(center, e * 2f), c => Accepts(c, layerMask, queryTriggerInteraction)).ToArray();
        }

        // ── Trigger messages ──

        /// <summary>A moving body: a Rigidbody on the collider or a parent, a CharacterController, or a character motor's capsule.</summary>
        private static bool IsBody(Collider c)
            => c.attachedRigidbody != null || c is CharacterController || c.GetComponent<KinematicCharacterController.KinematicCharacterMotor>() != null;

        private static void TriggerPass()
        {
            var cols = LiveColliders();
            int n = cols.Length;
            var boxes = new Bounds[n];
            var body = new bool[n];
            var rbs = new Rigidbody[n];
            for (int i = 0; i < n; i++)
            {
                var off = cols[i].contactOffset;
                boxes[i] = cols[i].WorldBounds();
                boxes[i].Expand(off * 2f);
                rbs[i] = cols[i].attachedRigidbody;
                body[i] = IsBody(cols[i]);
            }

            var now = new Dictionary<(int, int), (Collider, Collider)>();
            for (int i = 0; i < n; i++)
            {
                if (!body[i]) continue;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || body[j] && j < i) continue;
                    var a = cols[i]; var b = cols[j];
                    // Pairs where neither collider is a trigger are skipped, and this stub sends
                    // no OnCollision messages for them, unlike Unity.
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (rbs[i] != null && ReferenceEquals(rbs[i], rbs[j])) continue;
                    if (!boxes[i].Intersects(boxes[j])) continue;
                    int ia = a.GetInstanceID(), ib = b.GetInstanceID();
                    now[ia < ib ? (ia, ib) : (ib, ia)] = ia < ib ? (a, b) : (b, a);
                }
            }

            var before = _touching;
            _touching = now;
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) SendPair("OnTriggerExit", pair.Value.a, pair.Value.b);
            foreach (var pair in now)
                SendPair(before.ContainsKey(pair.Key) ? "OnTriggerStay" : "OnTriggerEnter", pair.Value.Item1, pair.Value.Item2);
        }

        private static void SendPair(string message, Collider a, Collider b)
        {
            if (!a.registered || !b.registered) return;
            SendTo(message, a, b);
            if (!a.registered || !b.registered) return;
            SendTo(message, b, a);
        }

        /// <summary>To the scripts on the collider's object (enabled or not, as Unity), and on its Rigidbody's object if that is another.</summary>
        private static void SendTo(string message, Collider self, Collider other)
        {
            var go = self.gameObject;
            SendToScripts(go, message, other);
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go) SendToScripts(rb.gameObject, message, other);
        }

        private static void SendToScripts(GameObject go, string message, Collider other)
        {
            foreach (var c in go.ComponentList.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy)
                    Engine.Send(mb, message, other);
        }
    }
}

// Stand-in for UnityEngine.CharacterController and CollisionFlags: a capsule collider whose Move slides its box along the other colliders' boxes.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float stepOffset = 0.3f;
        public float minMoveDistance = 0.001f;

        [NonSerialized] private CollisionFlags _flags;

        public bool isGrounded => (_flags & CollisionFlags.Below) != 0;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            var s = transform.lossyScale;
            float r = radius * MaxAbs(s.x, s.z);
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s.y) - r);
            var c = position + rotation * Vector3.Scale(center, s);
            var a = rotation * Vector3.up * half;
            var e = new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z)) + Vector3.one * r;
            return new Bounds(c, e * 2f);
        }

        private bool Blocks(Collider c) => !ReferenceEquals(c, this) && !c.isTrigger;

        /// <summary>
        /// Moves by <paramref name="motion"/>, stopping at other solid colliders and sliding along them; steps up ledges up to
        /// stepOffset while walking. Returns where it touched (Below sets isGrounded).
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var start = transform.position;
            _flags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy) return _flags;
            if (motion.magnitude < minMoveDistance) return _flags;

            const float offset = 0.01f;
            var pos = start;
            var rot = transform.rotation;
            var remaining = motion;
            for (int iter = 0; iter < 5 && remaining.sqrMagnitude > 1e-10f; iter++)
            {
                var box = BoundsAt(pos, rot);
                float dist = remaining.magnitude;
                var dir = remaining / dist;
                if (!Physics.CastFirst(box.center, box.extents, dir, dist + offset, Blocks, out var hit))
                {
                    pos += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - offset);
                pos += dir * travel;
                remaining = dir * (dist - travel);
                if (hit.normal.y > 0.5f) _flags |= CollisionFlags.Below;
                else if (hit.normal.y < -0.5f) _flags |= CollisionFlags.Above;
                else
                {
                    _flags |= CollisionFlags.Sides;
                    // step up a ledge no higher than stepOffset when the way above it is free
                    float rise = hit.collider.WorldBounds().max.y - BoundsAt(pos, rot).min.y;
                    if (rise > 0f && rise <= stepOffset)
                    {
                        var up = pos + Vector3.up * (rise + offset);
                        if (Physics.Overlapping(BoundsAt(up, rot), Blocks).Count == 0) { pos = up; continue; }
                    }
                }
                remaining = Vector3.ProjectOnPlane(remaining, hit.normal);
            }
            transform.position = pos;
            return _flags;
        }
    }
}

// Stand-in for UnityEngine.CharacterController and CollisionFlags: a capsule collider whose Move slides its box along the other colliders' boxes.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, CollidedSides = 1, Above = 2, CollidedAbove = 2, Below = 4, CollidedBelow = 4 }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float slopeLimit = 45f;
        public float stepOffset = 0.3f;
        public float skinWidth = 0.08f;
        public float minMoveDistance = 0.001f;
        public bool detectCollisions = true;
        public bool enableOverlapRecovery = true;

        [NonSerialized] private CollisionFlags _flags;
        [NonSerialized] private Vector3 _velocity;

        public bool isGrounded => (_flags & CollisionFlags.Below) != 0;
        public CollisionFlags collisionFlags => _flags;
        /// <summary>The displacement of the last Move over the frame's delta time.</summary>
        public Vector3 velocity => _velocity;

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
            if (motion.magnitude < minMoveDistance) { _velocity = Vector3.zero; return _flags; }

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
            _velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            return _flags;
        }

        /// <summary>Moves at <paramref name="speed"/> (per second, horizontal) plus gravity over the frame's delta time.</summary>
        public bool SimpleMove(Vector3 speed)
        {
            float fall = isGrounded ? 0f : _velocity.y;
            var v = new Vector3(speed.x, fall + Physics.gravity.y * Time.deltaTime, speed.z);
            Move(v * Time.deltaTime);
            return isGrounded;
        }
    }
}

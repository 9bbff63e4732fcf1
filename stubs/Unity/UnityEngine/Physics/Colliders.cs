// Stand-in for UnityEngine.Collider and its shapes (Box, Sphere, Capsule, Mesh, Terrain) and PhysicsMaterial: each shape is its world-space bounding box.
using System;

namespace UnityEngine
{
    /// <summary>Surfaces are told apart by the material's name.</summary>
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;
        [NonSerialized] internal bool registered;

        public PhysicsMaterial sharedMaterial;
        public float contactOffset = Physics.defaultContactOffset;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        internal override bool EngineEnabled => m_Enabled;
        internal override void OnEngineEnable() => Physics.Register(this);
        internal override void OnEngineDisable() => Physics.Unregister(this);
        internal override void OnEngineDestroyed() => Physics.Unregister(this);

        /// <summary>The world-space box that encloses the shape; empty (zero) while the collider is disabled or inactive, as in Unity.</summary>
        public Bounds bounds => m_Enabled && go != null && go.activeInHierarchy && !destroyed ? WorldBounds() : default;

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => go?.GetComponentInParent<Rigidbody>(true);

        /// <summary>The shape's world box at the transform's current pose.</summary>
        internal Bounds WorldBounds() => BoundsAt(transform.position, transform.rotation);

        /// <summary>The shape's world box if the transform stood at this pose (scale stays the transform's).</summary>
        internal virtual Bounds BoundsAt(Vector3 position, Quaternion rotation) => new Bounds(position, Vector3.zero);

        /// <summary>The box enclosing a local box (center, size) placed at the pose, with the transform's scale.</summary>
        internal Bounds LocalBoxAt(Vector3 center, Vector3 size, Vector3 position, Quaternion rotation)
        {
            var s = transform.lossyScale;
            var c = position + rotation * Vector3.Scale(center, s);
            var h = Vector3.Scale(size * 0.5f, s);
            var ax = rotation * new Vector3(h.x, 0, 0);
            var ay = rotation * new Vector3(0, h.y, 0);
            var az = rotation * new Vector3(0, 0, h.z);
            var e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, e * 2f);
        }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => LocalBoxAt(center, size, position, rotation);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), MaxAbs(s.y, s.z));
            return new Bounds(position + rotation * Vector3.Scale(center, s), Vector3.one * (2f * r));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis of the capsule's height: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            var s = transform.lossyScale;
            int d = Mathf.Clamp(direction, 0, 2);
            float r = radius * (d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s[d]) - r);
            var axis = Vector3.zero;
            axis[d] = 1f;
            var c = position + rotation * Vector3.Scale(center, s);
            var a = rotation * axis * half;
            var e = new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z)) + Vector3.one * r;
            return new Bounds(c, e * 2f);
        }
    }

    /// <summary>The mesh placeholder has no geometry: the shape is a unit box around the object (scaled by its transform).</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => LocalBoxAt(Vector3.zero, Vector3.one, position, rotation);
    }

    /// <summary>The terrain's box: from the object's position over terrainData.size (heights are not sampled).</summary>
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            var size = terrainData != null ? terrainData.size : Vector3.zero;
            var b = new Bounds();
            b.SetMinMax(position, position + size);
            return b;
        }
    }
}

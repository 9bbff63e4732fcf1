// Stand-in for UnityEngine.Renderer and its kinds (MeshRenderer, MeshFilter, SkinnedMeshRenderer, LineRenderer, TrailRenderer): they keep materials and settings and report bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0 }
    public enum LineAlignment { View = 0 }

    public partial class Renderer : Component
    {
        private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        /// <summary>Which slots already hold this renderer's own copy (made on first access to material/materials).</summary>
        [NonSerialized] private bool[] _instanced = new bool[0];
        [NonSerialized] private MaterialPropertyBlock _block;

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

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

        internal override bool EngineEnabled => m_Enabled;

        // ── Materials ──

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) { m_Materials = new[] { value }; _instanced = new bool[1]; return; }
                m_Materials[0] = value;
                if (_instanced.Length > 0) _instanced[0] = false;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first access as Unity does.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                Instance(0);
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }

        private void Instance(int i)
        {
            if (_instanced.Length != m_Materials.Length) Array.Resize(ref _instanced, m_Materials.Length);
            if (_instanced[i] || IsNull(m_Materials[i])) return;
            var src = m_Materials[i];
            m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
            _instanced[i] = true;
        }

        // ── Property block ──

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            _block.Values.CopyFrom(properties.Values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (_block != null) dest.Values.CopyFrom(_block.Values);
            else dest.Clear();
        }

        // ── Bounds ──

        [NonSerialized] private Bounds? _boundsOverride;
        [NonSerialized] internal Bounds? _localBoundsOverride;

        /// <summary>The mesh this renderer shows, if any.</summary>
        internal virtual Mesh ShownMesh
        {
            get
            {
                var mf = go != null ? go.GetComponent<MeshFilter>() : null;
                return mf != null ? mf.sharedMesh : null;
            }
        }

        /// <summary>Bounds in the object's own space: what was set, else the mesh's, else a unit cube.</summary>
        private Bounds LocalBoundsForWorld
            => _localBoundsOverride ?? (ShownMesh is Mesh m && m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.one));

        /// <summary>The transform the local bounds are in.</summary>
        internal virtual Transform BoundsSpace => transform;

        /// <summary>World-space box around the local bounds, through the transform (or what was set).</summary>
        public Bounds bounds
        {
            get => _boundsOverride ?? ComputeWorldBounds();
            set => _boundsOverride = value;
        }

        internal virtual Bounds ComputeWorldBounds() => WorldBox(BoundsSpace, LocalBoundsForWorld);

        public Bounds localBounds
        {
            get => LocalBoundsForWorld;
            set => _localBoundsOverride = value;
        }

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            var c = local.center; var e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public sealed partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        [NonSerialized] private bool _instanced;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; _instanced = false; }
        }

        /// <summary>This filter's own copy of its mesh, made on first access as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_instanced && !IsNull(m_Mesh))
                {
                    m_Mesh = m_Mesh.Copy(m_Mesh.name + " Instance");
                    _instanced = true;
                }
                else if (IsNull(m_Mesh))
                {
                    m_Mesh = new Mesh();
                    _instanced = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; _instanced = true; }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;

        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        /// <summary>
        /// updateWhenOffscreen is only stored, and the bounds here never follow bone poses, whereas
        /// Unity recomputes a skinned renderer's bounds every frame when it is set.
        /// </summary>
        public bool updateWhenOffscreen;

        /// <summary>Setting the mesh resets the local bounds to the mesh's, as in Unity.</summary>
        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                _localBoundsOverride = null;
            }
        }

        internal override Mesh ShownMesh => m_Mesh;

        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0, 0, 1) };

        public bool useWorldSpace = true;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
        public int numCapVertices;
        public int numCornerVertices;
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public LineAlignment alignment = LineAlignment.View;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Mathf.Max(0, value));
        }

        public void SetPositions(Vector3[] positions)
        {
            int n = Mathf.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }

        public float startWidth
        {
            get => widthCurve.Evaluate(0f) * widthMultiplier;
            set => SetWidthKey(0, value);
        }

        public float endWidth
        {
            get => widthCurve.Evaluate(1f) * widthMultiplier;
            set => SetWidthKey(1, value);
        }

        private void SetWidthKey(int end, float w)
        {
            float start = end == 0 ? w : startWidth, stop = end == 1 ? w : endWidth;
            widthMultiplier = 1f;
            widthCurve = start == stop ? AnimationCurve.Constant(0f, 1f, start) : AnimationCurve.Linear(0f, start, 1f, stop);
        }

        /// <summary>Around the points (in world or local space) grown by the widest width.</summary>
        internal override Bounds ComputeWorldBounds()
        {
            if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 P(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
            var b = new Bounds(P(m_Positions[0]), Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(P(p));
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        /// <summary>Seconds a trail point lasts.</summary>
        public float time = 5f;
        /// <summary>
        /// No trail points are recorded in this stub, so time and emitting change nothing, unlike
        /// Unity, which builds a trail from the object's past positions.
        /// </summary>
        public bool emitting = true;
    }
}

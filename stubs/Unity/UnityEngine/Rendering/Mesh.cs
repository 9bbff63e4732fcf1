// Stand-in for UnityEngine.Mesh: keeps its vertex data and bounds (placeholder meshes from assets are empty, with unit bounds); nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];
        private Bounds? _bounds;

        public Mesh() { name = ""; }

        public int vertexCount => _vertices.Length;
        public int subMeshCount => 1;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = value != null ? (int[])value.Clone() : new int[0];
        }

        /// <summary>Around the vertices; a mesh with none (an art placeholder) reports a unit box.</summary>
        public Bounds bounds
        {
            get => _bounds ?? new Bounds(Vector3.zero, Vector3.one);
            set => _bounds = value;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = null; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _triangles = new int[0];
            _bounds = null;
        }

        internal Mesh Copy(string newName)
        {
            var m = new Mesh { name = newName };
            m.CopyFrom(this);
            return m;
        }

        internal void CopyFrom(Mesh src)
        {
            if (IsNull(src)) { Clear(); return; }
            _vertices = (Vector3[])src._vertices.Clone();
            _normals = (Vector3[])src._normals.Clone();
            _uv = (Vector2[])src._uv.Clone();
            _triangles = (int[])src._triangles.Clone();
            _bounds = src._bounds;
        }
    }
}

// Stand-in for UnityEngine.Mesh: keeps its vertex data and bounds (placeholder meshes from assets are empty, with unit bounds); nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private int[] _triangles = new int[0];
        private Bounds? _bounds;

        public Mesh() { name = ""; }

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

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            // Indices are stored unchecked and the bounds are left alone here, unlike Unity, which
            // rejects triangles that reference missing vertices and recalculates the bounds on
            // this assignment; in this stub the vertices setter does that instead.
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

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _triangles = new int[0];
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
            _triangles = (int[])src._triangles.Clone();
            _bounds = src._bounds;
        }
    }
}

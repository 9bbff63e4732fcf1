// Stand-in for UI Toolkit's custom drawing (UnityEngine.UIElements): MeshGenerationContext, MeshWriteData, Vertex and Painter2D. Nothing is drawn; the calls keep their buffers and state.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's custom drawing: Allocate checks its counts and returns buffers that
    /// only fill their own arrays, and nothing reaches the screen.
    /// </summary>
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public struct Vertex
    {
        public const float nearZ = 0f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }

        public VisualElement visualElement { get; }
        public Painter2D painter2D => _painter ??= new Painter2D();
        private Painter2D _painter;

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            if (vertexCount < 0 || indexCount < 0) throw new ArgumentOutOfRangeException(vertexCount < 0 ? nameof(vertexCount) : nameof(indexCount));
            if (vertexCount > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(vertexCount), "Can't allocate more than 65535 vertices.");
            return new MeshWriteData(vertexCount, indexCount, texture);
        }
    }

    /// <summary>The buffers of an allocated mesh: writes past the allocated counts throw, as in Unity.</summary>
    public class MeshWriteData
    {
        private readonly Vertex[] _vertices;
        private readonly ushort[] _indices;
        private int _nextVertex, _nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount, Texture texture)
        {
            _vertices = new Vertex[vertexCount];
            _indices = new ushort[indexCount];
            this.texture = texture;
        }

        internal Texture texture { get; }
        public int vertexCount => _vertices.Length;

        public void SetNextVertex(Vertex vertex)
        {
            if (_nextVertex >= _vertices.Length) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices written than allocated.");
            _vertices[_nextVertex++] = vertex;
        }

        public void SetNextIndex(ushort index)
        {
            if (_nextIndex >= _indices.Length) throw new ArgumentOutOfRangeException(nameof(index), "More indices written than allocated.");
            _indices[_nextIndex++] = index;
        }
    }

    /// <summary>Vector drawing: keeps its settings; the path calls draw nothing.</summary>
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineCap lineCap { get; set; }

        /// <summary>
        /// Empty bodies: Unity's Painter2D records the path and builds geometry from it on Stroke
        /// or Fill; here no path is kept and no geometry is made.
        /// </summary>
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}

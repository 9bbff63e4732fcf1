// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: named shaders, stable property ids, and material values kept in dictionaries (nothing is shaded).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}

namespace UnityEngine
{
    public partial class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly PropertyValues Globals = new PropertyValues();

        /// <summary>The properties a shader of this kind declares (the lit/unlit pipeline shaders' usual ones).</summary>
        [NonSerialized] internal readonly HashSet<int> Declared = new HashSet<int>();

        private static readonly string[] LitProperties =
        {
            "_BaseColor", "_BaseMap", "_BaseMap_ST", "_Color", "_MainTex", "_MainTex_ST", "_Cutoff", "_Surface", "_Blend",
            "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_EmissionColor", "_EmissionMap", "_Smoothness",
            "_Metallic", "_BumpMap", "_BumpScale", "_OcclusionMap", "_QueueOffset",
        };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterShaders() => Engine.AddReset(() => { Found.Clear(); Globals.Clear(); });

        internal static Shader DefaultLit => Find("Universal Render Pipeline/Lit");

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Found.TryGetValue(name, out var s) && s) return s;
            // Any non-empty name gives a shader here, made on first request, unlike Unity, which
            // returns null for a shader it cannot find. Its declared properties are the fixed lit
            // list when the name contains Lit, Standard, Unlit or Particles, and none otherwise.
            s = new Shader { name = name };
            if (name.Contains("Lit") || name.Contains("Standard") || name.Contains("Unlit") || name.Contains("Particles"))
                foreach (var p in LitProperties) s.Declared.Add(PropertyToID(p));
            Found[name] = s;
            return s;
        }

        /// <summary>Stable per name for the life of the process, as Unity's ids are.</summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (Ids)
            {
                if (Ids.TryGetValue(name, out int id)) return id;
                id = Ids.Count + 1;
                Ids[name] = id;
                Names[id] = name;
                return id;
            }
        }

        internal static string NameOf(int id) { lock (Ids) return Names.TryGetValue(id, out var n) ? n : ""; }

        public static void SetGlobalVector(int id, Vector4 value) => Globals.SetVector(id, value);
    }

    /// <summary>Values of shader properties by id: floats, vectors (colours too) and textures.</summary>
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        internal bool IsEmpty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0;
        internal void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); }
        internal bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id);

        internal void SetFloat(int id, float v) => Floats[id] = v;
        internal void SetVector(int id, Vector4 v) => Vectors[id] = v;
        internal void SetTexture(int id, Texture t) => Textures[id] = t;
        internal Vector4 GetVector(int id, Vector4 fallback) => Vectors.TryGetValue(id, out var v) ? v : fallback;
        internal Texture GetTexture(int id) => Textures.TryGetValue(id, out var t) ? t : null;

        internal void CopyFrom(PropertyValues o)
        {
            Clear();
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
        }
    }

    public partial class Material
    {
        [NonSerialized] internal readonly PropertyValues Values = new PropertyValues();
        [NonSerialized] private readonly HashSet<string> _keywords = new HashSet<string>();
        [NonSerialized] private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private Shader _shader;
        private int _renderQueue = -1;

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>For placeholders made by the asset loader (their shader is the default lit one).</summary>
        internal Material() { }

        public Material(Shader shader)
        {
            _shader = shader;
            name = "";
        }

        /// <summary>A copy with the source's shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            if (IsNull(source)) throw new ArgumentNullException(nameof(source));
            CopyPropertiesFromMaterial(source);
            _shader = source._shader;
            name = source.name;
        }

        public Shader shader
        {
            get => _shader ??= Shader.DefaultLit;
            set => _shader = value;
        }

        public int renderQueue
        {
            // A material whose queue was never set reads Geometry (2000) whatever its shader,
            // unlike Unity, where -1 means the shader's own queue is used.
            get => _renderQueue >= 0 ? _renderQueue : (int)Rendering.RenderQueue.Geometry;
            set => _renderQueue = value;
        }

        private int MainTexIdFor => shader.Declared.Contains(BaseMapId) || Values.Has(BaseMapId) ? BaseMapId : MainTexId;

        public Texture mainTexture { get => GetTexture(MainTexIdFor); set => SetTexture(MainTexIdFor, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => Values.Has(id) || shader.Declared.Contains(id);

        public void SetFloat(string name, float value) => Values.SetFloat(Shader.PropertyToID(name), value);

        public void SetColor(string name, Color value) => Values.SetVector(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>An unset colour the shader declares reads white (the pipeline shaders' default), otherwise clear.</summary>
        public Color GetColor(int id) => Values.GetVector(id, shader.Declared.Contains(id) ? (Vector4)Color.white : Vector4.zero);

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        /// <summary>Unset tiling-offset (_ST) vectors read (1, 1, 0, 0).</summary>
        public Vector4 GetVector(int id) => Values.GetVector(id, Shader.NameOf(id).EndsWith("_ST") ? new Vector4(1, 1, 0, 0) : Vector4.zero);

        public void SetTexture(int id, Texture value) => Values.SetTexture(id, value);
        public Texture GetTexture(int id) => Values.GetTexture(id);

        public bool doubleSidedGI { get; set; }

        /// <summary>Overrides a shader tag (RenderType, ...); GetTag reads it back.</summary>
        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val;
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        private void CopyPropertiesFromMaterial(Material source)
        {
            Values.CopyFrom(source.Values);
            _keywords.Clear();
            foreach (var k in source._keywords) _keywords.Add(k);
            _renderQueue = source._renderQueue;
            _tags.Clear();
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            doubleSidedGI = source.doubleSidedGI;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues Values = new PropertyValues();

        public bool isEmpty => Values.IsEmpty;
        public void Clear() => Values.Clear();

        public void SetFloat(int id, float value) => Values.SetFloat(id, value);
        public void SetColor(int id, Color value) => Values.SetVector(id, value);
        public void SetVector(int id, Vector4 value) => Values.SetVector(id, value);
        public Color GetColor(int id) => Values.GetVector(id, Vector4.zero);
    }
}

// Stand-in for UnityEngine.Texture2D, RenderTexture, Sprite and Graphics/Gizmos: textures keep a colour buffer that Blit, ReadPixels and the pixel calls copy; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public partial class Texture
    {
        /// <summary>Colour per texel, row by row from the bottom; null until something writes it (a blank texture reads clear).</summary>
        [NonSerialized] internal Color[] texels;

        internal Color[] Texels
        {
            get
            {
                int n = Mathf.Max(0, width) * Mathf.Max(0, height);
                if (texels == null || texels.Length != n) texels = new Color[n];
                return texels;
            }
        }

        internal Color Sample(float u, float v)
        {
            if (texels == null || width <= 0 || height <= 0) return Color.clear;
            int x = Mathf.Clamp((int)(u * width), 0, width - 1), y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return Texels[y * width + x];
        }
    }

    public sealed partial class Texture2D
    {
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { format = textureFormat; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Texels[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])Texels.Clone();

        /// <summary>Copies a block of the active render texture (the screen reads blank) into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color c = from != null && from.texels != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height
                        ? from.texels[sy * from.width + sx] : Color.clear;
                    SetPixel(destX + x, destY + y, c);
                }
        }

        /// <summary>Uploading is a no-op: the texels are already what reads see.</summary>
        public void Apply() { }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public int depth;
        public RenderTextureFormat format = RenderTextureFormat.Default;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterRenderTextures() => Engine.AddReset(() => { Pool.Clear(); active = null; });

        private RenderTexture() { }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width; this.height = height; this.depth = depth;
            name = "";
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }

        /// <summary>The render target reads and Blit write go to; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public bool Create() { return true; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = Pool.FirstOrDefault(r => r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
            if (rt != null) Pool.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || Pool.Contains(temp)) return;
            temp.texels = null;
            Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's texels into the destination (scaled, nearest texel); a material's shader is not run; a null destination is the screen.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            var d = dest.Texels;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    d[y * dest.width + x] = source != null ? source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height) : Color.clear;
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    /// <summary>Editor drawing aids: calls are accepted and nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maps a surface (the collider under the player's feet) to a dust colour, with no
/// artist data.
///
/// Keywords in the collider's, its parent's, its material's and its texture's names
/// decide the surface first. Without a keyword match, the material's albedo (main
/// texture average, _BaseColor or _Color) is turned into a dust tone.
///
/// A terrain is never given a flat tint: the dominant splat layer under the sample
/// point on the alphamap decides the colour.
///
/// Results for ordinary colliders and texture averages are cached.
/// </summary>
public static class SurfaceDust
{
    /// <summary>
    /// Returned for a null collider and for any material with no main texture, _BaseColor or
    /// _Color; also the fallback colour of a texture average that fails.
    /// </summary>
    public static readonly Color Default = new Color(0.78f, 0.72f, 0.63f);

    // Fixed tones per surface family, kept light so the dust reads as a puff
    // rather than dark smoke.
    private static readonly Color Grass = new Color(0.66f, 0.52f, 0.36f);
    private static readonly Color Dirt = new Color(0.66f, 0.64f, 0.6f);
    private static readonly Color Metal = new Color(0.8f, 0.8f, 0.82f);
    private static readonly Color Candy = new Color(0.88f, 0.8f, 0.92f);
    private static readonly Color Stone = new Color(0.72f, 0.7f, 0.67f);

    /// <summary>
    /// Keyed by collider, so the surface is decided once per collider and later material or name
    /// changes are not seen. Terrain colliders never enter this cache.
    /// </summary>
    private static readonly Dictionary<Collider, Color> _byCollider = new Dictionary<Collider, Color>();
    private static readonly Dictionary<Texture, Color> _texAvg = new Dictionary<Texture, Color>();

    /// <summary>
    /// The sample point only matters for terrain; every other collider gets one colour for its
    /// whole surface.
    /// </summary>
    public static Color ColorFor(Collider col, Vector3 at)
    {
        if (col == null) return Default;
        if (col is TerrainCollider tc) return FromTerrain(tc, at);
        if (_byCollider.TryGetValue(col, out Color c)) return c;
        c = Compute(col);
        _byCollider[col] = c;
        return c;
    }

    private static Color Compute(Collider col)
    {
        // The keyword is the strongest signal and overrides the material below.
        string name = (col.name + "|" + (col.transform.parent != null ? col.transform.parent.name : "")).ToLower();

        // Sample the shared material rather than the instance, so this never creates
        // a per-collider material. The renderer may sit on the collider, a child or a parent.
        Renderer rend = col.GetComponent<Renderer>();
        if (rend == null) rend = col.GetComponentInChildren<Renderer>();
        if (rend == null) rend = col.GetComponentInParent<Renderer>();
        Material mat = rend != null ? rend.sharedMaterial : null;

        if (mat != null)
        {
            Texture tex = mat.mainTexture;
            name += "|" + mat.name.ToLower() + (tex != null ? "|" + tex.name.ToLower() : "");
        }

        // Order matters: the first family whose keyword appears anywhere in the joined names wins,
        // so "candy" beats "metal" and "metal" beats "stone". Matching is by substring, so "car"
        // also hits "card" or "carpet".
        if (Has(name, "gummy", "candy", "marble", "lollipop")) return Candy;
        if (Has(name, "steel", "metal", "beam", "container", "tyre", "tire", "car",
                      "van", "dumpster", "barrel", "ladder", "crane"))
            return Metal;
        if (Has(name, "grass", "lawn", "moss", "meadow", "turf")) return Grass;
        if (Has(name, "dirt", "soil", "mud", "sand", "gravel")) return Dirt;
        if (Has(name, "concrete", "cement", "rubble", "brick", "plaster", "asphalt",
                      "road", "street", "pave", "stone", "rock"))
            return Stone;

        Color albedo;
        if (mat != null && mat.mainTexture != null) albedo = Average(mat.mainTexture);
        else if (mat != null && mat.HasProperty("_BaseColor")) albedo = mat.GetColor("_BaseColor");
        else if (mat != null && mat.HasProperty("_Color")) albedo = mat.GetColor("_Color");
        else return Default;

        return FromAlbedo(albedo);
    }

    // A green albedo maps to the grass tone. Anything else keeps its hue, loses most
    // of its saturation and gets its value lifted into a light band, so a dark surface
    // still reads as dust rather than a shadow patch.
    private static Color FromAlbedo(Color a)
    {
        // Hue runs 0 to 1 here, so the green band 0.19 to 0.47 is about 68 to 169 degrees.
        Color.RGBToHSV(a, out float h, out float s, out float v);

        // Low-saturation greens fall through and are toned like any other colour.
        if (h > 0.19f && h < 0.47f && s > 0.18f) return Grass;

        s *= 0.45f;
        // Value 0 gives 0.42 clamped up to 0.62; value 1 gives 1.02 clamped down to 0.8. Every
        // result lands in 0.62 to 0.8.
        v = Mathf.Clamp(v * 0.6f + 0.42f, 0.62f, 0.8f);
        return Color.HSVToRGB(h, s, v);
    }

    private static Color FromTerrain(TerrainCollider tc, Vector3 at)
    {
        // Find the dominant splat layer at the sample point and classify it by the
        // layer's and its diffuse texture's names.
        Terrain terrain = tc.GetComponent<Terrain>();
        // A terrain with no data, or (below) no layer for the winning index, dusts as grass.
        if (terrain == null || terrain.terrainData == null) return Grass;
        TerrainData td = terrain.terrainData;

        Vector3 local = at - terrain.transform.position;
        // World offset scaled to alphamap texels; a point off the terrain is clamped to the
        // nearest edge texel instead of failing. Example: local.x 50 on a size 100 terrain with
        // width 513 gives x 256.
        int x = Mathf.Clamp(Mathf.RoundToInt(local.x / td.size.x * (td.alphamapWidth - 1)), 0, td.alphamapWidth - 1);
        int z = Mathf.Clamp(Mathf.RoundToInt(local.z / td.size.z * (td.alphamapHeight - 1)), 0, td.alphamapHeight - 1);

        float[,,] maps = td.GetAlphamaps(x, z, 1, 1);
        // Ties keep the lower layer index because only a strictly greater weight replaces the
        // best.
        int dom = 0; float best = -1f;
        for (int i = 0; i < td.alphamapLayers; i++)
            if (maps[0, 0, i] > best) { best = maps[0, 0, i]; dom = i; }

        TerrainLayer layer = td.terrainLayers != null && dom < td.terrainLayers.Length ? td.terrainLayers[dom] : null;
        if (layer == null) return Grass;

        string n = (layer.name + "|" + (layer.diffuseTexture != null ? layer.diffuseTexture.name : "")).ToLower();
        if (Has(n, "grass", "moss")) return Grass;
        if (Has(n, "dirt", "soil", "mud", "sand", "gravel")) return Dirt;
        if (Has(n, "rock", "stone", "cliff")) return Stone;

        // Unnamed layer: fall back to the averaged colour of its texture.
        if (layer.diffuseTexture != null) return FromAlbedo(Average(layer.diffuseTexture));
        return Grass;
    }

    // Average an 8x8 downsample of the texture. The blit into a render texture yields
    // a readable copy even when the texture asset itself is not readable.
    private static Color Average(Texture tex)
    {
        if (_texAvg.TryGetValue(tex, out Color cached)) return cached;
        // 8x8 keeps the readback to 64 pixels; sRGB read/write matches the colour space the
        // texture is sampled in.
        RenderTexture rt = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The active render texture is global state, so it is saved here and put back in finally
        // even if the blit or readback throws.
        RenderTexture prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D t = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            t.Apply();
            Color[] px = t.GetPixels();
            Color sum = Color.black;
            foreach (Color p in px) sum += p;
            cached = sum / px.Length;
            // The temporary Texture2D is a real engine object and would otherwise stay alive after
            // this call.
            Object.Destroy(t);
        }
        catch
        {
            // Any failure is cached as Default, so the same texture is not retried.
            cached = Default;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
        // Forced opaque so a transparent texture still yields a visible tone.
        cached.a = 1f;
        _texAvg[tex] = cached;
        return cached;
    }

    private static bool Has(string s, params string[] keys)
    {
        foreach (string k in keys) if (s.Contains(k)) return true;
        return false;
    }
}

using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Drifts a cloud material's _BaseMap texture across a surface over time, so
/// the clouds read as wind-blown instead of a static texture on a plane.
///
/// HOW IT WORKS / WHAT YOU SET
/// - Drop this on ANY GameObject that has a Renderer (the plane/ceiling/etc.
///   carrying the cloud material). It animates that one renderer, plus any
///   child renderers if "Include Children" is on (default on — covers a parent
///   holding several clouds as children).
/// - Drift happens on the material's _BaseMap_ST.zw (the UV offset slot)
///   through a per-instance MaterialPropertyBlock, so N cloud planes reusing
///   ONE material each drift independently without copying the material or
///   fighting over each other's offset. _BaseMap_ST.xy (tiling) is read once
///   from the material and never changed — this only MOVES the clouds.
/// - Uses _BaseMap (the URP property name) and falls back to _MainTex_ST when
///   the material has no _BaseMap but does have _MainTex. Materials with
///   neither are skipped.
/// </summary>
[DisallowMultipleComponent]
public class CloudTextureScroller : MonoBehaviour
{
    [Header("Scope")]
    [Tooltip("Scroll every child renderer under this object. Off = only this object's own renderer.")]
    public bool includeChildren = true;

    [Header("Drift (wind)")]
    [Tooltip("Primary wind direction in UV space. All clouds mostly drift this way.")]
    public Vector2 windDirection = new Vector2(1f, 0.12f);
    [Tooltip("Base scroll speed in UV units per second. Clouds are slow — 0.005 to 0.02 looks gentle.")]
    public float scrollSpeed = 0.012f;

    [Header("Per-plane variation (realism)")]
    [Tooltip("Random +/- added to each plane's speed so they don't all move at the same rate.")]
    public float speedVariation = 0.006f;
    [Tooltip("Random +/- angle (degrees) added to each plane's direction so they fan out slightly.")]
    [Range(0f, 90f)]
    public float directionJitter = 18f;
    [Tooltip("Randomize each plane's starting offset so they don't begin perfectly aligned.")]
    public bool randomizeStartOffset = true;

    // Per-plane cached materialpropertyblock state.
    private class CloudPlane
    {
        public Renderer renderer;
        public MaterialPropertyBlock mpb;
        public int stPropId;
        public Vector2 tiling;
        public Vector2 offset;
        public Vector2 velocity;   // final per-second drift after variation
    }
    private readonly List<CloudPlane> _planes = new List<CloudPlane>();

    private void Start() { Build(); }

    /// <summary>
    /// Rebuilds the plane list from scratch, so calling it again drops earlier per-plane random
    /// speeds, headings and offsets.
    /// </summary>
    private void Build()
    {
        _planes.Clear();

        var renderers = includeChildren
            ? GetComponentsInChildren<Renderer>(true)
            : GetComponents<Renderer>();

        // A zero wind vector has no direction, so it falls back to +X instead of normalizing to
        // NaN.
        Vector2 baseDir = windDirection.sqrMagnitude < 1e-6f ? Vector2.right : windDirection.normalized;

        foreach (var r in renderers)
        {
            var mat = r.sharedMaterial;
            if (mat == null) continue;

            // Prefer the URP property name.
            bool hasBase = mat.HasProperty("_BaseMap");
            string stName = hasBase ? "_BaseMap_ST" : "_MainTex_ST";
            if (!hasBase && !mat.HasProperty("_MainTex")) continue;

            Vector4 st = mat.GetVector(stName);
            var plane = new CloudPlane
            {
                renderer = r,
                mpb      = new MaterialPropertyBlock(),
                stPropId = Shader.PropertyToID(stName),
                tiling   = new Vector2(st.x, st.y),
                offset   = new Vector2(st.z, st.w),
            };

            // Direction: rotate windDirection by a random jitter so each plane
            // drifts at its own heading (fan-out), not one parallel stream.
            float jitterRad = Random.Range(-directionJitter, directionJitter) * Mathf.Deg2Rad;
            // Standard 2D rotation of baseDir by the jitter angle; at 18 degrees a (1,0) wind
            // becomes about (0.95, 0.31).
            float cos = Mathf.Cos(jitterRad), sin = Mathf.Sin(jitterRad);
            Vector2 dir = new Vector2(baseDir.x * cos - baseDir.y * sin,
                                      baseDir.x * sin + baseDir.y * cos);
            // Clamped at zero so a variation larger than the base speed stops a plane rather than
            // reversing it.
            float speed = Mathf.Max(0f, scrollSpeed + Random.Range(-speedVariation, speedVariation));
            plane.velocity = dir * speed;

            if (randomizeStartOffset)
            {
                // Adds up to one full tile; the offset is wrapped into [0,1) on the first Update
                // anyway.
                plane.offset += new Vector2(Random.value, Random.value);
            }

            _planes.Add(plane);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < _planes.Count; i++)
        {
            var p = _planes[i];
            // Renderers destroyed after Build stay in the list and are skipped here.
            if (p.renderer == null) continue;

            p.offset += p.velocity * dt;
            // wrap with Repeat so the offset stays in [0,1) and tiling stays stable
            p.offset.x = Mathf.Repeat(p.offset.x, 1f);
            p.offset.y = Mathf.Repeat(p.offset.y, 1f);

            // Reading the existing block first keeps any other properties already set on this
            // renderer.
            p.renderer.GetPropertyBlock(p.mpb);
            // Tiling is written back unchanged because _ST carries tiling and offset in one
            // vector.
            p.mpb.SetVector(p.stPropId, new Vector4(p.tiling.x, p.tiling.y, p.offset.x, p.offset.y));
            p.renderer.SetPropertyBlock(p.mpb);
        }
    }
}

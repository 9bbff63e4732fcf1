using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Ambient life for the island. Two pieces, both deliberately restrained:
///
/// 1. Camera-local gold motes - a small, slowly drifting field of glowing
///    dust in the air in front of wherever the player is looking. Never
///    spread over the whole scene - always local to the camera, with a soft
///    fade in and out and a gentle size pulse.
///
/// 2. Butterflies - one continuous, looping particle system per group of
///    BananaLeaf trees, living around the trees as you approach. A butterfly
///    is a billboard particle animated through a 2-tile texture sheet (the
///    wing flap), given a random pink-to-blue start tint.
///
/// Performance is driven by camera proximity: each group's butterfly
/// emission is switched off when the camera is far away, and the motes are
/// a hard-capped particle count.
/// </summary>
public class AmbientLifeVFX : MonoBehaviour
{
    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material glowMat;
    [SerializeField] private Material butterflyMat;
    [SerializeField] private Material moteMat;

    [Header("Motes")]
    [SerializeField] private float moteRadius = 16f;
    [SerializeField] private int moteCount = 200;
    [SerializeField] private Color moteColour = new Color(1f, 0.92f, 0.65f, 1f);

    [Header("Butterflies")]
    [SerializeField] private float butterflyRange = 55f;
    [SerializeField] private int butterfliesPerGroup = 9;

    private ParticleSystem _motes;
    private readonly List<ParticleSystem> _butterflies = new List<ParticleSystem>();
    private readonly List<Transform> _butterflyAnchors = new List<Transform>();

    private void Awake()
    {
        BuildMotes();
    }

    private void Start()
    {
        // Anchor each group of BananaLeaf trees with one shared butterfly
        // system, so the particle count doesn't depend on how many trees a
        // group holds.
        HashSet<Transform> groups = new HashSet<Transform>();
        // Every Transform in the scene is scanned once here, so BananaLeaf trees spawned later get
        // no butterflies; a tree with no parent is skipped because the parent is the group key.
        foreach (Transform t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
        {
            // A case-insensitive substring match, so "bananaleaf_02" or "OldBananaLeaf" count too;
            // several matching trees under one parent collapse into one group through the HashSet.
            if (t.name.IndexOf("BananaLeaf", System.StringComparison.OrdinalIgnoreCase) >= 0 && t.parent != null)
                groups.Add(t.parent);
        }

        foreach (Transform g in groups)
        {
            // Bounds of every active renderer in the group; a group with
            // nothing to render gets no butterflies.
            Renderer[] all = g.GetComponentsInChildren<Renderer>();
            if (all.Length == 0) continue;
            // Bounds are seeded from the first renderer rather than a default Bounds, which would
            // otherwise drag the box out to the world origin.
            Bounds clusterB = all[0].bounds;
            foreach (Renderer r in all) clusterB.Encapsulate(r.bounds);
            // The two lists are filled in step so index i pairs a particle system with its anchor
            // in RangeLoop; they must only ever grow together.
            _butterflies.Add(BuildButterflies(g, clusterB));
            _butterflyAnchors.Add(g);
        }

        StartCoroutine(RangeLoop());
    }

    private void LateUpdate()
    {
        Camera cam = Camera.main;
        if (cam == null || _motes == null) return;

        // Follow the camera and shift the EMITTER forward along the view ray
        // so the field appears IN FRONT of the character rather than at nose
        // level - you see them around where you're looking.
        _motes.transform.position = cam.transform.position + cam.transform.forward * (moteRadius * 0.45f);
    }

    private System.Collections.IEnumerator RangeLoop()
    {
        WaitForSeconds wait = new WaitForSeconds(0.6f);
        while (true)
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Squared distance avoids a square root per group; 55 m gives 3025.
                float r2 = butterflyRange * butterflyRange;
                for (int i = 0; i < _butterflies.Count; i++)
                {
                    ParticleSystem ps = _butterflies[i];
                    // A system destroyed along with its tree group comes back as Unity-null and is
                    // skipped, while its anchor slot stays in place.
                    if (ps == null) continue;
                    bool near = (_butterflyAnchors[i].position - cam.transform.position).sqrMagnitude < r2;
                    ParticleSystem.EmissionModule em = ps.emission;
                    // Only a change of state touches the system, so a group already in range isn't
                    // restarted every 0.6 s.
                    if (em.enabled != near)
                    {
                        em.enabled = near;
                        // Disabling emission alone lets living butterflies finish their lives and
                        // fade out rather than vanishing.
                        if (near && !ps.isPlaying) ps.Play();
                    }
                }
            }
            yield return wait;
        }
    }

    #region Motes
    private void BuildMotes()
    {
        GameObject go = new GameObject("~Ambient_Motes");
        go.transform.SetParent(transform, false);
        _motes = go.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule main = _motes.main;
        main.loop = true;
        main.playOnAwake = true;
        main.maxParticles = moteCount;
        main.prewarm = true;               // already everywhere when the level loads
        main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 11f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.34f);
        main.startColor = new ParticleSystem.MinMaxGradient(moteColour, new Color(moteColour.r, moteColour.g, moteColour.b, moteColour.a * 0.6f));
        // World space lets particles stay where they spawned while the emitter follows the camera,
        // which is what gives the field its parallax.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = -0.004f;

        ParticleSystem.EmissionModule em = _motes.emission;
        // At 200 motes this is about 28.6 per second; 200 spawned over 7 s is within the 6-11 s
        // lifetime, so the cap stays near full.
        em.rateOverTime = moteCount / 7f;   // refill before the oldest die
        em.enabled = true;

        // Emit from a sphere volume centred on the follower, not a single
        // point - gives the field actual parallax against the ground/sky as
        // the camera rotates, instead of sitting glued to the lens.
        ParticleSystem.ShapeModule shape = _motes.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = moteRadius;
        shape.radiusThickness = 1f;         // volume, not just the surface

        ParticleSystem.NoiseModule noise = _motes.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 0.15f;
        noise.scrollSpeed = 0.1f;
        noise.damping = true;

        // Properly soft fade in AND out - particles ease across instead of
        // popping. Alpha goes 0 -> 1 -> 0 over the life, with a small size
        // swell that reads as a gentle pulse rather than a hard cut.
        ParticleSystem.ColorOverLifetimeModule col = _motes.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        ParticleSystem.SizeOverLifetimeModule siz = _motes.sizeOverLifetime;
        siz.enabled = true;
        AnimationCurve pulse = new AnimationCurve(
            new Keyframe(0f, 0.6f), new Keyframe(0.25f, 1f), new Keyframe(0.5f, 0.55f),
            new Keyframe(0.75f, 1f), new Keyframe(1f, 0.6f));
        // The multiplier of 1 scales the curve as is, so each mote's size runs 0.6 -> 1 -> 0.55 ->
        // 1 -> 0.6 of its start size, two swells per life.
        siz.size = new ParticleSystem.MinMaxCurve(1f, pulse);

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        // If both materials are null the renderer is left with no material.
        r.material = moteMat != null ? moteMat : glowMat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Large fudge shifts the motes' sort order against other transparent objects.
        r.sortingFudge = 50f;
    }
    #endregion

    #region Butterflies
    private ParticleSystem BuildButterflies(Transform group, Bounds b)
    {
        GameObject go = new GameObject("~Ambient_Butterflies");
        // Parent under the actual group so moving islands / tree pickups
        // carry the butterflies with them.
        go.transform.SetParent(group, true);
        // 1.2 m above the group's centre, so butterflies float near the
        // upper leaves rather than skimming the ground.
        go.transform.position = b.center + Vector3.up * 1.2f;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.maxParticles = butterfliesPerGroup;
        main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.34f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.55f, 0.75f, 1f),
            new Color(0.6f, 0.85f, 1f, 1f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0f;

        ParticleSystem.EmissionModule em = ps.emission;
        // 9 per group gives one per second; with 9-14 s lifetimes the 9-particle cap is reached
        // and held.
        em.rateOverTime = butterfliesPerGroup / 9f;   // matched to lifetime to avoid gaps
        em.enabled = false;                           // toggled in RangeLoop when near

        Vector3 s = b.size;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // 0.8x of the group's XZ footprint (at least 3 m) so the butterflies
        // hug the trees rather than the empty bounding corners. Generous
        // 2.5 m Y so they spawn at varied heights.
        shape.scale = new Vector3(Mathf.Max(3f, s.x * 0.8f), 2.5f, Mathf.Max(3f, s.z * 0.8f));

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        // Strong turbulence = pronounced darting/jitter.
        noise.strength = 1.6f;
        noise.frequency = 0.35f;
        noise.scrollSpeed = 0.4f;
        noise.damping = true;
        noise.octaveCount = 2;

        // Flutter: a gentle vertical bob over the life; no extra lateral drift.
        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        vel.enabled = true;
        AnimationCurve flutterZero = AnimationCurve.Constant(0f, 1f, 0f);
        // Constant zero curves for X and Z keep the module from adding sideways drift; only Y is
        // driven.
        vel.x = new ParticleSystem.MinMaxCurve(1f, flutterZero);
        vel.z = new ParticleSystem.MinMaxCurve(1f, flutterZero);
        // The 0.25 multiplier makes the bob run from +0.05 to -0.05 m/s and back over a life.
        vel.y = new ParticleSystem.MinMaxCurve(0.25f,
            new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, -0.2f), new Keyframe(1f, 0.2f)));

        ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.limit = 1.4f;
        lim.dampen = 0.3f;

        // Two-frame wing-flap - open wing / closed wing - driven over the
        // particle's life so each butterfly flaps continuously.
        ParticleSystem.TextureSheetAnimationModule tex = ps.textureSheetAnimation;
        tex.enabled = true;
        tex.numTilesX = 2;
        tex.numTilesY = 1;
        tex.animation = ParticleSystemAnimationType.WholeSheet;
        // 100 cycles over a 9-14 s life is roughly 7-11 flaps per second.
        tex.cycleCount = 100;
        tex.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        // Billboards aligned to their velocity, so each butterfly faces the
        // way it flies.
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.material = butterflyMat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.alignment = ParticleSystemRenderSpace.Velocity;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        ParticleSystem.ColorOverLifetimeModule colOL = ps.colorOverLifetime;
        colOL.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),           // random startColor wing tint
                new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0.5f),
                new GradientColorKey(Color.white, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(1f, 0.92f),
                new GradientAlphaKey(0f, 1f),                    // soft death fade
            });
        colOL.color = grad;

        // Stopped until RangeLoop finds the camera near; playOnAwake is off for the same reason.
        ps.Stop();
        return ps;
    }
    #endregion

}

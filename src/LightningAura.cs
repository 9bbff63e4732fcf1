using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Orange lightning crackling around a body, with a soft glow and sparks.
/// Self-contained: the whole thing is one hidden child built at runtime, so adding it to a
/// body and toggling it needs nothing authored in the project beyond the materials.
/// </summary>
[DisallowMultipleComponent]
public class LightningAura : MonoBehaviour
{
    [Header("Body")]
    [SerializeField] float bodyHeight  = 1.9f;   // feet → top of head
    [SerializeField] float bodyRadius  = 0.42f;  // widest at the chest

    [Header("Bolts")]
    [SerializeField] int   boltCount   = 14;     // arcs alive at once
    [SerializeField] int   segments    = 9;
    [SerializeField] float jitter      = 0.14f;
    /// <summary>
    /// Lives are drawn uniformly from minLife to maxLife for each redraw.
    /// </summary>
    [SerializeField] float minLife     = 0.05f;  // each bolt redraws itself at an uneven rate,
    [SerializeField] float maxLife     = 0.12f;  // so the field never pulses in sync
    [SerializeField] float widthMin    = 0.025f;
    [SerializeField] float widthMax    = 0.07f;
    /// <summary>
    /// reachOutChance is the chance that a redraw picks an outward stab instead of a surface arc.
    /// </summary>
    [SerializeField, Range(0, 1)] float reachOutChance = 0.35f; // some bolts throw out past the body

    [SerializeField] float reachOut    = 0.7f;

    [Header("Look")]
    [SerializeField] Color coreColour = new Color(1f, 0.95f, 0.75f);
    [SerializeField] Color edgeColour = new Color(1f, 0.5f, 0.08f);
    [SerializeField] Material boltMaterial;      // AuraBolt.mat
    [SerializeField] Material glowMaterial;      // AuraGlow.mat
    [SerializeField] Material sparkMaterial;     // AuraSpark.mat

    readonly List<Bolt> _bolts = new List<Bolt>();

    ParticleSystem _glow;
    ParticleSystem _sparks;

    Transform _root;
    bool _on;

    public bool IsOn => _on;

    void Awake()
    {
        // _buf is sized from segments in Awake, so changing segments afterwards has no effect on
        // it.
        _buf  = new Vector3[segments + 1];
        _root = new GameObject("~LightningAura").transform;
        _root.SetParent(transform, false);
        _root.localPosition = Vector3.zero;

        for (int i = 0; i < boltCount; i++)
            _bolts.Add(new Bolt
            {
                lr     = MakeLine("Bolt" + i),
                branch = MakeLine("Branch" + i),
                dieAt  = -1f,
            });

        BuildGlow();
        BuildSparks();
        // The aura starts hidden, and the glow and spark emission start disabled.
        SetActive(false);
    }

    public void SetActive(bool on)
    {
        _on = on;
        // Turning off the root hides every bolt and particle at once, because they all hang under
        // it.
        _root.gameObject.SetActive(on);

        // StopEmitting lets live particles finish. They are hidden anyway while the root is
        // inactive.
        if (_glow  != null) { var em = _glow.emission;  em.enabled = on; if (on) _glow.Play();  else _glow.Stop (false, ParticleSystemStopBehavior.StopEmitting); }
        if (_sparks != null) { var em = _sparks.emission; em.enabled = on; if (on) _sparks.Play(); else _sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting); }

        if (!on)
        {
            // Clear, so the next activation doesn't flash the last bolt
            foreach (var b in _bolts) { b.lr.enabled = false; b.branch.enabled = false; b.dieAt = -1f; }
        }
    }

    void LateUpdate()
    {
        if (!_on) return;
        float now = Time.time;

        foreach (var b in _bolts)
        {
            // A dieAt of -1 makes a bolt redraw on the first frame it is active.
            if (now < b.dieAt) continue;

            Redraw(b);
            b.dieAt = now + Random.Range(minLife, maxLife);
        }
    }

    private Vector3 OnBody(float radiusMul)
    {
        float a = Random.value * Mathf.PI * 2f;
        // Starting at 0.05 keeps points just above the feet.
        float y = Random.Range(0.05f, bodyHeight);

        // Waist-in: a person in profile, not a constant-radius cylinder. This reads as a chest
        // and a head rather than a uniform column.
        float t    = Mathf.Clamp01(y / bodyHeight);
        // For example, t = 0.5 gives sin 1, so the bulge is 1.0; at t = 0 or 1 it is 0.65.
        float bulge = Mathf.Sin(t * Mathf.PI) * 0.35f + 0.65f; // ~1 at the chest, ~0.65 at the ankle and head
        float r     = bodyRadius * bulge * radiusMul;

        return new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
    }

    void Redraw(Bolt b)
    {
        // Usually a short arc between two points on the body; sometimes a stab from the body
        // out to a point beyond it.
        Vector3 a = OnBody(1f);

        Vector3 c;
        if (Random.value < reachOutChance)
        {
            // Out past the body, roughly level with where the bolt started.
            Vector3 outward = new Vector3(a.x, 0f, a.z).normalized;
            c = a + outward * reachOut + Vector3.up * Random.Range(-0.4f, 0.4f);
        }
        else
        {
            c = OnBody(1f);   // the odd short arc along the surface keeps the edges busy
        }

        Jagged(a, c, _buf, jitter);
        Apply(b.lr, _buf, Random.Range(widthMin, widthMax));

        // A thinner fork branching off a point along the main bolt.
        int j = Random.Range(2, segments - 2);
        Vector3 jp  = _buf[j];
        Vector3 end = jp + Random.onUnitSphere * 0.28f + Vector3.up * Random.Range(-0.1f, 0.25f);

        // The branch always has 5 points, no matter what segments is set to.
        Vector3[] bt = new Vector3[5];
        Jagged(jp, end, bt, jitter * 0.6f);
        Apply(b.branch, bt, Random.Range(widthMin, widthMax) * 0.5f);
    }

    // A jagged polyline a → b, pinned at both ends so the head of a flare still meets the body.
    static void Jagged(Vector3 a, Vector3 b, Vector3[] into, float jitter)
    {
        int n = into.Length - 1;
        Vector3 span = b - a;

        // Perpendicular frame, so the zig-zag runs across the span rather than along it.
        // Crossing against a random sphere direction works for any span direction.
        Vector3 p1 = Vector3.Cross(span.normalized, Random.onUnitSphere).normalized;
        // p1 is perpendicular to the span, so p2 completes a frame at right angles to both.
        Vector3 p2 = Vector3.Cross(span.normalized, p1);

        for (int i = 0; i <= n; i++)
        {
            float t = i / (float)n;
            Vector3 p = Vector3.Lerp(a, b, t);

            // Deepest in the middle, so a stab or a branch bows and still lands on its target
            float env = Mathf.Sin(t * Mathf.PI);
            // The offsets are not normalized, so a point can move up to jitter * √2 at the middle
            // of the span.
            p += (p1 * Random.Range(-1f, 1f) + p2 * Random.Range(-1f, 1f)) * jitter * env;
            into[i] = p;
        }
    }

    void Apply(LineRenderer lr, Vector3[] pts, float width)
    {
        lr.enabled       = true;
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
        lr.widthMultiplier = width;

        // Intensity drifts per bolt (0.75 - 1.1) so the field has a range of brightness
        // instead of every arc landing on the same level.
        float lum = Random.Range(0.75f, 1.1f);

        // A new Gradient is built on every redraw, so each bolt gets its own brightness.
        var grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(edgeColour * lum, 0f), // bright, so the head of a stab reads
                new GradientColorKey(coreColour * lum, 0.5f),
                new GradientColorKey(edgeColour * lum, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.2f, 0f),  // edges tips don't just stop
                new GradientAlphaKey(1f,   0.15f),
                new GradientAlphaKey(1f,   0.85f),
                new GradientAlphaKey(0.2f, 1f),
            }
        );
        lr.colorGradient = grad;
    }

    LineRenderer MakeLine(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);

        var lr = go.AddComponent<LineRenderer>();
        lr.material       = boltMaterial;
        // Local space with _root under the body means the bolts follow the body without being
        // recomputed.
        lr.useWorldSpace  = false;          // local space parented to the body → moves with it
        lr.alignment      = LineAlignment.View;
        lr.textureMode    = LineTextureMode.Stretch;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows    = false;
        lr.enabled = false;

        return lr;
    }

    void BuildGlow()
    {
        var go = new GameObject("~AuraGlow");
        go.transform.SetParent(_root, false);
        go.transform.localPosition = new Vector3(0f, bodyHeight * 0.5f, 0f);

        _glow = go.AddComponent<ParticleSystem>();

        var main = _glow.main;
        main.loop             = true;
        main.playOnAwake      = false;
        main.maxParticles     = 24;
        main.startLifetime    = 0.5f;
        main.startSpeed       = 0f;
        // Tall billboards covering the body, so the glow reads as the body's own colour
        // rather than a blob floating around it.
        main.startSize3D      = true;
        // The sizes are derived from bodyRadius and bodyHeight once, when the glow is built.
        // Changing them later does not resize it.
        main.startSizeX       = new ParticleSystem.MinMaxCurve(bodyRadius * 3.2f, bodyRadius * 4.2f);
        main.startSizeY       = new ParticleSystem.MinMaxCurve(bodyHeight * 1.15f, bodyHeight * 1.35f);
        main.startSizeZ       = 1.0f;
        main.startColor       = new ParticleSystem.MinMaxGradient(
            new Color(edgeColour.r, edgeColour.g, edgeColour.b, 0.28f),
            new Color(coreColour.r, coreColour.g, coreColour.b, 0.18f));
        // Local simulation keeps the glow and sparks attached to a moving body.
        main.simulationSpace  = ParticleSystemSimulationSpace.Local;
        main.startRotation    = 0f;

        var emission = _glow.emission;
        emission.rateOverTime = 8f;
        emission.enabled      = false;

        // Spawned from a small sphere at the body's middle, so the glow stays centred on it.
        var shape = _glow.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius    = 0.06f;

        // Fade in, hold, then fade out
        var col = _glow.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = g;

        var size = _glow.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.9f, 1f, 1.08f));

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material            = glowMaterial;
        pr.renderMode          = ParticleSystemRenderMode.Billboard;
        pr.sortingFudge        = 5f;
        pr.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows      = false;
    }

    void BuildSparks()
    {
        var go = new GameObject("~AuraSparks");
        go.transform.SetParent(_root, false);
        go.transform.localPosition = new Vector3(0f, bodyHeight * 0.5f, 0f);

        _sparks = go.AddComponent<ParticleSystem>();

        var main = _sparks.main;
        main.loop              = true;
        main.playOnAwake       = false;
        main.maxParticles      = 120;
        main.startLifetime     = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        main.startSpeed        = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
        main.startSize         = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
        main.startColor        = new ParticleSystem.MinMaxGradient(coreColour, edgeColour);
        main.simulationSpace   = ParticleSystemSimulationSpace.Local;
        // A negative gravity modifier makes the sparks drift upward.
        main.gravityModifier   = -0.3f;   // a little buoyancy — reads as rising energy, not rain
        main.startRotation     = new ParticleSystem.MinMaxCurve(0f, 6.28f);

        var emission = _sparks.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(70f);
        emission.enabled      = false;

        // Around the body and a little beyond it — this is a field, not a cone out the front.
        // Scattered through a box sized to the body, so the sparks read as the body's own energy.
        var shape = _sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The spawn box is 2.2 × radius wide and a full body tall, centred at half height, so it
        // covers feet to head.
        shape.scale     = new Vector3(bodyRadius * 2.2f, bodyHeight, bodyRadius * 2.2f);

        // Spark, then gone — a flick, not a streak
        var col = _sparks.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = g;

        var size = _sparks.sizeOverLifetime;
        size.enabled = true;
        size.size    = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));

        // Jitter plus a little spin — the cheap way to read as electricity rather than rain
        var rot = _sparks.rotationOverLifetime;
        rot.enabled = true;
        rot.z       = new ParticleSystem.MinMaxCurve(-4f, 4f);

        var noise = _sparks.noise;
        noise.enabled     = true;
        noise.strength    = 0.6f;
        noise.frequency   = 1.5f;
        noise.scrollSpeed = 1.5f;

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material          = sparkMaterial;
        pr.renderMode        = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows    = false;
    }

    class Bolt
    {
        public LineRenderer lr;
        public LineRenderer branch;
        public float dieAt;
    }
    
    Vector3[] _buf;
}

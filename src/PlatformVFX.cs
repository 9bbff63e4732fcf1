/*
 * Every effect draws from six shared world-space particle systems that Awake builds once. Each
 * Emit call moves one of these pools, retunes its speed, size and optional tint, then emits a
 * burst without disturbing particles already in flight. OnEnable and OnDisable hook static
 * gameplay events, while OnPlayerLanded is called directly by landing code. Start scans the scene
 * once: lifts with a PhysicsMover go into a watch list that FixedUpdate samples for stop events,
 * and each gummy renderer gets its own looping system. A coroutine started in Start switches those
 * loops on and off by camera distance.
 */
using System.Collections;
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Procedural VFX. Every effect is built at runtime from a fixed pool of particle systems
/// created in Awake(); nothing is created per event, effects are emitted from the pools.
///
/// Triggered by gameplay events: a beacon being reached, a mushroom bounce, a mushroom king
/// charge/launch, lift/mover stops (detected in FixedUpdate) and player landings.
/// Gummies get a small glitter loop that only emits while the camera is in range.
/// </summary>
public class PlatformVFX : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDisable only if it still points here, so disabling an older
    /// instance does not null out a newer one's reference.
    /// </summary>
    public static PlatformVFX Instance { get; private set; }

    [Header("Tuning")]
    [SerializeField] private float gummyGlitterRange = 60f;
    /// <summary>
    /// Together with liftMovingSpeed this forms a hysteresis in units per second. A lift counts as
    /// moving above liftMovingSpeed, and its stop effect fires only after it falls below
    /// liftStopSpeed, so speeds between the two change nothing.
    /// </summary>
    [SerializeField] private float liftStopSpeed = 0.35f;
    [SerializeField] private float liftMovingSpeed = 1.5f;

    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material smokeMat;
    [SerializeField] private Material starMat;
    [SerializeField] private Material ringMat;
    [SerializeField] private Material streakMat;

    /// <summary>
    /// The six shared pools; every event effect emits from one of these, and each keeps the speed
    /// and size settings of the last Emit call that used it.
    /// </summary>
    private ParticleSystem _spores, _sporeRing, _glitter, _dust, _streaks, _flash;
    private readonly List<GummyGlitter> _gummies = new List<GummyGlitter>();
    private readonly List<MoverWatch> _movers = new List<MoverWatch>();

    /// <summary>
    /// Per-lift state that FixedUpdate keeps between steps: lastPos gives speed by difference,
    /// wasMoving arms the stop effect, and peak records the fastest speed of the current run to
    /// scale it.
    /// </summary>
    private class MoverWatch
    {
        public PhysicsMover mover;
        public Collider col;
        public Vector3 lastPos;
        public bool wasMoving;
        public float peak;
    }

    /// <summary>
    /// Pairs a gummy's renderer transform, used for the distance test, with its own looping glitter
    /// system.
    /// </summary>
    private class GummyGlitter
    {
        public Transform t;
        public ParticleSystem ps;
    }

    private void Awake()
    {
        Instance = this;
        // Pools must exist before any event handler or OnPlayerLanded emits; Emit returns early on
        // a null pool.
        BuildPools();
    }

    private void OnEnable()
    {
        NavBeacon.OnReached += OnBeaconReached;
        MushroomJumperBounce.OnBounced += OnMushroomBounce;
        MushroomKingLauncher.OnCharge += OnKingCharge;
        MushroomKingLauncher.OnLaunch += OnKingLaunch;
    }

    private void OnDisable()
    {
        NavBeacon.OnReached -= OnBeaconReached;
        MushroomJumperBounce.OnBounced -= OnMushroomBounce;
        MushroomKingLauncher.OnCharge -= OnKingCharge;
        MushroomKingLauncher.OnLaunch -= OnKingLaunch;
        if (Instance == this) Instance = null;
    }

    private void Start()
    {
        // Lifts/platforms: watch PhysicsMover velocity for start/stop "dust settles".
        foreach (var lc in FindObjectsByType<LiftController>(FindObjectsSortMode.None))
        {
            var mover = lc.GetComponent<PhysicsMover>();
            if (mover == null) continue;
            // lastPos starts at the current position, so the first FixedUpdate sample reads zero
            // speed rather than a jump. col is the first child collider, used later to place dust
            // at the lift's underside.
            _movers.Add(new MoverWatch { mover = mover, col = lc.GetComponentInChildren<Collider>(), lastPos = mover.transform.position });
        }

        // Gummies: a glitter loop only while the camera is near. Everything
        // else is one-shot bursts from event hooks, not constantly-playing systems.
        foreach (var mr in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            // Only the renderer's own name is checked here, not its parents. Renderers named LOD1,
            // LOD2 or ~EdgeGlow are skipped, and any other whose name contains gummy in any case
            // gets a loop.
            if (mr.name == "LOD1" || mr.name == "LOD2" || mr.name == "~EdgeGlow") continue;
            if (!mr.name.ToLower().Contains("gummy")) continue;
            _gummies.Add(new GummyGlitter { t = mr.transform, ps = MakeGlitterLoop(mr) });
        }

        // The loops start with emission off, so nothing glitters until the first pass finds the
        // camera near.
        StartCoroutine(GlitterRangeLoop());
    }

    // === Player landings ================================================================

    public void OnPlayerLanded(Collider ground, Vector3 point, float strength)
    {
        if (ground == null) return;
        Transform groundTransform = ground.transform;
        // Builds the full hierarchy path of the ground, so a match anywhere up the parent chain
        // counts; for example Level/GummyBridge/Mesh becomes level/gummybridge/mesh.
        string path = groundTransform.name;
        for (Transform parent = groundTransform.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        path = path.ToLower();

        if (path.Contains("gummy"))
        {
            // Lerp clamps strength to 0..1; a strength of 0.5 gives 18 motes and a ring of size
            // 0.85.
            Emit(_glitter, point + Vector3.up * 0.1f, Mathf.RoundToInt(Mathf.Lerp(10f, 26f, strength)), 3.5f, 1f);
            Emit(_sporeRing, point, 1, 0f, Mathf.Lerp(0.6f, 1.1f, strength), new Color(1f, 0.55f, 0.9f, 0.7f));
            return;
        }

        if (path.Contains("mushroom") || path.Contains("shroom")) return;   // handled via MushroomJumperBounce

        // Any ground with a PhysicsMover on itself or a parent gets dust, and other ground gets
        // nothing. A strength of 1 gives 16 particles at speed 2.6 and size 1.1.
        if (ground.GetComponentInParent<PhysicsMover>() != null)
        {
            // Dust on lifts and moving platforms.
            Emit(_dust, point, Mathf.RoundToInt(Mathf.Lerp(6f, 16f, strength)), Mathf.Lerp(1.2f, 2.6f, strength), Mathf.Lerp(0.5f, 1.1f, strength));
        }
    }

    // === Beacons ========================================================================

    private void OnBeaconReached(NavBeacon b)
    {
        // The pulse runs as a coroutine so its later rings can wait without blocking the event
        // caller.
        StartCoroutine(BeaconPulse(b.transform.position));
    }

    private IEnumerator BeaconPulse(Vector3 basePos)
    {
        Vector3 g = basePos + Vector3.up * 0.15f;
        var gold = new Color(1f, 0.85f, 0.4f, 0.9f);

        // The payoff burst: a ground ring, streaks shooting out of the pad, a sparkle
        // column and a flash, followed by two wider rings.
        Emit(_sporeRing, g, 1, 0f, 5f, gold);
        Emit(_streaks, basePos + Vector3.up * 0.4f, 36, 16f, 1.3f);
        Emit(_glitter, basePos + Vector3.up * 1.2f, 40, 6f, 1.1f, gold);
        Emit(_flash, basePos + Vector3.up * 2.2f, 1, 0f, 6f);

        yield return new WaitForSeconds(0.12f);
        // The second ring comes 0.12 s after the burst and the third at 0.26 s. Through the ring
        // pool's growth curve, a start size of 9 spans 2.7 to 27, so each ring is wider than the
        // last while its alpha drops.
        Emit(_sporeRing, g, 1, 0f, 9f, new Color(1f, 0.9f, 0.55f, 0.7f));

        yield return new WaitForSeconds(0.14f);
        Emit(_sporeRing, g, 1, 0f, 14f, new Color(1f, 0.95f, 0.7f, 0.45f));
        Emit(_glitter, basePos + Vector3.up * 1f, 24, 4f, 0.9f, gold);
    }

    // === Mushrooms ======================================================================

    private static Vector3 Top(Component c, out float width)
    {
        // The top point is the centre of the collider bounds raised to their highest y, and width
        // is the larger of the x and z extents.
        var col = c.GetComponentInChildren<Collider>();
        width = col != null ? Mathf.Max(col.bounds.size.x, col.bounds.size.z) : 2f;
        // Without a collider, the effect sits at the transform's position with an assumed width of
        // 2.
        if (col == null) return c.transform.position;
        var b = col.bounds;
        return new Vector3(b.center.x, b.max.y, b.center.z);
    }

    private void OnMushroomBounce(MushroomJumperBounce m, Collider player)
    {
        Vector3 top = Top(m, out float w);
        // Sizes follow the cap width. A width of 2 gives spores of size 0.7 and a ring of 1.6,
        // while a width of 6 hits the caps of 1.6 and 3.5.
        Emit(_spores, top, 22, 3.2f, Mathf.Clamp(w * 0.35f, 0.5f, 1.6f));
        Emit(_sporeRing, top + Vector3.up * 0.05f, 1, 0f, Mathf.Clamp(w * 0.8f, 1f, 3.5f));
    }

    private void OnKingCharge(MushroomKingLauncher k, PlayerController p)
    {
        Vector3 top = Top(k, out _);
        // The top is sampled once at charge start, so the build-up stays where the cap was at that
        // moment.
        StartCoroutine(KingChargeRoutine(top, k));
    }

    private IEnumerator KingChargeRoutine(Vector3 top, MushroomKingLauncher k)
    {
        // Build up: gold streaks + sparkle around the cap while the launcher charges.
        float t = 0f;
        // Duration follows the launcher's delay, falls back to 0.6 s when delay is zero or
        // negative, and never drops below 0.25 s.
        float dur = Mathf.Max(0.25f, k.delay > 0 ? k.delay : 0.6f);
        var wait = new WaitForSeconds(0.08f);
        while (t < dur)
        {
            Emit(_streaks, top + Vector3.up * 0.2f, 3, 4f, 0.7f);
            Emit(_glitter, top + Random.insideUnitSphere * 1.5f + Vector3.up * 0.6f, 2, 1.5f, 0.8f, new Color(1f, 0.85f, 0.4f, 1f));
            // t advances by the fixed step rather than by measured time. With a duration of 0.6
            // the loop emits eight times, at t from 0 to 0.56.
            t += 0.08f;
            yield return wait;
        }
    }

    private void OnKingLaunch(MushroomKingLauncher k, PlayerController p)
    {
        Vector3 top = Top(k, out _);
        Emit(_spores, top, 70, 6.5f, 2.4f);
        Emit(_sporeRing, top + Vector3.up * 0.1f, 1, 0f, 6f);
        Emit(_streaks, top + Vector3.up * 0.5f, 40, 14f, 1.4f);
        Emit(_flash, top + Vector3.up * 1.5f, 1, 0f, 5f);
        Emit(_glitter, top + Vector3.up * 1f, 30, 5f, 1f, new Color(1f, 0.85f, 0.4f, 1f));
    }

    // === Moving platforms / lifts =======================================================

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        // Guards the division by dt in the speed calculation.
        if (dt <= 0f) return;
        foreach (var w in _movers)
        {
            if (w.mover == null) continue;
            Vector3 pos = w.mover.transform.position;
            // Speed comes from the position change per physics step, so it needs nothing from the
            // mover besides its transform.
            float speed = (pos - w.lastPos).magnitude / dt;
            w.lastPos = pos;

            if (speed > liftMovingSpeed)
            {
                w.wasMoving = true;
                w.peak = Mathf.Max(w.peak, speed);
            }
            else if (w.wasMoving && speed < liftStopSpeed)
            {
                w.wasMoving = false;
                // Dust is placed at the bottom centre of the collider's bounds, falling back to
                // the mover's position when there is no collider.
                Vector3 at = w.col != null ? new Vector3(w.col.bounds.center.x, w.col.bounds.min.y, w.col.bounds.center.z) : pos;
                // Peak speed maps onto 0..1 between 5 and 35 units per second, clamped. A peak of
                // 20 gives k of 0.5, which yields 17 dust particles at speed 2.25 and size 1.2,
                // plus a ring of 3.
                float k = Mathf.InverseLerp(5f, 35f, w.peak);
                // Resetting peak lets the next run scale from its own top speed.
                w.peak = 0f;
                Emit(_dust, at, Mathf.RoundToInt(Mathf.Lerp(10f, 24f, k)), Mathf.Lerp(1.5f, 3f, k), Mathf.Lerp(0.8f, 1.6f, k));
                Emit(_sporeRing, at + Vector3.up * 0.05f, 1, 0f, Mathf.Lerp(2f, 4f, k), new Color(1f, 0.95f, 0.8f, 0.6f));
            }
        }
    }

    // === Gummies: proximity-gated glitter loop ==========================================

    private IEnumerator GlitterRangeLoop()
    {
        var wait = new WaitForSeconds(0.5f);
        while (true)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                Vector3 cp = cam.transform.position;
                // Squared distances avoid a square root per gummy; the default range of 60
                // compares against 3600.
                float r2 = gummyGlitterRange * gummyGlitterRange;
                foreach (var g in _gummies)
                {
                    if (g.t == null || g.ps == null) continue;
                    bool near = (g.t.position - cp).sqrMagnitude < r2;
                    var em = g.ps.emission;
                    if (em.enabled == near) continue;
                    em.enabled = near;
                    // Play is needed because MakeGlitterLoop leaves the system stopped. When the
                    // camera moves away only emission is switched off, so live motes finish their
                    // lifetime instead of vanishing.
                    if (near && !g.ps.isPlaying) g.ps.Play();
                }
            }
            yield return wait;
        }
    }

    private ParticleSystem MakeGlitterLoop(MeshRenderer r)
    {
        var go = new GameObject("~GummyGlitter");
        // Parented with worldPositionStays false, so the system sits at the renderer's origin and
        // the box shape offset below is expressed in the renderer's local space.
        go.transform.SetParent(r.transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var m = ps.main;
        m.loop = true;
        m.playOnAwake = false;
        // At 3 per second with lifetimes up to 2 s, about six motes are alive at once, under the
        // cap of 8.
        m.maxParticles = 8;
        m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.9f, 1f), new Color(0.6f, 1f, 1f, 1f));
        // World space: motes stay put after spawning (a twinkle must not drift).
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        // A slight negative gravity makes motes rise slowly.
        m.gravityModifier = -0.02f;
        var em = ps.emission;
        em.rateOverTime = 3f;
        em.enabled = false;   // toggled by GlitterRangeLoop

        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Box;
        // The box spans 90% of the renderer's world bounds and is centred on the bounds centre
        // converted into local space.
        sh.scale = r.bounds.size * 0.9f;
        sh.position = r.transform.InverseTransformPoint(r.bounds.center);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var gt = new Gradient();
        gt.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = gt;

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        // Rotation rates here are given directly in radians per second, unlike Spin, which
        // converts from degrees.
        rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.material = starMat;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;

        ps.Stop();
        return ps;
    }

    // === Pools ==========================================================================

    private void Emit(ParticleSystem ps, Vector3 at, int count, float speed, float size = 1f, Color? tint = null)
    {
        if (ps == null || count <= 0) return;
        // Moving the pool leaves particles already out where they are, because every pool
        // simulates in world space; only the new burst starts here.
        ps.transform.position = at;
        var m = ps.main;
        // Speed is randomised between half and the full value, and size between 0.7 and 1.3 times
        // the given value. A call with speed 4 and size 1 gives speeds from 2 to 4 and sizes from
        // 0.7 to 1.3.
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
        if (tint.HasValue) m.startColor = tint.Value;
        // The pool's maxParticles caps how many particles can be alive, so a large burst on a busy
        // pool loses the excess.
        ps.Emit(count);
    }

    private void BuildPools()
    {
        // The arguments after the material are max particles, lifetime range, the two start
        // colours picked between, gravity modifier, and whether to apply the default 0.45 to 1.7
        // growth.
        _spores = Pool("~Pool_Spores", smokeMat, 200, 0.8f, 1.5f,
            new Color(0.8f, 0.95f, 0.55f, 0.85f),
            new Color(0.95f, 1f, 0.75f, 0.7f), 0.25f, true);
        {
            var shSp = _spores.shape;
            shSp.shapeType = ParticleSystemShapeType.Hemisphere;
            shSp.radius = 0.4f;
            Damp(_spores, 0.6f);
            Spin(_spores, 60f);
        }

        _sporeRing = Pool("~Pool_Ring", ringMat, 16, 0.4f, 0.4f,
            new Color(0.8f, 1f, 0.6f, 0.8f),
            new Color(0.8f, 1f, 0.6f, 0.8f), 0f, false);
        // The ring lies flat on the ground and grows 0.3->3 over its life.
        _sporeRing.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        Grow(_sporeRing, 0.3f, 3f);

        _glitter = Pool("~Pool_Glitter", starMat, 200, 0.5f, 1f,
            new Color(1f, 0.6f, 0.9f, 1f),
            new Color(0.6f, 1f, 1f, 1f), 0.3f, false);
        {
            var shGs = _glitter.shape;
            shGs.shapeType = ParticleSystemShapeType.Sphere;
            shGs.radius = 0.25f;
            Grow(_glitter, 1f, 0.1f);
            Spin(_glitter, 260f);
            Damp(_glitter, 0.5f);
        }

        _dust = Pool("~Pool_Dust", smokeMat, 200, 0.7f, 1.3f,
            new Color(0.85f, 0.78f, 0.68f, 0.85f),
            new Color(0.98f, 0.94f, 0.88f, 0.7f), -0.08f, true);
        {
            var sh = _dust.shape;
            sh.shapeType = ParticleSystemShapeType.Hemisphere;
            sh.radius = 0.35f;
            Damp(_dust, 0.55f);
            Spin(_dust, 40f);
        }

        _streaks = Pool("~Pool_Streaks", streakMat, 120, 0.3f, 0.5f,
            new Color(1f, 0.95f, 0.75f, 0.95f),
            new Color(0.9f, 1f, 0.85f, 0.95f), -0.5f, false);
        {
            var sh = _streaks.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 14f;
            sh.radius = 0.4f;
            // Rotating the pool -90 degrees about X turns the cone's local +Z axis to world up.
            // Emit never changes rotation, so streaks always shoot upward.
            _streaks.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            // Light streaks stretch along their travel direction.
            var rend = _streaks.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            // Each streak's length combines a base of 2.6 times its size with a part proportional
            // to its speed.
            rend.velocityScale = 0.1f;
            rend.lengthScale = 2.6f;
            Grow(_streaks, 1f, 0.1f);
        }

        _flash = Pool("~Pool_Flash", starMat, 8, 0.35f, 0.35f,
            new Color(1f, 0.95f, 0.8f, 1f), new Color(1f, 0.95f, 0.8f, 1f), 0f, false);
        // The flash swells from 0.4 to 1.6 times its start size over its short life.
        Grow(_flash, 0.4f, 1.6f);

        foreach (var ps in new[] { _spores, _sporeRing, _glitter, _dust, _streaks, _flash })
            ps.Play();
    }

    private ParticleSystem Pool(string name, Material mat, int max, float lifeMin, float lifeMax, Color colorA, Color colorB, float gravity, bool grow)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();

        var m = ps.main;
        m.loop = true;
        m.playOnAwake = true;
        m.maxParticles = max;
        m.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        m.startSpeed = 1f;
        m.startSize = 1f;
        m.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
        // Each particle starts at a random angle within a full turn.
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        m.gravityModifier = gravity;
        m.simulationSpace = ParticleSystemSimulationSpace.World;

        var em = ps.emission;
        // With both rates at zero a pool never spawns particles on its own; all of them come from
        // Emit.
        em.rateOverTime = 0f;
        em.rateOverDistance = 0f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
        col.color = gradient;

        if (grow) Grow(ps, 0.45f, 1.7f);

        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.material = mat;
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        return ps;
    }

    private static void Grow(ParticleSystem ps, float from, float to)
    {
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // The size multiplier eases from "from" at birth to "to" at death; Grow(ps, 1, 0.1)
        // shrinks a particle to a tenth of its start size.
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, from, 1f, to));
    }

    private static void Damp(ParticleSystem ps, float amount)
    {
        var lv = ps.limitVelocityOverLifetime;
        lv.enabled = true;
        // Enables the limit-velocity module with this dampen factor, so burst particles slow down
        // after their initial speed.
        lv.dampen = amount;
    }

    private static void Spin(ParticleSystem ps, float maxDegPerSec)
    {
        var rol = ps.rotationOverLifetime;
        rol.enabled = true;
        // Rotation curves take radians, so the degrees are converted. Spin(ps, 60) gives each
        // particle a random rate between about -1.05 and 1.05 radians per second.
        rol.z = new ParticleSystem.MinMaxCurve(-maxDegPerSec * Mathf.Deg2Rad, maxDegPerSec * Mathf.Deg2Rad);
    }
}

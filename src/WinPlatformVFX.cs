/*
 * Waits for the static GameManager.OnMatchWon event, and on the first win builds six particle
 * systems as children tinted with the winner's colour. It then runs a coroutine that places and
 * fires them around the goal found in Start. Build has to run before Celebrate because Celebrate
 * uses the particle fields it fills. Celebrate emits the one-shot flash, stars and rings by hand
 * and switches on the looping column, sparks and confetti. It spawns fireworks until
 * celebrationSeconds have passed, then turns emission off so the live particles fade out.
 */
using System.Collections;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// World-space win celebration: a column of streaks shooting up from the goal,
/// expanding shock-ring bursts, a long confetti rain falling onto the goal,
/// sparks, a flash, a small camera shake, and a steady stream of fireworks.
///
/// Everything is generated in code from the assigned materials, it needs no
/// textures, no scene edits, and stops when the celebration ends.
/// </summary>
public class WinPlatformVFX : MonoBehaviour
{
    /// <summary>
    /// The big prefab is picked for about 30% of fireworks when set; if both are empty, no
    /// fireworks appear.
    /// </summary>
    [Header("Pack prefabs")]
    [SerializeField]
    private GameObject fireworkPrefab;
    [SerializeField]
    private GameObject fireworkBigPrefab;

    [Header("Tuning")]
    [SerializeField]
    private float celebrationSeconds = 8f;
    /// <summary>
    /// Team 1 gets teamBColour; any other team number gets teamAColour.
    /// </summary>
    [SerializeField]
    private Color teamAColour = new Color(1.0f, 0.35f, 0.3f);
    [SerializeField]
    private Color teamBColour = new Color(0.35f, 0.6f, 1.0f);
    [SerializeField]
    private float columnHeight = 60f;

    [Header("Materials (auto-load if empty)")]
    [SerializeField]
    private Material glowMat;
    [SerializeField]
    private Material ringMat;
    [SerializeField]
    private Material streakMat;
    [SerializeField]
    private Material starMat;
    [SerializeField]
    private Material confettiMat;

    /// <summary>
    /// These stay null until Build runs on the first win.
    /// </summary>
    private ParticleSystem _column;
    private ParticleSystem _rings;
    private ParticleSystem _confetti;
    private ParticleSystem _sparks;
    private ParticleSystem _flash;
    private ParticleSystem _stars;

    private Transform _goal;
    /// <summary>
    /// World-space bounds of the goal; all positions and sizes below are derived from them.
    /// </summary>
    private Bounds _goalBounds;
    /// <summary>
    /// Lets only the first win event play; later ones return at once.
    /// </summary>
    private bool _played;

    private void Awake()
    {
    }

    /// <summary>
    /// Removing the handler in OnDisable keeps a disabled or destroyed component from staying
    /// subscribed to the static event.
    /// </summary>
    private void OnEnable() => GameManager.OnMatchWon += OnMatchWon;
    private void OnDisable() => GameManager.OnMatchWon -= OnMatchWon;

    /// <summary>
    /// The goal is looked up once; if none exists yet, _goal stays null and every win is ignored.
    /// </summary>
    private void Start()
    {
        // The goal being won is the hot zone.
        var g = FindAnyObjectByType<VPlatformGoal>();
        if (g != null)
        {
            _goal = g.transform;
            var col = g.GetComponent<Collider>();
            // Without a collider, a 10-unit cube (extents 5) around the goal's position is used.
            _goalBounds = col != null ? col.bounds
                : new Bounds(_goal.position, Vector3.one * 10f);
        }
    }

    private void OnMatchWon(int team)
    {
        if (_played || _goal == null)
            return;
        _played = true;

        var c = team == 1 ? teamBColour : teamAColour;
        // Build runs first so the coroutine finds its particle systems ready.
        Build(c);
        StartCoroutine(Celebrate(c));
    }

    private IEnumerator Celebrate(Color tint)
    {
        // The emit point is 0.3 above the bottom of the bounds, at its horizontal centre: centre
        // (0,5,0) with extents (4,5,6) gives (0,0.3,0).
        var top = new Vector3(_goalBounds.center.x, _goalBounds.min.y + 0.3f,
            _goalBounds.center.z);
        // The larger horizontal extent, 6 in that example, scales the rings and the firework
        // spread.
        float half = Mathf.Max(_goalBounds.extents.x, _goalBounds.extents.z);

        // ---- Impact: flash, stars burst, an expanding ring, a small shake ----
        _flash.transform.position = top + Vector3.up * 3f;
        // Emit spawns particles directly, since Sys gave these systems an emission rate of zero.
        _flash.Emit(1);
        _stars.transform.position = top + Vector3.up * 2f;
        _stars.Emit(60);
        // Runs as its own coroutine, so the rings go off while this one continues.
        StartCoroutine(Rings(top, half));

        // ---- A continuous column shooting up ----
        _column.transform.position = top;
        // The module is a handle onto the system, so the same variable can switch emission off
        // again at the end.
        var colEmission = _column.emission;
        colEmission.enabled = true;
        _column.Play();
        _sparks.transform.position = top + Vector3.up * 1.0f;
        var sparkEmission = _sparks.emission;
        sparkEmission.enabled = true;
        _sparks.Play();

        // A small camera shake from the local player's Cinemachine impulse source.
        var local = PlayerController.Local;
        // With no local player, or no impulse source on it, the shake is skipped.
        if (local != null)
        {
            var src = local.GetComponent<CinemachineImpulseSource>();
            if (src != null)
                src.GenerateImpulse(Vector3.down * 0.4f);
        }

        // ---- Confetti rain: starts above the goal and falls onto it ----
        _confetti.transform.position = top + Vector3.up * 18f;
        var confettiEmission = _confetti.emission;
        confettiEmission.enabled = true;
        _confetti.Play();

        // ---- Fireworks, a steady stream across the whole window ----
        float t = 0f;
        float nextFire = 0f;
        // On the first frame t and nextFire are both 0, so a firework fires at once; with gaps of
        // 0.35 to 0.8 s, 8 s gives roughly 10 to 23 fireworks.
        while (t < celebrationSeconds)
        {
            if (t >= nextFire)
            {
                // Spread over ±60% of half across and 14 to 26 units above the emit point.
                Vector3 at = top + new Vector3(
                    Random.Range(-half, half) * 0.6f,
                    Random.Range(14f, 26f),
                    Random.Range(-half, half) * 0.6f);
                var prefab = Random.value < 0.3f && fireworkBigPrefab != null
                    ? fireworkBigPrefab : fireworkPrefab;
                if (prefab != null)
                {
                    var fw = Instantiate(prefab, at, Quaternion.identity);
                    // The pack prefab is tiny, scale it up to read in the sky.
                    fw.transform.localScale = Vector3.one * 2.5f;
                    // Each firework is destroyed after 4 s whether or not its effect has finished.
                    Destroy(fw, 4f);
                }
                nextFire = t + Random.Range(0.35f, 0.8f);
            }
            t += Time.deltaTime;
            yield return null;
        }

        // Everything winds down on its own as the particles die.
        confettiEmission.enabled = false;
        sparkEmission.enabled = false;
        colEmission.enabled = false;
    }

    /// <summary>Three expanding shock rings, a beat apart.</summary>
    private IEnumerator Rings(Vector3 at, float half)
    {
        // With half = 6 the radii are 3.6, 7.8 and 13.2, giving start sizes of 1.26, 2.73 and
        // 4.62.
        float[] radii = { half * 0.6f, half * 1.3f, half * 2.2f };
        foreach (float r in radii)
        {
            _rings.transform.position = at + Vector3.up * 0.2f;
            var main = _rings.main;
            // A change to startSize applies only to particles emitted after it, so each ring keeps
            // its own size.
            main.startSize = r * 0.35f;
            _rings.Emit(1);
            yield return new WaitForSeconds(0.14f);
        }
    }

    /// <summary>
    /// Each call adds new child objects; _played limits it to one call.
    /// </summary>
    private void Build(Color tint)
    {
        var hot = new Color(tint.r, tint.g, tint.b, 0.9f);

        // Column: upward streaks from a disc around the goal.
        _column = Sys("~Win_Column", streakMat, maxParticles: 400,
            lifeMin: 2.2f, lifeMax: 3.2f,
            c: Color.Lerp(hot, Color.white, 0.4f), spdMin: 18f, spdMax: 26f);
        var col = _column;
        var shape = col.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 0f;
        // The disc radius is 35% of the smaller horizontal extent but at least 2: extents 4 and 6
        // give 1.4, so 2 is used.
        shape.radius = Mathf.Max(2f, Mathf.Min(_goalBounds.extents.x, _goalBounds.extents.z) * 0.35f);
        // A thickness of 1 emits from the whole disc, not just its rim.
        shape.radiusThickness = 1f;
        // Rotates the local XY plane, which the cone base lies in, into the horizontal plane.
        col.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        var colEm = col.emission;
        colEm.rateOverTime = 120f;
        // Emission stays off until Celebrate enables it.
        colEm.enabled = false;
        var colMain = col.main;
        colMain.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        var colRend = col.GetComponent<ParticleSystemRenderer>();
        colRend.renderMode = ParticleSystemRenderMode.Stretch;
        // Streaks stretch with speed: 0.05 × 18–26 adds 0.9–1.3 to the base length scale of 6.
        colRend.velocityScale = 0.05f;
        colRend.lengthScale = 6f;
        var colSize = col.sizeOverLifetime;
        colSize.enabled = true;
        // The size multiplier eases from 1 down to 0.2 over each particle's life.
        colSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, 1, 1, 0.2f));

        // Rings: horizontal discs expanding from a tiny core.
        _rings = Sys("~Win_Rings", ringMat, maxParticles: 8, lifeMin: 0.6f, lifeMax: 0.6f,
            c: hot, spdMin: 0f, spdMax: 0f);
        // Horizontal billboards lie flat, so the zero-speed rings spread over the ground around
        // the goal.
        _rings.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var rSize = _rings.sizeOverLifetime;
        rSize.enabled = true;
        rSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, 0.3f, 1, 3.4f));

        // Confetti: a wide box scattering down, pieces tumbling as they fall.
        _confetti = Sys("~Win_Confetti", confettiMat, maxParticles: 900,
            lifeMin: 5f, lifeMax: 8f, c: Color.white, spdMin: 0.5f, spdMax: 2f);
        var conf = _confetti;
        var shape2 = conf.shape;
        shape2.shapeType = ParticleSystemShapeType.Box;
        // The box spans 90% of the goal's footprint and is 2 units deep.
        shape2.scale = new Vector3(_goalBounds.size.x * 0.9f, 2f, _goalBounds.size.z * 0.9f);
        var confEm = conf.emission;
        confEm.rateOverTime = 110f;
        confEm.enabled = false;
        var confMain = conf.main;
        confMain.startSize = new ParticleSystem.MinMaxCurve(0.28f, 0.5f);
        confMain.gravityModifier = 0.12f;
        confMain.startRotation3D = true;
        // 6.28 is about 2π radians, so each axis starts at a random orientation.
        confMain.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        confMain.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        confMain.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        // Golds, greens and white, the team colour stays in the mix.
        var confColor = new Gradient();
        confColor.SetKeys(
            new[]
            {
                new GradientColorKey(tint, 0f),
                new GradientColorKey(new Color(1f, 0.9f, 0.3f), 0.25f),
                new GradientColorKey(new Color(0.4f, 1f, 0.5f), 0.5f),
                new GradientColorKey(Color.white, 0.75f),
                new GradientColorKey(tint, 1f),
            },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        // RandomColor mode gives each piece one colour picked at a random point on this gradient.
        confMain.startColor = new ParticleSystem.MinMaxGradient(confColor)
        { mode = ParticleSystemGradientMode.RandomColor };
        // Heavy tumbling in turbulent gusts of air.
        var rot = conf.rotationOverLifetime;
        rot.enabled = true;
        rot.separateAxes = true;
        // Rotation speeds are in radians per second, set separately per axis.
        rot.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
        rot.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
        rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
        var noise = conf.noise;
        noise.enabled = true;
        noise.strength = 1.2f;
        noise.frequency = 0.4f;
        noise.damping = true;
        // Air resistance caps the fall speed.
        var lim = conf.limitVelocityOverLifetime;
        lim.enabled = true;
        // Speeds above 3.5 are reduced by a 0.2 fraction, so pieces drift down instead of speeding
        // up under gravity and noise.
        lim.limit = 3.5f;
        lim.dampen = 0.2f;
        conf.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Billboard;

        // Sparks: a spray flung out and up from the base.
        _sparks = Sys("~Win_Sparks", starMat, maxParticles: 300, lifeMin: 1.2f, lifeMax: 2.2f,
            c: new Color(1f, 0.9f, 0.5f, 1f), spdMin: 8f, spdMax: 14f);
        var sparks = _sparks;
        var shape3 = sparks.shape;
        shape3.shapeType = ParticleSystemShapeType.Cone;
        shape3.angle = 35f;
        shape3.radius = 1.5f;
        // The same tilt as the column points the 35° cone upward.
        sparks.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        var sEm = sparks.emission;
        sEm.rateOverTime = 70f;
        sEm.enabled = false;
        var sMain = sparks.main;
        sMain.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
        // A gravity of 0.9 pulls the sparks back down after they fly up.
        sMain.gravityModifier = 0.9f;
        var sRot = sparks.rotationOverLifetime;
        sRot.enabled = true;
        sRot.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
        var sSize = sparks.sizeOverLifetime;
        sSize.enabled = true;
        sSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, 1, 1, 0.1f));

        // Flash: one big soft bloom.
        _flash = Sys("~Win_Flash", glowMat, maxParticles: 4, lifeMin: 0.7f, lifeMax: 0.7f,
            c: Color.Lerp(hot, Color.white, 0.5f), spdMin: 0f, spdMax: 0f);
        var flash = _flash;
        var fMain = flash.main;
        // With the lifetime curve the flash grows from 10.4 to 41.6 units over 0.7 s.
        fMain.startSize = 26f;
        var fSize = flash.sizeOverLifetime;
        fSize.enabled = true;
        fSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, 0.4f, 1, 1.6f));

        // Stars: a small burst at the impact.
        _stars = Sys("~Win_Stars", starMat, maxParticles: 80, lifeMin: 0.8f, lifeMax: 1.4f,
            c: Color.Lerp(hot, Color.white, 0.3f), spdMin: 8f, spdMax: 16f);
        var stars = _stars;
        var shape4 = stars.shape;
        shape4.shapeType = ParticleSystemShapeType.Sphere;
        shape4.radius = 1f;
        var sMain2 = stars.main;
        sMain2.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        sMain2.gravityModifier = 0.5f;
        var sSize2 = stars.sizeOverLifetime;
        sSize2.enabled = true;
        sSize2.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, 1, 1, 0.1f));

        // These three only show what is emitted by hand, since their rate is zero; the looping
        // systems are started in Celebrate.
        foreach (var ps in new[] { _rings, flash, stars })
            ps.Play();
    }

    /// <summary>
    /// Creates a child system sitting at this object's position that loops but does not play on
    /// awake. Its emission rate is zero until a caller sets one. Color over lifetime holds full
    /// alpha until 60% of a particle's life, then fades to zero.
    /// </summary>
    private ParticleSystem Sys(string name, Material mat, int maxParticles,
        float lifeMin, float lifeMax, Color c, float spdMin, float spdMax)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.maxParticles = maxParticles;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        main.startColor = c;
        // World space keeps emitted particles where they are when Celebrate moves the emitter
        // between emits.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var em = ps.emission;
        em.rateOverTime = 0f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.material = mat;
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        // Shadows are turned off for every effect.
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        return ps;
    }
}

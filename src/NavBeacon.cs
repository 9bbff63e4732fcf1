using System.Collections;
using UnityEngine;

/// <summary>
/// Waypoint beacon: a RISING beam of light with spinning structure on top.
///
/// BEAM: a cylinder whose LENGTH grows when the beacon lights up. Its radius
/// follows the length near zero so no sliver shows while closed, and a flare
/// multiplier widens it during the reach climax. Height/width are exposed for
/// per-beacon art direction.
///
/// EFFECTS: a sparkle column (ParticleSystem) and a warm point light.
///
/// HIERARCHY it expects: Beacon/
///   - a low base            &lt;- stays dead still
///   - spinning parts        &lt;- direct children with a Renderer whose local
///                              height is at or above baseHeightThreshold
///                              spin about their own Z axis
///
/// ON REACH: the player trigger calls ShutdownReached(), which FIRES the
/// OnReached event immediately, then plays the climax ("CoShutdown"): a flare
/// at the emitter, the beam collapsing, the glow dimming and the spin winding
/// down - ~1 second. DeactivateQuick() is the cheap silent variant (no event,
/// no climax) for swapping a finished beacon off.
/// </summary>
[DisallowMultipleComponent]
public class NavBeacon : MonoBehaviour
{
    // =======================================================================
    // TUNING
    // =======================================================================

    [Header("Beam")]
    [Tooltip("Material using the Map2/RayBeam shader (BeaconBeam.mat).")]
    public Material beamMaterial;
    [Tooltip("Additive sparkle material for the particles (RaySparkle.mat).")]
    public Material sparkleMaterial;
    [Tooltip("Beam height in meters.")]
    public float beamHeight = 45f;
    [Tooltip("Beam diameter in meters - sized to the beacon core by default.")]
    public float beamWidth = 0.55f;
    [Tooltip("Local height where the beam starts (the emitter cap).")]
    public float emitterHeight = 2.6f;

    [Header("Trigger")]
    [Tooltip("Player within this distance counts as having reached / crossed the beacon.")]
    public float triggerRadius = 10f;

    [Header("Mesh animation - spin in place")]
    [Tooltip("Parts with a local height BELOW this stay perfectly still (the base). Everything above spins.")]
    public float baseHeightThreshold = 0.6f;
    [Tooltip("Slowest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMin = 25f;
    [Tooltip("Fastest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMax = 70f;
    [Tooltip("Animation energy while inactive (0-1). Active is always 1.")]
    [Range(0f, 1f)] public float idleEnergy = 0.35f;

    // =======================================================================
    // RUNTIME
    // =======================================================================

    /// <summary>Raised the moment the player reaches a beacon.</summary>
    public static System.Action<NavBeacon> OnReached;

    public bool IsActive { get; private set; }

    Transform _beam;
    Renderer _beamRend;
    ParticleSystem _sparkles;
    Light _glow;

    Transform[] _parts;
    float[] _spinRate;
    float _energy;
    bool _energyDriven;

    float _beamOpen;   // 0 closed -> 1 full beam height
    float _beamFlare = 1f;  // radius multiplier (1 at rest)
    Coroutine _transition;

    void Awake()
    {
        CollectParts();
        BuildVisuals();
        // Awake builds everything closed: energy starts at the idle level and the beam, sparkles
        // and glow are off until Activate runs.
        _energy = idleEnergy;
        ApplyBeam(0f, 1f);
        SetFxOn(false);
    }

    void CollectParts()
    {
        var spinners = new System.Collections.Generic.List<Transform>();
        foreach (Transform child in transform)
        {
            if (child.GetComponent<Renderer>() == null) continue; // art parts only
            // Only the local Y of the child's pivot is compared, so a tall part whose pivot sits
            // below the threshold stays still.
            if (child.localPosition.y < baseHeightThreshold) continue; // the base stays still
            spinners.Add(child);
        }
        _parts = spinners.ToArray();
        _spinRate = new float[_parts.Length];
        for (int i = 0; i < _parts.Length; i++)
        {
            // Random.Range on floats includes both ends; if min exceeds max the two are simply
            // swapped in meaning, so rates still land between them.
            float mag = Random.Range(spinSpeedMin, spinSpeedMax);
            // Random direction per part so not everything turns one way.
            _spinRate[i] = (Random.value < 0.5f ? -1f : 1f) * mag;
        }
    }

    void BuildVisuals()
    {
        // Beam: a cylinder scaled by ApplyBeam, without collider and
        // without shadows.
        var cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        cyl.name = "NavBeam";
        // Destroy is deferred to the end of the frame, so the collider exists briefly; it is gone
        // before any later physics step matters.
        Destroy(cyl.GetComponent<Collider>());
        cyl.transform.SetParent(transform, false);
        _beam = cyl.transform;
        _beamRend = cyl.GetComponent<Renderer>();
        if (beamMaterial != null) _beamRend.sharedMaterial = beamMaterial;
        _beamRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Sparkle column, parented to the beacon and simulated in world
        // space, drifting outward from the beam.
        var sparkleGo = new GameObject("NavSparkles");
        sparkleGo.transform.SetParent(transform, false);
        // The box is 10 m tall and centred 5 m above the emitter, so sparkles fill the first 10 m
        // of beam, e.g. from 2.6 to 12.6 m by default.
        sparkleGo.transform.localPosition = new Vector3(0f, emitterHeight + 5f, 0f);
        _sparkles = sparkleGo.AddComponent<ParticleSystem>();
        var main = _sparkles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.startColor = new Color(1f, 0.96f, 0.8f, 1f);
        main.maxParticles = 120;
        main.gravityModifier = 0.05f;
        main.playOnAwake = false;
        var emission = _sparkles.emission;
        emission.rateOverTime = 14f;
        var shape = _sparkles.shape;
        shape.shapeType = ParticleSystemShapeType.Box; // scale = world dims
        // Box width adds 0.35 m to the beam diameter so sparkles start just outside the beam, e.g.
        // 0.55 + 0.35 = 0.9 m.
        shape.scale = new Vector3(beamWidth + 0.35f, 10f, beamWidth + 0.35f);
        shape.boxThickness = new Vector3(0.2f, 0f, 0.2f); // volume, not shell
        var vel = _sparkles.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.radial = new ParticleSystem.MinMaxCurve(0.2f, 0.45f); // puff outward
        var noise = _sparkles.noise;
        noise.enabled = true;
        noise.strength = 0.2f;
        noise.frequency = 0.35f;
        noise.scrollSpeed = 0.25f;
        var color = _sparkles.colorOverLifetime;
        color.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 1f, 0.95f), 0f), new GradientColorKey(new Color(1f, 0.8f, 0.4f), 0.6f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        color.color = grad;
        var size = _sparkles.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
        var rend = sparkleGo.GetComponent<ParticleSystemRenderer>();
        if (sparkleMaterial != null) rend.material = sparkleMaterial;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Warm light bloom off the emitter (no shadows).
        var lightGo = new GameObject("NavGlow");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = new Vector3(0f, 3.2f, 0f);
        _glow = lightGo.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.88f, 0.55f);
        _glow.range = 14f;
        _glow.intensity = 0f;
        _glow.shadows = LightShadows.None;
    }

    /// <summary>Light it - call exactly once per beacon (leg start or boot).</summary>
    public void Activate()
    {
        IsActive = true;
        // Stopping the running transition first keeps an activate and a shutdown from both writing
        // the beam at once.
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoActivate());
    }

    /// <summary>
    /// Player reached it: fire OnReached first, then play the climax.
    /// </summary>
    public void ShutdownReached()
    {
        IsActive = false;
        // The event fires before the climax starts, so listeners see IsActive already false even
        // while the beam is still visible.
        OnReached?.Invoke(this);
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoShutdown());
    }

    /// <summary>Silent variant for swapping a finished beacon off: no event, no climax.</summary>
    public void DeactivateQuick()
    {
        IsActive = false;
        // Unlike the coroutines, this clears _energyDriven itself, because a stopped CoShutdown
        // never reaches its own reset.
        if (_transition != null) StopCoroutine(_transition);
        _energyDriven = false;
        _beamOpen = 0f; _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
    }

    IEnumerator CoActivate()
    {
        // Clearing this lets Update ease energy up to 1 now that IsActive is true.
        _energyDriven = false; // resume the idle breath
        SetFxOn(true);
        // Emit adds a burst on top of the rate-over-time stream.
        _sparkles.Emit(20); // instant first bloom as the beam lights
        const float rise = 0.7f;
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / rise;
            // Ease-out cubic: at half the rise time (0.35 s) the beam is already 1 - 0.5^3 = 87.5%
            // long.
            _beamOpen = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f); // length only
            _glow.intensity = 2.6f * _beamOpen;
            ApplyBeam(_beamOpen, 1f);
            yield return null;
        }
        // The loop can end with t a little above 1; snapping to exactly 1 removes any rounding
        // gap.
        _beamOpen = 1f;
        ApplyBeam(1f, 1f);
    }

    IEnumerator CoShutdown()
    {
        // While true, Update leaves _energy to this coroutine, so the flare can push spin above
        // full speed (1.35).
        _energyDriven = true; // the motion slow-down / stop is this ~1s climax
        _sparkles.Emit(40);   // the flare at the moment of reach
        float startEnergy = _energy;
        const float total = 0.9f;
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / total;
            // The first 20% of 0.9 s (0.18 s) is the flare; the remaining 0.72 s collapse the
            // beam.
            if (t < 0.2f) // initial flare: wider beam, glow flashes
            {
                float a = t / 0.2f;
                _beamFlare = Mathf.Lerp(1f, 1.9f, a);
                _glow.intensity = Mathf.Lerp(2.6f, 6f, a);
                _energy = Mathf.Lerp(startEnergy, 1.35f, a);
            }
            else // collapse, glow out, spin down
            {
                float b = (t - 0.2f) / 0.8f;
                // Exponent 0.6 makes the collapse fast at first: at b = 0.25 the beam is already
                // about 57% shorter.
                _beamOpen = 1f - Mathf.Pow(Mathf.Clamp01(b), 0.6f); // the beam collapses from the top
                _beamFlare = Mathf.Lerp(1.9f, 0.05f, b);
                _glow.intensity = Mathf.Lerp(6f, 0f, b);
                _energy = Mathf.Lerp(1.35f, 0.02f, b);
            }
            ApplyBeam(_beamOpen, _beamFlare);
            yield return null;
        }
        _beamOpen = 0f;
        _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
        _energyDriven = false; // resume the idle breath
    }

    void SetFxOn(bool on)
    {
        // Sparkles stop emitting but let live particles finish, so the column fades rather than
        // vanishing.
        _beamRend.enabled = on || _beamOpen > 0.001f; // stay visible while the climax collapses it
        if (on) { if (!_sparkles.isPlaying) _sparkles.Play(); }
        else _sparkles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        _glow.enabled = on;
        // Zeroing intensity keeps the next CoActivate from starting with a stale bright glow.
        if (!on) _glow.intensity = 0f;
    }

    void ApplyBeam(float open, float flare)
    {
        // A Unity cylinder is 2 units tall, so half the beam height is the Y scale; the floor of
        // 0.0001 avoids a zero scale.
        float h = beamHeight * Mathf.Max(0.0001f, open) * 0.5f; // cylinder spans -1..1
        // The radius reaches full width once open is 0.25, e.g. open 0.1 gives 40% width.
        float r = beamWidth * flare * Mathf.Clamp01(open * 4f);  // no sliver at 0 length
        _beam.localScale = new Vector3(r, h, r);
        // Lifting by h puts the cylinder's bottom on the emitter so it grows upward only.
        _beam.localPosition = new Vector3(0f, emitterHeight + h, 0f);
        // This overrides the renderer state set in SetFxOn, so beam visibility always follows its
        // current length.
        _beamRend.enabled = open > 0.001f;
    }

    void Update()
    {
        if (!_energyDriven) // inactive = slow idle; active = full speed
        {
            float target = IsActive ? 1f : idleEnergy;
            // Energy changes at most 0.9 per second, e.g. idle 0.35 to full 1 takes about 0.72 s.
            _energy = Mathf.MoveTowards(_energy, target, Time.deltaTime * 0.9f);
        }
        // Spin each part about its own Z axis, scaled by the current energy,
        // so slowing down eases out instead of jumping.
        float deltaAngle = _energy * Time.deltaTime;
        for (int i = 0; i < _parts.Length; i++)
        {
            // Parts destroyed after Awake are skipped; the list is never rebuilt.
            if (_parts[i] == null) continue;
            _parts[i].Rotate(0f, 0f, _spinRate[i] * deltaAngle, Space.Self);
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, triggerRadius);
    }
}

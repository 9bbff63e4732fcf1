using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The respawn "back online" effect. The body is hidden while a glowing core
/// forms from converging motes, then the body reappears with a ring, streaks
/// and a star burst.
///
/// Fires on the LOCAL player on every checkpoint arrival (BeaconCheckpoints.Respawned).
/// Remote players don't play it.
///
/// One-time setup: assign the four materials.
///
/// Sequence (default timing):
///   0.00s   body hidden, core and motes start, sound plays
///   1.40s   body shown - ring, streaks, stars and a final core flash
///   2.00s   input returns
/// </summary>
[DisallowMultipleComponent]
public class RespawnPresentation : MonoBehaviour
{
    /// <summary>
    /// Shared by the core and the motes, so both render with the same glow.
    /// </summary>
    [SerializeField] Material glowMat;     // core + motes
    [SerializeField] Material starMat;     // star sparkles
    [SerializeField] Material ringMat;     // ground ring
    [SerializeField] Material streakMat;   // light streaks

    /// <summary>
    /// Must not exceed totalTime; when it does, the reveal is followed by no wait and input returns
    /// straight after it.
    /// </summary>
    [SerializeField] float hiddenTime = 1.4f;     // body hidden window
    [SerializeField] float totalTime = 2.0f;      // whole effect (input restore)
    [SerializeField] Color lightColour = new Color(0.65f, 0.85f, 1f, 1f);

    ParticleSystem _core, _motes, _ring, _streaks, _stars;
    /// <summary>
    /// Only skinned meshes and renderers on the CharacterMesh layer are collected, so props carried
    /// under the player stay visible while the body is hidden.
    /// </summary>
    Renderer[] _body;
    PlayerController _pc;
    BeaconCheckpoints _cp;
    bool _playing;
    readonly List<InputAction> _suspended = new List<InputAction>();

    public bool IsPlaying => _playing;

    void Awake()
    {
        _pc = GetComponent<PlayerController>();
        // NameToLayer returns -1 when the layer is missing, and the check below then falls back to
        // skinned meshes only.
        int charLayer = LayerMask.NameToLayer("CharacterMesh");
        var list = new List<Renderer>();
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r is SkinnedMeshRenderer
                || (charLayer >= 0 && r.gameObject.layer == charLayer))
                list.Add(r);
        _body = list.ToArray();
        // The particle systems are built in Awake, so Sequence can rely on them existing by the
        // time Start subscribes to respawns.
        Build();
    }

    void Start()
    {
        _cp = FindAnyObjectByType<BeaconCheckpoints>();
        if (_cp != null && _pc != null)
            _cp.Respawned += OnRespawned;
    }

    /// <summary>
    /// Input is restored here too, so destroying the player in the middle of the effect does not
    /// leave its actions disabled.
    /// </summary>
    void OnDestroy()
    { if (_cp != null) _cp.Respawned -= OnRespawned; RestoreInput(); }

    // Ownership is only known from the player's first Update, so it is checked here, at the respawn:
    // remote copies of the player never play this.
    void OnRespawned(int _) { if (_pc.IsLocalOwner) Play(gateInput: true); }

    /// <summary>Play the effect. gateInput suspends player input until the
    /// effect ends (used on respawn); false for ambient use.</summary>
    public void Play(bool gateInput)
    {
        // A second call while the effect is running is dropped rather than queued, so overlapping
        // respawns give one effect and one input gate.
        if (_playing) return;
        StartCoroutine(Sequence(gateInput));
    }

    IEnumerator Sequence(bool gateInput)
    {
        _playing = true;
        SetBody(false);
        if (gateInput) SuspendInput();

        // The sound is raised one unit above the feet so it comes from about the body's height.
        GameplayAudio.PlayFor(_pc, "respawn", transform.position + Vector3.up, 1f, 1f);

        // --- hidden: motes converge into a forming core ---
        Vector3 c = transform.position + Vector3.up * 0.95f;
        _core.transform.position = c;
        _motes.transform.position = c;
        var coreEm = _core.emission;
        var moteEm = _motes.emission;
        coreEm.enabled = true; _core.Play();
        moteEm.enabled = true; _motes.Play();
        // hiddenTime of zero skips the loop entirely; no division by zero happens, because e is
        // only computed inside it.
        float t = 0f;
        while (t < hiddenTime)
        {
            // e runs from 0 up to just under 1, so on the last frame the start size is close to,
            // but short of, 1.6.
            float e = t / hiddenTime;
            // Core swells from a bright point into a bloom.
            var coreMain = _core.main;
            coreMain.startSize = Mathf.Lerp(0.6f, 1.6f, Mathf.SmoothStep(0f, 1f, e));
            // Re-centred every frame because the player can still be moved by platforms while
            // hidden.
            c = transform.position + Vector3.up * 0.95f;
            _core.transform.position = c; _motes.transform.position = c;
            t += Time.deltaTime;
            yield return null;
        }
        // Emission stops, but the particles already spawned live out their lifetime and fade
        // through the reveal.
        coreEm.enabled = false; moteEm.enabled = false;

        // --- reveal: body back, with a burst around it ---
        SetBody(true);
        _ring.transform.position = transform.position + Vector3.up * 0.06f;
        _ring.Emit(1);
        _streaks.transform.position = transform.position + Vector3.up * 0.10f;
        _streaks.Emit(22);
        // The stars are placed at c, the core's last position, which is chest height and not the
        // feet.
        _stars.transform.position = c;
        _stars.Emit(14);

        _core.transform.position = c;
        // A single large core particle at size 3.2 gives the final flash. Its start size is left
        // at 3.2, and the next Sequence resets it on its first frame.
        var mb = _core.main; mb.startSize = 3.2f; _core.Emit(1);

        // With the default timings of 2.0 and 1.4, this waits 0.6 s after the reveal before input
        // returns.
        yield return new WaitForSeconds(Mathf.Max(0f, totalTime - hiddenTime));
        if (gateInput) RestoreInput();
        _playing = false;
    }

    void SetBody(bool on)
    {
        for (int i = 0; i < _body.Length; i++)
            if (_body[i] != null) _body[i].enabled = on;
    }

    void SuspendInput()
    {
        if (_pc == null) return;
        // Every InputActionReference field on PlayerController is found by reflection, so new
        // bindings added there are gated with no change here.
        var fields = typeof(PlayerController).GetFields(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (var f in fields)
        {
            if (f.FieldType != typeof(InputActionReference)) continue;
            var r = f.GetValue(_pc) as InputActionReference;
            if (r == null || r.action == null) continue;
            // Only actions that were enabled get recorded, so RestoreInput never turns on an
            // action that was already off.
            if (r.action.enabled) { r.action.Disable(); _suspended.Add(r.action); }
        }
    }

    void RestoreInput()
    {
        // The list is cleared after re-enabling, so a second call, for example from OnDestroy,
        // does nothing.
        foreach (var a in _suspended) a?.Enable();
        _suspended.Clear();
    }

    ParticleSystem Sys(string name, Material mat, int max,
        float lifeMin, float lifeMax, Color c, float spdMin, float spdMax)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        // The systems loop with zero rate; particles come only from Emit or from rates set later,
        // so nothing fires until the sequence asks.
        main.loop = true; main.playOnAwake = false; main.maxParticles = max;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        main.startColor = c;
        // World space keeps particles that have already been emitted in place when the player
        // moves, so the burst stays where it happened.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var em = ps.emission; em.rateOverTime = 0f;
        var col = ps.colorOverLifetime; col.enabled = true;
        var grad = new Gradient();
        // Alpha fades in over the first 25% of life, holds until 60%, then fades out, which avoids
        // particles popping in or out.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material = mat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        return ps;
    }

    void Build()
    {
        // CORE: a bright bloom fed by converging motes.
        _core = Sys("~Respawn_Core", glowMat, 4, 0.9f, 0.9f, lightColour, 0f, 0f);
        var coreEm = _core.emission; coreEm.rateOverTime = 3f; coreEm.enabled = false;
        var cShape = _core.shape; cShape.shapeType = ParticleSystemShapeType.Sphere;
        cShape.radius = 0.02f;
        // Rotation is pinned to zero so the core bloom does not spin from the random start
        // rotation set in Sys.
        var cMain = _core.main; cMain.startSize = 1f; cMain.startRotation = 0f;
        var cSize = _core.sizeOverLifetime;
        cSize.enabled = true;
        cSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.15f));

        // CONVERGING MOTES: pulled in from a shell around the core.
        _motes = Sys("~Respawn_Motes", glowMat, 80, 0.9f, 1.3f, lightColour, -1.9f, -1.3f);
        var moteEm = _motes.emission; moteEm.rateOverTime = 44f; moteEm.enabled = false;
        var mShape = _motes.shape; mShape.shapeType = ParticleSystemShapeType.Sphere;
        mShape.radius = 2.2f; mShape.radiusThickness = 0.25f;
        var mMain = _motes.main; mMain.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
        var mSize = _motes.sizeOverLifetime;     // small at the shell, growing as they near the centre
        mSize.enabled = true;
        mSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.3f, 1f, 1f));
        var mNoise = _motes.noise;               // small jitter keeps the swirl alive
        mNoise.enabled = true; mNoise.strength = 0.25f; mNoise.frequency = 0.6f;

        // RING: one ground pulse, laid flat.
        _ring = Sys("~Respawn_Ring", ringMat, 4, 0.45f, 0.45f, lightColour, 0f, 0f);
        // HorizontalBillboard lays the ring flat on the ground instead of facing the camera.
        _ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var ringMain = _ring.main; ringMain.startSize = 1.2f;
        var ringSize = _ring.sizeOverLifetime;
        ringSize.enabled = true;
        ringSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.3f, 1f, 3.2f));

        // STREAKS: velocity-stretched streaks shooting up from the feet.
        _streaks = Sys("~Respawn_Streaks", streakMat, 30, 0.35f, 0.55f,
                       new Color(0.85f, 0.95f, 1f, 0.9f), 5f, 8f);
        var stShape = _streaks.shape; stShape.shapeType = ParticleSystemShapeType.Cone;
        stShape.angle = 10f; stShape.radius = 0.25f;
        // The cone points along local Z by default; a -90° pitch aims it straight up.
        _streaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var stRend = _streaks.GetComponent<ParticleSystemRenderer>();
        stRend.renderMode = ParticleSystemRenderMode.Stretch;
        stRend.velocityScale = 0.09f; stRend.lengthScale = 2.4f;
        var stMain = _streaks.main;
        stMain.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
        // Negative gravity keeps the streaks accelerating upward after launch.
        stMain.gravityModifier = -0.4f;
        var stSize = _streaks.sizeOverLifetime;   // thins out over its life
        stSize.enabled = true;
        stSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));

        // STAR SPARKLES: a last shimmer as the body returns.
        _stars = Sys("~Respawn_Stars", starMat, 30, 0.5f, 0.8f,
                     new Color(0.9f, 0.97f, 1f, 1f), 2f, 3.5f);
        var stShape2 = _stars.shape; stShape2.shapeType = ParticleSystemShapeType.Sphere;
        stShape2.radius = 0.3f;
        var stMain2 = _stars.main;
        stMain2.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
        stMain2.gravityModifier = 0.25f;
        var stSize2 = _stars.sizeOverLifetime;
        stSize2.enabled = true;
        stSize2.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));
        var stRot = _stars.rotationOverLifetime;
        stRot.enabled = true;
        stRot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

        // The burst systems are set playing up front with no emission rate, so the later Emit
        // calls can add particles directly. Core and motes are started in Sequence instead.
        foreach (var p in new[] { _ring, _streaks, _stars }) p.Play();
    }
}

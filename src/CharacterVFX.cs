/*
 * Turns the body's frame-to-frame movement into visual feedback. LateUpdate derives a velocity
 * from the transform's position change and reads grounded state: the motor for the local owner, a
 * short sphere cast for remote copies. Transitions in those values fire landing, jump, double-jump
 * and dash bursts, running dust and power-up loops. Every burst reuses one of a few code-built
 * world-space particle systems that Build creates once in Awake: a caller moves it, rewrites its
 * main-module settings and calls Emit, so each setting persists until the next caller overwrites
 * it. The Dash power-up gates the electricity aura, which boost activations or a remote PowerUp
 * animation switch on.
 */
using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Character effects: jump / double-jump / dash / landing bursts driven off the body's movement,
/// running dust, the boost screen feel for the local player and the power-up particle loops.
/// Burst particles are child systems simulated in world space; pack prefabs are instantiated
/// and destroyed after their lifetime.
/// </summary>
[DisallowMultipleComponent]
public class CharacterVFX : MonoBehaviour
{
    /// <summary>
    /// Spawn instantiates these prefabs unparented, scales them by sizeMul times prefabScale and
    /// destroys them after a fixed life. A null prefab just leaves that element out of the burst.
    /// </summary>
    [Header("Pack prefabs")]
    [SerializeField] private GameObject jumpPoof;        // SFX/Prefabs/Explosions/Explosion_01_Variant_05_D
    [SerializeField] private GameObject doubleJumpBurst; // SFX/Prefabs/Simple_VFX/ScaleUp_WhiteBuff
    [SerializeField] private GameObject dashTrail;       // Environment/VFX/BoostTrail
    [Header("Built-in materials (auto-load if empty)")]
    [SerializeField] private Material smokeMat;
    [SerializeField] private Material ringMat;
    [SerializeField] private Material starMat;
    [SerializeField] private Material streakMat;

    private Animator _anim;
    private Transform _lFoot, _rFoot, _lHand, _rHand, _chest;
    /// <summary>
    /// Power-up loop systems created in BuildPowerUpLoops. The sticky ones stay null when the
    /// matching hand bone was not found.
    /// </summary>
    private ParticleSystem _juiceAura, _juiceStreaks;
    private ParticleSystem _stickyL, _stickyR, _stickyGlowL, _stickyGlowR;
    /// <summary>
    /// Last-seen power-up flags. UpdatePowerUpLoops compares against them, so loops toggle and the
    /// activation flash fires only when a flag changes, not every frame.
    /// </summary>
    private bool _juiceOn, _stickyOn, _dashOn, _cloakOn, _djOn;
    /// <summary>
    /// Previous frame's boosting result, so Dash fires once on the rising edge of a boost.
    /// </summary>
    private bool _boostVfxOn;

    // ---- Tuning ----
    [Header("Tuning")]
    [SerializeField] private float minLandSpeed = 3f;
    /// <summary>
    /// Fall speeds between minLandSpeed and bigLandSpeed map to a landing strength k from 0 to 1.
    /// For example, an 8 m/s fall gives InverseLerp(3, 13, 8) = 0.5.
    /// </summary>
    [SerializeField] private float bigLandSpeed = 13f;
    /// <summary>
    /// Upward speed a take-off must exceed to count as a jump. The double-jump test also requires
    /// the previous frame to have been below half of it.
    /// </summary>
    [SerializeField] private float jumpUpSpeed = 2.5f;
    /// <summary>
    /// A horizontal speed gain larger than this between two frames fires a Dash burst even when not
    /// boosting.
    /// </summary>
    [SerializeField] private float dashSpeedJump = 7f;
    [SerializeField] private float walkSpeed = 3f;    // dust starts ramping up from here
    [SerializeField] private float runSpeed = 6.5f;   // full running dust at this speed and above
    [Range(0f, 1f)][SerializeField] private float walkDustAmount = 0.18f;
    [Range(0f, 1f)][SerializeField] private float runDustAmountFull = 0.8f;
    /// <summary>
    /// Stride distances are lerped by the sprint factor. At 4.75 m/s, halfway between walkSpeed and
    /// runSpeed, the factor is 0.5 and a puff comes every Lerp(1.5, 0.75, 0.5) = 1.125 m.
    /// </summary>
    [SerializeField] private float walkStride = 1.5f; // metres between puffs while walking
    [SerializeField] private float runStride = 0.75f; // metres between puffs at full sprint
    /// <summary>
    /// Multiplies the per-call sizeMul in Spawn. A jump poof with sizeMul 0.7 ends up at 0.56 scale
    /// by default.
    /// </summary>
    [Range(0.2f, 3f)][SerializeField] private float prefabScale = 0.8f;
    [Range(0.5f, 2.5f)][SerializeField] private float dustScale = 1f;
    [SerializeField] private float dashTrailTime = 0.45f;
    /// <summary>
    /// Impulse strength for the hardest landing. Land lerps from 0.15 to this by k, and only when k
    /// &gt; 0.5.
    /// </summary>
    [SerializeField] private float landShakeMax = 0.55f;

    [Header("Boost feel (local player)")]
    [SerializeField] private float boostTrailWidth = 1.5f;
    [SerializeField] private float boostTrailLength = 1f;
    /// <summary>
    /// Degrees added to the captured base field of view while boosting. The lens moves at
    /// boostFovPush / 0.45 degrees per second, so it reaches the full push in about 0.45 s.
    /// </summary>
    [SerializeField] private float boostFovPush = 14f;
    /// <summary>
    /// Scales the random rumble vector that BoostFeel sends at most every 0.1 s while boosting.
    /// </summary>
    [SerializeField] private float boostRumble = 0.38f;
    [SerializeField] private float boostSpeedLinesPerSec = 130f;

    [Tooltip("Any single-frame move faster than this is a network snap or respawn, not motion: no effects, history reset.")]
    [SerializeField] private float teleportSpeed = 300f;
    // Mask for the ground probe of remote bodies; the character's own layers are removed in Awake.
    [SerializeField] private LayerMask groundProbeMask = ~0;
    // Remote bodies read the backup boost path (velocity).
    [SerializeField] private float remoteBoostSpeed = 10.5f;

    // The aura is active while the player has the Dash power-up.
    [Header("Boost electricity (Easy Impact pack)")]
    [SerializeField] private GameObject auraPrefab;       // SFX/Prefabs/Simple_VFX/Zaps_1_Piezo
    /// <summary>
    /// Spawned 1 m above the root on each boost activation and destroyed after 2.5 s.
    /// </summary>
    [SerializeField] private GameObject activationImpact; // SFX/Prefabs/Simple_VFX/Light_Burst_Variant_1
    [SerializeField] private GameObject activationStrike; // A thunderstrike - reads as the player taking a charge
    /// <summary>
    /// Emission rate given to the child named exactly "Zap" in the fallback aura. Other zap
    /// children get 60 percent of it: 27 per second by default.
    /// </summary>
    [SerializeField] private float zapsPerSecond = 45f;
    [SerializeField] private float auraScale = 1f;
    /// <summary>
    /// Local offset of the fallback aura instance from the character root, set when SetAura
    /// instantiates it.
    /// </summary>
    [SerializeField] private Vector3 auraOffset = new Vector3(0f, 0.95f, 0f);
    [Tooltip("Zap colour. Set alpha to 0 to keep the pack's own.")]
    [SerializeField] private Color auraTint = new Color(1f, 0.55f, 0.1f, 1f);

    /// <summary>
    /// Non-null only while the fallback aura is shown. SetAura uses it both as the on/off state and
    /// as the guard against a second instance.
    /// </summary>
    private GameObject _auraInst;
    /// <summary>
    /// Awake adds a LightningAura when the body has none, so LateUpdate normally toggles this
    /// component rather than the fallback prefab aura.
    /// </summary>
    private LightningAura _lightning;
    private PlayerController _pc;
    // Set by a boost activation (or a remote body's PowerUp animation); cleared when the
    // Dash power-up is gone.
    private bool _auraForced;
    /// <summary>
    /// Previous frame's PowerUp-animation flag for remote copies, so the boost sound plays only on
    /// the frame the state is entered.
    /// </summary>
    private bool _remotePowerUpAnim;

    /// <summary>
    /// Current attached trail instance. ReleaseTrail detaches it and clears this field.
    /// </summary>
    private GameObject _trailInst;
    private float _trailReleaseAt;
    /// <summary>
    /// Added in Awake and shared by the landing shake and the boost rumble.
    /// </summary>
    private CinemachineImpulseSource _impulse;

    /// <summary>
    /// Previous frame's grounded result. Landing and take-off detection compare it with the current
    /// one, and LateUpdate writes it last.
    /// </summary>
    private bool _wasGrounded;
    /// <summary>
    /// While false, the next frame only records the grounded state. This way the first frame, or
    /// the frame after a teleport, cannot register as a landing or take-off.
    /// </summary>
    private bool _init;
    /// <summary>
    /// Set on a detected jump and cleared on any landing. The double-jump test requires it, so
    /// walking off a ledge and then being pushed up does not count.
    /// </summary>
    private bool _wentUp;
    private Vector3 _lastPos;
    private Vector3 _vel;
    /// <summary>
    /// _vel is this frame's finite-difference velocity and _lastVel the one before it. The landing
    /// check reads the fall speed from _lastVel, the frame before contact.
    /// </summary>
    private Vector3 _lastVel;
    /// <summary>
    /// Ground distance covered since the last dust puff. It is reset when airborne, too slow, or
    /// teleported.
    /// </summary>
    private float _sinceDust;
    /// <summary>
    /// Collider found by the latest Grounded call, used for surface dust tint and handed to
    /// PlatformVFX. It is null when nothing was hit.
    /// </summary>
    private Collider _lastGround;

    /// <summary>
    /// Bones are looked up before Build because BuildPowerUpLoops parents loops to the chest and
    /// hands. The probe mask is trimmed before any LateUpdate can cast with it.
    /// </summary>
    void Awake()
    {
        _pc = GetComponent<PlayerController>();
        _anim = GetComponentInChildren<Animator>();
        _lightning = GetComponent<LightningAura>();
        if (_lightning == null) _lightning = gameObject.AddComponent<LightningAura>();
        // Any bone not found stays null. Code then falls back to the root for the chest, to Feet()
        // for run dust, or leaves the sticky loops unbuilt for the hands.
        _lFoot = Find("CC_Base_L_Foot");
        _rFoot = Find("CC_Base_R_Foot");
        _lHand = Find("CC_Base_L_Hand");
        _rHand = Find("CC_Base_R_Hand");
        // Spine02 is preferred, and Spine01 is used only when Spine02 is absent.
        _chest = Find("CC_Base_Spine02") ?? Find("CC_Base_Spine01");

        // The character's own colliders never count as ground.
        int meshLayer = LayerMask.NameToLayer("CharacterMesh");
        int playerLayer = LayerMask.NameToLayer("Player");
        // NameToLayer returns -1 for an undefined layer, so a bit is cleared only when that layer
        // exists.
        if (meshLayer >= 0) groundProbeMask = groundProbeMask & ~(1 << meshLayer);
        if (playerLayer >= 0) groundProbeMask = groundProbeMask & ~(1 << playerLayer);

        Build();

        // A short bump-shaped impulse. The vector passed to GenerateImpulse sets the direction and
        // strength of each shake.
        _impulse = gameObject.AddComponent<CinemachineImpulseSource>();
        _impulse.ImpulseDefinition.ImpulseDuration = 0.35f;
        _impulse.ImpulseDefinition.ImpulseShape = CinemachineImpulseDefinition.ImpulseShapes.Bump;
        // Seeds the previous position so the first LateUpdate measures real movement instead of
        // the distance from the origin.
        _lastPos = transform.position;
        // Paired with the unsubscribe in OnDestroy on the same _pc reference.
        if (_pc != null) _pc.OnBoostActivation += OnBoostActivation;
    }

    void OnDestroy()
    {
        if (_pc != null) _pc.OnBoostActivation -= OnBoostActivation;
    }

    /// <summary>
    /// Sets the aura flag, which LateUpdate clears again whenever the Dash power-up is not held. It
    /// then plays the boost sound and the one-shot impact and strike prefabs at the body.
    /// </summary>
    void OnBoostActivation(float length)
    {
        _auraForced = true;
        Sfx("dash_boost");
        if (activationImpact)
            Destroy(Instantiate(activationImpact, transform.position + Vector3.up * 1f, Quaternion.identity), 2.5f);
        if (activationStrike)
        {
            var strike = Instantiate(activationStrike,
                transform.position + Vector3.up * 0.05f, Quaternion.identity);
            // The pack's own audio duplicates the lightning cue - muted.
            foreach (var src in strike.GetComponentsInChildren<AudioSource>(true)) src.enabled = false;
            // The first pass configures children by name. Distortion children are disabled and
            // skipped, and Zap children other than LUT and Floor ones are enabled. The tint test
            // is separate, so a Zap LUT or Floor child is tinted but keeps its prefab active
            // state.
            foreach (var ps in strike.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The distortion children are stripped; only the zaps belong
                // with the lightning aura.
                if (ps.name.Contains("Distortion")) { ps.gameObject.SetActive(false); continue; }
                // Every Zap child (apart from LUT and Floor ones) is switched on and plays on awake.
                if (ps.name.StartsWith("Zap") && !ps.name.Contains("LUT") && !ps.name.Contains("Floor"))
                {
                    ps.gameObject.SetActive(true);
                    var zapMain = ps.main;
                    zapMain.playOnAwake = true;
                }
                var m = ps.main;
                // The aura uses the same tint, so the impact and the aura read as one thing.
                if (auraTint.a > 0f && ps.name.StartsWith("Zap") && !ps.name.Contains("Black"))
                    m.startColor = auraTint;
            }
            // The second pass runs after all activation changes, so every child now active in the
            // hierarchy is started. Disabled Distortion children are skipped because they are
            // inactive.
            foreach (var ps in strike.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject.activeInHierarchy && !ps.isPlaying) ps.Play();
            // Destroyed after 4.5 s regardless of how long its children would run.
            Destroy(strike, 4.5f);
        }
    }

    /// <summary>
    /// Plays a named cue for this player 1 m above the root, with both trailing arguments at 1.
    /// Remote bodies call it too, at their own position.
    /// </summary>
    private void Sfx(string name) => TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, name, transform.position + Vector3.up, 1f, 1f);

    // Speed-line material for the camera-parented overlay quad.
    [SerializeField] private Material speedOverlayMat;   // Shaders/SpeedLines.mat
    [SerializeField] private Material flameMat;
    /// <summary>
    /// Walks every descendant, inactive ones included, and returns the first whose name matches
    /// exactly in GetComponentsInChildren order, or null. Each call is a full hierarchy walk, and
    /// it is called only from Awake.
    /// </summary>
    private Transform Find(string n)
    {
        foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
        return null;
    }

    // No controller, or the local player's own body.
    bool IsLocal => _pc == null || _pc.IsLocalOwner;

    // Local owner: the motor's grounding status. Remote bodies: a short sphere cast down.
    bool Grounded()
    {
        // The local owner's motor already knows its ground. Its collider is kept for surface tint
        // and PlatformVFX.
        if (_pc != null && _pc.IsLocalOwner && _pc.Motor != null)
        {
            _lastGround = _pc.Motor.GroundingStatus.GroundCollider;
            return _pc.Motor.GroundingStatus.FoundAnyGround;
        }
        // Remote copies: a 0.18 m sphere starting 0.35 m above the root is swept 0.5 m down,
        // ending with its centre 0.15 m below the root. Ground up to about 0.33 m below the feet
        // therefore counts, and triggers are included.
        bool hit = Physics.SphereCast(transform.position + Vector3.up * 0.35f, 0.18f,
            Vector3.down, out var h, 0.5f, groundProbeMask, QueryTriggerInteraction.Collide);
        _lastGround = hit ? h.collider : null;
        return hit;
    }

    /// <summary>
    /// Runs after movement each frame. It derives velocity, rejects teleports, detects landing,
    /// take-off and double jump, evaluates boost and aura, then dust and power-up loops. Grounded
    /// state is stored last because every check above compares old with new.
    /// </summary>
    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // A paused or zero-length frame is skipped before anything is written, so the velocity
        // never divides by zero and _lastPos keeps its old value.
        if (dt <= 0f) return;

        var pos = transform.position;
        // For example, 0.1 m moved in a 1/60 s frame gives 6 m/s.
        Vector3 frameVel = (pos - _lastPos) / dt;
        _lastPos = pos;
        // With the default 300 m/s, a 5 m move in one 60 Hz frame is exactly 300 m/s and still
        // counts as motion. Only strictly faster moves are treated as a snap.
        if (frameVel.magnitude > teleportSpeed)
        {
            // Network snap or respawn: not a landing, not a dash, no history.
            _vel = _lastVel = Vector3.zero;
            // Resetting _init makes the next normal frame re-seed _wasGrounded, so arriving on the
            // ground after a snap plays no landing burst.
            _init = false; _sinceDust = 0f;
            // Respawn arrivals (not the scene's first second): play the respawn presentation,
            // or the built-in materialise effect when the body has none.
            if (Time.timeSinceLevelLoad > 1f)
            {
                var rp = GetComponent<RespawnPresentation>();
                if (rp != null) rp.Play(false);
                else Materialise();
            }
            return;
        }

        _lastVel = _vel;
        _vel = frameVel;

        bool grounded = Grounded();
        // On the first frame after init, the previous and current states match, so none of the
        // transition checks below can fire.
        if (!_init) { _wasGrounded = grounded; _init = true; }

        if (!_wasGrounded && grounded)
        {
            // Landing speed off the previous frame's vertical velocity.
            float fall = Mathf.Max(0f, -_lastVel.y);
            // Falls slower than minLandSpeed make no landing effect but still clear _wentUp below.
            if (fall >= minLandSpeed)
                Land(Mathf.InverseLerp(minLandSpeed, bigLandSpeed, fall));
            _wentUp = false;
        }
        // Take-off needs grounded last frame, airborne now, and rising faster than jumpUpSpeed.
        // Walking off an edge has no upward speed and fires nothing.
        if (_wasGrounded && !grounded && _vel.y > jumpUpSpeed) { Jump(); _wentUp = true; }
        // A second upward push while still airborne after a jump.
        if (!_wasGrounded && !grounded && _wentUp && _lastVel.y < jumpUpSpeed * 0.5f && _vel.y > jumpUpSpeed)
            DoubleJump();

        // Horizontal components only, so vertical speed cannot trigger boost, dash or dust.
        Vector3 flat = _vel; flat.y = 0f;
        Vector3 flatLast = _lastVel; flatLast.y = 0f;
        // Local owner: the real boost state. Remote copies: horizontal speed only.
        bool boosting = _pc != null && _pc.IsLocalOwner
            ? _pc.IsBoosting && flat.magnitude > 2f
            : flat.magnitude > remoteBoostSpeed;

        // Remote bodies get no boost event, so their PowerUp animation stands in for it.
        bool powerUpAnim = _anim != null && (_pc == null || !_pc.IsLocalOwner) &&
            _anim.GetCurrentAnimatorStateInfo(0).IsName("PowerUp");
        // The flag stays set after the animation ends. Only the loss of the Dash power-up clears
        // it, a few lines below.
        if (powerUpAnim) _auraForced = true;
        // Edge-triggered: the sound plays once per entry into the PowerUp state, not every frame
        // it lasts.
        if (powerUpAnim && !_remotePowerUpAnim) Sfx("dash_boost");
        _remotePowerUpAnim = powerUpAnim;

        // The rising edge of boosting fires a one-off Dash burst. _boostVfxOn is only updated
        // after the aura logic.
        if (boosting && !_boostVfxOn) Dash();
        // The aura follows the Dash power-up: no power-up, no electricity.
        bool dashPU = _pc != null && _pc.HasPowerUp(PowerUp.Dash);
        // Losing Dash also clears the force flag, so a later Dash pickup shows no aura until a new
        // activation or PowerUp animation.
        if (!dashPU) _auraForced = false;
        bool aura = _auraForced && dashPU;
        // SetActive is called only when the desired state differs, so the aura is not restarted
        // every frame. Without a LightningAura, the fallback prefab aura is toggled the same way
        // using _auraInst as the state.
        if (_lightning) { if (aura != _lightning.IsOn) _lightning.SetActive(aura); }
        else if (aura != (_auraInst != null)) SetAura(aura);
        _boostVfxOn = boosting;
        // Called every frame, boosting or not, so the overlay and field of view can ease back to
        // rest.
        BoostFeel(boosting, flat.magnitude, dt);
        // A sudden gain outside a boost also counts. Going from 2 m/s to 10 m/s horizontally
        // between two frames is a gain of 8, above 7, and fires Dash.
        if (!boosting && flat.magnitude - flatLast.magnitude > dashSpeedJump) Dash();

        // Running dust: grounded + actually moving, one puff per stride distance.
        float speed = flat.magnitude;
        // Dust starts above 60 percent of walkSpeed, 1.8 m/s by default, even though the amount
        // only starts ramping at walkSpeed.
        if (grounded && speed > walkSpeed * 0.6f)
        {
            // The local player's sprint always counts as full running dust.
            float sprint = _pc != null && _pc.IsLocalOwner && _pc.IsSprinting
                ? 1f
                : Mathf.InverseLerp(walkSpeed, runSpeed, speed);
            // Accumulates metres covered on the ground. At 6.5 m/s and 60 fps that is about 0.108
            // m per frame, so with a 0.75 m stride a puff fires every seventh frame.
            _sinceDust += speed * dt;
            float need = Mathf.Lerp(walkStride, runStride, sprint);
            if (_sinceDust >= need)
            {
                // Reset to zero rather than reduced by the stride, so any leftover distance is
                // dropped.
                _sinceDust = 0f;
                // At full sprint the amount is runDustAmountFull (0.8). At walkSpeed it is
                // walkDustAmount (0.18).
                RunDust(Mathf.Lerp(walkDustAmount, runDustAmountFull, sprint));
            }
        }
        else _sinceDust = 0f;

        // Runs every frame but acts only when a power-up flag changes, apart from the sticky drip
        // rate.
        UpdatePowerUpLoops();

        _wasGrounded = grounded;
    }

    // ---- Events ----
    Vector3 Feet() => transform.position + Vector3.up * 0.05f;

    /// <summary>
    /// k is the 0 to 1 landing strength. PlatformVFX is told first, then a surface-tinted dust
    /// burst and a ring are played. For example, k = 0.75 gives 22 puffs, a ring of size 2.2, 10
    /// stars and a shake of about 0.45. At k = 0.5 exactly, no stars or shake.
    /// </summary>
    void Land(float k)
    {
        var feet = Feet();
        if (PlatformVFX.Instance) PlatformVFX.Instance.OnPlayerLanded(_lastGround, feet, k);
        // Bursts scale with impact; confetti only on decent drops (rare).
        Puff(feet, Mathf.RoundToInt(Mathf.Lerp(10f, 26f, k)),
             Mathf.Lerp(0.7f, 1.8f, k), Mathf.Lerp(1.8f, 4.5f, k), 1f,
             tint: SurfaceDust.ColorFor(_lastGround, feet));
        RingFlash(feet, Mathf.Lerp(1f, 2.6f, k), Mathf.Lerp(0.35f, 0.9f, k));
        if (k > 0.5f) // harder landings only: confetti + camera shake
        {
            Stars(feet + Vector3.up * 0.2f, Mathf.RoundToInt(Mathf.Lerp(4f, 12f, k)), 3.5f);
            // The shake belongs to the local player only.
            if (IsLocal && _impulse != null)
                _impulse.GenerateImpulse(Vector3.down * Mathf.Lerp(0.15f, landShakeMax, k));
        }
    }

    /// <summary>
    /// A fixed-size take-off: a small puff, the jump poof prefab for 1.5 s, upward streaks, and a
    /// sound heard for every body.
    /// </summary>
    void Jump()
    {
        var feet = Feet();
        // No tint argument, so the neutral dust colour is used rather than the surface colour.
        Puff(feet, 7, 0.6f, 2.2f, 0.8f);
        Spawn(jumpPoof, feet + Vector3.up * 0.1f, Quaternion.identity, sizeMul: 0.7f, life: 1.5f);
        Streaks(feet, 8, 6f);
        Sfx("jump"); // the jump can be heard - remote bodies too, at their own position
    }

    /// <summary>
    /// The burst prefab and stars sit 0.25 m above the root. The larger ring and the streaks start
    /// at the feet.
    /// </summary>
    void DoubleJump()
    {
        var chest = transform.position + Vector3.up * 0.25f;
        Spawn(doubleJumpBurst, chest, Quaternion.identity, sizeMul: 0.75f, life: 2f);
        RingFlash(Feet(), 2.8f, 1f);
        Stars(chest + Vector3.up * 0.3f, 14, 4.5f);
        Streaks(Feet(), 12, 8f);
        Sfx("double_jump");
    }

    /// <summary>
    /// Shared by boost starts and sudden speed gains. It has no sound and no prefab.
    /// </summary>
    void Dash()
    {
        RingFlash(Feet(), 1.3f, 0.6f);
        Stars(transform.position + Vector3.up * 0.9f, 6, 5f);
    }

    // ---- Movement juice: speed-line overlay + FOV push + rumble while boosting ----

    // A quad parented to the main camera, so the speed-line wash covers the whole screen
    // wherever the player is.
    Renderer overlay;
    Material overlayInst;            // instanced copy, so the Intensity is set per overlay
    /// <summary>
    /// Current 0 to 1 speed-line intensity, eased towards the boost target in BoostFeel.
    /// </summary>
    float overlayLevel;
    /// <summary>
    /// Found by name on first need and kept afterwards.
    /// </summary>
    Unity.Cinemachine.CinemachineCamera _cam;
    /// <summary>
    /// -1 means no base field of view has been captured yet. The lens is only driven once a
    /// positive base is read.
    /// </summary>
    float _baseFov = -1f;
    /// <summary>
    /// Earliest time the next rumble impulse may fire.
    /// </summary>
    float _rumbleAt;

    /// <summary>
    /// Local body only. The overlay eases towards speed/12, clamped, at a rate that crosses the
    /// full 0 to 1 range in 0.35 s. Boosting at 9 m/s targets 0.75 and sends 1.0125 to the shader.
    /// </summary>
    void BoostFeel(bool boosting, float speed, float dt)
    {
        if (!IsLocal) return;
        EnsureOverlay();
        float target = boosting ? Mathf.Clamp01(speed / 12f) : 0f;
        overlayLevel = Mathf.MoveTowards(overlayLevel, target, dt / 0.35f);
        if (overlay != null)
        {
            // The renderer is switched off below 0.01, so a faded-out overlay is not drawn.
            overlay.enabled = overlayLevel > 0.01f;
            if (overlayInst != null) overlayInst.SetFloat("_Intensity", overlayLevel * 1.35f);
        }

        // The search repeats each frame until a camera is found. Without a break, the last camera
        // named ThirdPersonCam wins, and its field of view at that moment becomes the base.
        if (_cam == null)
        {
            foreach (var c in FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None))
            {
                if (c.name == "ThirdPersonCam")
                {
                    _cam = c;
                    _baseFov = c.Lens.FieldOfView;
                }
            }
        }
        if (_cam != null && _baseFov > 0f)
        {
            var lens = _cam.Lens;
            float fov = boosting ? _baseFov + boostFovPush : _baseFov;
            // Moves towards the target by a fixed step per second. With a 14 degree push, that is
            // about 31 degrees per second both in and out.
            lens.FieldOfView = Mathf.MoveTowards(lens.FieldOfView, fov, boostFovPush / 0.45f * dt);
            _cam.Lens = lens;
        }
        // Rumble fires at most every 0.1 s, with a random vector biased to sideways motion and
        // scaled by boostRumble.
        if (boosting && _impulse != null && Time.time >= _rumbleAt)
        {
            _rumbleAt = Time.time + 0.1f;
            _impulse.GenerateImpulse(new Vector3(UnityEngine.Random.Range(-1f, 1f),
                UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-0.4f, 0.4f)) * boostRumble);
        }
    }

    // Fallback aura from the pack prefab, used when there is no LightningAura.
    void SetAura(bool on)
    {
        // Turning on: the prefab is instanced under the root at auraOffset and auraScale and its
        // audio muted. Each zap child becomes a looping, local-space, body-sized box emitter, and
        // every other child is disabled.
        if (on)
        {
            // No prefab, or an instance already showing: nothing to do.
            if (auraPrefab == null || _auraInst != null) return;
            _auraInst = Instantiate(auraPrefab, transform);
            _auraInst.transform.localPosition = auraOffset;
            _auraInst.transform.localRotation = Quaternion.identity;
            _auraInst.transform.localScale = Vector3.one * auraScale;
            foreach (var src in _auraInst.GetComponentsInChildren<AudioSource>(true)) src.enabled = false;
            var root = _auraInst.GetComponent<ParticleSystem>();
            // The root system is made looping so the instance keeps running instead of finishing
            // its one-shot.
            if (root != null) { var rm = root.main; rm.loop = true; }
            foreach (var ps in _auraInst.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Children starting with "Zap" count, except Floor, Black and LUT ones.
                bool zap = ps.name.StartsWith("Zap") && !ps.name.Contains("Floor")
                    && !ps.name.Contains("Black") && !ps.name.Contains("LUT");
                if (!zap) { ps.gameObject.SetActive(false); continue; }
                ps.gameObject.SetActive(true);
                var m = ps.main;
                m.loop = true;
                // Local space keeps the zaps on the moving body instead of leaving them behind in
                // the world.
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                m.playOnAwake = false;
                if (auraTint.a > 0f) m.startColor = auraTint;
                var em = ps.emission;
                em.rateOverTime = zapsPerSecond * (ps.name == "Zap" ? 1f : 0.6f);
                // Bursts are removed so only the steady rate emits.
                em.SetBursts(new ParticleSystem.Burst[0]);
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                // A 0.9 x 1.9 x 0.9 box, roughly a standing body at auraScale 1.
                sh.scale = new Vector3(0.9f, 1.9f, 0.9f);
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
                // Cleared first so particles simulated before reconfiguration do not show, then
                // played with the new settings.
                ps.Clear();
                ps.Play();
            }
            return;
        }
        // Turning off: emission stops so live zaps fade, the instance is destroyed 0.7 s later,
        // and the field is cleared at once so a re-enable builds a fresh one.
        if (_auraInst != null)
        {
            foreach (var ps in _auraInst.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(_auraInst, 0.7f);
            _auraInst = null;
        }
    }

    /// <summary>
    /// Built lazily, once both a main camera and the material exist. Until then BoostFeel calls it
    /// again every frame.
    /// </summary>
    void EnsureOverlay()
    {
        if (overlay != null || speedOverlayMat == null) return;
        var cam = Camera.main;
        if (cam == null) return;
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "~ScreenRush";
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(cam.transform, false);
        float z = cam.nearClipPlane + 0.05f;
        // Frustum height at distance z, plus 20 percent margin. With near 0.3 and a 60 degree
        // field of view, z = 0.35 and h is about 0.485, and the width is h times the aspect.
        float h = 2f * z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.2f;
        go.transform.localPosition = new Vector3(0f, 0f, z);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = new Vector3(h * cam.aspect, h, 1f);
        overlay = go.GetComponent<Renderer>();
        // A private copy, so SetFloat on _Intensity changes only this overlay and not the shared
        // asset.
        overlayInst = new Material(speedOverlayMat);
        overlay.sharedMaterial = overlayInst;
        overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        overlay.receiveShadows = false;
        // Starts hidden. BoostFeel enables it once the level rises above 0.01.
        overlay.enabled = false;
    }

    /// <summary>
    /// Requires _trailInst to be set. The life is the longest child trail time, at least 0.4 s,
    /// plus 0.1 s, so a 0.6 s trail is destroyed after 0.7 s.
    /// </summary>
    void ReleaseTrail()
    {
        // The trail is detached and stops emitting, then destroyed once it has faded.
        var streak = _trailInst;
        float life = 0.4f;
        foreach (var t in streak.GetComponentsInChildren<TrailRenderer>(true))
        { t.emitting = false; life = Mathf.Max(life, t.time); }
        // Detached with its world pose kept, so the already-drawn trail stays where it was laid
        // instead of moving with the body.
        streak.transform.SetParent(null, true);
        Destroy(streak, life + 0.1f);
        _trailInst = null;
    }

    /// <summary>
    /// Alternates feet by frame parity, so the foot used depends on the frame the stride completed,
    /// not on the animation.
    /// </summary>
    void RunDust(float amount)
    {
        var origin = _lFoot != null && _rFoot != null
            ? ((Time.frameCount & 1) == 0 ? _lFoot.position : _rFoot.position)
            : Feet();
        // Max(1, …) guarantees one particle. An amount of 0.05 rounds to 0 but still emits 1,
        // while 0.8 gives 4 particles of base size 0.484.
        Puff(origin, Mathf.Max(1, Mathf.RoundToInt(5f * amount)),
             Mathf.Lerp(0.22f, 0.55f, amount), Mathf.Lerp(0.8f, 1.6f, amount), Mathf.Lerp(0.3f, 0.95f, amount),
             tint: SurfaceDust.ColorFor(_lastGround, origin));
    }

    /// <summary>
    /// The instance is unparented, so it stays where spawned while the body moves on, and it is
    /// destroyed after life seconds.
    /// </summary>
    void Spawn(GameObject prefab, Vector3 at, Quaternion rot, float sizeMul, float life)
    {
        if (prefab == null) return;
        var fx = Instantiate(prefab, at, rot);
        fx.transform.localScale = Vector3.one * (sizeMul * prefabScale);   // prefabScale scales every prefab burst
        Destroy(fx, life);
    }

    // ---- Materialise (respawn arrival without a RespawnPresentation) ----
    // Sparkles converge into the body, then a flash of ring, streaks and stars.
    ParticleSystem _converge;

    /// <summary>
    /// Sparkles are emitted 0.95 m above the root, then the coroutine adds the flash 0.32 s later.
    /// Without a converge system only the flash plays.
    /// </summary>
    void Materialise()
    {
        var at = transform.position + Vector3.up * 0.95f;
        if (_converge != null)
        {
            _converge.transform.position = at;
            _converge.Emit(36);
        }
        StartCoroutine(MaterialiseTail(at));
    }

    /// <summary>
    /// Feet() is read after the wait, so the ring and streaks follow the body's current position,
    /// while the stars use the captured point c.
    /// </summary>
    System.Collections.IEnumerator MaterialiseTail(Vector3 c)
    {
        yield return new WaitForSeconds(0.32f);
        RingFlash(Feet(), 3.2f, 1f);
        Streaks(Feet(), 16, 7f);
        Stars(c, 12, 3.5f);
    }

    /// <summary>
    /// Moving the shared world-space system and then emitting places only the new particles at
    /// `at`, and earlier puffs stay where they were. A tint of (0.8, 0.6, 0.4) gives a colour range
    /// up to (1, 0.75, 0.5), each channel capped at 1.
    /// </summary>
    void Puff(Vector3 at, int count, float size, float speed, float alpha, Color? tint = null)
    {
        if (_smoke == null) return;
        _smoke.transform.position = at;
        // Surface tint; null falls back to the neutral dust colour. `alpha` rides on top.
        var c = tint ?? new Color(0.85f, 0.78f, 0.68f);
        var m = _smoke.main;
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f * dustScale, size * 1.4f * dustScale);
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        m.startColor = new ParticleSystem.MinMaxGradient(
            new Color(c.r, c.g, c.b, 0.85f * alpha),
            new Color(Mathf.Min(1f, c.r * 1.25f), Mathf.Min(1f, c.g * 1.25f), Mathf.Min(1f, c.b * 1.25f), 0.7f * alpha));
        _smoke.Emit(count);
    }

    /// <summary>
    /// The start size is a third of the requested size, and Grow then scales it from 0.3 to 3.2
    /// over life. A size of 2.8 starts at 0.98. Every call rewrites the colour, so an earlier tint
    /// does not carry over.
    /// </summary>
    void RingFlash(Vector3 at, float size, float alpha)
    {
        if (_ring == null) return;
        _ring.transform.position = at;
        var m = _ring.main;
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.35f);
        m.startColor = new Color(1f, 0.92f, 0.65f, alpha);
        _ring.Emit(1);
    }

    /// <summary>
    /// Speeds range from 40 percent of the given speed up to the full value. The colour is left
    /// untouched, which relies on ActivationFlash restoring the default after tinting.
    /// </summary>
    void Stars(Vector3 at, int count, float speed)
    {
        if (_stars == null) return;
        _stars.transform.position = at;
        var m = _stars.main;
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        _stars.Emit(count);
    }

    /// <summary>
    /// Speeds range from 60 to 100 percent of the given speed. The upward direction comes from the
    /// rotation set in Build.
    /// </summary>
    void Streaks(Vector3 at, int count, float speed)
    {
        if (_streaks == null) return;
        _streaks.transform.position = at;
        var m = _streaks.main;
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
        _streaks.Emit(count);
    }

    // ---- Build ----
    ParticleSystem _smoke, _ring, _stars, _streaks;

    /// <summary>
    /// Each shared system is a looping world-space system with zero emission rate, so particles
    /// appear only through explicit Emit calls.
    /// </summary>
    void Build()
    {
        // Up to 80 dust particles living 0.7 to 1.3 s, with a small negative gravity modifier that
        // makes them drift upwards.
        _smoke = Sys("~VFX_Smoke", smokeMat, 80, 0.7f, 1.3f, new Color(0.85f, 0.78f, 0.68f, 0.85f), 0.1f, 2f, -0.08f);
        var shSm = _smoke.shape; shSm.shapeType = ParticleSystemShapeType.Hemisphere; shSm.radius = 0.35f;
        Grow(_smoke, 0.45f, 1.7f); Damp(_smoke, 0.55f); Spin(_smoke, 40f);

        // Ring: flat on the ground, grows over its life.
        _ring = Sys("~VFX_Ring", ringMat, 8, 0.32f, 0.32f, new Color(1f, 0.92f, 0.65f, 1f), 0f, 0f, 0f);
        // Horizontal billboards lie flat, so the ring reads as a shockwave on the ground.
        _ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        Grow(_ring, 0.3f, 3.2f);

        _stars = Sys("~VFX_Stars", starMat, 40, 0.45f, 0.8f, new Color(1f, 0.95f, 0.75f, 1f), 2f, 5f, 0.35f);
        var shS = _stars.shape; shS.shapeType = ParticleSystemShapeType.Sphere; shS.radius = 0.2f;
        var mS = _stars.main; mS.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
        // Stars shrink from full size to 15 percent over life while spinning fast.
        Grow(_stars, 1f, 0.15f); Spin(_stars, 260f); Damp(_stars, 0.5f);

        // Streaks shooting up from the feet in a narrow cone.
        _streaks = Sys("~VFX_Streaks", streakMat, 30, 0.25f, 0.4f, new Color(1f, 0.96f, 0.82f, 0.9f), 5f, 8f, -0.4f);
        var shS2 = _streaks.shape; shS2.shapeType = ParticleSystemShapeType.Cone; shS2.angle = 12f; shS2.radius = 0.2f;
        // Turns the cone's forward axis from +Z to +Y, so the streaks shoot upwards.
        _streaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var rS = _streaks.GetComponent<ParticleSystemRenderer>();
        rS.renderMode = ParticleSystemRenderMode.Stretch; rS.velocityScale = 0.1f; rS.lengthScale = 2.5f;
        var mS2 = _streaks.main; mS2.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.24f);
        Grow(_streaks, 1f, 0.1f);

        // Needs the bones from Awake, which are looked up before Build is called.
        BuildPowerUpLoops();

        // Converge: negative start speed pulls the sparkles inward from a sphere shell.
        _converge = Sys("~VFX_Converge", starMat, 60, 0.36f, 0.36f,
            new Color(0.7f, 0.9f, 1f, 1f), -5.2f, -4.4f, 0f);
        // The negative start speed sends particles from the 1.7 m shell towards its centre, and
        // the 0.15 thickness keeps spawns near the surface. At about 4.8 m/s over 0.36 s they
        // travel roughly 1.7 m, arriving near the middle.
        var shC = _converge.shape;
        shC.shapeType = ParticleSystemShapeType.Sphere;
        shC.radius = 1.7f; shC.radiusThickness = 0.15f;
        var mC = _converge.main;
        mC.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.3f);
        Grow(_converge, 0.5f, 1.4f);
        Spin(_converge, 200f);
        var rC = _converge.GetComponent<ParticleSystemRenderer>();
        rC.renderMode = ParticleSystemRenderMode.Stretch; rC.velocityScale = 0.06f; rC.lengthScale = 1.8f;
        // Started once so they keep simulating. Their zero rate means nothing appears until a
        // caller emits.
        foreach (var ps in new[] { _smoke, _ring, _stars, _streaks, _converge }) ps.Play();
    }

    // Power-up visuals: juice aura + streaks at the chest, sticky drips + palm glow at the hands.
    // The loops emit while the power-up is held and are stopped otherwise.

    void UpdatePowerUpLoops()
    {
        // Each power-up is compared with its stored flag. Only gaining one fires ActivationFlash,
        // and losing one just stops its loops silently. Dash, cloak and double jump have no loops
        // here, only the flash.
        if (_pc == null) return;
        bool juice = _pc.HasPowerUp(PowerUp.Juice);
        bool sticky = _pc.HasPowerUp(PowerUp.Sticky);

        if (juice != _juiceOn)
        {
            _juiceOn = juice;
            SetLoop(_juiceAura, juice);
            SetLoop(_juiceStreaks, juice);
            if (juice) ActivationFlash(new Color(0.4f, 1f, 0.45f), "powerup_juice");
        }
        bool dash = _pc.HasPowerUp(PowerUp.Dash);
        bool cloak = _pc.HasPowerUp(PowerUp.Cloak);
        bool dj = _pc.HasPowerUp(PowerUp.DoubleJump);
        if (dash != _dashOn) { _dashOn = dash; if (dash) ActivationFlash(new Color(1f, 0.55f, 0.2f), "powerup_dash"); }
        if (cloak != _cloakOn) { _cloakOn = cloak; if (cloak) ActivationFlash(new Color(0.7f, 0.45f, 1f), "powerup_cloak"); }
        if (dj != _djOn) { _djOn = dj; if (dj) ActivationFlash(new Color(0.35f, 0.9f, 1f), "powerup_doublejump"); }
        if (sticky != _stickyOn)
        {
            _stickyOn = sticky;
            SetLoop(_stickyL, sticky); SetLoop(_stickyR, sticky);
            SetLoop(_stickyGlowL, sticky); SetLoop(_stickyGlowR, sticky);
            if (sticky) ActivationFlash(new Color(0.35f, 0.65f, 1f), "powerup_sticky");
        }

        // While sticky, drips fall at 14 per second during wall climbing and 5 per second
        // otherwise.
        if (_stickyOn && _stickyL != null)
        {
            bool grab = _pc.CurrentState == PlayerController.CharacterState.WallClimbing;
            var emL = _stickyL.emission; var emR = _stickyR.emission;
            float rate = grab ? 14f : 5f;
            emL.rateOverTime = rate; emR.rateOverTime = rate;
        }
    }

    // A power-up pickup answers with its sound and a tinted ring, star and streak burst.
    void ActivationFlash(Color tint, string gearSfx)
    {
        // Writes the tint into the shared ring, stars and streak systems and emits. It then
        // restores the Build colours on stars and streaks so later Stars and Streaks calls are
        // untinted. The ring size 0.84 matches RingFlash(2.4).
        var chest = transform.position + Vector3.up * 1.0f;
        Sfx(gearSfx);
        // The power-up's own cue plays for every body. The equip cue plays only for the local
        // player.
        if (IsLocal) Sfx("powerup_equip");

        if (_ring != null)
        {
            _ring.transform.position = Feet();
            var m = _ring.main;
            m.startSize = new ParticleSystem.MinMaxCurve(0.84f);
            m.startColor = new Color(tint.r, tint.g, tint.b, 0.95f);
            _ring.Emit(1);
        }
        if (_stars != null)
        {
            _stars.transform.position = chest;
            var m = _stars.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            m.startColor = new ParticleSystem.MinMaxGradient(tint, Color.Lerp(tint, Color.white, 0.5f));
            _stars.Emit(18);
            m.startColor = new Color(1f, 0.95f, 0.75f, 1f);
        }
        if (_streaks != null)
        {
            _streaks.transform.position = Feet();
            var m = _streaks.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(4f, 7f);
            m.startColor = new Color(tint.r, tint.g, tint.b, 0.9f);
            _streaks.Emit(14);
            m.startColor = new Color(1f, 0.96f, 0.82f, 0.9f);
        }
    }

    Vector3 HandMid()
    {
        if (_lHand != null && _rHand != null) return (_lHand.position + _rHand.position) * 0.5f;
        return transform.position + Vector3.up;
    }

    // ---- Power-up VFX construction (code-built) ----

    static void SetLoop(ParticleSystem ps, bool on)
    {
        // Emission is toggled instead of the GameObject, so particles already out finish their
        // life after switching off. Null is ignored, so loops not built for a missing hand are
        // skipped.
        if (ps == null) return;
        var em = ps.emission;
        em.enabled = on;
        if (on) { if (!ps.isPlaying) ps.Play(); }
        else ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    void BuildPowerUpLoops()
    {
        // Loops follow the chest bone when found, otherwise the character root.
        var chestParent = _chest != null ? _chest : transform;

        // Juice: green motes rising from inside a chest-height volume.
        _juiceAura = Loop("~VFX_JuiceAura", chestParent, starMat, 60, 0.7f, 1.2f,
            new Color(0.35f, 1f, 0.4f, 1f), new Color(0.75f, 1f, 0.6f, 1f), 0.8f, 1.6f, -0.35f, 22f);
        var shA = _juiceAura.shape;
        shA.shapeType = ParticleSystemShapeType.Sphere; shA.radius = 0.55f; shA.radiusThickness = 0.35f;   // volume, not a surface bubble
        var mA = _juiceAura.main;
        mA.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
        mA.simulationSpace = ParticleSystemSimulationSpace.World;   // drift free after emit
        Grow(_juiceAura, 0.6f, 0.1f); Spin(_juiceAura, 200f);
        var nA = _juiceAura.noise;
        // Noise adds a gentle wander so the motes do not rise in straight lines.
        nA.enabled = true; nA.strength = 0.35f; nA.frequency = 0.8f;
        // Juice streaks: rising from a ring around the chest, simulated in world space.
        _juiceStreaks = Loop("~VFX_JuiceStreaks", chestParent, streakMat, 30, 0.35f, 0.55f,
            new Color(0.45f, 1f, 0.5f, 0.9f), new Color(0.8f, 1f, 0.7f, 0.9f), 2.5f, 4f, -0.5f, 9f);
        var shS = _juiceStreaks.shape;
        shS.shapeType = ParticleSystemShapeType.Circle; shS.radius = 0.45f; shS.radiusThickness = 0.2f;
        // The same -90 degree X rotation as the burst streaks lays the circle's plane horizontally
        // around the chest.
        _juiceStreaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var rS = _juiceStreaks.GetComponent<ParticleSystemRenderer>();
        rS.renderMode = ParticleSystemRenderMode.Stretch; rS.velocityScale = 0.08f; rS.lengthScale = 2.2f;
        var mS = _juiceStreaks.main;
        mS.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
        mS.simulationSpace = ParticleSystemSimulationSpace.World;
        Grow(_juiceStreaks, 1f, 0.1f);

        // Sticky: drips parented to the hands.
        _stickyL = Drips("~VFX_StickyL", _lHand);
        _stickyR = Drips("~VFX_StickyR", _rHand);
        _stickyGlowL = PalmGlow("~VFX_StickyGlowL", _lHand);
        _stickyGlowR = PalmGlow("~VFX_StickyGlowR", _rHand);

        // All loops start parked, with emission disabled and stopped, until SetLoop turns them on.
        foreach (var ps in new[] { _juiceAura, _juiceStreaks, _stickyL, _stickyR, _stickyGlowL, _stickyGlowR })
        {
            if (ps == null) continue;
            var em = ps.emission; em.enabled = false;   // all loops start parked
            ps.Stop();
        }
    }

    // Sparse blue drips falling from a hand.
    ParticleSystem Drips(string name, Transform hand)
    {
        // Low start speed and a positive gravity modifier of 0.9 make the drops fall from the
        // hand. World simulation leaves them behind as the hand moves.
        if (hand == null) return null;
        var ps = Loop(name, hand, smokeMat, 30, 0.45f, 0.8f,
            new Color(0.3f, 0.6f, 1f, 0.95f), new Color(0.55f, 0.8f, 1f, 0.95f), 0.05f, 0.25f, 0.9f, 5f);
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.07f;
        var m = ps.main;
        m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        var vr = ps.GetComponent<ParticleSystemRenderer>();
        vr.renderMode = ParticleSystemRenderMode.Stretch; vr.velocityScale = 0.12f; vr.lengthScale = 1.6f;
        Grow(ps, 1f, 0.4f);
        return ps;
    }

    // A soft blue glow held in the palm (local space).
    ParticleSystem PalmGlow(string name, Transform hand)
    {
        // Zero speed and local simulation hold the glow in the palm as the hand moves. At 3 per
        // second with a 0.5 s life, about one or two particles are alive at once.
        if (hand == null) return null;
        var ps = Loop(name, hand, starMat, 6, 0.5f, 0.5f,
            new Color(0.45f, 0.7f, 1f, 0.55f), new Color(0.45f, 0.7f, 1f, 0.55f), 0f, 0f, 0f, 3f);
        var m = ps.main;
        m.startSize = new ParticleSystem.MinMaxCurve(0.28f, 0.34f);
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.02f;
        Grow(ps, 0.6f, 1.1f);
        return ps;
    }

    /// <summary>
    /// Builds through Sys, then reparents to the bone with local pose zeroed, so the emitter sits
    /// at the bone's origin. It also sets a two-colour start gradient and a steady emission rate.
    /// </summary>
    ParticleSystem Loop(string name, Transform parent, Material mat, int max, float lifeMin, float lifeMax,
                        Color a, Color b, float spdMin, float spdMax, float gravity, float rate)
    {
        var ps = Sys(name, mat, max, lifeMin, lifeMax, a, spdMin, spdMax, gravity);
        ps.transform.SetParent(parent, false);
        ps.transform.localPosition = Vector3.zero;
        var m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        var em = ps.emission; em.rateOverTime = rate;
        return ps;
    }

    /// <summary>
    /// Creates a child named after the effect under the root. Emission is zeroed, so callers either
    /// Emit or set a rate. The start rotation is random over a full turn.
    /// </summary>
    ParticleSystem Sys(string name, Material mat, int max, float lifeMin, float lifeMax,
                       Color c, float spdMin, float spdMax, float gravity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var m = ps.main;
        m.loop = true; m.playOnAwake = true; m.maxParticles = max;
        m.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        m.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        m.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        m.startColor = c;
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        m.gravityModifier = gravity;
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission; em.rateOverTime = 0f; em.rateOverDistance = 0f;
        // Fade out like the pack's prefabs (constant start alpha, zero at end) so nothing pops in/out.
        var col = ps.colorOverLifetime; col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = mat; r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return ps;
    }

    /// <summary>
    /// The size multiplier eases in and out from a to b over each particle's life. The ring's 0.3
    /// to 3.2 means it grows more than tenfold.
    /// </summary>
    static void Grow(ParticleSystem ps, float a, float b)
    {
        var s = ps.sizeOverLifetime; s.enabled = true; s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, a, 1, b));
    }
    /// <summary>
    /// Enables the limit-velocity module with the given dampen fraction. The speed limit itself
    /// keeps the module's default.
    /// </summary>
    static void Damp(ParticleSystem ps, float d)
    {
        var l = ps.limitVelocityOverLifetime; l.enabled = true; l.dampen = d;
    }
    /// <summary>
    /// Each particle gets a random angular speed between -deg and +deg per second. It is converted
    /// to radians, the unit the module's scripting curve uses.
    /// </summary>
    static void Spin(ParticleSystem ps, float deg)
    {
        var r = ps.rotationOverLifetime; r.enabled = true; r.z = new ParticleSystem.MinMaxCurve(-deg * Mathf.Deg2Rad, deg * Mathf.Deg2Rad);
    }
}

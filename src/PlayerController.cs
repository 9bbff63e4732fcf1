using System;
using System.Collections;
using KinematicCharacterController;
using Mirror;
using PrimeTween;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerController : MonoBehaviour, ICharacterController, IStamina
{
    [SerializeField]
    private float _turnSmoothTime = 0.1f;
    private float _turnSmoothVelocity;

    private Animator _animator;
    private Camera _cam;

    [Header("Movement")]
    [Tooltip("At which Velocity (0-1) value player walk exist")]
    [Range(0, 1f)] [SerializeField]
    private float walkThreshold = 0.5f;

    [Tooltip("Damp time for the animator Velocity float — it chases the input/sprint target instead of snapping. One smoothing point, no tweens, so sprint and stick input can never fight.")]
    [Range(0.1f, 2f)] [SerializeField]
    private float velocityDampTime = 0.15f;
    [SerializeField] private float idleVariationInterval = 5f;
    private float _idleLastFrac = float.PositiveInfinity;
    private float _idleBaseTime;
    private bool _idlePlayingVariation;
    private float _inputMagnitude;

    [Header("Power-Up Durations (seconds)")]
    [Tooltip("How long Dash stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float dashDuration = 10f;
    [Tooltip("How long Sticky Gloves stay enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float stickyDuration = 10f;
    [Tooltip("How long the Invisibility Cloak stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float cloakDuration = 10f;
    [Tooltip("How long the Stamina Juice stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float juiceDuration = 10f;
    [Tooltip("How long Double Jump stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float doubleJumpDuration = 10f;

    private readonly float[] _powerUpTimers = new float[Enum.GetValues(typeof(PowerUp)).Length];   // remaining seconds
    [Header("Cloak")]
    [Tooltip("Opacity the local player's own material drops to while cloaked. Remote players stop rendering them entirely instead.")]
    [Range(0, 1f)] [SerializeField]
    private float cloakOpacity = 0.5f;

    [Tooltip("Every body-part renderer of this avatar. Leave empty to auto-collect all SkinnedMeshRenderers in the hierarchy. The cloak dims ALL of them - a single reference would leave the rest of the character fully visible.")]
    [SerializeField]
    private SkinnedMeshRenderer[] bodyRenderers;

    [Tooltip("Optional ghost material for the cloaked owner view. Empty = transparent clone of each body material (old behaviour).")]
    [SerializeField]
    private Material cloakMaterial;

    private Material[] _opaqueMaterials;
    private Material[] _cloakMaterials;

    private Rigidbody _rb;
    private Vector2 _moveInput;

    [SerializeField] private InputActionReference moveAction;
    [SerializeField] private InputActionReference sprintAction;
    [SerializeField] private InputActionReference jumpAction;
    [SerializeField] private InputActionReference crouchAction;
    [SerializeField] private InputActionReference diveAction;
    [SerializeField] private InputActionReference dashAction;
    [SerializeField] private InputActionReference dashEnableAction;
    [SerializeField] private InputActionReference cloakAction;
    [SerializeField] private InputActionReference juiceAction;
    [SerializeField] private InputActionReference stickyAction;
    [SerializeField] private InputActionReference doubleJumpAction;

    [Header("Abilities (power-ups)")]
    [SerializeField] private bool hasStickyGloves;
    [SerializeField] private bool hasDash;
    [SerializeField] private bool hasInvisibilityCloak;
    [SerializeField] private bool hasDoubleJump;
    private bool hasStaminaJuice;

    private float _airborneDuration;

    private NetworkIdentity _networkIdentity;
    private bool _ownershipInitialized;
    private bool _isLocalOwner;
    private bool _inputSubscribed;
    private PlayerPowerUpSync _powerUpSync;
    private PlayerAnimationSync _animSync;
    private bool _applyingReplicated;

    public static Action<PowerUp, float> OnPowerUpActivated;
    public static Action<PowerUp, bool> OnPowerUpChanged;

    [Header("Gravity")]
    [SerializeField]
    private float _gravity = -25f;

    [Header("Ground Check")]
    [SerializeField]
    private LayerMask groundMask;

    [Header("Jump")]
    [SerializeField]
    private float jumpSpeed = 8f;

    [SerializeField]
    private float jumpBufferTime = 0.15f;

    [SerializeField]
    private float coyoteTime = 0.1f;

    [Tooltip("Extra mid-air jumps allowed while the Double Jump power-up is active")]
    [SerializeField]
    private int maxAirJumps = 1;

    [Header("Air Control (arcade)")]
    [Tooltip("Speed the stick can BUILD UP TO on its own after a standing or walking take-off. This is NOT a ceiling: momentum the character arrives with (sprint jumps, pads, bounces) is always preserved and stays steerable. Keep it near the Run root-motion speed (~9.4) so stepping off a ledge neither lurches nor crawls.")]
    [SerializeField]
    private float airMaxSpeed = 9.5f;

    [Tooltip("How hard air velocity turns toward the stick, in m/s². This sets how fast you can redirect: reversal time = 2 x speed / this value. At 55 a 12.8 m/s sprint jump reverses in ~0.47s and turns 90° in ~0.33s, both inside a single 1s jump.")]
    [SerializeField]
    private float airControlAcceleration = 55f;

    [Tooltip("Drift bleed-off with NO stick input, applied only below airMaxSpeed. Low values keep the arcade arc when you let go mid-jump; anything above airMaxSpeed (sprint jumps, scripted launches) is never braked at all and flies its full distance.")]
    [SerializeField]
    private float airBrakeDeceleration = 3f;

    [Header("Boost (Dash power-up, controllable)")]
    [Tooltip("On: the Dash button toggles a steerable speed boost for as long as the power-up lasts. Off: the old scripted 5m burst.")]
    [SerializeField]
    private bool useControllableBoost = true;

    [Tooltip("Ground speed multiplier while boosting (the run animation's root motion is scaled by this).")]
    [SerializeField]
    private float boostMultiplier = 1.8f;

    [Tooltip("Air: the speed the stick can build on its own is multiplied by this while boosting.")]
    [SerializeField]
    private float boostAirMultiplier = 1.5f;

    [Tooltip("Seconds to ramp from normal speed to full boost, and back. Higher = gentler, easier for kids to steer.")]
    [SerializeField]
    private float boostRampTime = 0.35f;

    [Tooltip("Animation playback speed at full boost, so the run keeps up with the ground.")]
    [SerializeField]
    private float boostAnimSpeed = 1.25f;

    [Tooltip("Tap to start, tap to stop (recommended on touch). Off = boost only while the button is held.")]
    [SerializeField]
    private bool boostIsToggle = true;

    [Tooltip("Play the Power_Up animation (with the activation cinematic) when the boost is switched on.")]
    [SerializeField]
    private bool boostActivationAnimation = true;

    [Tooltip("How long the character holds still for the Power_Up animation before the boost engages.")]
    [SerializeField]
    private float boostActivationTime = 1.5f;

    private readonly System.Collections.Generic.List<InputAction> _boostSuspended = new();
    public event Action<float> OnBoostActivation;   // startup animation length

    private float _boostFactor = 1f;   // 1 = normal, boostMultiplier = full boost
    public bool IsBoosting => _boostOn && hasDash;
    public float BoostFactor => _boostFactor;

    [Header("Dash (legacy scripted burst)")]
    [Tooltip("How far the dash travels, in units, when the ground ahead is clear the whole way.")]
    [SerializeField]
    private float dashDistance = 5f;

    [Tooltip("How long the travel takes. Distance / this = dash speed, so 5 units in 0.3s is 16.7 m/s — comfortably faster than the ~12.8 m/s sprint, which is what makes a dash read as a burst rather than a run.")]
    [SerializeField]
    private float dashTravelTime = 0.3f;

    [Tooltip("Ground this far below the dash start still counts as safe footing, so stairs, kerbs and downward slopes do not cut the dash short. A drop deeper than this is treated as the edge of the platform.")]
    [SerializeField]
    private float dashMaxStepDown = 1.5f;

    [Tooltip("Extra clearance kept between the capsule's leading edge and the drop, on top of the capsule radius. Raise it if the character still ends up toeing the very lip.")]
    [SerializeField]
    private float dashEdgeMargin = 0.1f;

    [Tooltip("Minimum time between dashes.")]
    [SerializeField]
    private float dashCooldown = 0.4f;

    [Tooltip("Safety net: the dash state is released after this long no matter what the animator is doing. Only reached if the Dash clip somehow never finishes.")]
    [SerializeField]
    private float dashMaxHoldTime = 1f;

    [Header("Ledge Grab")]
    [Tooltip("Height above the capsule base where the forward ledge ray is cast (hand height)")]
    [SerializeField]
    private float ledgeGrabHeight = 1.6f;

    [SerializeField]
    private float ledgeGrabDistance = 0.6f;

    [Tooltip("Grab reach for the non-forward sweep directions. Dropping or sliding off a platform carries the character away from its wall before the hands sink below the top, so the rescue grab needs longer arms than an aimed forward grab.")]
    [SerializeField]
    private float ledgeGrabAroundDistance = 0.9f;

    [Tooltip("How far above hand height to search downward for the ledge's top surface")]
    [SerializeField]
    private float ledgeTopSearchHeight = 0.6f;

    [Tooltip("Capsule base distance below the ledge top while hanging (hands at the ledge)")]
    [SerializeField]
    private float hangHeightBelowLedge = 1.55f;

    [SerializeField]
    private float hangDistanceFromWall = 0.35f;

    [Tooltip("How far inward past the edge the character is placed after climbing up")]
    [SerializeField]
    private float climbUpForwardOffset = 0.4f;

    [Tooltip("Only grab while falling, or rising slower than this")]
    [SerializeField]
    private float maxGrabAscendSpeed = 1f;

    [SerializeField]
    private float regrabCooldown = 0.4f;

    [Header("Ledge Shimmy")]
    [Tooltip("How far to the side the ledge is validated before allowing a shimmy step")]
    [SerializeField]
    private float shimmyProbeDistance = 0.35f;

    [SerializeField]
    private float shimmyInputThreshold = 0.2f;

    [Tooltip("Spring strength keeping the hang glued to the ledge (height + wall distance)")]
    [SerializeField]
    private float hangSnapSharpness = 10f;

    [SerializeField]
    private float shimmyAnimDampTime = 0.1f;

    [Header("Stamina (0-100 %)")]
    [Tooltip("% drained per second while sprinting")]
    [SerializeField]
    private float sprintDrainRate = 12f;

    [Tooltip("% drained per second while wall climbing")]
    [SerializeField]
    private float climbDrainRate = 15f;

    [Tooltip("% regenerated per second while walking/idle")]
    [SerializeField]
    private float staminaRegenRate = 8f;

    [Tooltip("Pause after draining stops before regen begins")]
    [SerializeField]
    private float staminaRegenDelay = 1f;

    [Tooltip("Minimum stamina required to start sprinting or grab a climbable wall")]
    [SerializeField]
    private float minStaminaToUse = 10f;

    private const float MaxStamina = 100f;
    private float _currentStamina = MaxStamina;
    private float _timeSinceStaminaDrain = 999f;

    [Header("Climb / Ledge Detection")]
    [Tooltip("Walls that can be climbed while the Sticky Gloves power-up is active")]
    [SerializeField]
    private LayerMask climbableMask;

    [Tooltip("Geometry whose top edges can be ledge-grabbed (base mechanic)")]
    [SerializeField]
    private LayerMask ledgeMask;

    [Header("Wall Climb (Sticky Gloves)")]
    [Tooltip("Chest height above the capsule base where wall checks are cast")]
    [SerializeField]
    private float climbCheckHeight = 1f;

    [SerializeField]
    private float climbAttachDistance = 0.8f;

    [SerializeField]
    private float climbAttachRadius = 0.25f;

    [Tooltip("Capsule distance kept from the wall while climbing (>= capsule radius)")]
    [SerializeField]
    private float climbWallOffset = 0.55f;

    [SerializeField]
    private float wallSnapSharpness = 10f;

    [Tooltip("Accepted wall verticality (angle between wall normal and up; 90 = perfectly vertical)")]
    [SerializeField]
    private float minWallAngle = 60f;

    [SerializeField]
    private float maxWallAngle = 120f;

    [SerializeField]
    private float wallJumpPushForce = 6f;

    [SerializeField]
    private float wallReattachCooldown = 0.35f;

    [SerializeField]
    private float climbRotationSharpness = 12f;

    [SerializeField]
    private float climbAnimDampTime = 0.1f;

    [Tooltip("Seconds the Climb_Wall_End mantle plays before settling on the surface")]
    [SerializeField]
    private float climbOverDuration = 0.7f;

    [Tooltip("Fraction of the mantle spent rising to lip height (rise completes by this point)")]
    [Range(0.2f, 1f)]
    [SerializeField] private float mantleRisePortion = 0.6f;

    [Tooltip("Fraction of the mantle at which the move in over the lip begins")]
    [Range(0f, 0.8f)]
    [SerializeField] private float mantleForwardStartPortion = 0.35f;

    private CapsuleCollider _capsule;
    private float _timeSinceWallDetached = 999f;
    private float _ledgeLostSince = -1f;
    private readonly Collider[] _climbOverlapBuffer = new Collider[8];
    private float _timeSinceLedgeReleased = 999f;
    private Vector3 _climbWallNormal;
    public Transform playerCamLookTransform;
    private bool _crouchHeld;

    private bool _hasLedgeHangParam;
    private Vector3 _ledgeWallNormal;
    private Vector3 _ledgeTopPoint;
    private Collider _ledgeCollider;

    private Vector3 _mantleFacingNormal;
    private Vector3 _mantleTargetPoint;
    private Vector3 _mantleStartPoint;
    private float _climbOverTimer;
    private static readonly int Velocity = Animator.StringToHash("Velocity");
    private static readonly int StopVelocity = Animator.StringToHash("StopVelocity");
    private static readonly int IsMoving = Animator.StringToHash("IsMoving");
    private static readonly int OnJump = Animator.StringToHash("OnJump");
    private static readonly int IsCrouch = Animator.StringToHash("IsCrouch");
    private static readonly int Dive = Animator.StringToHash("Dive");
    private static readonly int Dash = Animator.StringToHash("Dash");
    private static readonly int LedgeHang = Animator.StringToHash("LedgeHang");
    private static readonly int IsClimbingParam = Animator.StringToHash("IsClimbing");
    private static readonly int ClimbXParam = Animator.StringToHash("ClimbX");
    private static readonly int ClimbYParam = Animator.StringToHash("ClimbY");
    private static readonly int ClimbOverParam = Animator.StringToHash("ClimbOver");
    private static readonly int LedgeShimmyParam = Animator.StringToHash("LedgeShimmy");
    private static readonly int InAir = Animator.StringToHash("InAir");
    private static readonly int DashStateHash = Animator.StringToHash("Dash");
    private static readonly int IdleID = Animator.StringToHash("IdleID");
    private static readonly int JumpDouble = Animator.StringToHash("JumpDouble");
    private static readonly int IdleStateHash = Animator.StringToHash("Idle");
    private static readonly int PowerUpTrigger = Animator.StringToHash("PowerUp");

    private Quaternion _rootMotionRotationDelta = Quaternion.identity;

    // sweep angles around the up axis for the forgiving ledge grab
    private static readonly float[] GrabSweepAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

    private bool _jumpRequested;
    private float _timeSinceJumpRequested;
    private float _timeSinceLastAbleToJump;
    private KinematicCharacterMotor _motor;

    // impulses queued by external gameplay code (pads, launchers)
    private Vector3 _internalVelocityAdd = Vector3.zero;
    private bool _ungroundOnImpulse;
    private bool _launchedAirborne;
    private const float LaunchJumpPoseMinUpSpeed = 2f;
    private Vector3 _dashDir;
    private Vector3 _dashStartPos;
    private float _dashTargetDistance;
    private float _dashElapsed;
    private const float DashProbeStep = 0.2f;
    private const float DashProbeRise = 0.6f;
    private const float DashChainBlend = 0.06f;
    private float _timeSinceDash = float.PositiveInfinity;
    [SerializeField]
    private float joystickDeadZone = 0.01f;

    [Header("Mushroom Traversal")]
    [Tooltip("Speed of the automatic glide toward the pad center after landing")]
    [SerializeField]
    private float mushCenteringSpeed = 5f;

    [Tooltip("How close to the pad center counts as arrived")]
    [SerializeField]
    private float mushCenterArriveRadius = 0.15f;

    [Tooltip("Stick deflection needed to commit to a traversal direction")]
    [Range(0.2f, 0.95f)]
    [SerializeField] private float mushChooseThreshold = 0.5f;

    [Tooltip("Farthest mushroom/platform the assisted jump can reach (planar)")]
    [SerializeField]
    private float mushMaxDistance = 14.4f;

    [Tooltip("Highest a target may sit above the current pad")]
    [SerializeField]
    private float mushMaxRise = 4.8f;

    [Tooltip("Deepest a target may sit below the current pad")]
    [SerializeField]
    private float mushMaxDrop = 8f;

    [Tooltip("Half-angle of the direction cone a mushroom must lie in to match the chosen 8-way direction")]
    [SerializeField]
    private float mushDirectionCone = 35f;

    [Tooltip("Arc height above the higher endpoint of each assisted hop")]
    [SerializeField]
    private float mushArcHeight = 3.6f;

    [Tooltip("Spacing of the downward probes that search for platform ground along the chosen direction")]
    [SerializeField]
    private float mushPlatformProbeStep = 1.5f;

    [Tooltip("Safety: a traversal flight longer than this returns to normal control")]
    [SerializeField]
    private float mushFlightTimeout = 4f;

    [SerializeField] private float airborneAnimationDelay = 0.5f;
    [SerializeField] private float minFallDistanceForAir = 3.5f;

    [Tooltip("The fall loop only STARTS when no landing surface lies within this distance below the character. Hops down to a nearby platform keep the jump pose instead of the big fall + hard Fall_End landing.")]
    [SerializeField]
    private float fallAnimGroundClearance = 4f;

    private float _airApexY;

    public bool HasStickyGloves
    {
        get => hasStickyGloves;
        set => hasStickyGloves = value;
    }

    public bool HasDash
    {
        get => hasDash;
        set => hasDash = value;
    }

    public bool HasInvisibilityCloak
    {
        get => hasInvisibilityCloak;
        set => hasInvisibilityCloak = value;
    }

    public bool HasDoubleJump
    {
        get => hasDoubleJump;
        set => hasDoubleJump = value;
    }

    public bool IsLocalOwner => _isLocalOwner;
    public static PlayerController Local { get; private set; }

    public enum CharacterState
    {
        Default,
        WallClimbing,
        LedgeHanging,
        ClimbingOver,
        Dashing,
        MushroomTraversal,
    }

    /// <summary>
    /// Per-frame state. Each mode's movement lives in its own Handle*** method
    /// and its enter/exit work in OnStateEnter/OnStateExit, so new behaviour
    /// is added here instead of growing one long UpdateVelocity switch.
    /// </summary>
    private CharacterState _state = CharacterState.Default;
    public CharacterState CurrentState => _state;

    private void TransitionToState(CharacterState newState)
    {
        // Re-entering the current state is ignored, so enter and exit work never runs twice.
        if (newState == _state) return;
        var from = _state;
        // The exit hook runs before _state changes, and the enter hook after, so each sees the old
        // and new state correctly.
        OnStateExit(from, newState);
        _state = newState;
        OnStateEnter(newState, from);
    }

    private void OnStateEnter(CharacterState state, CharacterState fromState)
    {
        // Any special state ends a launch; only Default can carry the launch flag that holds the
        // jump pose.
        if (state != CharacterState.Default)
            _launchedAirborne = false;

        switch (state)
        {
            case CharacterState.LedgeHanging:
                _animator.SetBool(OnJump, false);
                _animator.SetFloat(LedgeShimmyParam, 0f);
                if (_hasLedgeHangParam)
                    _animator.SetBool(LedgeHang, true);
                // else: no LedgeHang param - the Wall Climbing state's idle pose
                // stands in until the pose is wired.
                break;

            case CharacterState.WallClimbing:
                _animator.SetBool(OnJump, false);
                _animator.SetBool(IsClimbingParam, true);
                _animator.SetFloat(ClimbXParam, 0f);
                _animator.SetFloat(ClimbYParam, 0f);
                break;

            case CharacterState.ClimbingOver:
            {
                // the character's own forward was rotated to face away from the
                // climbed surface; the mantle ends back in that heading
                _mantleFacingNormal = fromState == CharacterState.LedgeHanging ? _ledgeWallNormal : _climbWallNormal;
                _climbOverTimer = 0f;
                _mantleStartPoint = _motor.TransientPosition;
                // leave the hanging footprint against the wall (ungrounds, reverts
                // solving) before embedding is disabled, so the pose change cannot
                // build an overlap penetration on the climbed surface
                _motor.ForceUnground(0.1f);
                // Both solvers stay off for the whole mantle and are switched back on in
                // OnStateExit, which every exit path passes through.
                _motor.SetMovementCollisionsSolvingActivation(false);
                _motor.SetGroundSolvingActivation(false);
                if (_animSync != null)
                    _animSync.SetTrigger(ClimbOverParam);
                else
                    _animator.SetTrigger(ClimbOverParam);
                break;
            }
        }
    }

    private void OnStateExit(CharacterState state, CharacterState toState)
    {
        switch (state)
        {
            case CharacterState.LedgeHanging:
                _timeSinceLedgeReleased = 0f;
                _animator.SetFloat(LedgeShimmyParam, 0f);
                if (_hasLedgeHangParam)
                    _animator.SetBool(LedgeHang, false);
                break;

            case CharacterState.WallClimbing:
                _timeSinceWallDetached = 0f;
                _animator.SetBool(IsClimbingParam, false);
                _animator.SetFloat(ClimbXParam, 0f);
                _animator.SetFloat(ClimbYParam, 0f);
                break;

            case CharacterState.ClimbingOver:
                _motor.SetMovementCollisionsSolvingActivation(true);
                _motor.SetGroundSolvingActivation(true);
                break;

            case CharacterState.MushroomTraversal:
                _currentPad = null;
                _mushFlightTime = 0f;
                // standing back on our feet keeps whatever pose the stick implies
                _animator.SetBool(IsMoving, _moveInput.sqrMagnitude > joystickDeadZone);
                UpdateAnimatorVelocity();
                break;

            case CharacterState.Dashing:
                break;
        }
    }

    private void Awake()
    {
        _speedMultiplier = walkThreshold;
        _animator = GetComponent<Animator>();
        _rb = GetComponent<Rigidbody>();
        _capsule = GetComponent<CapsuleCollider>();

        _motor = GetComponent<KinematicCharacterMotor>();
        _motor.CharacterController = this;

        _animator.updateMode = AnimatorUpdateMode.AnimatePhysics;
        // root motion is read in OnAnimatorMove and fed to the motor as velocity
        _animator.applyRootMotion = true;

        _networkIdentity = GetComponent<NetworkIdentity>();
        _powerUpSync = GetComponent<PlayerPowerUpSync>();
        _animSync = GetComponent<PlayerAnimationSync>();
        if (bodyRenderers == null || bodyRenderers.Length == 0)
            bodyRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (bodyRenderers != null && bodyRenderers.Length > 0)
        {
            _opaqueMaterials = new Material[bodyRenderers.Length];
            _cloakMaterials = new Material[bodyRenderers.Length];
            for (int i = 0; i < bodyRenderers.Length; i++)
                if (bodyRenderers[i] != null)
                    _opaqueMaterials[i] = bodyRenderers[i].sharedMaterial;
        }

        // optional hang pose: characters without a LedgeHang parameter keep
        // working, the Wall Climbing idle pose stands in for the grab
        foreach (var p in _animator.parameters)
        {
            if (p.nameHash == LedgeHang) { _hasLedgeHangParam = true; break; }
        }
    }

    private void Start()
    {
    }

    private void Update()
    {
        TryResolveOwnership();
        if (!_ownershipInitialized || !_isLocalOwner) return;

        // boosting needs the Dash power-up; the boost factor ramps towards its
        // target instead of snapping.
        _timeSinceDash += Time.deltaTime;
        // Losing the Dash power-up also ends an active boost, so IsBoosting cannot outlive it.
        if (!hasDash) _boostOn = false;
        float target = useControllableBoost && _boostOn && hasDash ? boostMultiplier : 1f;
        // The ramp rate is the full boost range per boostRampTime. Example: 0.8 / 0.35 ≈ 2.29 per
        // second, reaching 1.8 from 1 in 0.35 s. The 0.01 floor prevents dividing by zero.
        _boostFactor = Mathf.MoveTowards(_boostFactor, target,
            (boostMultiplier - 1f) / Mathf.Max(0.01f, boostRampTime) * Time.deltaTime);

        // animation playback speeds up with the boost so the run keeps up with the ground
        if (_animator != null && useControllableBoost)
            _animator.speed = Mathf.Lerp(1f, boostAnimSpeed, Mathf.InverseLerp(1f, boostMultiplier, _boostFactor));

        // Stamina Juice keeps the meter pinned at max regardless of drain rules.
        TickStamina(Time.deltaTime);
        TickPowerUps(Time.deltaTime);

        UpdateIdleVariation();

        _animator.SetFloat(Velocity, _inputMagnitude, velocityDampTime, Time.deltaTime);
    }

    /// <summary>
    /// Periodically switches the stand-still animation (Idle Variation 1-3).
    /// IdleID pulses to a random variation once idle has passed idleVariationInterval,
    /// then resets, so each variation plays once and Idle alternates with them. Any
    /// locomotion state resets the timer.
    /// </summary>
    private void UpdateIdleVariation()
    {
        var state = _animator.GetCurrentAnimatorStateInfo(0);
        bool idling = state.shortNameHash == IdleStateHash && !_animator.IsInTransition(0);

        if (!idling)
        {
            if (_idlePlayingVariation || _idleBaseTime > 0f)
            {
                _animator.SetFloat(IdleID, 0f);
                _idlePlayingVariation = false;
                _idleBaseTime = 0f;
            }
            // Infinity makes the first idle frame after a state change read as a wrap.
            _idleLastFrac = float.PositiveInfinity;
            return;
        }

        // A looping state's normalized time wraps once per clip; detecting the
        // wrap lets each variation play exactly once.
        float fraction = state.normalizedTime % 1f;
        bool looped = fraction < _idleLastFrac;
        _idleLastFrac = fraction;

        if (!_idlePlayingVariation)
            _idleBaseTime += Time.deltaTime;

        if (!looped) return;

        if (_idlePlayingVariation)
        {
            _animator.SetFloat(IdleID, 0f);   // variation done -> back into Idle Blend tree
            _idlePlayingVariation = false;
            _idleBaseTime = 0f;
        }
        else if (_idleBaseTime >= idleVariationInterval)
        {
            // The int overload of Random.Range excludes the max, so IdleID is 1, 2 or 3.
            _animator.SetFloat(IdleID, UnityEngine.Random.Range(1, 4));
            _idlePlayingVariation = true;
        }
    }

    /// <summary>
    /// Decides once whether this avatar belongs to the local player. While the
    /// NetworkIdentity has not spawned yet (netId 0) the check is retried on
    /// the next frame.
    /// </summary>
    private void TryResolveOwnership()
    {
        if (_ownershipInitialized) return;

        // Without an active client or server the avatar is treated as local, so offline scenes
        // still play.
        var isClientRunning = NetworkClient.active || NetworkServer.active;
        if (_networkIdentity == null || !isClientRunning)
        {
            // no networking at all -> local by default
            InitializeAsLocal();
            return;
        }

        // A zero netId means the object has not spawned, and isLocalPlayer is not meaningful yet.
        if (_networkIdentity.netId == 0)
            return; // not spawned yet; retry next frame

        if (_networkIdentity.isLocalPlayer)
            InitializeAsLocal();
        else
            InitializeAsRemote();
    }

    private void InitializeAsLocal()
    {
        _ownershipInitialized = true;
        _isLocalOwner = true;
        Local = this;
        _cam = Camera.main;

        // Push the current loadout so HUD and listeners start in sync.
        BroadcastPowerUpStates();

        InputActionSubscription();
    }

    /// <summary>
    /// Remote copies are moved by network sync: the motor is switched off and
    /// no input is subscribed.
    /// </summary>
    private void InitializeAsRemote()
    {
        _ownershipInitialized = true;
        _isLocalOwner = false;

        // The motor is switched off so remote copies are not integrated locally and follow network
        // sync instead.
        _motor.enabled = false;

        // Remote copies apply the cloak state they already hold when they spawn.
        ApplyCloakVisual(hasInvisibilityCloak);
    }

    private void OnEnable()
    {
        if (_ownershipInitialized && _isLocalOwner)
            InputActionSubscription();
    }

    private void OnDisable()
    {
        InputActionUnsubscription();
    }

    private void OnDestroy()
    {
        if (Local == this) Local = null;
        if (_cloakMaterials != null)
            for (int i = 0; i < _cloakMaterials.Length; i++)
                if (_cloakMaterials[i] != null)
                    Destroy(_cloakMaterials[i]);
    }

    private void InputActionSubscription()
    {
        if (_inputSubscribed) return;
        _inputSubscribed = true;

        moveAction.action.Enable();
        sprintAction.action.Enable();
        jumpAction.action.Enable();
        crouchAction.action.Enable();
        dashAction.action.Enable();
        diveAction.action.Enable();

        moveAction.action.started += OnMoveStarted;
        moveAction.action.performed += OnMoveChanged;
        moveAction.action.canceled += OnMoveCanceled;
        sprintAction.action.performed += OnSprintPressed;
        sprintAction.action.canceled += OnSprintCanceled;
        jumpAction.action.performed += OnJumpPressed;
        crouchAction.action.performed += OnCrouchPressed;
        crouchAction.action.canceled += OnCrouchReleased;
        diveAction.action.performed += OnDivePressed;
        dashAction.action.performed += OnDashPressed;
        diveAction.action.canceled += OnDiveReleased;
        dashAction.action.canceled += OnDashReleased;

        // Power-up action references are optional and may be left unassigned.
        if (dashEnableAction != null && dashEnableAction.action != null)
        {
            dashEnableAction.action.Enable();
            dashEnableAction.action.performed += OnDashEnablePressed;
        }
        if (cloakAction != null && cloakAction.action != null)
        {
            cloakAction.action.Enable();
            cloakAction.action.performed += OnCloakPressed;
        }
        if (juiceAction != null && juiceAction.action != null)
        {
            juiceAction.action.Enable();
            juiceAction.action.performed += OnJuicePressed;
        }
        if (stickyAction != null && stickyAction.action != null)
        {
            stickyAction.action.Enable();
            stickyAction.action.performed += OnStickyPressed;
        }
        if (doubleJumpAction != null && doubleJumpAction.action != null)
        {
            doubleJumpAction.action.Enable();
            doubleJumpAction.action.performed += OnDoubleJumpPressed;
        }
    }

    private void InputActionUnsubscription()
    {
        if (!_inputSubscribed) return;
        _inputSubscribed = false;

        moveAction.action.Disable();
        sprintAction.action.Disable();
        jumpAction.action.Disable();
        crouchAction.action.Disable();
        diveAction.action.Disable();
        dashAction.action.Disable();

        moveAction.action.started -= OnMoveStarted;
        moveAction.action.performed -= OnMoveChanged;
        moveAction.action.canceled -= OnMoveCanceled;
        sprintAction.action.performed -= OnSprintPressed;
        sprintAction.action.canceled -= OnSprintCanceled;
        jumpAction.action.performed -= OnJumpPressed;
        crouchAction.action.performed -= OnCrouchPressed;
        crouchAction.action.canceled -= OnCrouchReleased;
        diveAction.action.performed -= OnDivePressed;
        dashAction.action.performed -= OnDashPressed;
        diveAction.action.canceled -= OnDiveReleased;
        dashAction.action.canceled -= OnDashReleased;

        if (dashEnableAction != null && dashEnableAction.action != null)
        {
            dashEnableAction.action.performed -= OnDashEnablePressed;
            dashEnableAction.action.Disable();
        }
        if (cloakAction != null && cloakAction.action != null)
        {
            cloakAction.action.performed -= OnCloakPressed;
            cloakAction.action.Disable();
        }
        if (juiceAction != null && juiceAction.action != null)
        {
            juiceAction.action.performed -= OnJuicePressed;
            juiceAction.action.Disable();
        }
        if (stickyAction != null && stickyAction.action != null)
        {
            stickyAction.action.performed -= OnStickyPressed;
            stickyAction.action.Disable();
        }
        if (doubleJumpAction != null && doubleJumpAction.action != null)
        {
            doubleJumpAction.action.performed -= OnDoubleJumpPressed;
            doubleJumpAction.action.Disable();
        }
    }
    
    /// <summary>Power-up shortcut bindings.</summary>
    private void OnDashEnablePressed(InputAction.CallbackContext context) => ActivatePowerUp(PowerUp.Dash);
    private void OnCloakPressed(InputAction.CallbackContext context) => ActivatePowerUp(PowerUp.Cloak);
    private void OnJuicePressed(InputAction.CallbackContext context) => ActivatePowerUp(PowerUp.Juice);
    private void OnStickyPressed(InputAction.CallbackContext context) => ActivatePowerUp(PowerUp.Sticky);
    private void OnDoubleJumpPressed(InputAction.CallbackContext context) => ActivatePowerUp(PowerUp.DoubleJump);

    private void OnMoveStarted(InputAction.CallbackContext obj)
    {
        _animator.SetBool(IsMoving, true);
        print(nameof(OnMoveStarted));
    }

    /// <summary>
    /// Enables/disables a power-up on this player and, on the local owner, broadcasts the
    /// change so other clients (who hold remote-player copies) apply the same state.
    /// </summary>
    public void UpdatePowerUp(PowerUp powerUp, bool enablePowerUp)
    {
        switch (powerUp)
        {
            case PowerUp.Dash:
                hasDash = enablePowerUp;
                break;
            case PowerUp.Sticky:
                hasStickyGloves = enablePowerUp;
                break;
            case PowerUp.Cloak:
                hasInvisibilityCloak = enablePowerUp;
                ApplyCloakVisual(enablePowerUp);
                break;
            case PowerUp.Juice:
                hasStaminaJuice = enablePowerUp;
                if (enablePowerUp)
                    SetStaminaInternal(MaxStamina);
                break;
            case PowerUp.DoubleJump:
                hasDoubleJump = enablePowerUp;
                break;
            default:
                throw new System.ArgumentOutOfRangeException(nameof(powerUp), powerUp, null);
        }

        // Only the local owner (or a not yet resolved avatar) notifies the UI.
        if (!_ownershipInitialized || _isLocalOwner)
            OnPowerUpChanged?.Invoke(powerUp, enablePowerUp);

        // Only local changes are pushed; replicated ones set _applyingReplicated so they are not
        // echoed back.
        if (!_applyingReplicated && _isLocalOwner && _powerUpSync != null)
            _powerUpSync.PushLocalState(powerUp, enablePowerUp);
    }

    /// <summary>
    /// Turns a power-up on when a charge for it can be spent, and starts its
    /// duration countdown.
    /// </summary>
    public void ActivatePowerUp(PowerUp powerUp)
    {
        // An active power-up is not re-activated, so a second press never spends a charge or
        // resets its timer.
        if (HasPowerUp(powerUp)) return;               // already on
        if (!GearCharges.TrySpend(powerUp)) return;    // no charge available
        UpdatePowerUp(powerUp, true);

        // start the duration countdown; <= 0 means this power-up never expires.
        _powerUpTimers[(int)powerUp] = Mathf.Max(0f, GetPowerUpDuration(powerUp));

        OnPowerUpActivated?.Invoke(powerUp, Mathf.Max(0f, GetPowerUpDuration(powerUp)));
    }

    private float GetPowerUpDuration(PowerUp powerUp) => powerUp switch
    {
        PowerUp.Dash => dashDuration,
        PowerUp.Sticky => stickyDuration,
        PowerUp.Cloak => cloakDuration,
        PowerUp.Juice => juiceDuration,
        PowerUp.DoubleJump => doubleJumpDuration,
        _ => throw new System.ArgumentOutOfRangeException(nameof(powerUp), powerUp, null),
    };

    /// <summary>Counts all active power-ups down and turns off the ones that reach zero.</summary>
    private void TickPowerUps(float deltaTime)
    {
        for (int i = 0; i < _powerUpTimers.Length; i++)
        {
            // Zero marks both "off" and "never expires"; either way nothing counts down.
            if (_powerUpTimers[i] <= 0f) continue;          // inactive or infinite

            _powerUpTimers[i] -= deltaTime;
            if (_powerUpTimers[i] <= 0f)
            {
                _powerUpTimers[i] = 0f;
                // expiry goes through UpdatePowerUp so it is broadcast like any other change
                UpdatePowerUp((PowerUp)i, false);
            }
        }
    }

    /// <summary>
    /// Applies a power-up change that arrived from the network. Kept separate from
    /// UpdatePowerUp so it never re-broadcasts (which would echo back and loop).
    /// </summary>
    internal void ApplyReplicatedPowerUp(PowerUp powerUp, bool enabled)
    {
        TryResolveOwnership();
        _applyingReplicated = true;
        UpdatePowerUp(powerUp, enabled);
        _applyingReplicated = false;
    }

    public bool HasPowerUp(PowerUp powerUp)
    {
        return powerUp switch
        {
            PowerUp.Dash => hasDash,
            PowerUp.Sticky => hasStickyGloves,
            PowerUp.Cloak => hasInvisibilityCloak,
            PowerUp.Juice => hasStaminaJuice,
            PowerUp.DoubleJump => hasDoubleJump,
            _ => throw new System.ArgumentOutOfRangeException(nameof(powerUp), powerUp, null),
        };
    }

    /// <summary>
    /// Reports every power-up state of the local owner (used on spawn, where
    /// no pickup events fired before subscriptions were ready).
    /// </summary>
    private void BroadcastPowerUpStates()
    {
        foreach (PowerUp pu in Enum.GetValues(typeof(PowerUp)))
            OnPowerUpChanged?.Invoke(pu, HasPowerUp(pu));
    }

    /// <summary>
    /// Remote copies hide their body renderers while cloaked. The local owner
    /// swaps each renderer to a see-through material (the assigned ghost
    /// material, or a transparent clone of its own material) and back.
    /// </summary>
    private void ApplyCloakVisual(bool cloaked)
    {
        if (bodyRenderers == null || bodyRenderers.Length == 0) return;

        // Remote copies stop rendering entirely; only the owner, or an avatar that has not
        // resolved yet, gets the see-through material.
        if (_ownershipInitialized && !_isLocalOwner)
        {
            for (int i = 0; i < bodyRenderers.Length; i++)
                if (bodyRenderers[i] != null)
                    bodyRenderers[i].enabled = !cloaked;
            return;
        }

        for (int i = 0; i < bodyRenderers.Length; i++)
        {
            var r = bodyRenderers[i];
            if (r == null) continue;

            if (cloaked)
            {
                // A material that is neither the current cloak material nor null means the
                // renderer was changed elsewhere; it becomes the new opaque base.
                if (r.sharedMaterial != null && r.sharedMaterial != _cloakMaterials[i])
                {
                    // The renderer got a different material since it was last
                    // seen: adopt it as the new base, and drop a clone made
                    // from the old one so it is rebuilt below.
                    if (_opaqueMaterials[i] != r.sharedMaterial
                        && cloakMaterial == null)
                        _cloakMaterials[i] = null;
                    _opaqueMaterials[i] = r.sharedMaterial;
                }
                if (_cloakMaterials[i] == null)
                {
                    if (cloakMaterial != null)
                    {
                        _cloakMaterials[i] = cloakMaterial;
                    }
                    else
                    {
                        var original = _opaqueMaterials[i] != null ? _opaqueMaterials[i] : r.sharedMaterial;
                        // A renderer with no material at all is left alone.
                        if (original == null) continue;

                        // Clones are owned by this component and destroyed in OnDestroy; a shared
                        // cloakMaterial is not cloned.
                        _cloakMaterials[i] = new Material(original);
                        MakeTransparent(_cloakMaterials[i], cloakOpacity);
                    }
                }
                r.sharedMaterial = _cloakMaterials[i];
            }
            else if (_opaqueMaterials[i] != null)
            {
                r.sharedMaterial = _opaqueMaterials[i];
            }
        }
    }

    private static void MakeTransparent(Material m, float alpha)
    {
        m.SetOverrideTag("RenderType", "Transparent");
        // These URP Lit properties and keywords switch the surface to alpha-blended transparency
        // with no depth writes.
        m.SetFloat("_Surface", 1f);      // 0 = opaque, 1 = transparent
        m.SetFloat("_Blend", 0f);        // alpha blend
        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_AlphaClip", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHATEST_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        // Alpha is set on both the URP and built-in colour names, whichever the shader has.
        if (m.HasProperty("_BaseColor"))
        {
            var c = m.GetColor("_BaseColor");
            c.a = alpha;
            m.SetColor("_BaseColor", c);
        }
        if (m.HasProperty("_Color"))
        {
            var c = m.GetColor("_Color");
            c.a = alpha;
            m.SetColor("_Color", c);
        }
    }

    private void OnCrouchPressed(InputAction.CallbackContext context)
    {
        _crouchHeld = true;
        _animator.SetBool(IsCrouch, true);
    }

    private void OnCrouchReleased(InputAction.CallbackContext context)
    {
        _crouchHeld = false;
        _animator.SetBool(IsCrouch, false);
    }

    private void OnDashPressed(InputAction.CallbackContext obj)
    {
        if (!hasDash) return;
        if (_ownershipInitialized && !_isLocalOwner) return;

        if (useControllableBoost)
        {
            if (_boostActivating) return;   // mid cinematic
            // In toggle mode a press flips the boost; in hold mode a press always turns it on, and
            // OnDashReleased turns it off.
            bool wantOn = boostIsToggle ? !_boostOn : true;
            if (wantOn && boostActivationAnimation)
            {
                StartCoroutine(BoostActivationSequence());
                return;   // _boostOn flips when the cinematic finishes
            }
            _boostOn = wantOn;
        }
        else
        {
            TryStartDash();
        }
    }

    private void OnDivePressed(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner) return;
        if (_animSync != null)
            _animSync.SetTrigger(Dive);
        else
            _animator.SetTrigger(Dive);
    }

    /// <summary>
    /// Plays the Power_Up animation, then engages the boost. Every enabled input
    /// action referenced by this component is suspended for the duration and
    /// re-enabled afterwards.
    /// </summary>
    private System.Collections.IEnumerator BoostActivationSequence()
    {
        _boostActivating = true;
        if (_animSync != null) _animSync.SetTrigger(PowerUpTrigger);
        else _animator.SetTrigger(PowerUpTrigger);
        OnBoostActivation?.Invoke(boostActivationTime);

        _boostSuspended.Clear();
        // Every enabled InputActionReference field is found by reflection, so new bindings are
        // suspended during the cinematic without editing this list.
        foreach (var f in typeof(PlayerController).GetFields(
                     System.Reflection.BindingFlags.Instance |
                     System.Reflection.BindingFlags.NonPublic |
                     System.Reflection.BindingFlags.Public))
        {
            if (f.FieldType != typeof(InputActionReference)) continue;
            var r = f.GetValue(this) as InputActionReference;
            // Actions already disabled are skipped so the cinematic never turns on something that
            // was off.
            if (r == null || r.action == null || !r.action.enabled) continue;
            r.action.Disable();
            _boostSuspended.Add(r.action);
        }
        _moveInput = Vector2.zero;   // no coasting on stick momentum mid-pose

        float t = 0f;
        // Losing Dash mid-cinematic ends the wait early, and the boost then stays off.
        while (t < boostActivationTime && hasDash)
        {
            t += Time.deltaTime;
            yield return null;
        }
        foreach (var a in _boostSuspended)
            if (a != null) a.Enable();   // only the actions that were suspended
        _boostSuspended.Clear();

        _boostActivating = false;
        if (hasDash) _boostOn = true;
    }

    private void OnDashReleased(InputAction.CallbackContext obj)
    {
        if (useControllableBoost && !boostIsToggle)
            _boostOn = false;
    }

    private void OnDiveReleased(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner) return;
        if (_animSync != null)
            _animSync.ResetTrigger(Dive);
        else
            _animator.ResetTrigger(Dive);
    }

    private void OnMoveChanged(InputAction.CallbackContext context)
    {
        _moveInput = context.ReadValue<Vector2>();
        AnimationVelocityChanged();
    }

    private void AnimationVelocityChanged()
    {
        _animator.SetBool(IsMoving, true);
        UpdateAnimatorVelocity();
    }

    private void AnimationSprintVelocityChanged()
    {
        UpdateAnimatorVelocity();
    }

    private void UpdateAnimatorVelocity()
    {
        // Movement direction = camera-relative input vector; the animator value
        // is the stick deflection scaled by the walk / sprint multiplier.
        if (_cam == null) return;

        Vector3 cameraForward = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up).normalized;
        Vector3 cameraRight = Vector3.ProjectOnPlane(_cam.transform.right, Vector3.up).normalized;

        var dir = cameraForward * _moveInput.y + cameraRight * _moveInput.x;
        // The tiny threshold avoids normalizing a zero vector; the blend amount comes from the
        // input magnitude below.
        if (dir.sqrMagnitude > 0.0001f)
            dir.Normalize();
        _moveDirection = dir;

        // The animation blend tree (Idle = 0, Walk, run) reads this float.
        var magnitude = Mathf.Clamp01(_moveInput.magnitude);
        _inputMagnitude = magnitude * _speedMultiplier;
    }

    private void OnSprintCanceled(InputAction.CallbackContext obj)
    {
        SetSprint(false);
    }

    private void OnSprintPressed(InputAction.CallbackContext obj)
    {
        SetSprint(true);
    }
    

    private void BlendMultiplier(float target)
    {
        _speedMultiplier = target;
        UpdateAnimatorVelocity();
    }

    public event System.Action<bool> OnSprintChanged;

    public bool IsSprinting => _sprint;

    /// <summary>Lets gameplay or network code flip sprint on/off explicitly.</summary>
    public void RequestSprint(bool value) => SetSprint(value);

    /// <summary>Inverts the current sprint state (e.g. an on-screen sprint button).</summary>
    public void ToggleSprint() => SetSprint(!_sprint);

    private bool _sprint;

    private void SetSprint(bool value)
    {
        if (value == _sprint) return;
        // Starting a sprint needs minStaminaToUse; stopping one is always allowed.
        if (value && _currentStamina < minStaminaToUse) return;  // not enough stamina to start sprinting

        _sprint = value;
        AnimationSprintVelocityChanged();
        // A sprint uses the full blend value (1); walking uses walkThreshold.
        BlendMultiplier(value ? 1f : walkThreshold);
        OnSprintChanged?.Invoke(_sprint);
    }

    private void OnMoveCanceled(InputAction.CallbackContext context)
    {
        // The velocity at the moment of release is copied to StopVelocity before Velocity is
        // zeroed.
        _animator.SetFloat(StopVelocity, _animator.GetFloat(Velocity));
        _inputMagnitude = 0f;
        _animator.SetBool(IsMoving, false);
        _moveInput = Vector2.zero;
        _animator.SetFloat(Velocity, 0f);
    }

    private void OnJumpPressed(InputAction.CallbackContext obj)
    {
        _jumpRequested = true;
        _timeSinceJumpRequested = 0f;
    }

    // Called by the Animator (updateMode = AnimatePhysics) with the root-motion
    // delta. The delta accumulates here, UpdateVelocity reads it and
    // AfterCharacterUpdate clears it.
    private void OnAnimatorMove()
    {
        if (!_isLocalOwner) return;
        // Deltas are summed because the animator can step more than once per motor update;
        // UpdateVelocity divides the total by one deltaTime.
        _rootMotionPositionDelta += _animator.deltaPosition;
        _rootMotionRotationDelta = _animator.deltaRotation * _rootMotionRotationDelta;
    }

    private float _speedMultiplier;
    private Vector3 _rootMotionPositionDelta;
    [Tooltip("Upward speed of the mid-air jump. Leave at 0 to reuse the ground jump speed.")]
    [SerializeField] private float doubleJumpSpeed = 0f;   // 0 = reuse jumpSpeed

    // extra jumps spent since leaving the ground; ground/climb resets it
    private int _airJumpsUsed;
    private bool _boostActivating;
    private bool _boostOn;

    private Vector3 _moveDirection;


    // ---------------------------------------------------------------
    // Mushroom traversal (Default -> MushroomTraversal -> Default)
    // ---------------------------------------------------------------
    private MushroomPad _currentPad;
    private MushroomPhase _mushPhase;
    private float _mushFlightTime;

    private enum MushroomPhase { Centering, Choosing, Flying }

    public float CurrentStamina => _currentStamina;

    /// <summary>Walls that can be climbed; widened while the wall-climb power-up is active.</summary>
    public LayerMask ClimbableMask { get => climbableMask; set => climbableMask = value; }

    /// <summary>Geometry whose top edges can be grabbed and climbed over.</summary>
    public LayerMask LedgeMask => ledgeMask;

    public KinematicCharacterMotor Motor => _motor;

    public Vector3 CurrentVelocity =>
        _motor != null ? _motor.Velocity : Vector3.zero;

    /// <summary>True when the motor is grounded on stable ground.</summary>
    public bool IsGrounded =>
        _motor != null && _motor.GroundingStatus.IsStableOnGround;

    /// <summary>True while the motor is attached to a moving rigidbody (platform, pad).</summary>
    public bool IsRidingMover =>
        _motor != null && _motor.AttachedRigidbody != null;

    /// <summary>
    /// Queue an external impulse (pad, spring, launcher). The capsule is
    /// forced unground so the impulse is not swallowed by ground snapping on
    /// the same frame.
    /// </summary>
    public void AddImpulse(Vector3 impulse, bool unground = true)
    {
        if (_ownershipInitialized && !_isLocalOwner) return;
        _internalVelocityAdd += impulse;
        if (unground)
            _ungroundOnImpulse = true;

        if (impulse.y > LaunchJumpPoseMinUpSpeed)
        {
            _launchedAirborne = true;
            _animator.SetBool(OnJump, true);
        }
    }

    /// <summary>
    /// Ungrounds the character and replaces its velocity with the given launch
    /// velocity; a strong enough upward launch plays the jump pose.
    /// </summary>
    public void LaunchWithVelocity(Vector3 velocity)
    {
        if (_ownershipInitialized && !_isLocalOwner) return;

        // Replace any queued impulse so it can never stack on top of the launch.
        _motor.ForceUnground(0.1f);
        _motor.BaseVelocity = velocity;
        _internalVelocityAdd = Vector3.zero;
        _ungroundOnImpulse = false;
        if (velocity.y > LaunchJumpPoseMinUpSpeed)
        {
            _launchedAirborne = true;
            _animator.SetBool(OnJump, true);
        }
    }

    public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
    {
        // Non-owners keep the velocity their snapshot transform pushed in; only
        // the owner's motor integrates.
        if (!_isLocalOwner) return;
        // A zero delta would divide the root-motion delta by zero in several handlers.
        if (deltaTime <= 0f) return;

        // the jump button press stays buffered long enough to survive the air:
        // press jump just before landing and it still jumps on contact.
        _timeSinceJumpRequested += deltaTime;
        // A press older than jumpBufferTime is dropped. A press made shortly before landing stays
        // live and jumps on contact.
        if (_timeSinceJumpRequested > jumpBufferTime)
            _jumpRequested = false;

        switch (_state)
        {
            case CharacterState.LedgeHanging:
                HandleHanging(ref currentVelocity, deltaTime);
                return;
            case CharacterState.WallClimbing:
                HandleWallClimbing(ref currentVelocity, deltaTime);
                return;
            case CharacterState.ClimbingOver:
                HandleClimbingOver(ref currentVelocity, deltaTime);
                return;
            case CharacterState.Dashing:
                HandleDash(ref currentVelocity, deltaTime);
                return;
            case CharacterState.MushroomTraversal:
                HandleMushroomTraversal(ref currentVelocity, deltaTime);
                return;
        }

        // These regrab and reattach cooldowns only advance in Default, so they measure time since
        // release spent in normal movement.
        _timeSinceLedgeReleased += deltaTime;
        _timeSinceWallDetached += deltaTime;

        if (_motor.GroundingStatus.IsStableOnGround)
        {
            _timeSinceLastAbleToJump = 0f;
            _airJumpsUsed = 0;

            // root motion supplies the horizontal motion; project it on the ground plane
            var rootMotionVelocity = _rootMotionPositionDelta / deltaTime;
            // Only the forward component of root motion is kept, so sideways drift in the clip
            // cannot slide the capsule.
            rootMotionVelocity = transform.forward * Vector3.Dot(rootMotionVelocity, transform.forward);
            // Projecting onto the ground normal keeps the speed along slopes instead of pushing
            // into or lifting off them.
            rootMotionVelocity = Vector3.ProjectOnPlane(rootMotionVelocity, _motor.GroundingStatus.GroundNormal);
            // The boost scales the animation's root motion, so ground speed always tracks the run
            // clip.
            currentVelocity = rootMotionVelocity * _boostFactor;

            if (TryAttachToWall())
            {
                currentVelocity = Vector3.zero;
                return;
            }
        }
        else
        {
            _timeSinceLastAbleToJump += deltaTime;

            // air control: the stick can build the velocity up to airMaxSpeed
            // (x boost) on its own, but momentum the character arrives with is
            // never braked; it only turns toward the stick.
            var input = GetCameraRelativeInput();
            var horizontal = Vector3.ProjectOnPlane(currentVelocity, Vector3.up);
            var vertical = currentVelocity - horizontal;

            if (input.sqrMagnitude > joystickDeadZone)
            {
                float inputStrength = Mathf.Clamp01(input.magnitude);
                float boostScale = Mathf.Lerp(1f, boostAirMultiplier,
                    Mathf.InverseLerp(1f, boostMultiplier, _boostFactor));
                // The target never drops below the current speed, so sprint jumps and pad launches
                // keep their momentum and only turn. Example: at 12.8 m/s with full stick the
                // target stays 12.8, not 9.5.
                float target = Mathf.Max(airMaxSpeed * boostScale * inputStrength,
                    horizontal.magnitude);
                var wanted = input.normalized * target;

                // Turning is capped at airControlAcceleration per second. At 55 m/s², reversing
                // 12.8 m/s takes about 2*12.8/55 ≈ 0.47 s.
                horizontal = Vector3.MoveTowards(horizontal, wanted,
                    airControlAcceleration * deltaTime);
            }
            else if (horizontal.magnitude <= airMaxSpeed)
            {
                // only tame cruise speeds bleed off mid-air; above the cap the
                // momentum is left completely alone
                horizontal = Vector3.MoveTowards(horizontal, Vector3.zero,
                    airBrakeDeceleration * deltaTime);
            }

            currentVelocity = horizontal + vertical;
            currentVelocity += Vector3.up * (_gravity * deltaTime);

            // grab only on the way down (or at the apex): jumping UP past a
            // ledge must stay a jump.
            if (currentVelocity.y <= maxGrabAscendSpeed && TryGrabLedge())
            {
                // Zeroing velocity here discards this tick's gravity and stick so the fresh hang
                // does not drift from the snapped position.
                currentVelocity = Vector3.zero;
                return;
            }

            if (TryAttachToWall())
            {
                currentVelocity = Vector3.zero;
                return;
            }
        }

        // Coyote time: the jump is allowed up to coyoteTime after leaving stable ground, because
        // the timer resets only while grounded.
        if (_jumpRequested && _timeSinceLastAbleToJump <= coyoteTime)
        {
            _jumpRequested = false;
            _motor.ForceUnground(0.1f);
            // The vertical component is replaced, not added to, so a jump taken while falling
            // still reaches full jumpSpeed.
            currentVelocity += Vector3.up * jumpSpeed - Vector3.Project(currentVelocity, Vector3.up);
            // Pushing the timer past coyoteTime consumes the ground jump, so a second buffered
            // press falls through to the double-jump branch.
            _timeSinceLastAbleToJump = coyoteTime + 1f;   // consume so it can't double jump
            _animator.SetBool(OnJump, true);
        }

        // Double Jump mid-air extra. A buffered press still counts: JumpDouble
        // fires on the frame the extra jump happens.
        if (_jumpRequested && hasDoubleJump && _airJumpsUsed < maxAirJumps)
        {
            _jumpRequested = false;
            _airJumpsUsed++;
            // A doubleJumpSpeed of zero or below reuses jumpSpeed.
            var extraSpeed = doubleJumpSpeed > 0 ? doubleJumpSpeed : jumpSpeed;
            _motor.ForceUnground(0.1f);
            currentVelocity += Vector3.up * extraSpeed - Vector3.Project(currentVelocity, Vector3.up);
            if (_animSync != null)
                _animSync.SetTrigger(JumpDouble);
            else
                _animator.SetTrigger(JumpDouble);
        }

        // External impulses (pad / launcher) ride on top of the result.
        if (_internalVelocityAdd.sqrMagnitude > 0f)
        {
            // ForceUnground stops the motor's ground snapping from cancelling the impulse on the
            // same frame.
            if (_ungroundOnImpulse)
                _motor.ForceUnground(0.1f);
            currentVelocity += _internalVelocityAdd;
            _internalVelocityAdd = Vector3.zero;
            _ungroundOnImpulse = false;
        }
    }

    private Vector3 GetCameraRelativeInput()
    {
        if (_cam == null) return Vector3.zero;

        Vector3 cameraForward = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up).normalized;
        Vector3 cameraRight = Vector3.ProjectOnPlane(_cam.transform.right, Vector3.up).normalized;

        var input = cameraForward * _moveInput.y + cameraRight * _moveInput.x;
        // Only input longer than 1 is normalized, so a partial stick deflection keeps its smaller
        // strength.
        if (input.sqrMagnitude > 1f)
            input.Normalize();
        return input;
    }

    /// <summary>
    /// One dash probe: does any upward-facing surface (ground, ledge or
    /// climbable layers) lie within maxDrop below point? The nearest hit
    /// is returned.
    /// </summary>
    private bool ProbeFooting(Vector3 point, float maxDrop, out RaycastHit best)
    {
        best = default;
        int mask = groundMask.value | ledgeMask.value | climbableMask.value;

        // The ray starts DashProbeRise above the sample point so a step up of that height is still
        // detected as footing.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * DashProbeRise,
            Vector3.down, DashProbeRise + maxDrop, mask,
            QueryTriggerInteraction.Ignore);

        float minDist = float.MaxValue;
        foreach (var hit in hits)
        {
            // The character's own colliders are excluded so the capsule never counts as its own
            // floor.
            if (hit.collider.transform.IsChildOf(transform)) continue;
            // Only surfaces facing at least 60° upward count as footing; walls and steep sides are
            // ignored.
            if (hit.normal.y < 0.5f) continue;
            if (hit.distance < minDist)
            {
                minDist = hit.distance;
                best = hit;
            }
        }
        return minDist < float.MaxValue;
    }

    private float ComputeSafeDashDistance(Vector3 dir)
    {
        Vector3 start = _motor.TransientPosition;

        // Footing is sampled every DashProbeStep; when the ground ends early
        // the stop distance keeps the capsule radius plus dashEdgeMargin back.
        float safeDistance = 0f;
        // The tolerance lets the last step land on dashDistance despite float drift from repeated
        // += DashProbeStep.
        for (float d = DashProbeStep; d <= dashDistance + 0.0001f; d += DashProbeStep)
        {
            // The first probe without footing ends the scan. A gap is never jumped over, even when
            // ground resumes beyond it.
            if (!ProbeFooting(start + dir * d, dashMaxStepDown, out _)) break;
            safeDistance = d;
        }

        // Only a run that found footing the whole way keeps the full distance; otherwise the edge
        // clearance below applies.
        if (safeDistance >= dashDistance - 0.0001f)
            return dashDistance;

        float radius = _capsule != null ? _capsule.radius : 0.3f;
        // Example: footing found to 2.4 m with radius 0.5 and margin 0.1 gives a 1.8 m dash. A
        // result below zero clamps to 0, so the dash stays in place.
        return Mathf.Max(0f, safeDistance - (radius + dashEdgeMargin));
    }

    private void TryStartDash()
    {
        // A dash may restart while already Dashing (a chain); every other non-Default state
        // refuses it.
        bool chaining = _state == CharacterState.Dashing;
        if (!chaining && _state != CharacterState.Default) return;
        if (!_motor.GroundingStatus.IsStableOnGround) return;
        // The cooldown is skipped only for chaining, so repeated presses during a dash keep
        // extending it.
        if (!chaining && _timeSinceDash < dashCooldown) return;

        // The dash follows the body's current facing, not the stick, and UpdateRotation holds that
        // heading while Dashing.
        Vector3 dir = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();

        _dashDir = dir;
        _dashStartPos = _motor.TransientPosition;
        _dashTargetDistance = ComputeSafeDashDistance(dir);
        _dashElapsed = 0f;
        _timeSinceDash = 0f;

        if (chaining)
        {
            // Already dashing: restart the Dash clip straight away with a short
            // cross-fade.
            if (_animSync != null)
                _animSync.CrossFadeState(DashStateHash, DashChainBlend);
            else
                _animator.CrossFadeInFixedTime(DashStateHash, DashChainBlend, 0, 0f);
        }
        else
        {
            // Normal fire of the Dash clip; the clip decides how long we stay
            // in the Dashing state.
            if (_animSync != null)
                _animSync.SetTrigger(Dash);
            else
                _animator.SetTrigger(Dash);
        }

        TransitionToState(CharacterState.Dashing);
    }

    /// <summary>
    /// True while the Dash state is current or the destination of a transition.
    /// </summary>
    private bool DashClipStillDriving()
    {
        var current = _animator.GetCurrentAnimatorStateInfo(0);
        if (current.shortNameHash == DashStateHash) return true;
        if (_animator.IsInTransition(0))
            return _animator.GetNextAnimatorStateInfo(0).shortNameHash == DashStateHash;
        return false;
    }

    private void HandleDash(ref Vector3 currentVelocity, float deltaTime)
    {
        _dashElapsed += deltaTime;

        float dashSpeed = dashDistance / Mathf.Max(dashTravelTime, 0.0001f);

        // only grounded dashing is supported; a dash run off the platform
        // hands back to normal locomotion (and eventually falling)
        if (!_motor.GroundingStatus.IsStableOnGround)
        {
            // The dash speed is kept when the ground runs out, so the character carries momentum
            // off the edge into normal air control.
            currentVelocity = _dashDir * dashSpeed;
            TransitionToState(CharacterState.Default);
            return;
        }

        // stop exactly at the computed point, which already keeps clear of the edge.
        Vector3 travelled = _motor.TransientPosition - _dashStartPos;
        // Progress is measured along the dash direction only, so a sideways shove by collisions
        // does not count as travel.
        float traveledDist = Vector3.Dot(travelled, _dashDir);
        float remaining = _dashTargetDistance - traveledDist;

        if (remaining > 0.001f && _dashElapsed < dashTravelTime)
        {
            // Capping at remaining / deltaTime makes the final step end exactly at the target,
            // which already keeps clear of the edge.
            float speed = Mathf.Min(dashSpeed, remaining / deltaTime);
            currentVelocity = Vector3.ProjectOnPlane(_dashDir * speed,
                _motor.GroundingStatus.GroundNormal);
            return;
        }

        // Destination reached: stop moving, then release once the travel time
        // has passed and the Dash clip has played (or the safety hold expired).
        currentVelocity = Vector3.zero;
        if (_dashElapsed < dashTravelTime) return;          // travel still owed
        // The character waits in place until the Dash clip ends, with dashMaxHoldTime as the upper
        // limit.
        if (_dashElapsed < dashMaxHoldTime && DashClipStillDriving()) return; // clip still playing

        TransitionToState(CharacterState.Default);
    }

    private void HandleMushroomTraversal(ref Vector3 currentVelocity, float deltaTime)
    {
        switch (_mushPhase)
        {
            case MushroomPhase.Centering:
            {
                if (_currentPad == null)
                {
                    TransitionToState(CharacterState.Default);
                    return;
                }

                var toCenter = _currentPad.Center - _motor.TransientPosition;
                toCenter.y = 0f;
                float dist = toCenter.magnitude;
                // Arrival is judged on the planar distance only, so a pad centre above or below
                // the feet still counts as reached.
                if (dist <= mushCenterArriveRadius)
                {
                    currentVelocity = Vector3.zero;
                    _animator.SetBool(IsMoving, false);
                    _inputMagnitude = 0f;
                    _mushPhase = MushroomPhase.Choosing;
                    return;
                }

                // Speed is capped at dist / deltaTime so the last step lands on the centre instead
                // of overshooting and oscillating around it.
                var glide = (toCenter / dist) * Mathf.Min(mushCenteringSpeed, dist / deltaTime);
                if (_motor.GroundingStatus.IsStableOnGround)
                    glide = Vector3.ProjectOnPlane(glide, _motor.GroundingStatus.GroundNormal);
                currentVelocity = glide;

                // locomotion pose heading towards the pad center
                _animator.SetBool(IsMoving, true);
                _inputMagnitude = walkThreshold;
                break;
            }

            case MushroomPhase.Choosing:
            {
                currentVelocity = Vector3.zero;
                _inputMagnitude = 0f;
                _animator.SetBool(IsMoving, false);

                var input = GetCameraRelativeInput();
                // The stick must pass mushChooseThreshold before a hop commits; a light touch
                // keeps the character parked on the pad.
                if (input.magnitude < mushChooseThreshold) break;

                var chosen = SnapTo8Way(input);
                // With no target in the chosen direction the character stays in Choosing, so the
                // player can try another direction.
                if (!FindTraversalTarget(chosen, out var target)) break;

                _motor.ForceUnground(0.1f);
                currentVelocity = SolveBallisticLaunch(_motor.TransientPosition, target, mushArcHeight);
                _mushFlightTime = 0f;
                _mushPhase = MushroomPhase.Flying;
                _animator.SetBool(OnJump, true);
                break;
            }

            case MushroomPhase.Flying:
            {
                _mushFlightTime += deltaTime;

                // Any stable ground ends the flight. A pad restarts centring, and any other
                // surface hands back to Default control.
                if (_motor.GroundingStatus.IsStableOnGround)
                {
                    var pad = _motor.GroundingStatus.GroundCollider != null
                        ? _motor.GroundingStatus.GroundCollider.GetComponentInParent<MushroomPad>()
                        : null;
                    if (pad != null)
                    {
                        _currentPad = pad;
                        _mushPhase = MushroomPhase.Centering;
                    }
                    else
                    {
                        TransitionToState(CharacterState.Default);
                    }
                    currentVelocity = Vector3.zero;
                    break;
                }

                // kept ballistic: the solved arc already embeds this gravity,
                // so the horizontal bounce distance is exact
                currentVelocity += Vector3.up * (_gravity * deltaTime);

                // If the arc never reaches ground, this timeout returns control so the character
                // cannot stay in traversal forever.
                if (_mushFlightTime > mushFlightTimeout)
                    TransitionToState(CharacterState.Default);
                break;
            }
        }
    }

    private static Vector3 SnapTo8Way(Vector3 dir)
    {
        // Atan2(x, z) gives the yaw measured from +Z, which matches Quaternion.Euler's yaw.
        // Example: input (0.7, 0, 0.7) gives 45°, and (0.9, 0, 0.3) gives about 71.6°, which
        // rounds to 90°.
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        yaw = Mathf.Round(yaw / 45f) * 45f;
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    }

    /// <summary>
    /// Nearest assisted-jump target inside the chosen direction cone: a
    /// mushroom pad, or a platform hit by probing down along the direction.
    /// Ranked by planar distance plus a little off-axis penalty so the
    /// character is steered towards the middle of the cone.
    /// </summary>
    private bool FindTraversalTarget(Vector3 dir, out Vector3 target)
    {
        target = default;
        var myCenter = _currentPad != null
            ? _currentPad.Center
            : _motor.TransientPosition;

        MushroomPad best = null;
        float bestScore = float.MaxValue;

        foreach (var pad in MushroomPad.All)
        {
            if (pad == null || pad == _currentPad) continue;

            var delta = pad.Center - myCenter;
            if (delta.y > mushMaxRise || delta.y < -mushMaxDrop) continue;

            var flat = delta;
            flat.y = 0f;
            float planar = flat.magnitude;
            // Pads closer than 1.5 m are skipped so the character never "hops" onto a neighbour it
            // is already touching.
            if (planar < 1.5f || planar > mushMaxDistance) continue;

            float off = Vector3.Angle(dir, flat);
            if (off > mushDirectionCone) continue;

            // Each degree off-axis costs 0.1 m of score. Example: a pad 6 m away and 20° off
            // (score 8) loses to one 7 m away and 5° off (score 7.5).
            float score = planar + off * 0.1f;
            if (score < bestScore)
            {
                bestScore = score;
                best = pad;
            }
        }

        if (best != null)
        {
            target = best.Center;
            return true;
        }

        // The platform fallback only runs when no pad matched. Climbable walls are left out of the
        // mask, so a hop never targets them.
        int mask = groundMask.value | ledgeMask.value;
        for (float d = 2f; d <= mushMaxDistance; d += mushPlatformProbeStep)
        {
            // Each probe starts one metre above the highest allowed rise, so a raised platform is
            // hit from above and not from inside.
            Vector3 probe = myCenter + dir * d + Vector3.up * (mushMaxRise + 1f);
            if (!Physics.Raycast(probe, Vector3.down, out var hit,
                    mushMaxRise + mushMaxDrop + 2f, mask, QueryTriggerInteraction.Ignore))
                continue;

            var pad = hit.collider.GetComponentInParent<MushroomPad>();
            // A hit on our own pad is skipped and probing moves further out along the direction.
            if (pad == _currentPad) continue;          // our own pad

            if (pad != null)
            {
                target = pad.Center;
                return true;
            }

            // 0.64 is roughly a 50° slope limit; steeper faces are skipped and probing continues.
            if (hit.normal.y < 0.64f) continue;        // skip steep hits, keep probing
            float rise = hit.point.y - myCenter.y;
            if (rise > mushMaxRise || rise < -mushMaxDrop) continue;

            target = hit.point;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Launch velocity that lands on <paramref name="to"/> under this
    /// controller's gravity, with the apex arcAbove over the higher endpoint.
    /// </summary>
    private Vector3 SolveBallisticLaunch(Vector3 from, Vector3 to, float arcAbove)
    {
        // Gravity is stored negative (-25), so g is its magnitude. Example: from y 0 to y 2 with
        // arcAbove 3.6 gives apexY 5.6, up = sqrt(2*25*5.6) ≈ 16.7 m/s, tUp ≈ 0.67 s, tDown =
        // sqrt(2*3.6/25) ≈ 0.54 s, so a 10 m planar gap needs about 8.3 m/s horizontally.
        float g = -_gravity;
        float apexY = Mathf.Max(from.y, to.y) + arcAbove;
        // The 0.1 floor keeps the square root real and the flight time above zero when arcAbove is
        // zero or negative.
        float up = Mathf.Sqrt(2f * g * Mathf.Max(0.1f, apexY - from.y));
        float tUp = up / g;
        float tDown = Mathf.Sqrt(2f * Mathf.Max(0.1f, apexY - to.y) / g);
        float tTotal = tUp + tDown;

        Vector3 flat = to - from;
        flat.y = 0f;
        // Horizontal speed is constant over the whole flight, so dividing the planar gap by total
        // air time lands exactly on the target only while Flying keeps applying this same gravity
        // and nothing else.
        return flat / tTotal + Vector3.up * up;
    }

    /// <summary>
    /// Casts from hand height in a sweep of directions around the character
    /// (straight ahead first). The forward ray uses ledgeGrabDistance, the
    /// others the longer of ledgeGrabDistance and ledgeGrabAroundDistance.
    /// </summary>
    private bool TryGrabLedge()
    {
        if (_timeSinceLedgeReleased < regrabCooldown) return false;
        // With no ledge layer set, grabbing is turned off entirely.
        if (ledgeMask.value == 0) return false;   // no ledge layer 
        Vector3 up = _motor.CharacterUp;
        Vector3 forward = _motor.CharacterForward;

        for (int i = 0; i < GrabSweepAngles.Length; i++)
        {
            Vector3 castDir = Quaternion.AngleAxis(GrabSweepAngles[i], up) * forward;
            // Only the straight-ahead ray keeps the short reach; the rescue directions use the
            // longer of the two reaches.
            float reach = i == 0
                ? ledgeGrabDistance
                : Mathf.Max(ledgeGrabDistance, ledgeGrabAroundDistance);
            if (TryGrabLedgeInDirection(castDir, reach))
                return true;
        }

        return false;
    }

    private bool TryGrabLedgeInDirection(Vector3 castDir, float castDistance)
    {
        Vector3 up = _motor.CharacterUp;
        Vector3 handsPos = _motor.TransientPosition + up * ledgeGrabHeight;

        if (!Physics.Raycast(handsPos, castDir, out RaycastHit wallHit,
                castDistance, ledgeMask, QueryTriggerInteraction.Ignore))
            return false;
        if (wallHit.collider.transform.IsChildOf(transform)) return false;

        // The normal is flattened onto the horizontal plane; a flat hit that has no horizontal
        // part is rejected below.
        Vector3 wallNormal = Vector3.ProjectOnPlane(wallHit.normal, up).normalized;
        if (wallNormal.sqrMagnitude < 0.001f) return false;

        // validate the top of the ledge above the hit point
        Vector3 topOrigin = wallHit.point - wallNormal * 0.1f
                            + up * ledgeTopSearchHeight;
        if (!Physics.Raycast(topOrigin, -up, out RaycastHit topHit,
                ledgeTopSearchHeight + 0.2f, ledgeMask, QueryTriggerInteraction.Ignore))
            return false;
        if (topHit.collider.transform.IsChildOf(transform)) return false;

        _ledgeWallNormal = wallNormal;
        _ledgeTopPoint = topHit.point;
        _ledgeCollider = wallHit.collider;
        _ledgeLostSince = -1f;

        Debug.Log($"[Ledge] grabbed '{wallHit.collider.name}' ({wallHit.collider.GetType().Name}, layer {LayerMask.LayerToName(wallHit.collider.gameObject.layer)}, root '{wallHit.collider.transform.root.name}') at {topHit.point}", wallHit.collider);

        // snap so the hands (ledgeGrabHeight above the capsule base) sit ON the lip
        // and the capsule stands hangDistanceFromWall off the wall
        Vector3 hangPos = wallHit.point + wallNormal * hangDistanceFromWall;
        // The capsule base goes hangHeightBelowLedge under the top; with defaults the hands at 1.6
        // end up about 5 cm above the lip.
        hangPos.y = topHit.point.y - hangHeightBelowLedge;

        _motor.ForceUnground(0.1f);
        _motor.SetTransientPosition(hangPos);

        TransitionToState(CharacterState.LedgeHanging);
        return true;
    }

    private void HandleHanging(ref Vector3 currentVelocity, float deltaTime)
    {
        currentVelocity = Vector3.zero;

        // the ledge must still be in front of and under the hands; release the
        // hang once it has been missing for a short grace window
        Vector3 handUp = _motor.CharacterUp;
        // The presence test repeats the grab check: the wall is in front of the hands and a top
        // surface lies above them. A failure on either counts as the ledge being gone.
        bool ledgePresent = Physics.Raycast(_motor.TransientPosition + handUp * ledgeGrabHeight, -_ledgeWallNormal,
                                out RaycastHit presenceHit, hangDistanceFromWall + 0.6f, ledgeMask, QueryTriggerInteraction.Ignore)
                            && !presenceHit.collider.transform.IsChildOf(transform)
                            && Physics.Raycast(presenceHit.point - _ledgeWallNormal * 0.1f + handUp * ledgeTopSearchHeight, -handUp,
                                ledgeTopSearchHeight + 0.2f, ledgeMask, QueryTriggerInteraction.Ignore);
        if (!ledgePresent)
        {
            if (_ledgeLostSince < 0f) _ledgeLostSince = Time.time;
            // A 0.12 s grace window keeps the hang through brief ray misses at seams or while
            // shimmying round a corner.
            if (Time.time - _ledgeLostSince > 0.12f)
            {
                Debug.Log($"[Ledge] ledge vanished (was '{(_ledgeCollider != null ? _ledgeCollider.name : "destroyed")}'): releasing");
                _ledgeLostSince = -1f;
                ReleaseLedge();
                return;
            }
        }
        else
        {
            _ledgeLostSince = -1f;
        }

        if (_jumpRequested)
        {
            _jumpRequested = false;
            TryClimbUp();
            return;
        }

        var input = GetCameraRelativeInput();
        // Pushing the stick away from the wall, more than 60° off parallel to it, drops the ledge.
        if (input.sqrMagnitude > joystickDeadZone && Vector3.Dot(input.normalized, _ledgeWallNormal) > 0.5f)
        {
            ReleaseLedge();
            return;
        }

        var up = _motor.CharacterUp;

        var pos = _motor.TransientPosition;
        var tangentDir = Vector3.Cross(up, -_ledgeWallNormal).normalized;
        float side = Vector3.Dot(input, tangentDir);
        // Small sideways stick input is treated as zero so the hang does not creep.
        if (Mathf.Abs(side) < shimmyInputThreshold) side = 0f;

        if (side != 0f)
        {
            var dir = tangentDir * Mathf.Sign(side);
            var probeOrigin = pos + up * ledgeGrabHeight + dir * shimmyProbeDistance;

            bool validDir = false;
            if (Physics.Raycast(probeOrigin, -_ledgeWallNormal, out RaycastHit sideHit,
                    hangDistanceFromWall + 0.4f, ledgeMask, QueryTriggerInteraction.Ignore))
            {
                var sideNormal = Vector3.ProjectOnPlane(sideHit.normal, up).normalized;
                var sideTopOrigin = sideHit.point - sideNormal * 0.1f + up * ledgeTopSearchHeight;
                if (sideNormal.sqrMagnitude > 0.001f
                    && Physics.Raycast(sideTopOrigin, -up, out RaycastHit sideTopHit,
                        ledgeTopSearchHeight + 0.2f, ledgeMask, QueryTriggerInteraction.Ignore))
                {
                    validDir = true;
                    // A valid side probe takes over the new wall normal and top point, so the
                    // shimmy follows curved or angled ledges.
                    _ledgeWallNormal = sideNormal;
                    _ledgeTopPoint = sideTopHit.point;
                }
            }

            if (!validDir) side = 0f;
        }

        if (side != 0f)
        {
            // apply root motion
            var rootMotionVelocity = _rootMotionPositionDelta / deltaTime;
            // Only the root-motion component along the ledge is used; the springs below handle
            // height and wall distance.
            currentVelocity = tangentDir * Vector3.Dot(rootMotionVelocity, tangentDir);
        }

        // vertical spring glues the capsule to the ledge top
        float targetY = _ledgeTopPoint.y - hangHeightBelowLedge;
        // Proportional spring: a 0.1 m height error at sharpness 10 asks for 1 m/s of correction.
        currentVelocity += up * ((targetY - pos.y) * hangSnapSharpness);

        // wall distance spring through the velocity as well
        if (Physics.Raycast(pos + up * ledgeGrabHeight, -_ledgeWallNormal, out RaycastHit wallProbe,
                hangDistanceFromWall + 0.6f, ledgeMask, QueryTriggerInteraction.Ignore))
        {
            float gap = wallProbe.distance - hangDistanceFromWall;
            currentVelocity += -_ledgeWallNormal * (gap * hangSnapSharpness);
        }

        _animator.SetFloat(LedgeShimmyParam, side, shimmyAnimDampTime, deltaTime);
    }

    private void TryClimbUp()
    {
        Vector3 idealFeet = _ledgeTopPoint - _ledgeWallNormal * climbUpForwardOffset
                            + _motor.CharacterUp * 0.05f;
        // A failed stand-point search leaves the character hanging; the jump press is already
        // consumed.
        if (!TryFindStandPoint(idealFeet, -_ledgeWallNormal, out Vector3 standPos))
            return;   // nowhere to stand yet - stay hanging, user can wait or release

        _mantleTargetPoint = standPos;
        TransitionToState(CharacterState.ClimbingOver);
    }

    /// <summary>
    /// Finds a collision-free feet position starting at the ideal spot, nudging
    /// up and inward a few times. Ground, ledge and climbable layers all count
    /// as solid. Returns false when nothing clears, so climbing up is refused
    /// instead of embedding the character into the climbed surface.
    /// </summary>
    private bool TryFindStandPoint(Vector3 ideal, Vector3 inward, out Vector3 stand)
    {
        int mask = groundMask.value | ledgeMask.value | climbableMask.value;
        Vector3 up = _motor.CharacterUp;
        for (int i = 0; i < 4; i++)
        {
            // Each retry moves 8 cm further up and inward; four tries reach at most 24 cm from the
            // ideal spot.
            Vector3 candidate = ideal
                                + up * (0.08f * i)
                                + inward * (0.08f * i);
            // The negative inflation shrinks the test capsule by 0.06 so just touching the floor
            // does not count as blocked.
            int hits = _motor.CharacterOverlap(candidate, _motor.TransientRotation,
                _climbOverlapBuffer, mask, QueryTriggerInteraction.Ignore, -0.06f);
            if (hits == 0)
            {
                stand = candidate;
                return true;
            }
        }

        stand = ideal;
        return false;
    }

    private void ReleaseLedge()
    {
        TransitionToState(CharacterState.Default);
    }

    /// <summary>
    /// Sticky Gloves attachment: a sphere sweep along the character's forward
    /// direction at chest height, grounded or airborne.
    /// </summary>
    private bool TryAttachToWall()
    {
        if (!hasStickyGloves) return false;
        if (_currentStamina < minStaminaToUse) return false;
        if (climbableMask.value == 0) return false;
        if (_timeSinceWallDetached < wallReattachCooldown) return false;

        // on the ground require a deliberate push into the wall; in the air any
        // approach reads as a deliberate leap at the wall.
        if (_motor.GroundingStatus.IsStableOnGround && _moveInput.sqrMagnitude < 0.1f)
            return false;

        Vector3 up = _motor.CharacterUp;
        Vector3 origin = _motor.TransientPosition + up * climbCheckHeight;
        if (!Physics.SphereCast(origin, climbAttachRadius, _motor.CharacterForward,
                out RaycastHit hit, climbAttachDistance, climbableMask, QueryTriggerInteraction.Ignore))
            return false;


        float wallAngle = Vector3.Angle(hit.normal, up);
        // Defaults accept normals between 60° and 120° from up, so near-vertical walls and
        // overhangs pass while floors and ceilings do not.
        if (wallAngle < minWallAngle || wallAngle > maxWallAngle) return false;

        _climbWallNormal = Vector3.ProjectOnPlane(hit.normal, up).normalized;
        if (_climbWallNormal.sqrMagnitude < 0.001f) return false;


        var motorPosition = _motor.TransientPosition;
        Vector3 attachPos = hit.point + _climbWallNormal * climbWallOffset;

        _motor.ForceUnground(0.1f);
        // Height is kept; only the horizontal position snaps to climbWallOffset from the wall.
        _motor.SetTransientPosition(new Vector3(attachPos.x, motorPosition.y, attachPos.z));

        TransitionToState(CharacterState.WallClimbing);
        return true;
    }

    private void HandleWallClimbing(ref Vector3 currentVelocity, float deltaTime)
    {
        currentVelocity = Vector3.zero;

        if (!hasStickyGloves || _crouchHeld)
        {
            DetachFromWall();
            return;
        }

        if (_jumpRequested)
        {
            _jumpRequested = false;
            DetachFromWall();
            _motor.ForceUnground(0.1f);
            // The wall jump pushes off along the wall normal plus jumpSpeed up, and replaces any
            // climbing velocity.
            currentVelocity = _climbWallNormal * wallJumpPushForce + Vector3.up * jumpSpeed;
            _animator.SetBool(OnJump, true);
            return;
        }

        Vector3 up = _motor.CharacterUp;
        Vector3 wallCheckOrigin = _motor.TransientPosition + up * climbCheckHeight;
        if (!Physics.Raycast(wallCheckOrigin, -_climbWallNormal, out RaycastHit wallHit,
                climbWallOffset + 0.6f, climbableMask, QueryTriggerInteraction.Ignore))
        {
            // Losing the wall first tries to mantle over the top; the character drops off only
            // when no top can be stood on.
            if (!TryTopOut()) DetachFromWall();
            return;
        }

        Vector3 newNormal = Vector3.ProjectOnPlane(wallHit.normal, up).normalized;
        if (newNormal.sqrMagnitude > 0.001f)
        {
            _climbWallNormal = newNormal;
        }

        // motion comes from root motion, projected onto the wall plane
        Vector3 rootMotionVelocity = Vector3.ProjectOnPlane(_rootMotionPositionDelta / deltaTime, _climbWallNormal);

        // wall distance is then spring-controlled through the velocity
        float gap = wallHit.distance - climbWallOffset;
        // A positive gap pulls the capsule in toward the wall and a negative gap pushes it out, at
        // wallSnapSharpness per metre.
        rootMotionVelocity += -_climbWallNormal * (gap * wallSnapSharpness);

        currentVelocity = rootMotionVelocity;



        // Climbing down onto ground that has been detected ends the climb instead of pressing into
        // the floor.
        if (_moveInput.y < -0.1f && _motor.GroundingStatus.FoundAnyGround)
        {
            DetachFromWall();
            return;
        }

        _animator.SetFloat(ClimbXParam, _moveInput.x, climbAnimDampTime, deltaTime);
        _animator.SetFloat(ClimbYParam, _moveInput.y, climbAnimDampTime, deltaTime);
    }

    /// <summary>
    /// Reaching the top edge while climbing starts the mantle. Looks for the
    /// surface downwards from well above the character, so the capsule does not
    /// need to have physically crossed the lip yet - HandleClimbingOver carries
    /// it up and over from there.
    /// </summary>
    private bool TryTopOut()
    {
        Vector3 up = _motor.CharacterUp;
        Vector3 probeOrigin = _motor.TransientPosition
                              + up * (climbCheckHeight + 1f)
                              - _climbWallNormal * (climbWallOffset + 0.3f);
        int ledgeAndGround = groundMask.value | ledgeMask.value | climbableMask.value;
        if (!Physics.Raycast(probeOrigin, -up, out RaycastHit cornerHit, 2.5f,
                ledgeAndGround, QueryTriggerInteraction.Ignore))
            return false;

        Vector3 idealFeet = cornerHit.point - _climbWallNormal * climbUpForwardOffset
                            + up * 0.05f;
        if (!TryFindStandPoint(idealFeet, -_climbWallNormal, out Vector3 standPos))
            return false;   // top not reachable - stay on the wall

        _mantleTargetPoint = standPos;
        TransitionToState(CharacterState.ClimbingOver);
        return true;
    }

    /// <summary>
    /// Drives the capsule along two decoupled tracks instead of one eased
    /// straight line: vertically it rises during the first part and is already
    /// at lip height by the end of the animation, horizontally it only starts
    /// moving over the lip in the second part. The two tracks overlap, so the
    /// corner is rounded off instead of stair-stepped.
    /// </summary>
    private void HandleClimbingOver(ref Vector3 currentVelocity, float deltaTime)
    {
        _climbOverTimer += deltaTime;
        float t = Mathf.Clamp01(_climbOverTimer / climbOverDuration);

        float vertical = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / mantleRisePortion));
        // Example with defaults: rise done by t 0.6, and the forward move runs from t 0.35 to 1,
        // so the two overlap between 0.35 and 0.6 and round the corner.
        float horizontal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - mantleForwardStartPortion) / (1f - mantleForwardStartPortion)));

        Vector3 up = _motor.CharacterUp;
        Vector3 totalOffset = _mantleTargetPoint - _mantleStartPoint;
        float upOffset = Vector3.Dot(totalOffset, up);
        Vector3 forwardOffset = totalOffset - up * upOffset;

        Vector3 desired = _mantleStartPoint + up * (upOffset * vertical) + forwardOffset * horizontal;
        // Velocity is the gap to the desired point divided by the step, so the motor lands on the
        // curve each tick. Collision solving is off during the mantle, so nothing deflects it.
        currentVelocity = (desired - _motor.TransientPosition) / deltaTime;

        if (t >= 1f)
        {
            currentVelocity = Vector3.zero;
            // The final position is set directly so float error in the last step cannot leave the
            // character short of the lip.
            _motor.SetTransientPosition(_mantleTargetPoint);
            TransitionToState(CharacterState.Default);
        }
    }

    private void DetachFromWall()
    {
        TransitionToState(CharacterState.Default);
    }

    public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
    {
        if (!_isLocalOwner) return;

        if (_state == CharacterState.LedgeHanging)
        {
            currentRotation = Quaternion.LookRotation(-_ledgeWallNormal, Vector3.up);
            return;
        }

        if (_state == CharacterState.WallClimbing)
        {
            Quaternion target = Quaternion.LookRotation(-_climbWallNormal, Vector3.up);
            currentRotation = Quaternion.Slerp(currentRotation, target, 1f - Mathf.Exp(-climbRotationSharpness * deltaTime));
            return;
        }

        if (_state == CharacterState.ClimbingOver)
        {
            currentRotation = Quaternion.LookRotation(-_mantleFacingNormal, Vector3.up);
            return;
        }

        if (_state == CharacterState.Dashing)
        {
            // the dash is a straight dash, it never turns towards the stick
            currentRotation = Quaternion.LookRotation(_dashDir, Vector3.up);
            return;
        }

        if (_state == CharacterState.MushroomTraversal)
        {
            Vector3 facing = Vector3.zero;
            switch (_mushPhase)
            {
                case MushroomPhase.Centering:
                    if (_currentPad != null)
                        facing = Vector3.ProjectOnPlane(_currentPad.Center - _motor.TransientPosition, Vector3.up);
                    break;
                case MushroomPhase.Choosing:
                    var input = GetCameraRelativeInput();
                    if (input.sqrMagnitude > joystickDeadZone) facing = input;
                    break;
                case MushroomPhase.Flying:
                    facing = Vector3.ProjectOnPlane(_motor.Velocity, Vector3.up);
                    break;
            }

            if (facing.sqrMagnitude > 0.001f)
                currentRotation = Quaternion.Slerp(currentRotation, Quaternion.LookRotation(facing.normalized, Vector3.up), 1f - Mathf.Exp(-10f * deltaTime));
            return;
        }

        if (_moveInput.sqrMagnitude < joystickDeadZone)
        {
            return;
        }

        // Atan2(x, y) gives the stick angle from forward, and adding the camera yaw makes it
        // camera-relative.
        var targetHead = Mathf.Atan2(_moveInput.x, _moveInput.y) * Mathf.Rad2Deg + (_cam != null ? _cam.transform.eulerAngles.y : 0f);
        var bodyHead = Mathf.SmoothDampAngle(currentRotation.eulerAngles.y, targetHead, ref _turnSmoothVelocity, _turnSmoothTime);
        currentRotation = Quaternion.Euler(0f, bodyHead, 0f);
    }

    public void BeforeCharacterUpdate(float deltaTime)
    {
        TryResolveOwnership();
    }

    /// <summary>
    /// Ballistic look-ahead: will falling land within `clearance` units below
    /// the feet? The arc is integrated in 50 ms steps for up to 1.6 s, with
    /// a ray along each step.
    /// </summary>
    private bool PredictedLandingWithin(float clearance)
    {
        int mask = groundMask.value | ledgeMask.value | climbableMask.value;
        Vector3 pos = _motor.TransientPosition + _motor.CharacterUp * 0.1f;
        Vector3 v = _motor.Velocity;
        float startY = pos.y;
        const float sub = 0.05f;

        // 32 steps of 50 ms, with each ray 0.3 m longer than its segment so thin floors between
        // samples are still hit.
        for (float t = 0f; t < 1.6f; t += sub)
        {
            Vector3 next = pos + v * sub;
            v.y += _gravity * sub;

            Vector3 seg = next - pos;
            float dist = seg.magnitude;
            if (dist > 0.001f
                && Physics.Raycast(pos, seg / dist, out RaycastHit hit,
                    dist + 0.3f, mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.6f)
            {
                // The first upward-facing hit decides: it is a landing only when it lies less than
                // clearance below the start height.
                return startY - hit.point.y < clearance;
            }

            pos = next;
            // Once the arc has dropped past clearance with nothing hit, no later hit could count,
            // so the search stops.
            if (startY - pos.y > clearance)
                return false;
        }

        return false;
    }

    /// <summary>
    /// Runs right after the motor's ground sweep and concludes the airborne
    /// and landing animation state for this tick.
    /// </summary>
    public void PostGroundingUpdate(float deltaTime)
    {
        if (!_isLocalOwner) return;

        if (_motor.GroundingStatus.IsStableOnGround)
        {
            _airborneDuration = 0f;
            _launchedAirborne = false;
            _animator.SetBool(InAir, false);
        }
        else
        {
            // track the highest part of the jump so the fall animation only
            // fires after the character has actually gone some distance DOWN
            // from that apex.
            if (_airborneDuration == 0f)
                _airApexY = _motor.TransientPosition.y;
            _airborneDuration += deltaTime;
            _airApexY = Mathf.Max(_airApexY, _motor.TransientPosition.y);
            float descended = _airApexY - _motor.TransientPosition.y;

            // The fall pose needs both airborneAnimationDelay seconds in the air and
            // minFallDistanceForAir metres below the apex, so short hops never trigger it.
            bool playFall = _airborneDuration >= airborneAnimationDelay
                            && descended >= minFallDistanceForAir;
            // Launches and mushroom hops keep their rising pose until they land.
            if (_launchedAirborne || _state == CharacterState.MushroomTraversal)
                playFall = false;

            // Don't start the fall loop when a landing surface is already
            // near; a loop already running is left alone.
            if (playFall && !_animator.GetBool(InAir)
                         && PredictedLandingWithin(fallAnimGroundClearance))
                playFall = false;
            _animator.SetBool(InAir, playFall);
        }

        if (_motor.GroundingStatus.IsStableOnGround && !_motor.LastGroundingStatus.IsStableOnGround)
        {
            _animator.SetBool(OnJump, false);

            var pad = _motor.GroundingStatus.GroundCollider != null
                ? _motor.GroundingStatus.GroundCollider.GetComponentInParent<MushroomPad>()
                : null;
            // Landing on a pad from Default starts traversal. A pad reached during a hop is
            // handled inside the Flying phase.
            if (pad != null && _state == CharacterState.Default)
            {
                _currentPad = pad;
                _mushPhase = MushroomPhase.Centering;
                TransitionToState(CharacterState.MushroomTraversal);
            }
        }
    }

    public void AfterCharacterUpdate(float deltaTime)
    {
        // root-motion delta was consumed exactly once: either applied to the
        // velocity this tick or deliberately superseded by a control state.
        _rootMotionPositionDelta = Vector3.zero;
        _rootMotionRotationDelta = Quaternion.identity;
    }

    public bool IsColliderValidForCollisions(Collider coll) => true;

    public void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
        // landing is concluded in PostGroundingUpdate
    }

    public void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
    }

    public void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport) { }
    public void OnDiscreteCollisionDetected(Collider hitCollider) { }

    // ---------------------------------------------------------------
    // Stamina (0-100 %)
    // ---------------------------------------------------------------

    /// <summary>
    /// Drains stamina while sprinting or climbing a wall, refills it after a short
    /// idle/walk delay. At zero the wall is released and sprint is forced off;
    /// SetSprint refuses to restart sprint below minStaminaToUse.
    /// </summary>
    private void TickStamina(float deltaTime)
    {
        // power-up: unlimited stamina
        if (hasStaminaJuice)
        {
            // Holding the drain timer at zero means regen still waits its full delay after the
            // juice ends.
            _timeSinceStaminaDrain = 0f;
            SetStaminaInternal(MaxStamina);
            return;
        }

        bool climbing = _state == CharacterState.WallClimbing;
        // Sprint drains only while actually moving in Default, so holding sprint while standing
        // still or climbing costs nothing extra.
        bool sprinting = _sprint && _state == CharacterState.Default && _moveInput.sqrMagnitude > joystickDeadZone;

        if (climbing || sprinting)
        {
            _timeSinceStaminaDrain = 0f;
            float drain = climbing ? climbDrainRate : sprintDrainRate;
            SetStaminaInternal(_currentStamina - drain * deltaTime);

            // Exhaustion drops the wall and forces sprint off. SetSprint then refuses a restart
            // until stamina refills to minStaminaToUse.
            if (_currentStamina <= 0f)
            {
                if (climbing) DetachFromWall();
                if (_sprint)  CancelSprintFromExhaustion();
            }
            return;
        }

        _timeSinceStaminaDrain += deltaTime;
        // Regen waits staminaRegenDelay after the last drain. Example: at 8 %/s, refilling from 0
        // takes 1 s of delay plus 12.5 s.
        if (_timeSinceStaminaDrain < staminaRegenDelay) return;
        if (_currentStamina >= MaxStamina) return;

        SetStaminaInternal(_currentStamina + staminaRegenRate * deltaTime);
    }

    private void CancelSprintFromExhaustion()
    {
        SetSprint(false);
    }

    private void SetStaminaInternal(float value)
    {
        value = Mathf.Clamp(value, 0f, MaxStamina);
        // Equal values are skipped so the UI event fires only on a real change.
        if (Mathf.Approximately(value, _currentStamina)) return;

        _currentStamina = value;
        StaminaBarUI.OnStaminaUIChange?.Invoke(_currentStamina);
    }

    public void SetStamina(float currentStamina)
    {
        SetStaminaInternal(currentStamina);
    }
}

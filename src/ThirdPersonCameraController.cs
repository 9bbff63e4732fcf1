using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

public class ThirdPersonCameraController : MonoBehaviour
{
    [Header("Zoom — Shared")]
    [SerializeField] float zoomLerpSpeed = 10f;
    [SerializeField] float minDistance = 3f;
    [SerializeField] float maxDistance = 15f;

    [Header("Zoom — Mouse / Gamepad")]
    [SerializeField] float zoomSpeed = 2f;
    [SerializeField] float gamepadZoomSpeed = 8f;

    [Header("Touch — Pinch Zoom")]
    [Tooltip("World units of zoom per pixel of pinch spread")]
    [SerializeField] float pinchZoomSpeed = 0.02f;

    [Header("Touch — Orbit")]
    [Tooltip("Degrees of yaw per pixel of horizontal drag")]
    [SerializeField] float touchOrbitSensitivityX = 0.2f;
    [Tooltip("Degrees (or axis units) of pitch per pixel of vertical drag")]
    [SerializeField] float touchOrbitSensitivityY = 0.15f;
    [SerializeField] bool invertTouchY;

    [Header("Look — Mouse")]
    [Tooltip("Multiplier on the axis controller's inspector gains when the mouse is driving Look")]
    [SerializeField] float mouseLookSensitivity = 1f;
    [SerializeField] bool invertMouseY;

    [Header("Look — Gamepad")]
    [Tooltip("Multiplier on the axis controller's inspector gains when a gamepad is driving Look")]
    [SerializeField] float gamepadLookSensitivity = 1f;
    [SerializeField] bool invertGamepadY;

    [Header("Look — Up Pull-In")]
    [Tooltip("Pull the camera closer to the player as the view pitches upward, so the orbit camera " +
             "doesn't dip below the ground surface.")]
    [SerializeField] bool enableLookUpPullIn = true;
    [Tooltip("Vertical axis angle (degrees) at and above which no pull-in is applied. Below this, " +
             "the camera starts pulling in.")]
    [SerializeField] float pullInStartAngle = 15f;
    [Tooltip("How far (world units) the camera may drop below the follow target while looking up. " +
             "The radius is capped so the camera's downward drop never exceeds this — correct at every " +
             "pitch angle AND every zoom level. Lower it if the camera still clips ground; raise it to " +
             "let the camera sit further back on up-look.")]
    [SerializeField] float lookUpGroundClearance = 1f;
    [Tooltip("Closest the pull-in may bring the camera (world units), so it never jams into the player " +
             "at steep up-look.")]
    [SerializeField] float minPullInRadius = 1.2f;
    [Tooltip("Layers counted as ground by the pull-in's open-air probe. When nothing on these layers is " +
             "under the camera's un-clamped position (a rising lift, rooftops), the pull-in is skipped " +
             "entirely - there is nothing to clip against.")]
    [SerializeField] LayerMask pullInGroundLayers = Physics.DefaultRaycastLayers;
    [Tooltip("Units/second the pull-in radius may change. Smooths the open-air probe's hit/miss " +
             "transitions so the camera never snaps in or out.")]
    [SerializeField] float pullInSmoothing = 8f;

    [Header("Ride Damping")]
    [Tooltip("While the character stands on a moving platform (lift, drone, crane), position damping " +
             "blends to zero so fast platform travel cannot outrun the camera - the player was literally " +
             "flying INTO the horizontally-damped camera on diagonal lifts. Blends back on solid ground.")]
    [SerializeField] float rideDampingBlendSpeed = 8f;
    [Tooltip("The camera's normal follow damping. Authored here so a ride (which zeroes damping) can " +
             "never be mistaken for the baseline.")]
    [SerializeField] Vector3 basePositionDamping = Vector3.one;

    Vector3 _baseDamping;
    /// <summary>
    /// Negative means unseeded; the first pull-in call snaps to the target instead of slewing in
    /// from an old value.
    /// </summary>
    float _pullInApplied = -1f;

    PlayerInputActions _controls;
    CinemachineCamera _camera;
    CinemachineOrbitalFollow _orbitalFollow;
    CinemachineInputAxisController _axisController;

    Vector2 _scrollDelta;
    float _targetZoom;
    float _currentZoom;

    // Look axis readers (resolved by name from _axisController) so sensitivity can be
    // scaled per-device at runtime instead of fighting the internal CachedInputSpeed.
    CinemachineInputAxisController.Reader _lookXReader;
    CinemachineInputAxisController.Reader _lookYReader;
    float _baseLookGainX;
    float _baseLookGainY;

    // Per-frame scratch for touch processing. HashSet.Contains/Add are allocation-free,
    // List is cleared each frame (Clear keeps capacity).
    readonly HashSet<int> _cameraFingers = new HashSet<int>();
    readonly List<Touch> _frameCameraTouches = new List<Touch>(4);

    bool _isPinching;
    float _previousPinchDistance;

    // Reused for every IsOverUI raycast; cleared and refilled instead of allocating.
    static readonly List<RaycastResult> UiRaycastResults = new List<RaycastResult>(8);

    #region MonoBehaviour Callbacks

    void OnEnable()
    {
        // Touch.activeTouches stays empty unless enhanced touch support is enabled, so pinch and
        // orbit would never see a finger.
        EnhancedTouchSupport.Enable();
        // _controls is null until Start() runs, which is a normal lifecycle state
        // (e.g. a disabled-then-enabled controller, or the first enable-before-start),
        // so a null receiver here is expected, not an error.
        _controls?.Enable();
    }

    void OnDisable()
    {
        // Restore the authored follow damping so the next play session starts from a clean baseline.
        if (_orbitalFollow != null)
        {
            var tracker                   = _orbitalFollow.TrackerSettings;
            tracker.PositionDamping       = basePositionDamping;
            _orbitalFollow.TrackerSettings = tracker;
        }

        EnhancedTouchSupport.Disable();
        _controls?.Disable();
    }

    private void Start()
    {
        // Created in Start rather than Awake, so OnEnable's first call finds _controls null and
        // Start enables it itself.
        _controls = new PlayerInputActions();
        _controls.Enable();
        _controls.CameraControls.MouseZoom.performed += HandleMouseScroll;

        _camera            = GetComponent<CinemachineCamera>();
        _orbitalFollow     = _camera.GetComponent<CinemachineOrbitalFollow>();
        _axisController    = _camera.GetComponent<CinemachineInputAxisController>();

        // Seeding both zoom values from the authored radius stops the first frames from lerping
        // away from the scene's framing.
        _targetZoom        = _currentZoom = _orbitalFollow.Radius;

        _baseDamping       = basePositionDamping;
        _pullInApplied     = -1f; // reseed to the live camera so play start never pops

        CacheLookReaders();

        // On mobile the world is dragged by touch alone; Cursor.lockState is a
        // no-op off-desktop but calling it every Start() is wasted work and a
        // signal that the CinemachineInputAxisController Look gains are simply
        // unused here (touch orbit below drives OrbitalFollow axes directly).
        if (Application.isMobilePlatform)
        {
            // Touch orbit writes the OrbitalFollow axes directly, so the axis controller is turned
            // off here to keep it from also driving them.
            if (_axisController != null)
                _axisController.enabled = false; // no mouse/gamepad look to drive on touch
        }
        else
            Cursor.lockState = CursorLockMode.Locked;
    }

    void OnDestroy()
    {
        if (_controls == null)
            return;

        _controls.CameraControls.MouseZoom.performed -= HandleMouseScroll;
        _controls.Dispose();
    }

    void Update()
    {
        UpdateLookSensitivity();
        HandleMouseAndGamepadZoom();
        HandleTouches();

        // Exponential approach: at 60 fps with speed 10 each frame covers about 17% of the
        // remaining gap, so the zoom eases in and never overshoots.
        _currentZoom          = Mathf.Lerp(_currentZoom, _targetZoom, zoomLerpSpeed * Time.deltaTime);
        // The pull-in only ever shrinks the radius it is handed; _currentZoom keeps the player's
        // chosen zoom so it comes back when the view levels out.
        _orbitalFollow.Radius = ApplyLookUpPullIn(_currentZoom);

        // Runs last, after the radius is written for this frame.
        UpdateRideDamping();
    }

    /// <summary>
    /// Closes the camera in as it pitches upward so the orbit sphere (center deeper inside the
    /// follow target) can't sweep the surface. Solved in closed form: at the maximum precisely
    /// cancels the drop a full-radius up-look produces, so the camera reaches the player's head
    /// level and stops — exactly matching the DOWN-look position (directly behind the player).
    /// Looking straight down still uses the full radius.
    /// </summary>
    float ApplyLookUpPullIn(float radius)
    {
        // Target a pitch-correct radius, then slew _pullInApplied toward it. Three things
        // fight a naive one-line pull-in, and every one of them was a visible bug:
        //   - the ground probe below is a ONE-TICK HIT/MISS switch, so a raw radius snaps
        //     in and out by the clamp amount (~3.7 u, up to 15 on a building corner);
        //   - boarding a lift swaps the follow target mid-frame, and the pitch the probe
        //     sees snaps with it, so a naked radius switch yanked the framing around;
        //   - a "look up" that ends over open air has nothing to reveal, yet the raw
        //     radius stayed pinned at the clamp floor, zooming the camera in and out
        //     forever - most visibly while boarding a lift outdoors.
        // The slew closes all three: the framing eases everywhere. Downward pitch is
        // untouched (ComputePullInTarget snaps back to `radius` below the start angle).
        float target = ComputePullInTarget(radius);
        // Covers the first call after Start reseeds it, so the camera never slews in from a stale
        // radius.
        if (_pullInApplied < 0f) _pullInApplied = target; // first use after enable/reset
        // Capped rate: at 8 u/s and 60 fps the radius moves at most about 0.13 u per frame, so a
        // probe hit/miss flip cannot pop the camera.
        _pullInApplied = Mathf.MoveTowards(_pullInApplied, target, pullInSmoothing * Time.deltaTime);
        return _pullInApplied;
    }

    float ComputePullInTarget(float radius)
    {
        if (!enableLookUpPullIn || _orbitalFollow == null) return radius;

        float pitch = _orbitalFollow.VerticalAxis.Value;
        // Pitch at or above the start angle needs no pull-in; lower values mean the camera is
        // looking up.
        if (pitch >= pullInStartAngle) return radius;

        // Measures how far below the start angle the pitch sits: at a start of 15 and a pitch of
        // -15 it is sin 30° = 0.5.
        float sinPitch = Mathf.Sin((pullInStartAngle - pitch) * Mathf.Deg2Rad);
        // Also stops the clearance division below from blowing up toward infinity.
        if (sinPitch <= 0.0001f) return radius; // ~directly down: can't close in or out

        // Open-air up-look (boarding any lift / rooftop traversal): nothing is on the camera when
        // it pitches up, so closer-to-the-player is a pure no-op - and because the one-tick ground
        // probe MISSES there while the un-clamped radius still reaches down onto the pillar/roof,
        // its on/off switch is the source of the on->out->in camera glitch and the rising-lift
        // "zoom in and out forever". Only pull in when something on the ground layers actually sits
        // beneath the camera's un-clamped up-look position. This also no-ops underground (nothing
        // above the player but the cave roof), so true up-look regression is impossible.
        var followTarget = _camera != null ? _camera.Follow : null;
        if (followTarget != null)
        {
            // Direction from the follow target to the live camera, used to place the camera at
            // full radius for the probe.
            Vector3 toCam = transform.position - followTarget.position;
            // If the camera sits on the target there is no direction to probe along, so the
            // pull-in goes ahead without the probe.
            if (toCam.sqrMagnitude > 1e-4f)
            {
                Vector3 unclampedCam = followTarget.position + toCam.normalized * radius;
                // The ray starts above the drop this radius would give plus the clearance, so
                // ground just under the camera is still hit.
                float   probeUp      = radius * sinPitch + lookUpGroundClearance;
                // QueryTriggerInteraction.Ignore so a SpawnPad trigger pane / interaction collider on
                // a ground layer can't make "open sky" look grounded (which re-arms the very toggle).
                if (!Physics.Raycast(unclampedCam + Vector3.up * probeUp, Vector3.down,
                        probeUp + lookUpGroundClearance, pullInGroundLayers, QueryTriggerInteraction.Ignore))
                    return radius;
            }
        }

        // Hard cap on the downward drop: the camera sits at most this far below the follow target,
        // independent of zoom. (The old center-offset formula produced a drop that SCALED with
        // radius, so raising min-zoom re-exposed the clip it was supposedly fixing.)
        float radiusForClearance = lookUpGroundClearance / sinPitch;

        // The floor is the smaller of minPullInRadius and radius, so a zoom already closer than
        // minPullInRadius is never pushed back out.
        return Mathf.Max(Mathf.Min(radius, radiusForClearance), Mathf.Min(minPullInRadius, radius));
    }

    /// <summary>
    /// Relaxes the follow position damping to zero while the locally-owned character is
    /// riding a mover, and back to the authored baseline the moment it settles on the
    /// ground.
    /// </summary>
    void UpdateRideDamping()
    {
        if (_orbitalFollow == null) return;

        var local = PlayerController.Local;
        // Rides move the target fast, so zero damping keeps the camera locked on; back on the
        // ground it uses the baseline copied in Start.
        Vector3 target = local != null && local.IsRidingMover ? Vector3.zero : _baseDamping;

        var tracker = _orbitalFollow.TrackerSettings;
        // Leaves TrackerSettings alone once it has settled, so damping is not written back every
        // frame.
        if (tracker.PositionDamping == target) return;

        // Linear blend: at a speed of 8, damping of one on each axis reaches zero in about 0.125
        // s.
        tracker.PositionDamping = Vector3.MoveTowards(
            tracker.PositionDamping, target, rideDampingBlendSpeed * Time.deltaTime);
        _orbitalFollow.TrackerSettings = tracker;
    }

    #endregion

    #region Input Handling

    void HandleMouseScroll(InputAction.CallbackContext context)
    {
        // Only the latest value is kept; HandleMouseAndGamepadZoom uses it once and then clears
        // it.
        _scrollDelta = context.ReadValue<Vector2>();
    }

    #endregion

    #region Look Sensitivity

    /// <summary>
    /// Caches the Look X/Y input readers (by controller name) and their inspector-authored
    /// base gains, so per-frame sensitivity can be a pure multiplier on top instead of
    /// reading back a gain this script just wrote.
    /// </summary>
    void CacheLookReaders()
    {
        // With no axis controller both readers stay null, and UpdateLookSensitivity then does
        // nothing.
        if (_axisController == null) return;

        foreach (var controller in _axisController.Controllers)
        {
            // Matched by exact name; renaming these controllers in the inspector silently turns
            // off per-device sensitivity for that axis.
            switch (controller.Name)
            {
                case "Look Orbit X":
                    _lookXReader = controller.Input;
                    // Base gains are read once here, before this script writes any gain, so later
                    // scaling never compounds on itself.
                    _baseLookGainX = controller.Input.Gain;
                    break;
                case "Look Orbit Y":
                    _lookYReader = controller.Input;
                    _baseLookGainY = controller.Input.Gain;
                    break;
            }
        }

        if (_lookXReader == null && _lookYReader == null)
        {
            Debug.LogWarning(
                $"{nameof(ThirdPersonCameraController)}: no 'Look Orbit X/Y' controllers found on the " +
                $"CinemachineInputAxisController — per-device look sensitivity is inactive.", this);
        }
    }

    /// <summary>
    /// Reads the most recently used Look action's device to decide whether Look input
    /// is coming from a gamepad or the mouse this frame, then scales the Look X/Y readers
    /// relative to their cached base gains. Per-device tuning (mouseLookSensitivity /
    /// gamepadLookSensitivity, invert toggles) otherwise isn't possible since
    /// CinemachineInputAxisController has one shared <c>inputGain</c>.
    /// </summary>
    void UpdateLookSensitivity()
    {
        // Either reader works for finding the device, since both are read from the same Look
        // action.
        var reader = _lookXReader ?? _lookYReader;
        if (reader?.InputAction == null) return;

        // activeControl is null when there is no input this frame, and then the gains from the
        // last device stay as they are.
        var device = reader.InputAction.action?.activeControl?.device;
        if (device == null) return;

        bool isGamepad             = device is Gamepad;
        float sensitivity          = (isGamepad ? gamepadLookSensitivity : mouseLookSensitivity)
                                     * GameSettings.CameraSensitivityScale;
        bool invertY               = isGamepad ? invertGamepadY : invertMouseY;

        if (_lookXReader != null)
            _lookXReader.Gain = _baseLookGainX * sensitivity;

        if (_lookYReader != null)
            _lookYReader.Gain = _baseLookGainY * sensitivity * (invertY ? -1f : 1f);
    }

    #endregion

    #region Per-Platform Input Handlers

    /// <summary>
    /// Mouse scroll-wheel zoom and analog/stick gamepad zoom. Desktop and console only —
    /// touch uses pinch instead (see <see cref="HandlePinch"/>).
    /// </summary>
    void HandleMouseAndGamepadZoom()
    {
        // Mouse scroll accumulates between frames, so it's consumed here.
        if (_scrollDelta.y != 0f)
        {
            // One wheel notch moves the target by its delta times zoomSpeed; scrolling up lowers
            // the radius and zooms in.
            _targetZoom = Mathf.Clamp(_targetZoom - _scrollDelta.y * zoomSpeed, minDistance, maxDistance);
            _scrollDelta = Vector2.zero;
        }

        // Gamepad zoom is analog and held frame-to-frame, so it's integrated by
        // deltaTime rather than treated as a one-shot event like the mouse wheel.
        float stickZoom = _controls.CameraControls.GamepadZoom.ReadValue<float>();
        // Unlike the wheel, the stick value is read fresh each frame, so there is nothing to
        // clear.
        if (stickZoom != 0f)
        {
            _targetZoom = Mathf.Clamp(
                _targetZoom - stickZoom * gamepadZoomSpeed * Time.deltaTime,
                minDistance,
                maxDistance
            );
        }
    }

    void HandleTouches()
    {
        // Rebuilt every frame.
        _frameCameraTouches.Clear();

        foreach (var touch in Touch.activeTouches)
        {
            switch (touch.phase)
            {
                // The finger is added only on Began, so a finger that began over UI stays out of
                // camera control the whole time it is down.
                case TouchPhase.Began:
                    // Starting over UI (joystick, buttons, chat, etc.) never
                    // begins a camera drag.
                    if (!IsOverUI(touch.screenPosition))
                        _cameraFingers.Add(touch.finger.index);

                    // A finger that has just begun is used in this frame too, so a pinch can start
                    // on its very first frame.
                    if (_cameraFingers.Contains(touch.finger.index))
                        _frameCameraTouches.Add(touch);
                    break;

                // After the finger lifts its index is removed, so the index can be reused by the
                // next finger.
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    _cameraFingers.Remove(touch.finger.index);
                    break;

                case TouchPhase.None:
                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    // Only fingers that began outside UI around the camera. A
                    // finger that starts on the joystick and drags into open
                    // space is never added (it began over UI), so it can't
                    // pinch/orbit the camera.
                    if (_cameraFingers.Contains(touch.finger.index))
                        _frameCameraTouches.Add(touch);
                    break;

                default:
                    // Any touch phase not listed above ends up here and throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Only the first two camera fingers count; any more are ignored, and a pinch stops any
        // orbit that frame.
        if (_frameCameraTouches.Count >= 2)
        {
            HandlePinch(_frameCameraTouches[0], _frameCameraTouches[1]);
            return;
        }

        // With fewer than two fingers the pinch is reset, so the next pinch starts from its own
        // spread and the zoom does not jump.
        _isPinching = false;

        if (_frameCameraTouches.Count == 1)
            HandleTouchOrbit(_frameCameraTouches[0]);
    }

    void HandlePinch(Touch fingerOne, Touch fingerTwo)
    {
        float currentDistance = Vector2.Distance(fingerOne.screenPosition, fingerTwo.screenPosition);

        // The first pinch frame only records the spread; spreading the fingers apart after that
        // lowers the radius, which zooms in.
        if (_isPinching)
        {
            float spreadDelta = currentDistance - _previousPinchDistance;
            // Example: a 100 px spread at 0.02 brings the camera 2 world units closer.
            _targetZoom = Mathf.Clamp(_targetZoom - spreadDelta * pinchZoomSpeed, minDistance, maxDistance);
        }

        _isPinching = true;
        _previousPinchDistance = currentDistance;
    }

    /// <summary>
    /// Single-finger drag = orbit, applied directly to OrbitalFollow's axes.
    /// Event-driven state (never touched CinemachineInputAxisController) so it
    /// can't be momentarily overwritten by that component's own per-frame read.
    /// </summary>
    void HandleTouchOrbit(Touch touch)
    {
        Vector2 delta = touch.delta;
        // Frames where the finger is not moving leave both axes as they are.
        if (delta == Vector2.zero) return; // no motion this frame

        // Master sensitivity scales the drag step, not the integrated axis, so
        // dragging the slider mid-session affects the very next touch motion
        // exactly like the mouse/gamepad Look gains in UpdateLookSensitivity.
        float sensitivity = GameSettings.CameraSensitivityScale;

        // ClampValue keeps the axis within the range set in the inspector, so repeated drags
        // cannot push it past its limits.
        _orbitalFollow.HorizontalAxis.Value = _orbitalFollow.HorizontalAxis.ClampValue(
            _orbitalFollow.HorizontalAxis.Value + delta.x * touchOrbitSensitivityX * sensitivity
        );

        // Raw screen Y is inverted one way here (screen Y grows upward, raw touch
        // Y does not) and then optionally inverted again, mirroring gamepad/mouse.
        float yDirection = invertTouchY ? 1f : -1f;
        _orbitalFollow.VerticalAxis.Value = _orbitalFollow.VerticalAxis.ClampValue(
            _orbitalFollow.VerticalAxis.Value + delta.y * touchOrbitSensitivityY * sensitivity * yDirection
        );
    }

    /// <summary>
    /// True when a point lands on a Canvas UI element. Reuses a single result list
    /// and clears it instead of raycasting into a fresh list each call.
    /// </summary>
    static bool IsOverUI(Vector2 screenPosition)
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null)
            return false;

        // The pointer event is built new on each call; only the result list is reused.
        var pointerData = new PointerEventData(eventSystem) { position = screenPosition };

        UiRaycastResults.Clear();
        eventSystem.RaycastAll(pointerData, UiRaycastResults);

        // Per-Screen-Space-Overlay-Canvas membership is intentionally not
        // checked: currently only the ScreenSpaceOverlay HUDCanvas exists, so
        // any UI hit at all is sufficient.
        return UiRaycastResults.Count > 0;
    }

    #endregion
}

/*
 * Plays a three-shot camera intro on the local player and then hands control back to the gameplay
 * camera. Start waits for the player, then Play builds a runtime rig (virtual cameras, lights, a
 * post-process volume, a letterbox and fade canvas), hides the HUD, suspends input and starts
 * music. Each shot is a coroutine that moves a camera every frame while the static IsPlaying flag
 * stays true, and LateUpdate keeps focus and lights on the current subject. Cleanup and OnDisable
 * undo the changes from lists of what was altered, and RestoreGameplayCamera puts the brain's
 * saved blends back two frames after the final cut.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Cinematic match intro: black screen fades up over the local player's eyes,
/// the camera cuts to a 3/4 shot from the back, then to a front shot that
/// hands over to the gameplay camera.
/// One self-contained MonoBehaviour that waits for the local player in Start.
///
/// Everything it touches at runtime (camera rig, hidden HUD entries, music,
/// input suspension) is created here and torn down when it finishes.
/// </summary>
public class MatchIntroCutscene : MonoBehaviour
{
    // ---------------------------------------------------------------
    // Inspector
    // ---------------------------------------------------------------

    [Header("Audio")]
    [Tooltip("Music track name in the JD Audio Library (played through AudioManager, so it obeys the player's volume settings and never duplicates the map music).")]
    [SerializeField] private string musicTrack = "TunnelSprint";
    /// <summary>
    /// Used only when musicTrack is empty: a local AudioSource plays this clip and fades in to
    /// musicVolume.
    /// </summary>
    [SerializeField] private AudioClip music;
    [SerializeField] [Range(0f, 1f)] private float musicVolume = 0.6f;
    [SerializeField] private bool keepMusicPlayingAfterCutscene = true;
    [SerializeField] private bool loopMusic = true;
    [Tooltip("Music level once the cinematic has finished, as a fraction of Music Volume.")]
    [SerializeField] [Range(0f, 1f)] private float musicLevelAfterCutscene = 0.5f;
    [SerializeField] private float musicDuckTime = 1.2f;

    [Header("Timing (seconds)")]
    [SerializeField] private float startDelay = 0.35f;       // pause before the black holds
    [SerializeField] private float fadeFromBlack = 0.9f;     // black opening up
    [SerializeField] private float eyesShot = 3.0f;          // tight shot over the eyes
    [SerializeField] private float backShot = 3.0f;          // the 3/4 reveal
    [SerializeField] private float frontShot = 3.8f;         // front shot
    [SerializeField] private float barsFade = 0.45f;          // letterbox in and out
    [SerializeField] private float shotFade = 0.32f;          // the hard cut between shots
    /// <summary>
    /// The front shot actually runs frontShot + settleToGameplay seconds, 3.8 + 2.1 = 5.9 by
    /// default, and the bars leave during the last 45% of that.
    /// </summary>
    [SerializeField] private float settleToGameplay = 2.1f;   // added to the front shot for the handoff to gameplay

    [Header("Look")]
    [SerializeField] [Range(0.05f, 0.25f)] private float barHeight = 0.12f;
    /// <summary>
    /// Each later shot adds one to this (500, 501, 502), so every new camera outranks the one
    /// before it and the brain switches without any call to lower the earlier ones.
    /// </summary>
    [SerializeField] private int cutsceneCameraPriority = 500; // above the gameplay camera
    [Header("Cinematic grade")]
    [SerializeField] private bool useCinematicGrade = true;
    [SerializeField] [Range(0f, 1f)] private float vignette = 0.42f;
    [SerializeField] [Range(0f, 1f)] private float grain = 0.22f;
    [SerializeField] [Range(0f, 1f)] private float chromatic = 0.12f;
    [SerializeField] [Range(-100f, 100f)] private float contrast = 14f;
    [SerializeField] [Range(-100f, 100f)] private float saturation = 8f;

    [Header("Beauty lighting")]
    [SerializeField] private bool useBeautyLights = true;
    [SerializeField] private Color keyColour = new Color(1f, 0.96f, 0.9f);
    [SerializeField] private Color rimColour = new Color(0.55f, 0.75f, 1f);
    [SerializeField] private float keyIntensity = 2.2f;
    [SerializeField] private float rimIntensity = 3.4f;

    [Header("Lens character")]
    [Tooltip("Slight camera roll on the shoulder shot, in degrees.")]
    [SerializeField] private float dutchAngle = -4.5f;
    [SerializeField] private float musicFadeIn = 1.2f; // music swells in rather than pops
    [SerializeField] [Range(0f, 1f)] private float handheldAmount = 0.35f;

    [Header("Front shot performance")]
    [SerializeField] private float idleActionId = 2f;

    [SerializeField] private NoiseSettings handheldNoise;
    [Tooltip("Off: every player watches the full intro, so no one gains a head start by skipping.")]
    [SerializeField] private bool allowSkipOnTap = false;
    [Header("Safety")]
    [SerializeField] private float playerWaitTimeout = 12f;

    // ---------------------------------------------------------------
    // State
    // ---------------------------------------------------------------

    private GameObject _rig;                 // all of our runtime objects live under this
    /// <summary>
    /// Holds both letterbox bars and the full-screen fade image; destroying it ends any running
    /// Bars or FadeBlack loop, since both check for null each frame.
    /// </summary>
    private GameObject _barsCanvas;
    private GameObject _volumeGo;
    private Image _blackFade;                // inside the canvas
    private AudioSource _audio;
    private DepthOfField _dof;
    private Volume _volume;
    private CinemachineBrain _brain;
    /// <summary>
    /// DefaultBlend and CustomBlends are saved here by InstallEdit so RestoreBrain can put back
    /// exactly what the brain had before the intro.
    /// </summary>
    private CinemachineBlendDefinition _savedBlend;
    private CinemachineBlenderSettings _savedCustom;
    private Transform _focusTarget;           // tracked by DoF focus distance
    private GameObject _keyLight;
    private GameObject _rimLight;
    /// <summary>
    /// Zero means no focus distance has been computed yet; LateUpdate then starts from the measured
    /// distance instead of easing up from zero.
    /// </summary>
    private float _focusLerp;
    /// <summary>
    /// Standby mode of the gameplay camera before PrimeGameplayCamera forced it to Always; restored
    /// in RestoreGameplayCamera.
    /// </summary>
    private CinemachineVirtualCameraBase.StandbyUpdateMode _savedStandby;

    /// <summary>
    /// Only actions this component disabled are listed, so RestoreInput never enables an action
    /// that was already off before the intro.
    /// </summary>
    private readonly List<UnityEngine.InputSystem.InputAction> _suspended = new List<UnityEngine.InputSystem.InputAction>();
    private readonly List<Canvas> _hiddenUi = new List<Canvas>();
    /// <summary>
    /// Only renderers that were not already updating off screen are recorded, so RestoreBounds
    /// turns the flag off on exactly those and leaves the rest as found.
    /// </summary>
    private readonly List<SkinnedMeshRenderer> _boundsOverridden = new List<SkinnedMeshRenderer>();
    /// <summary>
    /// Stops Start from running the intro a second time on the same component.
    /// </summary>
    private bool _ran;

    /// <summary>
    /// Static, so it is shared by every instance and readable from other code; set true at the
    /// start of Play and false by Cleanup or OnDisable, and every shot loop stops as soon as it
    /// drops.
    /// </summary>
    public static bool IsPlaying { get; private set; }

    // ---------------------------------------------------------------
    // Staging
    // ---------------------------------------------------------------

    private IEnumerator Start()
    {
        // Start is a coroutine, so this guard and the flag below make a repeat call return at
        // once.
        if (_ran) yield break;
        _ran = true;

        // Polls once per frame until the game manager exposes the local player or the timeout runs
        // out.
        float waited = 0f;
        Transform player = null;
        while (waited < playerWaitTimeout)
        {
            var gm = GameManager.Instance;
            if (gm != null && gm.MyPlayer != null)
            {
                player = gm.MyPlayer.transform;
                break;
            }
            waited += Time.deltaTime;
            yield return null;
        }
        if (player == null) yield break;

        yield return new WaitForSeconds(startDelay);

        yield return Play(player);
    }

    /// <summary>
    /// Runs the whole intro in order: staging, then eyes, back and front shots separated by fades
    /// to black, then the cut to gameplay and teardown. Later shots only start if IsPlaying is
    /// still true after each blocking step.
    /// </summary>
    private IEnumerator Play(Transform player)
    {
        IsPlaying = true;
        _brain = FindAnyObjectByType<CinemachineBrain>();
        // Falls back to the player root if the head bone is missing, so the eye target always has
        // a parent.
        var head = FindBone(player, "CC_Base_Head") ?? player;
        var eyeL = FindBone(player, "CC_Base_L_Eye");
        var eyeR = FindBone(player, "CC_Base_R_Eye");
        var animator = player.GetComponentInChildren<Animator>();

        // Track points: exact eye midpoint, and the torso for the tripod and back shots.
        var eyes = new GameObject("~Intro_EyeTarget").transform;
        eyes.SetParent(head, false);
        // The target is parented under the head first so it follows head motion; with both eyes
        // found it sits at their midpoint, otherwise 0.08 units in front of the head.
        eyes.position = (eyeL != null && eyeR != null)
            ? (eyeL.position + eyeR.position) * 0.5f
            : head.position + head.forward * 0.08f;
        // 1.25 units above the player root, as a local offset, so it moves with the player; used
        // as look-at and focus target for shots 2 and 3.
        var chest = new GameObject("~Intro_ChestTarget").transform;
        chest.SetParent(player, false);
        chest.localPosition = new Vector3(0f, 1.25f, 0f);

        // Input is disabled before the outfit step yields, so the player cannot move during the
        // frames spent settling the avatar.
        SuspendInput(player);

        // Apply the outfit before the first fade so nothing swaps it mid-shot.
        yield return EnsureAvatarApplied(player);

        // Runs before the letterbox is built, so the intro's own canvas is not among the canvases
        // that get hidden.
        HideGameUi();
        StartMusic();
        _barsCanvas = BuildLetterbox();
        _volumeGo = BuildFocusVolume();
        // Needs _brain, which is found at the top of Play.
        InstallEdit();

        _rig = new GameObject("~IntroCutsceneRig");
        // The eye and chest targets live under the player, not the rig, so this component on the
        // rig destroys them when Cleanup or OnDisable destroys the rig.
        _rig.AddComponent<DummyChildOf>().Init(eyes.gameObject, chest.gameObject);
        BuildBeautyLights(chest);

        // ---- Shot 1: tight on the eyes  ------------------------------------
        var camA = MakeShot("~Intro_Eyes", eyes, 34f, eyes);
        // Handheld shake at 60% of the setting, 0.35 × 0.6 = 0.21 with defaults, so the tight eye
        // shot stays readable.
        AddHandheld(camA, handheldAmount * 0.6f);
        // The fade and bar coroutines below run in parallel while this call blocks for the
        // eye-shot dolly.
        camA.Priority = cutsceneCameraPriority;
        SetFocus(eyes, aperture: 2.4f, focalLength: 75f);
        StartCoroutine(FadeBlack(1f, 0f, fadeFromBlack));
        StartCoroutine(Bars(0f, barHeight, barsFade));
        // Moves from 1.55 to 1.20 units in front of the head along its forward axis, offset 0.52
        // right and 0.02 up, while the composer keeps aiming at the eyes.
        yield return Dolly(camA.transform, eyes, head, 1.55f, 1.20f, eyesShot,
            up: 0.02f, side: 0.52f);

        // A skip or disable during the dolly clears IsPlaying; these checks stop the cutscene
        // instead of building further shots on torn-down objects.
        if (!IsPlaying) yield break;
        yield return FadeBlack(0f, 1f, shotFade);
        if (!IsPlaying) yield break;

        // ---- Shot 2: 3/4 from the back reveal  -----------------------------
        var camB = MakeShot("~Intro_Back", chest, 36f, chest);
        // Places the camera 3.7 ahead and 1.9 to the player's left, 0.32 up; the horizontal
        // distance is √(3.7² + 1.9²) ≈ 4.16, which matches OrbitRise's starting radius of 4.15, so
        // the orbit begins without a jump.
        camB.transform.position = player.position + player.forward * 3.7f - player.right * 1.9f + Vector3.up * 0.32f;
        var lens = camB.Lens; lens.Dutch = dutchAngle; camB.Lens = lens;
        var composerB = camB.GetComponent<CinemachineRotationComposer>();
        if (composerB != null) composerB.Composition.ScreenPosition = new Vector2(0.04f, -0.10f);
        // One above the eye camera, so the brain switches to this shot and the custom Cut blend
        // for this pair applies.
        camB.Priority = cutsceneCameraPriority + 1;
        SetFocus(chest, 2.8f, 60f);
        StartCoroutine(FadeBlack(1f, 0f, shotFade));
        // Swings 24° around the player while the radius closes from 4.15 to 3 and the height rises
        // from 0.32 to 1.05 over backShot seconds.
        yield return OrbitRise(camB.transform, player, 1.35f, 24f, 4.15f, 3f, 0.32f, 1.05f, backShot);

        if (!IsPlaying) yield break;
        yield return FadeBlack(0f, 1f, shotFade);
        if (!IsPlaying) yield break;

        // ---- Shot 3: front-on into the game  -------------------------------
        // Switch to the reveal idle for the front shot.
        if (animator != null)
        {
            // The animator parameters are set by name; if the controller lacks them, Unity only
            // logs a warning.
            animator.SetFloat("IdleID", idleActionId);
            animator.SetBool("IsMoving", false);
        }

        var gameCam = FindGameplayCamera();
        // Done before the front shot, with the gameplay camera updating in standby, so its pose is
        // already correct when RevealToGameplay starts reading it.
        PrimeGameplayCamera(gameCam, player);

        var camC = MakeShot("~Intro_Front", chest, 38f, chest);
        camC.transform.position = player.position + player.forward * 3.6f - player.right * 1.75f + Vector3.up * 1.25f;
        var lensC = camC.Lens; lensC.Dutch = dutchAngle * 0.4f; camC.Lens = lensC;
        camC.Priority = cutsceneCameraPriority + 2;
        SetFocus(chest, 2.8f, 65f);
        StartCoroutine(FadeBlack(1f, 0f, shotFade));
        // With defaults 5.9 s; the bars wait 5.9 × 0.55 ≈ 3.25 s, then fade out over about 2.66 s,
        // so they finish as the reveal ends.
        float frontTime = frontShot + settleToGameplay;
        StartCoroutine(DelayedBars(frontTime * 0.55f, frontTime * 0.45f));

        // The reveal: while the bars are still up the camera settles onto the
        // gameplay camera's position/lens and hands off with a cut.
        yield return RevealToGameplay(camC, gameCam, player, chest, frontTime);

        // Reached with IsPlaying false only if a skip or disable ended the reveal, in which case
        // that path handles teardown.
        if (!IsPlaying) yield break;

        // Hard cut to gameplay and tear down the cinematic.
        SetGameplayCut();
        // keepBrainOverride leaves the Cut default in place, so once the rig is gone the brain
        // switches to the remaining live camera with a cut rather than a blend.
        Cleanup(animator, keepBrainOverride: true);

        // Two frames pass so the brain performs that cut under the override before the saved
        // blends and standby mode come back.
        yield return null;
        yield return null;
        RestoreGameplayCamera(gameCam);
    }

    // ---------------------------------------------------------------
    // Shot construction
    // ---------------------------------------------------------------

    /// <summary>One runtime virtual camera with a rotation composer aiming at the subject.</summary>
    private CinemachineCamera MakeShot(string name, Transform lookAt, float fov, Transform focus)
    {
        var go = new GameObject(name);
        // worldPositionStays is true, so the camera keeps a world pose even though the rig sits at
        // its own default transform.
        go.transform.SetParent(_rig.transform, true);
        var cam = go.AddComponent<CinemachineCamera>();
        // The lens is a struct, so it is copied, edited and assigned back; the 0.05 near plane
        // keeps the close eye shot from clipping the face.
        var lens = cam.Lens; lens.FieldOfView = fov; lens.NearClipPlane = 0.05f; cam.Lens = lens;
        cam.LookAt = lookAt; // rotation composer re-aims at the same target
        var composer = go.AddComponent<CinemachineRotationComposer>();
        composer.Damping = new Vector2(0.55f, 0.55f);
        // The subject sits slightly right of and above screen centre; with the dead zone off the
        // composer keeps correcting toward this point every frame.
        composer.Composition.ScreenPosition = new Vector2(0.06f, 0.08f);
        composer.Composition.DeadZone.Enabled = false;
        return cam;
    }

    private void AddHandheld(CinemachineCamera cam, float amount)
    {
        // Without a noise profile, or with a zero amount, the camera gets no noise component and
        // stays steady.
        if (handheldNoise == null || amount <= 0f) return;
        var noise = cam.gameObject.AddComponent<CinemachineBasicMultiChannelPerlin>();
        noise.NoiseProfile = handheldNoise;
        noise.AmplitudeGain = amount;
        noise.FrequencyGain = 0.9f;
    }

    /// <summary>Straight-line dolly toward the subject along the given basis, aiming with the composer.</summary>
    private IEnumerator Dolly(Transform cam, Transform target, Transform basis,
        float from, float to, float time, float up, float side)
    {
        float t = 0f;
        // Each frame, time is normalised to 0..1, eased, and used to interpolate the distance; the
        // loop ends early on skip or when IsPlaying clears.
        while (t < time && IsPlaying)
        {
            if (SkipRequested()) yield break;
            float eased = EaseInOutSine(t / time);
            float dist = Mathf.Lerp(from, to, eased);
            // Offsets are taken along the basis transform's axes every frame, so the camera
            // follows head turns during the shot.
            cam.position = target.position + basis.forward * dist + basis.up * up + basis.right * side;
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Orbit around the subject while closing in. The camera keeps its original
    /// sides left/right and above/below so it arcs, rather than swinging to
    /// whatever the subject happens to be facing (the "sliding" look).
    /// </summary>
    private IEnumerator Orbit(Transform cam, Transform target, float aimHeight,
        float degrees, float rFrom, float rTo, float time)
    {
        // Only the horizontal offset is kept for the orbit direction; the height is held constant
        // at its starting value y0.
        Vector3 startOffset = cam.position - target.position; startOffset.y = 0f;
        float y0 = cam.position.y - target.position.y;
        float t = 0f;
        while (t < time && IsPlaying)
        {
            if (SkipRequested()) yield break;
            float eased = EaseInOutSine(t / time);
            float r = Mathf.Lerp(rFrom, rTo, eased);
            Vector3 dir = (Quaternion.Euler(0f, degrees * eased, 0f) * startOffset).normalized;
            cam.position = target.position + dir * r + Vector3.up * y0;
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>Orbit plus a slow rise, for the back reveal shot: the camera comes
    /// around the back and rises while closing in on the player.</summary>
    private IEnumerator OrbitRise(Transform cam, Transform target, float aimHeight,
        float degrees, float rFrom, float rTo, float yFrom, float yTo, float time)
    {
        // The start offset sets only the orbit's direction; radius and height come from the lerped
        // arguments, so the first frame snaps to rFrom and yFrom.
        Vector3 startOffset = cam.position - target.position; startOffset.y = 0f;
        float t = 0f;
        while (t < time && IsPlaying)
        {
            if (SkipRequested()) yield break;
            float eased = EaseInOutSine(t / time);
            float r = Mathf.Lerp(rFrom, rTo, eased);
            float y = Mathf.Lerp(yFrom, yTo, eased);
            Vector3 dir = (Quaternion.Euler(0f, degrees * eased, 0f) * startOffset).normalized;
            // The direction is rotated by degrees × eased around world up, so at eased = 0.5 the
            // camera is halfway round the arc.
            cam.position = target.position + dir * r + Vector3.up * y;
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Maps 0..1 to 0..1 with a slow start and end: 0 gives 0, 0.25 gives about 0.146, 0.5 gives
    /// 0.5, 1 gives 1; inputs are clamped, so overshoot past 1 stays at 1.
    /// </summary>
    private static float EaseInOutSine(float x) => -(Mathf.Cos(Mathf.PI * Mathf.Clamp01(x)) - 1f) * 0.5f;

    /// <summary>Finds the third-person gameplay camera by name.</summary>
    private CinemachineCamera FindGameplayCamera()
    {
        // Matches by GameObject name; returns null if there is no such camera, and the callers
        // then use their built-in fallbacks.
        foreach (var cam in Object.FindObjectsByType<CinemachineCamera>())
            if (cam.name == "ThirdPersonCam") return cam;
        return null;
    }

    /// <summary>
    /// Positions and orients the gameplay camera ONCE, before the front shot
    /// ends, with the zoom it holds in play. Standby update is set to Always
    /// so the rig keeps tracking the player while the cinematic is live.
    /// </summary>
    private void PrimeGameplayCamera(CinemachineCamera gameCam, Transform player)
    {
        if (gameCam == null) return;
        _savedStandby = gameCam.StandbyUpdate;
        gameCam.StandbyUpdate = CinemachineVirtualCameraBase.StandbyUpdateMode.Always;
        // Radius priority: 5 by default, replaced by the orbital follow radius, then by the
        // controller's private zoom field if that reads above 0.5.
        float radius = 5f;
        var orbital = gameCam.GetComponent<CinemachineOrbitalFollow>();
        if (orbital != null) radius = orbital.Radius;
        var ctrl = FindAnyObjectByType<ThirdPersonCameraController>();
        if (ctrl != null)
        {
            // Read by reflection; if the field is missing or renamed, GetField returns null and
            // the orbital radius is kept.
            var field = typeof(ThirdPersonCameraController)
                .GetField("_currentZoom", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                float z = (float)field.GetValue(ctrl);
                if (z > 0.5f) radius = z;
            }
        }
        // Puts the camera radius units behind the player and 1.6 up, aimed at a point 1.2 up; with
        // radius 5 that is 5 back, looking slightly down.
        Vector3 pos = player.position - player.forward * radius + Vector3.up * 1.6f;
        gameCam.ForceCameraPosition(pos, Quaternion.LookRotation((player.position + Vector3.up * 1.2f) - pos));
    }

    private void RestoreGameplayCamera(CinemachineCamera gameCam)
    {
        // Runs after the final cut, with the intro camera gone, so the gameplay camera returns to
        // its saved standby mode.
        if (gameCam != null)
            gameCam.StandbyUpdate = _savedStandby;
        RestoreBrain();
    }

    /// <summary>The hard cut to gameplay.</summary>
    private void SetGameplayCut()
    {
        // A zero-length Cut default; combined with the snap at the end of RevealToGameplay the
        // switch to gameplay shows no visible jump.
        if (_brain != null)
            _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f);
    }

    private IEnumerator DelayedBars(float delay, float time)
    {
        yield return new WaitForSeconds(delay);
        // Skipped if the intro ended during the delay, since the bars canvas has been destroyed by
        // then.
        if (IsPlaying) yield return Bars(barHeight, 0f, time);
    }

    /// <summary>
    /// Moves the front shot onto the live gameplay camera while the bars are
    /// still up, so by the time they are gone the handoff is nearly done.
    /// Targets are re-read every frame so the move keeps tracking a moving
    /// gameplay camera.
    /// </summary>
    private IEnumerator RevealToGameplay(CinemachineCamera cam, CinemachineCamera gameCam, Transform player, Transform aim, float time)
    {
        // Drive position and rotation directly from here.
        var composer = cam.GetComponent<CinemachineRotationComposer>();
        // The composer would override the rotation set below, so it is removed and LookAt cleared
        // to let this loop set position and rotation directly.
        if (composer != null) Destroy(composer);
        cam.LookAt = null;

        // The start offset is stored relative to the player, so the move stays correct if the
        // player drifts during the shot.
        Vector3 startPos = cam.transform.position - player.position;
        float fov0 = cam.Lens.FieldOfView, dutch0 = cam.Lens.Dutch;
        float ap0 = _dof != null ? _dof.aperture.value : 2.8f;
        float t = 0f;
        while (t < time && IsPlaying)
        {
            if (SkipRequested()) yield break;
            float eased = EaseInOutSine(t / time);
            // Without a gameplay camera the target falls back to 5 behind and 1.6 above the
            // player, facing the player's forward.
            Vector3 offPos = gameCam != null ? gameCam.transform.position - player.position : -player.forward * 5f + Vector3.up * 1.6f;
            Quaternion gameRot = gameCam != null ? gameCam.transform.rotation : Quaternion.LookRotation(player.forward);
            Vector3 a = new Vector3(startPos.x, 0f, startPos.z);
            Vector3 b = new Vector3(offPos.x, 0f, offPos.z);
            // Direction is slerped and length lerped separately, so the camera arcs around the
            // player instead of cutting straight through them.
            Vector3 horizontal = Vector3.Slerp(a.normalized, b.normalized, eased) * Mathf.Lerp(a.magnitude, b.magnitude, eased);
            Vector3 pos = player.position + horizontal + Vector3.up * Mathf.Lerp(startPos.y, offPos.y, eased);
            cam.transform.position = pos;
            Quaternion look = Quaternion.LookRotation((aim.position + Vector3.up * 0.05f) - pos);

            // Hold the look at the subject for the first part; turn onto the
            // gameplay camera's rotation over the rest.
            float settle = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, eased));
            cam.transform.rotation = Quaternion.Slerp(look, gameRot, settle);
            var lens = cam.Lens;
            // 45.3 and 0 are the fallback field of view and dutch used when no gameplay camera was
            // found.
            lens.FieldOfView = Mathf.Lerp(fov0, gameCam != null ? gameCam.Lens.FieldOfView : 45.3f, eased);
            lens.Dutch = Mathf.Lerp(dutch0, gameCam != null ? gameCam.Lens.Dutch : 0f, eased);
            if (cam == null) yield break;
            cam.Lens = lens;
            // let the background blur out over the reveal
            if (_dof != null) _dof.aperture.Override(Mathf.Lerp(ap0, 16f, eased));
            // The volume weight runs from 1 to 0, so depth of field and grade fade out as the view
            // becomes the gameplay camera.
            if (_volume != null) _volume.weight = 1f - eased;
            t += Time.deltaTime;
            yield return null;
        }
        // snap onto the gameplay camera
        if (gameCam != null && cam != null)
        {
            // Copies the gameplay camera's exact pose and lens after the loop, so the following
            // cut changes nothing on screen.
            cam.transform.SetPositionAndRotation(gameCam.transform.position, gameCam.transform.rotation);
            var lens = cam.Lens;
            lens.FieldOfView = gameCam.Lens.FieldOfView;
            lens.Dutch = gameCam.Lens.Dutch;
            cam.Lens = lens;
        }
        // Zero weight here covers the case where the loop ended before eased reached 1.
        if (_volume != null) _volume.weight = 0f;
    }

    // ---------------------------------------------------------------
    // Avatar + lighting
    // ---------------------------------------------------------------

    /// <summary>
    /// Makes the local player's body present and correct BEFORE the cinematic
    /// opens: applies the saved outfit when this client owns the avatar, and
    /// keeps every skinned renderer updating while off screen so the body
    /// never goes blank during the shots.
    /// </summary>
    private IEnumerator EnsureAvatarApplied(Transform player)
    {
        // Includes inactive children; with no applier the outfit step is skipped entirely,
        // including the renderer changes below.
        var applier = player.GetComponentInChildren<VelvoDor.Customization.AvatarApplier>(true);
        if (applier == null) yield break;

        var sync = player.GetComponentInChildren<PlayerAvatarSync>(true);
        // Applies saved preferences only when there is no sync component or this client owns the
        // avatar, and only if a catalog is assigned.
        if ((sync == null || sync.isOwned) && applier.Catalog != null)
            applier.ApplyFromPrefs();

        // Every renderer touched here is put back exactly as it was.
        foreach (var smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Renderers already updating off screen are left alone and not recorded, so
            // RestoreBounds won't turn their flag off.
            if (smr == null || smr.updateWhenOffscreen) continue;
            smr.updateWhenOffscreen = true;
            _boundsOverridden.Add(smr);
        }
        // Play waits on this coroutine, so these two frames pass before the HUD is hidden and the
        // first fade begins.
        yield return null;
        yield return null; // let the components that react to the apply settle
    }

    private void BuildBeautyLights(Transform subject)
    {
        if (!useBeautyLights) return;
        _keyLight = new GameObject("~Intro_KeyLight");
        _keyLight.transform.SetParent(_rig.transform, true);
        // Both lights are created under the rig and go away with it; their pose is set each frame
        // by PlaceBeautyLights.
        var key = _keyLight.AddComponent<Light>();
        key.type = LightType.Spot;
        key.color = keyColour;
        key.intensity = keyIntensity;
        key.range = 14f;
        key.spotAngle = 70f;
        key.innerSpotAngle = 34f;
        key.shadows = LightShadows.Soft;
        key.shadowStrength = 0.55f;

        _rimLight = new GameObject("~Intro_RimLight");
        _rimLight.transform.SetParent(_rig.transform, true);
        var rim = _rimLight.AddComponent<Light>();
        rim.type = LightType.Spot;
        rim.color = rimColour;
        rim.intensity = rimIntensity;
        rim.range = 14f;
        rim.spotAngle = 80f;
        rim.innerSpotAngle = 40f;
        rim.shadows = LightShadows.None;
    }

    private void PlaceBeautyLights(Transform subject)
    {
        if (_keyLight == null || subject == null || Camera.main == null) return;
        var cam = Camera.main.transform;
        // Key: above-left of the subject, in front; rim: behind and to the right. Both aim at the subject.
        Vector3 face = subject.position;
        // Offsets use the current view's axes, so the key stays front upper-left of the subject on
        // screen whichever shot is live.
        Vector3 keyPos = face + cam.right * -1.6f + cam.up * 1.5f - cam.forward * 1.4f;
        _keyLight.transform.position = keyPos;
        _keyLight.transform.rotation = Quaternion.LookRotation((face) - keyPos);
        if (_rimLight == null) return;
        // Placed 2.6 beyond the subject along the view direction, so it lights the edge facing
        // away from the camera.
        Vector3 rimPos = face + cam.forward * 2.6f + cam.right * 1.5f + cam.up * 1.2f;
        _rimLight.transform.position = rimPos;
        _rimLight.transform.rotation = Quaternion.LookRotation((face) - rimPos);
    }

    // ---------------------------------------------------------------
    // HUD + look
    // ---------------------------------------------------------------

    /// <summary>Hides every enabled root canvas for the duration of the cinematic.</summary>
    private void HideGameUi()
    {
        foreach (var canvas in Object.FindObjectsByType<Canvas>())
        {
            // Only enabled root canvases are taken; nested canvases disappear with their root, and
            // already-hidden canvases stay out of the list so they aren't shown afterwards.
            if (!canvas.enabled || !canvas.isRootCanvas) continue;
            canvas.enabled = false;
            _hiddenUi.Add(canvas);
        }
    }

    private void RestoreGameUi()
    {
        // Canvases destroyed during the intro are skipped.
        foreach (var canvas in _hiddenUi)
            if (canvas != null) canvas.enabled = true;
        _hiddenUi.Clear();
    }

    private GameObject BuildFocusVolume()
    {
        var go = new GameObject("~IntroFocusVolume");
        var volume = go.AddComponent<Volume>();
        _volume = volume;
        volume.isGlobal = true;
        // Global and at high priority, so its overrides win over ordinary scene volumes while its
        // weight is up.
        volume.priority = 1000f;
        volume.weight = 1f;
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        // The profile is created in code and kept on _dof so SetFocus, LateUpdate and
        // RevealToGameplay can adjust the same instance.
        _dof = profile.Add<DepthOfField>(true);
        _dof.mode.Override(DepthOfFieldMode.Bokeh);
        _dof.focusDistance.Override(1f);
        _dof.aperture.Override(2f);
        _dof.focalLength.Override(50f);
        _dof.bladeCount.Override(7);
        if (useCinematicGrade)
        {
            var vig = profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
            vig.intensity.Override(vignette);
            vig.smoothness.Override(0.55f);
            vig.rounded.Override(false);
            var grain = profile.Add<UnityEngine.Rendering.Universal.FilmGrain>(true);
            grain.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Medium1);
            grain.intensity.Override(this.grain);
            grain.response.Override(0.7f);
            var ca = profile.Add<UnityEngine.Rendering.Universal.ChromaticAberration>(true);
            ca.intensity.Override(chromatic);
            var cg = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
            cg.contrast.Override(contrast);
            cg.saturation.Override(saturation);
        }
        volume.profile = profile;
        return go;
    }

    private void SetFocus(Transform target, float aperture, float focalLength)
    {
        // The target is stored before the null check, so the beauty lights still follow it when
        // there is no depth of field.
        _focusTarget = target;
        if (_dof == null) return;
        _dof.aperture.Override(aperture);
        _dof.focalLength.Override(focalLength);
    }

    /// <summary>Keeps the depth of field focused on the moving subject.</summary>
    private void LateUpdate()
    {
        // Runs after the cameras move each frame; stops once IsPlaying clears or the focus target
        // is cleared by Cleanup.
        if (!IsPlaying || _focusTarget == null || Camera.main == null) return;
        PlaceBeautyLights(_focusTarget);
        if (_dof == null) return;
        float d = Vector3.Distance(Camera.main.transform.position, _focusTarget.position);
        // ease the focus distance so refocus reads as a pull, not a pop
        _focusLerp = Mathf.Lerp(_focusLerp <= 0f ? d : _focusLerp, d, 1f - Mathf.Exp(-8f * Time.deltaTime));
        _dof.focusDistance.Override(Mathf.Max(0.1f, _focusLerp));
    }

    /// <summary>
    /// Hard cuts between the three virtual cameras via brain custom blends,
    /// with a cut as the default blend.
    /// </summary>
    private void InstallEdit()
    {
        if (_brain == null) return;
        // The brain's current blends are saved here and put back by RestoreBrain.
        _savedBlend = _brain.DefaultBlend;
        _savedCustom = _brain.CustomBlends;
        var custom = ScriptableObject.CreateInstance<CinemachineBlenderSettings>();
        // From and To match the GameObject names given in MakeShot; renaming a shot there without
        // changing it here drops its custom cut.
        custom.CustomBlends = new[]
        {
            new CinemachineBlenderSettings.CustomBlend
            {
                From = "~Intro_Eyes", To = "~Intro_Back",
                Blend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f)
            },
            new CinemachineBlenderSettings.CustomBlend
            {
                From = "~Intro_Back", To = "~Intro_Front",
                Blend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f)
            },
        };
        _brain.CustomBlends = custom;
        // Also a cut, so any camera change without a matching custom entry is still a hard switch.
        _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.Cut, 0f);
    }

    /// <summary>One gentle blend into gameplay, used by the skip path so
    /// nothing hard-snaps.</summary>
    private void SetGameplayBlend(float seconds)
    {
        if (_brain == null) return;
        // Only the skip path uses this, in place of the Cut default.
        _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, seconds);
    }
    private void RestoreBrain()
    {
        if (_brain == null) return;
        _brain.DefaultBlend = _savedBlend;
        _brain.CustomBlends = _savedCustom;
    }

    private GameObject BuildLetterbox()
    {
        // Created after HideGameUi, so this canvas stays visible.
        var go = new GameObject("~IntroLetterbox", typeof(Canvas), typeof(CanvasScaler));
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order keeps the bars and fade above other overlay canvases.
        canvas.sortingOrder = 32000;
        MakeBar(go.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f)); // top
        MakeBar(go.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f)); // bottom
        // Added after the bars, so it draws on top of them; it starts fully opaque black, which is
        // why the intro opens on black.
        var fade = new GameObject("Fade", typeof(RectTransform), typeof(Image));
        fade.transform.SetParent(go.transform, false);
        var fr = (RectTransform)fade.transform;
        fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one; fr.offsetMin = fr.offsetMax = Vector2.zero;
        _blackFade = fade.GetComponent<Image>();
        _blackFade.color = Color.black;
        _blackFade.raycastTarget = false;
        return go;
    }

    private void MakeBar(Transform parent, Vector2 aMin, Vector2 aMax, Vector2 pivot)
    {
        var go = new GameObject("Bar", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = pivot; rt.sizeDelta = Vector2.zero;
        var img = go.GetComponent<Image>();
        img.color = Color.black;
        img.raycastTarget = false;
    }

    private IEnumerator Bars(float from, float to, float time)
    {
        if (_barsCanvas == null) yield break;
        var bars = new List<RectTransform>();
        // Only children named "Bar" are collected, so the fade image is not resized.
        foreach (Transform c in _barsCanvas.transform)
            if (c.name == "Bar") bars.Add((RectTransform)c);
        // Read once, so a resolution change mid-fade is picked up only on the next Bars call.
        float screenH = Screen.height;
        float t = 0f;
        while (t < time)
        {
            if (_barsCanvas == null) yield break;
            float h = Mathf.Lerp(from, to, EaseInOutSine(t / time));
            // The bars stretch across the width with zero width delta; height is screen height
            // times the fraction, e.g. 0.12 × 1080 = 129.6 pixels each, growing inward from their
            // pivot edge.
            foreach (var b in bars) if (b != null) b.sizeDelta = new Vector2(0f, screenH * h);
            t += Time.deltaTime;
            yield return null;
        }
        if (_barsCanvas == null) yield break;
        foreach (var b in bars) if (b != null) b.sizeDelta = new Vector2(0f, screenH * to);
    }

    private IEnumerator FadeBlack(float from, float to, float time)
    {
        float t = 0f;
        while (t < time)
        {
            // Stops if the canvas was destroyed by Cleanup or OnDisable during the fade.
            if (_blackFade == null) yield break;
            var c = _blackFade.color;
            c.a = Mathf.Lerp(from, to, EaseInOutSine(t / time));
            _blackFade.color = c;
            t += Time.deltaTime;
            yield return null;
        }
        // Sets the exact end value, since the loop exits before eased reaches 1.
        if (_blackFade != null) { var c = _blackFade.color; c.a = to; _blackFade.color = c; }
    }

    private bool SkipRequested()
    {
        // Returning false here means a shot loop never sees a skip.
        if (!allowSkipOnTap) return false; // everyone watches the full intro
        bool tapped = (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
                      || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                      || (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame);
        // Skip work runs as a separate coroutine because the caller's loop breaks as soon as this
        // returns true.
        if (tapped) StartCoroutine(SkipNow());
        return tapped;
    }

    private IEnumerator SkipNow()
    {
        // The bars shrink first over 0.2 s; Cleanup runs only after that.
        yield return Bars(barHeight, 0f, 0.2f);
        var gm = GameManager.Instance;
        var animator = (gm != null && gm.MyPlayer != null) ? gm.MyPlayer.GetComponentInChildren<Animator>() : null;
        // Ease into gameplay under a short blend.
        SetGameplayBlend(0.8f);
        // keepBrainOverride keeps the 0.8 s ease-in-out blend in place while the brain moves to
        // gameplay.
        Cleanup(animator, keepBrainOverride: true);
        yield return new WaitForSeconds(0.9f);
        // Waits 0.9 s, just past the 0.8 s blend, before restoring the saved blends.
        RestoreGameplayCamera(FindGameplayCamera());
    }

    // ---------------------------------------------------------------
    // Input / music
    // ---------------------------------------------------------------

    private void SuspendInput(Transform player)
    {
        var pc = player.GetComponent<PlayerController>();
        if (pc == null) return;
        // Scans every instance field, public and private, and disables each referenced action that
        // is currently enabled.
        var fields = typeof(PlayerController).GetFields(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        foreach (var f in fields)
        {
            if (f.FieldType != typeof(UnityEngine.InputSystem.InputActionReference)) continue;
            var r = f.GetValue(pc) as UnityEngine.InputSystem.InputActionReference;
            // Disabled actions and missing references are skipped, so only actions changed here go
            // into the list.
            if (r == null || r.action == null || !r.action.enabled) continue;
            r.action.Disable();
            _suspended.Add(r.action);
        }
    }

    private void RestoreInput()
    {
        foreach (var a in _suspended) if (a != null) a.Enable();
        _suspended.Clear();
    }

    private void StartMusic()
    {
        if (!string.IsNullOrEmpty(musicTrack))
        {
            // The fade-in is floored at 0.05 s so a zero setting still passes a positive time.
            TELVOVIO.Audio.AudioManager.Instance.PlayMusic(musicTrack, Mathf.Max(0.05f, musicFadeIn));
            return;
        }
        if (music == null) return;
        var go = new GameObject("~IntroMusic");
        go.transform.SetParent(transform, false);
        _audio = go.AddComponent<AudioSource>();
        _audio.clip = music;
        // The local source starts silent and is faded to musicVolume over musicFadeIn.
        _audio.volume = 0f;
        _audio.loop = loopMusic;
        _audio.playOnAwake = false;
        _audio.spatialBlend = 0f;
        _audio.Play();
        StartCoroutine(FadeVolume(_audio, 0f, musicVolume, musicFadeIn));
    }

    private IEnumerator FadeVolume(AudioSource src, float from, float to, float time)
    {
        float t = 0f;
        while (t < time && src != null)
        {
            src.volume = Mathf.Lerp(from, to, EaseInOutSine(t / time));
            t += Time.deltaTime;
            yield return null;
        }
        if (src != null) src.volume = to;
    }

    private void Cleanup(Animator animator, bool keepBrainOverride)
    {
        // Guards against running twice, since the end of Play and SkipNow can both reach it.
        if (!IsPlaying) return;
        IsPlaying = false;
        _focusTarget = null;
        // Destroying the rig also removes the cameras, lights and, through the owner component,
        // the eye and chest targets.
        if (_rig != null) Destroy(_rig);
        if (_barsCanvas != null) Destroy(_barsCanvas);
        if (_volumeGo != null) Destroy(_volumeGo);
        // reset the idle
        if (animator != null) animator.SetFloat("IdleID", 0f);
        RestoreInput();
        RestoreGameUi();
        RestoreBounds();
        // The music follows the same path it was started on: through the audio manager when a
        // track name is set, otherwise the local source.
        if (!string.IsNullOrEmpty(musicTrack))
        {
            if (keepMusicPlayingAfterCutscene)
                TELVOVIO.Audio.AudioManager.Instance.DuckMusic(musicLevelAfterCutscene, musicDuckTime);
            else
                TELVOVIO.Audio.AudioManager.Instance.StopMusic(musicDuckTime);
        }
        else if (_audio != null)
        {
            if (keepMusicPlayingAfterCutscene)
                StartCoroutine(FadeVolume(_audio, _audio.volume, musicVolume * musicLevelAfterCutscene, musicDuckTime));
            else
                Destroy(_audio.gameObject);
        }
        // When the override is kept, RestoreGameplayCamera puts the brain back later.
        if (!keepBrainOverride) RestoreBrain();
    }

    private void RestoreBounds()
    {
        foreach (var smr in _boundsOverridden)
            if (smr != null) smr.updateWhenOffscreen = false;
        _boundsOverridden.Clear();
    }

    private void OnDisable()
    {
        // If Cleanup has not run yet, the brain's blends are restored here; after Cleanup that is
        // left to RestoreGameplayCamera.
        if (IsPlaying) RestoreBrain();
        IsPlaying = false;
        RestoreInput();
        RestoreGameUi();
        RestoreBounds();
        if (_rig != null) Destroy(_rig);
        if (_barsCanvas != null) Destroy(_barsCanvas);
        if (_volumeGo != null) Destroy(_volumeGo);
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private static Transform FindBone(Transform root, string name)
    {
        // Searches the whole hierarchy, inactive objects included, and returns the first match by
        // name.
        var all = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in all) if (t.name == name) return t;
        return null;
    }

    /// <summary>Destroys owned objects when the rig goes away.</summary>
    private class DummyChildOf : MonoBehaviour
    {
        /// <summary>
        /// The objects this component deletes when it is destroyed.
        /// </summary>
        private GameObject[] _owned;
        public void Init(params GameObject[] owned) => _owned = owned;
        /// <summary>
        /// Each owned object is destroyed only if it still exists.
        /// </summary>
        private void OnDestroy()
        {
            if (_owned == null) return;
            foreach (var g in _owned) if (g != null) Destroy(g);
        }
    }
}

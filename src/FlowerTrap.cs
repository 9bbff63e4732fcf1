using System;
using System.Collections.Generic;
using System.Reflection;
using KinematicCharacterController;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A flower that opens and closes on a fixed cycle.
///
/// The flower is the trap: its petals close over an open mouth, and any player
/// still inside is hidden and held, with their motor and input disabled, until
/// the flower reopens and lets them back out at the release point.
///
/// The cycle is computed from the shared network time, so every client agrees
/// about whether the petals are shut without sending a single packet.
/// </summary>
public class FlowerTrap : MonoBehaviour
{
    public enum Phase { Open, Closing, Closed, Opening }

    [Header("Timing (seconds)")]
    [Tooltip("How long the flower stays open before it starts closing")]
    public float openDuration = 6f;
    [Tooltip("How long the petals take to close")]
    public float closeTime = 0.7f;
    [Tooltip("How long the flower stays closed: this is also how long a trapped player is held")]
    public float closedDuration = 5f;
    [Tooltip("How long the petals take to open again")]
    public float openTime = 1.2f;
    [Tooltip("Petals shiver for this long before closing, as a warning")]
    public float warningTime = 1f;
    [Tooltip("Shifts this flower's cycle so flowers near each other do not all snap shut together")]
    public float phaseOffset;

    [Header("Petals")]
    [Tooltip("Hinge pivots, one per petal; the petal mesh is a child of each")]
    public Transform[] petalPivots;
    [Tooltip("Local axis at the pivot to rotate around (set by the builder; tangent to the flower rim)")]
    public Vector3[] hingeAxes;
    [Tooltip("Degrees each petal rotates up toward the pistil when closed (bud)")]
    public float closeAngle = 88f;
    public AnimationCurve closeEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    public float warningWobbleDegrees = 4f;
    public float warningWobbleSpeed = 22f;

    [Header("Trap")]
    [Tooltip("Players inside this trigger when the petals finish closing get trapped")]
    public SphereCollider mouth;
    [Tooltip("Where a trapped player is parked while hidden (local space)")]
    public Vector3 holdPoint = new Vector3(0f, 0f, 0.6f);
    [Tooltip("Where the player reappears when the flower reopens (local space, on top of the centre)")]
    public Vector3 releasePoint = new Vector3(0f, 0f, 2.6f);
    public bool trapEnabled = true;

    /// <summary>Fired when a player is swallowed / freed.</summary>
    public static Action<FlowerTrap, PlayerController> OnTrapped;
    public static Action<FlowerTrap, PlayerController> OnReleased;

    private readonly List<PlayerController> _inside = new List<PlayerController>();
    private readonly List<InputAction> _suspended = new List<InputAction>();
    private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
    private readonly List<PlayerController> _swallowed = new List<PlayerController>();

    /// <summary>Shared clock - flowers with the same settings open together.</summary>
    private static double Now =>
        (NetworkClient.isConnected || NetworkServer.active) ? NetworkTime.time : Time.timeAsDouble;

    /// <summary>Where in the cycle this flower is right now. Not synced over the wire - it is computed.</summary>
    public Phase CurrentPhase { get; private set; }
    /// <summary>0 = wide open, 1 = fully closed.</summary>
    public float Closure { get; private set; }
    /// <summary>True while this instance holds the local player.</summary>
    public bool IsTrapping => _trapped != null;

    private PlayerController _trapped;
    private float _cycle;
    private Phase _lastPhase;

    // Runs in the editor too, so the mouth stays a trigger without entering play mode.
    private void OnValidate() { if (mouth != null) mouth.isTrigger = true; }

    private void Awake()
    {
        _cycle = openDuration + closeTime + closedDuration + openTime;
        if (mouth != null) mouth.isTrigger = true;
    }

    // Pure computation off the shared clock, so the flower looks identical on
    // every screen without a network message ever being spent on it.
    private void Update()
    {
        // Recomputed every frame so inspector edits apply live; floored at 0.1 s so the modulo
        // never divides by zero.
        _cycle = Mathf.Max(0.1f, openDuration + closeTime + closedDuration + openTime);
        double t = Now + phaseOffset;
        // Positive modulo via Floor: c stays in 0..cycle even when time plus a negative offset is
        // below zero.
        float c = (float)(t - Math.Floor(t / _cycle) * _cycle);

        float wobble = 0f;
        if (c < openDuration)
        {
            CurrentPhase = Phase.Open;
            Closure = 0f;
            // Shivers while still open and only when about to close.
            float untilClose = openDuration - c;
            if (untilClose < warningTime)
                wobble = Mathf.Sin(Time.time * warningWobbleSpeed) * warningWobbleDegrees
                    * (1f - (untilClose / warningTime));
        }
        else if (c < openDuration + closeTime)
        {
            CurrentPhase = Phase.Closing;
            // Closing and opening each divide by their own time, so these must be non-zero.
            Closure = closeEase.Evaluate((c - openDuration) / closeTime);
        }
        else if (c < openDuration + closeTime + closedDuration)
        {
            CurrentPhase = Phase.Closed;
            Closure = 1f;
        }
        else
        {
            CurrentPhase = Phase.Opening;
            // Opening plays the same curve backwards, going from 1 to 0.
            Closure = 1f - closeEase.Evaluate((c - openDuration - closeTime - closedDuration) / openTime);
        }

        if (petalPivots != null)
        {
            for (int i = 0; i < petalPivots.Length; i++)
            {
                if (petalPivots[i] == null) continue;
                // Missing hinge axes fall back to local X.
                Vector3 axis = hingeAxes != null && i < hingeAxes.Length ? hingeAxes[i] : Vector3.right;
                petalPivots[i].localRotation = Quaternion.AngleAxis(closeAngle * Closure + wobble, axis);
            }
        }

        // The two moments that matter, both detected from the computed phase so
        // every client - and the server - agree on exactly when they happen.
        if (CurrentPhase == Phase.Closed && _lastPhase == Phase.Closing) OnSnapShut();
        if (CurrentPhase == Phase.Opening && _lastPhase == Phase.Closed) Release();
        _lastPhase = CurrentPhase;

        if (_trapped != null) Hold();
    }

    // Anyone still inside the mouth trigger when the petals finish closing is
    // swallowed.
    private void OnSnapShut()
    {
        if (!trapEnabled) return;
        // Destroyed players linger as null entries, because OnTriggerExit never fires for them.
        _inside.RemoveAll(x => x == null);
        foreach (var pl in _inside)
        {
            // Guards against double-hiding within one closure; cleared on release.
            if (_swallowed.Contains(pl)) continue;
            _swallowed.Add(pl);
            // Hide the player's renderers while they are inside.
            foreach (var r in pl.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
            // Only the owning client takes over its own player's motor and input.
            if (pl.IsLocalOwner) Trap(pl);
        }
    }

    private void Trap(PlayerController pl)
    {
        _trapped = pl;
        _suspended.Clear();

        // Input. Reflection, so every InputActionReference field PlayerController
        // declares is covered without keeping a separate list.
        foreach (var f in typeof(PlayerController).GetFields(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (f.FieldType != typeof(InputActionReference)) continue;
            var r = f.GetValue(pl) as InputActionReference;
            // Actions already disabled are left alone, so release re-enables only what this flower
            // turned off.
            if (r == null || r.action == null || !r.action.enabled) continue;
            r.action.Disable();
            _suspended.Add(r.action);
        }

        // Motor: stop, unground, park at the hold point and switch off
        // collisions and ground solving before disabling it.
        var m = pl.Motor;
        if (m != null)
        {
            m.BaseVelocity = Vector3.zero;
            m.ForceUnground(0.1f);
            // The position is set before collisions and the motor are switched off, so the move
            // lands without being resolved against the petals.
            m.SetPosition(transform.TransformPoint(holdPoint), true);
            m.SetCapsuleCollisionsActivation(false);
            m.SetMovementCollisionsSolvingActivation(false);
            m.SetGroundSolvingActivation(false);
            m.enabled = false;
        }

        OnTrapped?.Invoke(this, pl);
    }

    private void Hold()
    {
        if (_trapped != null && _trapped.Motor != null)
            _trapped.transform.position = transform.TransformPoint(holdPoint);
    }

    private void Release()
    {
        foreach (var r in _hiddenRenderers)
            if (r != null) r.enabled = true;
        _hiddenRenderers.Clear();
        _swallowed.Clear();
        // Renderers are restored for every client, while motor and input are restored only where
        // this instance trapped the local player.
        if (_trapped == null) return;

        var m = _trapped.Motor;
        if (m != null)
        {
            // The motor comes back on before repositioning so SetPosition takes effect with
            // collisions active again.
            m.enabled = true;
            m.SetCapsuleCollisionsActivation(true);
            m.SetMovementCollisionsSolvingActivation(true);
            m.SetGroundSolvingActivation(true);
            m.SetPosition(transform.TransformPoint(releasePoint), true);
            m.BaseVelocity = Vector3.zero;
        }
        foreach (var a in _suspended) if (a != null) a.Enable();
        _suspended.Clear();

        OnReleased?.Invoke(this, _trapped);
        _trapped = null;
    }

    // A flower disabled with someone still inside it must not leave them
    // with Motor.enabled = false or their inputs switched off.
    private void OnDisable() => Release();

    private void OnTriggerEnter(Collider other)
    {
        var pl = other.GetComponentInParent<PlayerController>();
        if (pl != null && !_inside.Contains(pl)) _inside.Add(pl);
    }

    private void OnTriggerExit(Collider other)
    {
        var pl = other.GetComponentInParent<PlayerController>();
        if (pl != null) _inside.Remove(pl);
    }
}

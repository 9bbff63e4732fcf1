using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The beacon chain controller. The NavBeacons under this object form the
/// chain, ordered by the number in their name - highest number first,
/// un-numbered children sort last.
///
/// Only the active target is lit. Touching the active target shuts it down
/// and activates the next one after a short delay; reaching the last one
/// completes the chain. Landing after a long fall retargets the chain to
/// whichever beacon is nearest.
/// </summary>
public class BeaconNavigator : MonoBehaviour
{
    [Tooltip("Auto-filled from children if empty: sorted highest number -> lowest, un-numbered last.")]
    public NavBeacon[] chain;

    public int ActiveIndex { get; private set; } = -1;
    public bool Completed { get; private set; }

    [Tooltip("A landing after falling at least this many meters retargets to the nearest beacon.")]
    public float fallRetargetThreshold = 18f;

    public string playerTag = "Player";

    private Transform _player;
    private PlayerController _pc;
    private bool _wasGrounded = true;
    private float _airStartY;
    private float _busyUntil;
    [Tooltip("Fired once when the final beacon is reached.")]
    public UnityEvent onChainCompleted;

    /// <summary>Fired with the index of the beacon just REACHED (before advancing) - for checkpoint tracking.</summary>
    public event Action<int> BeaconReached;

    private void Start()
    {
        if (chain == null || chain.Length == 0)
            chain = CollectAndSort();
        if (chain.Length == 0)
        {
            Debug.LogWarning("BeaconNavigator: no NavBeacons found");
            enabled = false;
            return;
        }
        ActiveIndex = 0;
        chain[0].Activate();
    }

    private NavBeacon[] CollectAndSort()
    {
        var list = new System.Collections.Generic.List<NavBeacon>(GetComponentsInChildren<NavBeacon>(true));
        // b is compared with a so the order runs descending: (10), (9) ... (1), then un-numbered.
        list.Sort((a, b) => ParseKey(b.name).CompareTo(ParseKey(a.name)));
        return list.ToArray();
    }

    private static int ParseKey(string n)
    {
        // "Default Beacon (10)" -> 10; no number (pattern top, side
        // landmarks) sorts dead last.
        Match m = Regex.Match(n, @"\((\d+)\)");
        // int.MinValue keeps un-numbered beacons after every numbered one; digits past int range
        // make int.Parse throw.
        return m.Success ? int.Parse(m.Groups[1].Value) : int.MinValue;
    }

    private void Update()
    {
        if (_player == null)
        {
            GameObject go = GameObject.FindGameObjectWithTag(playerTag);
            if (go == null) return;
            _player = go.transform;
            _pc = go.GetComponent<PlayerController>();
        }

        TrackFall();
        // Checked after TrackFall, so a long fall can still reopen a completed chain.
        if (Completed) return;
        if (Time.time < _busyUntil || ActiveIndex < 0) return;
        NavBeacon t = chain[ActiveIndex];
        // A destroyed beacon is passed over without raising BeaconReached, so it never becomes a
        // checkpoint.
        if (t == null) { Advance(); return; }

        float dist = Vector3.Distance(_player.position, t.transform.position);
        if (dist <= t.triggerRadius)
        {
            t.ShutdownReached();
            // Raised before Advance so listeners receive the index that was actually touched.
            BeaconReached?.Invoke(ActiveIndex);
            Advance();
        }
    }

    private void Advance()
    {
        if (ActiveIndex >= chain.Length - 1)
        {
            // -1 stops Update from looking up chain entries once complete.
            ActiveIndex = -1;
            Completed = true;
            onChainCompleted?.Invoke();
            return;
        }
        ActiveIndex++;
        NavBeacon next = chain[ActiveIndex];
        // Holding off touch checks for 0.6 s, longer than the 0.35 s lighting delay, stops
        // overlapping beacons from being claimed in the same moment.
        _busyUntil = Time.time + 0.6f;
        next.Invoke(nameof(NavBeacon.Activate), 0.35f);
    }

    // A mega-fall lands far from the beacon the run targeted; relight to
    // whatever is nearest so the pattern, not a dead arrow, leads from there.
    private void TrackFall()
    {
        if (_pc == null) return;
        bool grounded = _pc.IsGrounded;
        if (_wasGrounded && !grounded) _airStartY = _player.position.y;
        else if (!_wasGrounded && grounded && (_airStartY - _player.position.y) >= fallRetargetThreshold) RetargetNearest();
        _wasGrounded = grounded;
    }

    private void RetargetNearest()
    {
        int best = -1;
        float bd = float.MaxValue;
        for (int i = 0; i < chain.Length; i++)
        {
            if (chain[i] == null) continue;
            float d = Vector3.Distance(_player.position, chain[i].transform.position);
            if (d < bd) { bd = d; best = i; }
        }
        if (best < 0 || best == ActiveIndex) return;

        if (ActiveIndex >= 0 && chain[ActiveIndex] != null)
            chain[ActiveIndex].DeactivateQuick();
        // A long fall after completion reopens the chain at the nearest beacon.
        Completed = false;
        ActiveIndex = best;
        chain[best].Activate();
        _busyUntil = Time.time + 0.4f;
    }
}

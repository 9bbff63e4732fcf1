/*
 * Drives the NavArrow trail at runtime and arranges it when invoked from the editor. Rebuild
 * groups arrows into legs keyed by targetBeaconIndex, sorts each leg by order, links each arrow to
 * the next one in its branch, and flags hard gaps as take-off and landing pairs. Every frame,
 * Update follows the navigator's ActiveIndex, swaps which leg's GameObjects are active, finds the
 * arrow nearest the player, and gives each arrow a colour, alpha and phase from its rank relative
 * to that arrow. UpdateGuidance scales the non-hazard alpha between subtleGuidance and 1.
 * AutoAssign projects arrows onto the beacon chain to fill in leg and order, then calls Rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Runtime driver for the NavArrow trail. Lights the arrows a few ahead of the player on
/// the current leg, swaps legs as beacons pass, fades the ones behind, and marks hard jumps
/// with landing rings.
///
/// Guidance stays subtle while the player moves along the route and rises to full when they
/// stand still, stray, reach a branch, tap the Wayfinder, or fall back to an earlier leg.
/// Nearby hazards tint arrows with the danger colour.
/// </summary>
[RequireComponent(typeof(BeaconNavigator))]
public class NavArrowDirector : MonoBehaviour
{
    [Header("Source")]
    [Tooltip("Container holding the placed NavArrows. Leave empty to scan the whole scene.")]
    public Transform arrowRoot;
    [Tooltip("Tag used to find the player when PlayerController.Local is not set yet.")]
    public string playerTag = "Player";

    [Header("Rolling window")]
    [Tooltip("How many arrows ahead of the player are lit.")]
    public int visibleAhead = 5;
    [Tooltip("How many further arrows fade out past the lit window.")]
    public int fadeTail = 3;
    [Tooltip("Arrows already passed fade out over this many positions instead of vanishing.")]
    public int fadeBehind = 1;

    [Header("Pulse")]
    [Tooltip("Phase offset per arrow, in radians. This is what makes the glow travel forwards.")]
    public float phaseStep = 0.9f;
    public float normalPulseAmount = 0.35f;
    public float normalPulseSpeed = 2.5f;

    [Header("Colours")]
    [ColorUsage(true, true)] public Color normalColor = new Color(0f, 2.5f, 4.6f, 1f);
    [ColorUsage(true, true)] public Color cautionColor = new Color(4f, 1.6f, 0.15f, 1f);
    [ColorUsage(true, true)] public Color dangerColor = new Color(4.5f, 0.35f, 0.25f, 1f);
    [Tooltip("Also turn the take-off arrow orange. Off keeps the palette to blue and red.")]
    public bool takeoffUsesOrange;

    [Header("Hard jumps")]
    [Tooltip("A gap to the next arrow beyond this makes the next arrow a landing ring. 0 disables.")]
    public float hardJumpDistance = 9f;
    [Tooltip("A drop to the next arrow beyond this makes the next arrow a landing ring. 0 disables.")]
    public float hardDropHeight = 6f;

    [Header("Branches")]
    [Tooltip("Alpha multiplier for arrows on a non-preferred route through a split.")]
    [Range(0f, 1f)] public float dimBranchAlpha = 0.45f;
    [Tooltip("Guidance rises to full while the player is this close to a branch arrow.")]
    public float junctionDistance = 12f;

    [Header("Guidance level")]
    [Tooltip("Trail brightness while the player is moving along the route.")]
    [Range(0f, 1f)] public float subtleGuidance = 0.3f;
    [Tooltip("Seconds standing still before the trail brightens.")]
    public float idleSeconds = 3f;
    [Tooltip("Horizontal speed below which the player counts as idle.")]
    public float idleSpeed = 0.5f;
    [Tooltip("Seconds moving away from the next arrow before the trail brightens.")]
    public float straySeconds = 2f;
    [Tooltip("How quickly the level moves between subtle and full, per second.")]
    public float guidanceFadeSpeed = 1.5f;

    [Header("Wayfinder / forgiveness")]
    [Tooltip("Optional. An input action that triggers Reveal(), for a Wayfinder button.")]
    public UnityEngine.InputSystem.InputActionReference wayfinderAction;
    [Tooltip("Seconds of full guidance after a Wayfinder tap or a fall.")]
    public float revealSeconds = 4f;

    /// <summary>
    /// Leg key is the arrow's targetBeaconIndex, which is compared directly with
    /// BeaconNavigator.ActiveIndex; each list is sorted by order after Rebuild.
    /// </summary>
    private readonly Dictionary<int, List<NavArrow>> _legs = new Dictionary<int, List<NavArrow>>();
    /// <summary>
    /// Filled by Rebuild: an arrow whose gap or drop to its next arrow is hard goes here, and that
    /// next arrow goes into _landing.
    /// </summary>
    private readonly HashSet<NavArrow> _takeoff = new HashSet<NavArrow>();
    private readonly HashSet<NavArrow> _landing = new HashSet<NavArrow>();
    private BeaconNavigator _nav;
    private Transform _player;

    // Sentinel so the first leg always counts as a switch.
    private int _activeLeg = int.MinValue;

    /// <summary>
    /// Current trail brightness multiplier, eased toward subtleGuidance or 1 by UpdateGuidance.
    /// </summary>
    private float _guidance;
    private float _idleTimer;
    private float _strayTimer;
    /// <summary>
    /// Time.time until which guidance is held at full; set by Reveal.
    /// </summary>
    private float _revealUntil;
    private Vector3 _lastPos;
    /// <summary>
    /// False until the first guidance update, so the first frame measures zero velocity instead of
    /// a jump from the origin.
    /// </summary>
    private bool _havePos;

    private void Awake()
    {
        _nav = GetComponent<BeaconNavigator>();
        // Starts subtle so the trail does not fade in from zero on the first frame.
        _guidance = subtleGuidance;
        Rebuild();
    }

    private void OnEnable()
    {
        // The Wayfinder action is optional; with no reference assigned only falls and direct
        // Reveal calls raise guidance.
        if (wayfinderAction != null && wayfinderAction.action != null)
        {
            wayfinderAction.action.performed += OnWayfinder;
            wayfinderAction.action.Enable();
        }
    }

    private void OnDisable()
    {
        if (wayfinderAction != null && wayfinderAction.action != null)
            wayfinderAction.action.performed -= OnWayfinder;
    }

    private void OnWayfinder(InputAction.CallbackContext _) => Reveal();

    /// <summary>Gives the trail full guidance for a while. Also called when the player falls.</summary>
    public void Reveal() => _revealUntil = Time.time + revealSeconds;

    /// <summary>Groups the arrows by leg, orders them, and links each to the one after it.</summary>
    public void Rebuild()
    {
        _legs.Clear();
        _takeoff.Clear();
        _landing.Clear();

        // The true flag and FindObjectsInactive.Include both pick up inactive arrows, which
        // matters because SwitchLeg deactivates every leg but the active one.
        var arrows = arrowRoot != null ? arrowRoot.GetComponentsInChildren<NavArrow>(true)
                                       : FindObjectsByType<NavArrow>(FindObjectsInactive.Include,
                                                                     FindObjectsSortMode.None);

        foreach (var a in arrows)
        {
            // Arrows with a negative leg index are left out of every leg and are never lit.
            if (a == null || a.targetBeaconIndex < 0) continue;
            if (!_legs.TryGetValue(a.targetBeaconIndex, out var list))
            {
                list = new List<NavArrow>();
                _legs[a.targetBeaconIndex] = list;
            }
            list.Add(a);
        }

        foreach (var kv in _legs)
        {
            var list = kv.Value;
            list.Sort((x, y) => x.order.CompareTo(y.order));

            // Link each arrow to the next one in the same branch. Branch members interleave
            // by order, so the link has to skip arrows that belong to another branch.
            for (int i = 0; i < list.Count; i++)
            {
                NavArrow next = null;
                for (int j = i + 1; j < list.Count; j++)
                {
                    // Arrows link only to the next arrow with the same branchGroup. With orders
                    // A0(g1), B1(g2), A2(g1), A0 links to A2, and ungrouped arrows (group 0) link
                    // only to each other.
                    if (list[j].branchGroup == list[i].branchGroup) { next = list[j]; break; }
                }
                list[i].nextArrow = next;
            }

            foreach (var a in list)
            {
                if (a.nextArrow == null) continue;
                // Danger arrows never start a hard jump, so they get no landing ring after them.
                if (a.style == NavArrow.Style.Danger) continue;

                // With the defaults, a gap of 10 to the next arrow or a drop of 7 makes the pair
                // hard; a threshold of 0 turns that test off.
                bool hard = (hardJumpDistance > 0f && a.GapToNext > hardJumpDistance)
                         || (hardDropHeight > 0f && a.DropToNext  > hardDropHeight);
                if (!hard) continue;

                _takeoff.Add(a);
                _landing.Add(a.nextArrow);
            }
        }
    }

    private void Update()
    {
        // Keeps this from running in the editor outside Play mode.
        if (!Application.isPlaying || _nav == null) return;
        if (!ResolvePlayer()) return;

        int active = _nav.ActiveIndex;
        // The int.MinValue sentinel means the first frame with a valid player always runs
        // SwitchLeg.
        if (active != _activeLeg) SwitchLeg(active);
        if (!_legs.TryGetValue(_activeLeg, out var arrows) || arrows.Count == 0) return;

        // Ranks are measured from this index, so arrows before the nearest one count as passed.
        int nearest = NearestIndex(arrows);
        UpdateGuidance(arrows, nearest);

        for (int i = 0; i < arrows.Count; i++)
        {
            var a = arrows[i];
            if (a == null) continue;

            // Negative rank is behind the player, 0 is the nearest arrow, and positive ranks lie
            // ahead.
            int rank = i - nearest;
            float alpha = AlphaForRank(rank);

            // An arrow is a landing ring if placed with the Landing style or if Rebuild found a
            // hard jump into it.
            bool landing = a.style == NavArrow.Style.Landing || _landing.Contains(a);

            // Hazard cue. A nearby hazard tints the arrow with the danger colour; Danger
            // arrows always sit at the highest stage.
            int hazard = a.style == NavArrow.Style.Danger
                ? 3
                : NavHazard.StageAt(a.transform.position, _player.position);

            if (hazard > 0)
            {
                // Stage 3 gives alpha floor 1, amount 0.6, speed 6; stage 2 gives 0.8, 0.4, 2.5;
                // stage 1 gives 0.5, 0, 6, a steady tint.
                float level = hazard == 3 ? 1f : (hazard == 2 ? 0.8f : 0.5f);
                float ha    = hazard == 3 ? 0.6f : (hazard == 2 ? 0.4f : 0f);
                float speed = hazard == 2 ? 2.5f : 6f;

                // Hazard arrows skip branch dimming and the guidance multiplier, so the danger cue
                // stays at least at its stage level even while the trail is subtle.
                a.SetVisual(dangerColor, Mathf.Max(alpha, level), -rank * phaseStep,
                            ha, speed, landing);
                continue;
            }

            var col = normalColor;
            // Caution style wins; otherwise a take-off arrow turns orange only when
            // takeoffUsesOrange is set.
            if (a.style == NavArrow.Style.Caution) col = cautionColor;
            else if (takeoffUsesOrange && _takeoff.Contains(a)) col = cautionColor;

            // Off-route branches stay visible but quiet, so the route actually taken reads
            // as the answer.
            if (a.branchGroup != 0 && !a.preferredRoute) alpha *= dimBranchAlpha;

            // The trail is forgiveness, not the answer. A player who needs it reads it;
            // a player who knows the island ignores it.
            alpha *= _guidance;

            a.SetVisual(col, alpha, -rank * phaseStep, normalPulseAmount, normalPulseSpeed, landing);
        }
    }

    private void UpdateGuidance(List<NavArrow> arrows, int nearest)
    {
        var p = _player.position;
        float dt = Time.deltaTime;

        if (!_havePos) { _lastPos = p; _havePos = true; }
        // Velocity comes from the position change since the last frame, so it needs no physics
        // component; a zero delta time gives zero velocity.
        var vel   = dt > 0f ? (p - _lastPos) / dt : Vector3.zero;
        _lastPos  = p;

        var flat  = new Vector3(vel.x, 0f, vel.z);
        float speed = flat.magnitude;
        // The idle timer counts up only while horizontal speed stays under idleSpeed and resets
        // the moment it rises above it.
        _idleTimer = speed < idleSpeed ? _idleTimer + dt : 0f;

        // Looks one arrow past the nearest; at the last arrow of a leg it falls back to the
        // nearest itself.
        var next = nearest + 1 < arrows.Count ? arrows[nearest + 1] : arrows[nearest];
        var toNext = next != null ? next.transform.position - p : Vector3.zero;
        toNext.y = 0f;

        // Straying means moving faster than idleSpeed, being more than 1 m from the target
        // horizontally, and heading more than about 101 degrees away from it (dot below -0.2).
        bool stray = speed > idleSpeed && toNext.sqrMagnitude > 1f
                  && Vector3.Dot(flat.normalized, toNext.normalized) < -0.2f;
        _strayTimer = stray ? _strayTimer + dt : 0f;

        var cur = arrows[nearest];
        // Any branch arrow counts as a junction while the player is within junctionDistance of it,
        // so guidance stays full through the split.
        bool atJunction = cur != null && cur.branchGroup != 0
                       && Vector3.Distance(p, cur.transform.position) < junctionDistance;

        bool wantFull = _idleTimer >= idleSeconds
                     || _strayTimer >= straySeconds
                     || atJunction
                     || Time.time < _revealUntil;

        // With the defaults, rising from 0.3 to 1 at 1.5 per second takes about 0.47 s.
        _guidance = Mathf.MoveTowards(_guidance,
                                      wantFull ? 1f : subtleGuidance,
                                      guidanceFadeSpeed * dt);
    }

    private float AlphaForRank(int rank)
    {
        if (rank < -fadeBehind) return 0f;
        // Passed arrows fade linearly and are capped at 0.35. With fadeBehind 1, rank -1 gives
        // InverseLerp(-2, 0, -1) = 0.5, times 0.35 = 0.175, and rank -2 returns 0.
        if (rank < 0)           return Mathf.InverseLerp(-fadeBehind - 1, 0f, rank) * 0.35f;
        if (rank < visibleAhead) return 1f;
        if (rank < visibleAhead + fadeTail)
            return 1f - (rank - visibleAhead + 1f) / (fadeTail + 1f);
        return 0f;
    }

    private int NearestIndex(List<NavArrow> arrows)
    {
        int best = 0;
        float bestD = float.MaxValue;
        for (int i = 0; i < arrows.Count; i++)
        {
            if (arrows[i] == null) continue;
            float d = (arrows[i].transform.position - _player.position).sqrMagnitude;
            // Compares squared distances to avoid square roots; null entries are skipped, and if
            // every entry is null the result stays 0.
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    private void SwitchLeg(int leg)
    {
        // On the first call the sentinel key has no leg, so nothing is hidden.
        if (_legs.TryGetValue(_activeLeg, out var old))
            foreach (var a in old)
                if (a != null) a.gameObject.SetActive(false);

        // Falling back to an earlier leg gets full guidance for a while.
        bool fell = _activeLeg != int.MinValue && leg < _activeLeg;
        _activeLeg = leg;
        if (fell) Reveal();

        if (_legs.TryGetValue(_activeLeg, out var arrows))
            foreach (var a in arrows)
                if (a != null) a.gameObject.SetActive(true);
    }

    private bool ResolvePlayer()
    {
        // The player is cached once found; until then Update returns early every frame.
        if (_player != null) return true;
        if (PlayerController.Local != null) { _player = PlayerController.Local.transform; return true; }
        var go = GameObject.FindGameObjectWithTag(playerTag);
        if (go != null) { _player = go.transform; return true; }
        return false;
    }

    [ContextMenu("Auto-assign legs and order")]
    public void AutoAssign()
    {
        var chain = ResolveChainPositions();
        if (chain == null || chain.Length < 2)
        {
            Debug.LogWarning("[NavArrows] could not resolve a beacon chain.");
            return;
        }

        var all = arrowRoot != null ? arrowRoot.GetComponentsInChildren<NavArrow>(true)
                                    : FindObjectsByType<NavArrow>(FindObjectsInactive.Include,
                                                                  FindObjectsSortMode.None);

        var along = new Dictionary<NavArrow, float>();

        // Each arrow is assigned to the segment it is closest to.
        foreach (var a in all)
        {
            if (a == null) continue;

            int best = -1;
            float bestD = float.MaxValue;
            float bestT = 0f;

            for (int s = 0; s < chain.Length - 1; s++)
            {
                var A = chain[s];
                var B = chain[s + 1];
                var seg = B - A;
                float len2 = seg.sqrMagnitude;
                // Projects the arrow onto the segment and clamps to it. For A=(0,0,0), B=(10,0,0)
                // and an arrow at (4,3,0), t is 0.4 and the distance is 3; a near-zero segment
                // uses A.
                float t = len2 > 0.0001f
                    ? Mathf.Clamp01(Vector3.Dot(a.transform.position - A, seg) / len2)
                    : 0f;
                float d = Vector3.Distance(a.transform.position, A + seg * t);
                if (d < bestD) { bestD = d; best = s; bestT = t; }
            }

            if (best >= 0)
            {
                // Segment s runs from chain[s] to chain[s+1], so the arrow's leg is the index of
                // the beacon it leads to.
                a.targetBeaconIndex = best + 1;
                along[a] = bestT;
            }
        }

        foreach (var leg in GroupByLeg(all))
        {
            // Within a leg, arrows are ordered by how far along the segment they project and
            // renumbered 0, 1, 2 and so on.
            leg.Sort((x, y) => along[x].CompareTo(along[y]));
            for (int i = 0; i < leg.Count; i++) leg[i].order = i;
        }

        // Rebuild must run before AimAtNext, because it sets the nextArrow links the arrows aim
        // along.
        Rebuild();

        foreach (var a in all) if (a != null) a.AimAtNext();

        MarkPersistent(all);

        Debug.Log($"[NavArrows] assigned {all.Length} arrows across {_legs.Count} legs, "
                  + $"{_landing.Count} landing rings.");
    }

    [ContextMenu("Relink and re-aim")]
    public void RelinkAndAim()
    {
        // Keeps the existing leg and order values and only recomputes links, hard jumps and aim.
        Rebuild();
        var all = new List<NavArrow>();
        foreach (var kv in _legs)
            foreach (var a in kv.Value)
                if (a != null) { a.AimAtNext(); all.Add(a); }
        MarkPersistent(all.ToArray());
    }

    // Intentionally empty at runtime.
    private static void MarkPersistent(NavArrow[] arrows) { }

    /// <summary>
    /// Prefers the navigator's own beacon chain. Otherwise reads the child beacons, ordered
    /// by the number in their names.
    /// </summary>
    private Vector3[] ResolveChainPositions()
    {
        var nav = GetComponent<BeaconNavigator>();
        // The navigator chain is used only if it yields at least two non-null beacons; otherwise
        // child NavBeacons are read.
        if (nav != null && nav.chain != null && nav.chain.Length > 1)
        {
            var pts = new List<Vector3>();
            foreach (var b in nav.chain) if (b != null) pts.Add(b.transform.position);
            if (pts.Count > 1) return pts.ToArray();
        }

        var found = new List<NavBeacon>(GetComponentsInChildren<NavBeacon>(true));
        found.Sort((x, y) => KeyOf(y.name).CompareTo(KeyOf(x.name)));
        var chain = new List<Vector3>();
        foreach (var b in found) chain.Add(b.transform.position);
        return chain.ToArray();
    }

    /// <summary>Pulls a sequence number out of a name so the chain can be read in order.</summary>
    private static int KeyOf(string n)
    {
        // Reads the integer inside the last pair of parentheses, so "Beacon (3)" gives 3; a name
        // without one, or with a non-number inside, gives -1.
        int open = n.LastIndexOf('(');
        int close = n.LastIndexOf(')');
        if (open >= 0 && close > open
            && int.TryParse(n.Substring(open + 1, close - open - 1), out int v)) return v;
        return -1;
    }

    private List<List<NavArrow>> GroupByLeg(NavArrow[] all)
    {
        // Same grouping as Rebuild but without sorting or linking, and it leaves the _legs field
        // untouched.
        var dict = new Dictionary<int, List<NavArrow>>();
        foreach (var a in all)
        {
            if (a == null || a.targetBeaconIndex < 0) continue;
            if (!dict.TryGetValue(a.targetBeaconIndex, out var l)) { l = new List<NavArrow>(); dict[a.targetBeaconIndex] = l; }
            l.Add(a);
        }
        return new List<List<NavArrow>>(dict.Values);
    }
}

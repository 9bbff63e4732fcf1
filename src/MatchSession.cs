using Mirror;
using UnityEngine;

/// <summary>
/// Everything worth saying about a single climb: its clock, falls, coins,
/// checkpoints, risk and outcome. One set per match, reset by Begin.
/// </summary>
public static class MatchSession
{
    // The risk badge's bands: above 50% RISKY, above 75% DANGER.
    public const int RiskWarnAbove = 50;
    /// <summary>
    /// Both bands are strict: 75% exactly still reads RISKY, not DANGER.
    /// </summary>
    public const int RiskHighAbove = 75;

    // The clock runs from StartClock and freezes at Finish.

    static BeaconCheckpoints _checkpoints;
    static BeaconNavigator _navigator;
    static VPlatformGoal _goal;
    static float _clockStartedAt;
    static float _stoppedAt;
    /// <summary>
    /// Metres to feet for the altitude readout.
    /// </summary>
    const float FeetPerMetre = 3.28084f;

    public static bool ClockRunning { get; private set; }

    // Seconds since StartClock while running, else the time frozen at Finish.
    public static float Elapsed => ClockRunning
        ? UnityEngine.Time.time - _clockStartedAt
        : _stoppedAt;

    public static int Falls { get; private set; }
    public static int CoinsOnRoute { get; private set; }

    // The coins collected this match.
    public static int CoinsCollected => CoinTracker.Count;

    // The wallet as the reward card shows it: the stored coins plus this
    // match's coins and objective bonus until the match's coins have been
    // reported, after which the wallet already holds them.
    public static int CoinsBalance =>
        Wallet.Coins + (MatchCoinsService.Reported ? 0 : CoinsCollected + MatchObjectives.BonusEarned);

    // Checkpoints lit so far; 0 when the scene has none.
    public static int CheckpointsReached =>
        _checkpoints != null ? _checkpoints.CheckpointIndex + 1 : 0;

    // The whole ladder this map places. 0 before BeaconNavigator has gathered
    // the chain, so the card paints its fallback till then.
    public static int CheckpointCount =>
        _navigator != null && _navigator.chain != null ? _navigator.chain.Length : 0;

    // The local climber right now — null between matches, which is why the
    // readouts below fall back to bare values instead of throwing.
    public static PlayerController Player
    {
        get
        {
            GameManager game = GameManager.Instance;
            return game != null ? game.MyPlayer : null;
        }
    }

    // The climber's height in feet; the scene is measured in metres.
    public static float AltitudeFeet =>
        Player != null ? Player.transform.position.y * FeetPerMetre : 0f;

    public static float HeightFraction
    {
        get
        {
            GameManager game = GameManager.Instance;
            PlayerController player = Player;
            // A zero or inverted height range would divide by zero or invert, so it yields 0.
            if (game == null || player == null || game.maximumHeight <= game.minimumHeight) return 0f;
            return Mathf.Clamp01(
                (player.transform.position.y - game.minimumHeight) / (game.maximumHeight - game.minimumHeight));
        }
    }

    // How far up the current leg the climber stands, 0..1 — from the last lit
    // beacon to the next one, or to the goal past the top. 0 when there is no
    // climber or no leg.
    public static float Risk01
    {
        get
        {
            PlayerController player = Player;
            if (player == null || !TryGetLeg(out Vector3 legFrom, out Vector3 legTo)) return 0f;
            // The 40-unit floor keeps short legFrom from reading as high risk: 10 up a 20-high leg
            // reads 25%, not 50%.
            float span = Mathf.Max(legTo.y - legFrom.y, 40f);   // a minimum span
            return Mathf.Clamp01((player.transform.position.y - legFrom.y) / span);
        }
    }

    // The badge's whole-percent value.
    public static int RiskPercent => Mathf.RoundToInt(Risk01 * 100f);

    // True only above RiskHighAbove. Display only — never gates anything.
    public static bool Danger => RiskPercent > RiskHighAbove;

    // Over is not Won: the first team to the goal ends the match for everyone,
    // and the other team sees a loss.
    public static bool IsOver { get; private set; }

    // -1 until the match has been decided.
    public static int WinningTeam { get; private set; } = -1;

    // The local team — the matchmaking assignment in an online room, else 0.
    public static int LocalTeam
    {
        get
        {
            NetworkManager manager = NetworkManager.singleton;
            MatchAssignment assignment = manager != null
                ? manager.GetComponent<MatchmakingService>()?.Assignment
                : null;
            return assignment != null ? assignment.team : 0;
        }
    }

    /// <summary>
    /// A match not yet decided, or decided with WinningTeam -1, never counts as won.
    /// </summary>
    public static bool Won => IsOver && WinningTeam >= 0 && WinningTeam == LocalTeam;

    // Lives left this run; reset to 3 by Begin.
    public static int Lives { get; set; } = 3;

    // Clear the per-run state on Play Mode entry.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay() => Clear();

    // Resets the run and hooks the scene's objects; call once the match
    // scene's objects exist.
    public static void Begin(MatchObjectiveSet objectives = null)
    {
        // Clear unhooks the previous scene's checkpoints first, so a stale Respawned never adds
        // falls.
        Clear();
        CoinTracker.Reset();
        MatchCoinsService.Reset();
        MatchObjectives.Begin(objectives);

        // The full pool of coins the map scatters, counted once, here.
        CoinsOnRoute = Object.FindObjectsByType<MapCoin>(FindObjectsInactive.Include).Length;

        _navigator = Object.FindAnyObjectByType<BeaconNavigator>();
        _goal = Object.FindAnyObjectByType<VPlatformGoal>();

        _checkpoints = Object.FindAnyObjectByType<BeaconCheckpoints>();
        // Only one subscription per Begin, since Clear and End both remove it.
        if (_checkpoints != null) _checkpoints.Respawned += HandleRespawned;
    }

    // Starts once per match; a finished match never restarts it.
    public static void StartClock()
    {
        // A second call would restart the clock and lose the running time.
        if (ClockRunning || IsOver) return;
        ClockRunning = true;
        _clockStartedAt = UnityEngine.Time.time;
    }

    public static void Finish(int winningTeam)
    {
        // Only the first finish counts; a later one cannot flip the winner or bank twice.
        if (IsOver) return;
        // Capture Elapsed before ClockRunning goes false, or it would read the old frozen value.
        if (ClockRunning) _stoppedAt = Elapsed;

        ClockRunning = false;
        IsOver = true;
        WinningTeam = winningTeam;

        // The objectives are evaluated once at the finish.
        MatchObjectives.Refresh();

        // The match's coins go to the backend from the same instant.
        MatchCoinsService.BankAsync();
    }

    // However the player leaves the match.
    public static void End()
    {
        MatchObjectives.Refresh();   // a mid-match exit still records what stood
        Unhook();                    // late respawns cannot read into a dead scene
        MatchCoinsService.BankAsync();  // mid-match exits bank what was collected
    }

    // The two points the climber's height is measured between — the last lit
    // beacon and the next one, or the goal above the top of the ladder.
    static bool TryGetLeg(out Vector3 from, out Vector3 to)
    {
        from = to = Vector3.zero;
        NavBeacon[] chain = _navigator != null ? _navigator.chain : null;
        int index = _checkpoints != null ? _checkpoints.CheckpointIndex : -1;
        // No lit beacon (index -1) or a missing beacon means no leg, so Risk01 is 0.
        if (chain == null || index < 0 || index >= chain.Length || chain[index] == null) return false;
        from = chain[index].transform.position;
        if (index + 1 < chain.Length && chain[index + 1] != null)
        {
            to = chain[index + 1].transform.position;
            return true;
        }
        if (_goal == null) return false;
        to = _goal.transform.position;
        return true;
    }

    static void Clear()
    {
        Unhook();
        ClockRunning = false;
        _clockStartedAt = 0f;
        _stoppedAt = 0f;
        Falls = 0;
        CoinsOnRoute = 0;
        IsOver = false;
        WinningTeam = -1;
        Lives = 3;
    }

    static void Unhook()
    {
        if (_checkpoints != null) _checkpoints.Respawned -= HandleRespawned;
        _checkpoints = null;
        _navigator = null;
        _goal = null;
    }

    // Every respawn counts as a fall, checkpoint or not.
    static void HandleRespawned(int checkpoint)
    {
        // The checkpoint index is not used; falls before any checkpoint count too.
        Falls++;
    }
}

using Mirror;
using System;
using UnityEngine;

/// <summary>
/// Scene-level match state: holds the solo player and height range, and ends the match once per
/// scene load.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    [SerializeField]
    private PlayerController localPlayer;

    /// <summary>
    /// Solo uses the scene's serialized player; every online mode uses Mirror's local player
    /// instead.
    /// </summary>
    public PlayerController MyPlayer
    {
        get
        {
            if (GlobalScript.CurrentGameMode != GameMode.Solo)
            {
                return PlayerController.Local;
            }
            return localPlayer;
        }
    }
    public float minimumHeight;
    public float maximumHeight;
    /// <summary>
    /// Read every FixedUpdate by HeightUI, so MyPlayer must resolve once the scene is running.
    /// </summary>
    public float CurrentHeight => MyPlayer.transform.position.y;

    /// <summary>Fired once the match has a winner, with the winning team.</summary>
    public static event Action<int> OnMatchWon;

    /// <summary>True once <see cref="RaiseMatchWon"/> has fired for this match.</summary>
    public static bool MatchOver { get; private set; }

    /// <summary>
    /// The team that won the latest match. Meaningless until <see cref="RaiseMatchWon"/> has fired this match.
    /// </summary>
    public static int WinningTeam { get; private set; } = -1;

    /// <summary>
    /// Call when this client's player reaches the goal. Online, the report goes to the
    /// <see cref="MatchGoalArbiter"/>; solo has no arbiter, so the local client decides there.
    /// </summary>
    public static void ReportLocalPlayerReachedGoal()
    {
        // A second report after the match is decided is ignored, so a late arrival cannot change
        // the winner.
        if (MatchOver) return;
        if (GlobalScript.CurrentGameMode == GameMode.Solo)
        {
            // Solo always reports team 0 as the winner.
            RaiseMatchWon(0);
            return;
        }
        if (MatchGoalArbiter.Instance != null)
        {
            MatchGoalArbiter.Instance.CmdReportGoal();
            return;
        }
        Debug.LogError(
            "GameManager: reached the goal but no MatchGoalArbiter is in the scene, so the match cannot be " +
            "ended. Add one to Map_2.");
    }

    /// <summary>
    /// Ends the match once: records the winning team and raises <see cref="OnMatchWon"/>.
    /// </summary>
    public static void RaiseMatchWon(int winningTeam)
    {
        // Guards against double firing: listeners see OnMatchWon at most once per match.
        if (MatchOver) return;
        MatchOver = true;
        WinningTeam = winningTeam;
        Debug.Log($"GameManager: match won by team {winningTeam}.");
        OnMatchWon?.Invoke(winningTeam);
    }

    /// <summary>
    /// MatchOver and WinningTeam are static and outlive the scene, so each new match scene must
    /// reset them here or the next match would start already over.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        MatchOver = false;
        WinningTeam = -1;
    }

    private void Start()
    {
        // The serialized player only exists for solo; online it is hidden so it does not race
        // alongside networked players.
        localPlayer.gameObject.SetActive(GlobalScript.CurrentGameMode == GameMode.Solo);
    }
}

using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// The match result view: either the win or the loss panel, and how many coins the
/// player earned.
/// </summary>
public class MatchEndScreen : MonoBehaviour
{
    [Header("Result")]
    [Tooltip("Shown when this player (or their team) won.")]
    [SerializeField]
    private GameObject matchWin;

    [Tooltip("Shown when they did not.")]
    [SerializeField]
    private GameObject matchLoss;

    [Header("Coins")]
    [Tooltip("Running total of coins picked up this match. Updates during play, not only at the end.")]
    [SerializeField]
    private TMP_Text coinsText;

    [Tooltip("Format for the coin counter. {0} is the count.")]
    [SerializeField]
    private string coinsFormat = "{0}";

    private void Awake()
    {
        // A fresh scene starts at zero whether or not the additive unload ran first.
        CoinTracker.Reset();
        MatchCoinsService.Reset();
    }

    private void OnEnable()
    {
        GameManager.OnMatchWon += HandleMatchWon;
        CoinTracker.Changed += RenderCoins;

        if (matchWin != null)
        {
            matchWin.SetActive(false);
        }

        if (matchLoss != null)
        {
            matchLoss.SetActive(false);
        }

        // Shows the current total immediately instead of waiting for the next Changed event.
        RenderCoins(CoinTracker.Count);

        // OnMatchWon is a STATIC event with no replay, so a result screen enabled
        // after the match has ended never hears it. GameManager keeps the outcome
        // precisely so this can happen.
        if (GameManager.MatchOver)
        {
            // Replays the stored outcome, so it is also banked a second time if the event already
            // fired here.
            HandleMatchWon(GameManager.WinningTeam);
        }
    }

    private void OnDisable()
    {
        GameManager.OnMatchWon -= HandleMatchWon;
        CoinTracker.Changed -= RenderCoins;
    }

    private void OnDestroy()
    {
        // Banks again on teardown; with earlier calls from the result or a pause, this can run
        // more than once per match.
        MatchCoinsService.BankAsync();
    }

    private void OnApplicationPause(bool paused)
    {
        // Mobile players may not return to the app usefully; send now.
        if (paused)
        {
            MatchCoinsService.BankAsync();
        }
    }

    private void RenderCoins(int count)
    {
        if (coinsText != null)
        {
            coinsText.text = string.Format(coinsFormat, count);
        }
    }

    /// <summary>
    /// Show this player's own result rather than just whichever team won.
    ///
    /// Compared against the assignment's team.
    /// </summary>
    private void HandleMatchWon(int winningTeam)
    {
        // A negative winning team is treated as a loss for everyone; with no assignment, the local
        // team counts as 0.
        bool localWon = winningTeam >= 0 && winningTeam == LocalTeam();

        if (matchWin != null)
        {
            matchWin.SetActive(localWon);
        }

        if (matchLoss != null)
        {
            matchLoss.SetActive(!localWon);
        }

        // Banked immediately rather than waiting for OnDestroy, which on a mobile
        // client can be late or never.
        MatchCoinsService.BankAsync();
    }

    private static int LocalTeam()
    {
        NetworkManager manager = NetworkManager.singleton;
        MatchAssignment assignment = manager != null
            ? manager.GetComponent<MatchmakingService>()?.Assignment
            : null;

        // With no assignment the player is treated as team 0.
        return assignment == null ? 0 : assignment.team;
    }
}

/*
 * Runs the matchmaking lobby screen. On enable it subscribes to the static events of
 * MatchmakingService and shows one player slot and a searching status. It then checks the mode's
 * entry fee and queues only if allowed. OnDisable removes the same handlers, so a closed lobby
 * stops reacting. Closing, whether by a lobby-closed event or by quitting without a matchmaker,
 * disables the object and so triggers that cleanup.
 */
using TMPro;
using UnityEngine;
using Mirror;
using System.Threading.Tasks;

public class LobbyManager : MonoBehaviour
{
    [Header("Player slots")]
    public GameObject player1;
    public GameObject player2;

    [Header("UI")]
    public TextMeshProUGUI statusText;

    [Tooltip("Optional: shows this mode's entry fee while queueing.")]
    public TextMeshProUGUI entryFeeText;

    [Header("Mode")]
    [SerializeField] private GameMode mode = GameMode.OneVsOne;

    private void OnEnable()
    {
        MatchmakingService.OnStatus       += HandleStatus;
        MatchmakingService.OnPlayerCount  += HandlePlayerCount;
        MatchmakingService.OnLobbyClosed  += HandleClosed;
        // Errors reuse the status handler, so they replace the status line.
        MatchmakingService.OnError        += HandleStatus;

        HandlePlayerCount(1);
        HandleStatus("Searching for a " + mode.DisplayName() + " match...");

        if (entryFeeText != null) entryFeeText.text = string.Empty;

        // This is not awaited, so OnEnable returns before the fee check finishes.
        BeginQueueAsync();
    }

    private async Task BeginQueueAsync()
    {
        var check = await MatchFees.CheckAsync(mode);
        // The lobby may have been closed or destroyed during the fee check, and then queueing is
        // skipped.
        if (this == null || !isActiveAndEnabled) return;

        if (entryFeeText != null)
            entryFeeText.text = check.Fee > 0 ? $"Entry costs {check.Fee:N0} coins" : string.Empty;

        if (!check.CanQueue)
        {
            HandleStatus(check.Message);
            return;
        }

        var matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Queue(mode);
        else HandleStatus("Matchmaking is unavailable (network rig missing).");
    }

    private void OnDisable()
    {
        MatchmakingService.OnStatus       -= HandleStatus;
        MatchmakingService.OnPlayerCount  -= HandlePlayerCount;
        MatchmakingService.OnLobbyClosed  -= HandleClosed;
        MatchmakingService.OnError        -= HandleStatus;
    }

    /// <summary>Wired to the Quit button on the lobby screen.</summary>
    public void QuitButton()
    {
        var matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Cancel();
        else gameObject.SetActive(false);
    }

    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;

    // ---------- UI handlers ----------
    private void HandleStatus(string s)
    {
        if (statusText != null) statusText.text = s;
    }

    private void HandlePlayerCount(int n)
    {
        // For example, n=1 shows only the first slot, and n=0 hides both.
        if (player1 != null) player1.SetActive(n >= 1);
        if (player2 != null) player2.SetActive(n >= 2);
    }

    private void HandleClosed()
    {
        gameObject.SetActive(false);
    }
}

/*
 * Routes every way out of a match through one guarded path. Leave banks coins, shuts down any
 * Mirror session and loads the home scene. Requeue reloads the current scene offline, or, when
 * online, stores the mode and leaves. InProgress blocks a second exit until the active scene
 * changes. TakePendingRequeue reads the stored mode once and clears it.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Leaving a match. One path for the pause menu, the result panel and the leave popup, so every exit
/// behaves the same and a second exit cannot start while one is in progress.
/// </summary>
public static class MatchExit
{
    public static bool InProgress { get; private set; }

    /// <summary>
    /// SubsystemRegistration runs when play starts, resetting static state that can survive between
    /// play sessions. Removing the handler before adding it keeps a single subscription.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearOnPlay()
    {
        InProgress = false;
        _pendingRequeue = null;
        SceneManager.activeSceneChanged -= HandleSceneChanged;
        SceneManager.activeSceneChanged += HandleSceneChanged;
    }

    private static void HandleSceneChanged(Scene previous, Scene incoming)
    {
        // Any change of active scene ends the exit in progress.
        InProgress = false;
    }

    public static void Leave(string homeSceneName = HomeScene)
    {
        if (InProgress) return;
        InProgress = true;

        // Banked before the scene changes.
        MatchCoinsService.BankAsync();

        if (GlobalScript.CurrentGameMode != GameMode.Solo)
        {
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null)
            {
                MatchmakingService matchmaking = manager.GetComponent<MatchmakingService>();
                if (matchmaking != null)
                {
                    // The matchmaking service takes the player home itself.
                    matchmaking.QuitToHome();
                    // InProgress stays set here until the matchmaking service's scene change
                    // clears it.
                    return;
                }
                else if (NetworkServer.active && NetworkClient.isConnected) manager.StopHost();
                else if (NetworkClient.isConnected || NetworkClient.active) manager.StopClient();
                else if (NetworkServer.active) manager.StopServer();
            }
        }

        LoadingOverlay.Instance?.LoadScene(homeSceneName, LoadingOverlay.Reason.ReturnHome);
    }

    public static void Requeue()
    {
        if (InProgress) return;

        GameMode mode = GlobalScript.CurrentGameMode;
        if (!mode.IsOnline())
        {
            InProgress = true;
            MatchCoinsService.BankAsync();
            string scene = SceneManager.GetActiveScene().name;
            LoadingOverlay.Instance?.LoadScene(scene, LoadingOverlay.Reason.Solo);
            return;
        }

        // Stored before leaving so the mode survives the trip home.
        _pendingRequeue = mode;
        Leave(HomeScene);
    }

    public static bool TakePendingRequeue(out GameMode mode)
    {
        // Solo is returned when nothing is pending, and reading always clears the value.
        mode = _pendingRequeue ?? GameMode.Solo;
        bool had = _pendingRequeue.HasValue;
        _pendingRequeue = null;
        return had;
    }

    public const string HomeScene = "Home";
    private static GameMode? _pendingRequeue;
}

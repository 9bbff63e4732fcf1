using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Stubbed: no voice SDK is linked into this build. Every call resolves immediately and voice stays unavailable.
/// </summary>
public class VoiceChatService : MonoBehaviour
{
    public static VoiceChatService Instance { get; private set; }

    /// <summary>Raised whenever the channel, its scope, or the mute flag changes.</summary>
    public static event Action StateChanged;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// Starts muted, and nothing shown here changes it.
    /// </summary>
    public bool IsMuted { get; private set; } = true;
    public bool IsAvailable { get; private set; }

    string _channelName;
    string _matchId;
    int    _team;
    bool   _teamScope;

    public string ChannelName => _channelName;

    /// <summary>Create the singleton up front so the menus can show voice state without any UI of their own.</summary>
    public static void EnsureExists()
    {
        if (Instance != null) return;
        var host = new GameObject(nameof(VoiceChatService));
        DontDestroyOnLoad(host);
        host.AddComponent<VoiceChatService>();
    }

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    static void RaiseStateChanged() => StateChanged?.Invoke();

    /// <summary>Stubbed: resolves immediately.</summary>
    public Task JoinForMatchAsync(string matchId, int team) => Task.CompletedTask;

    /// <summary>Stubbed.</summary>
    public Task LeaveAsync() => Task.CompletedTask;

    /// <summary>Stubbed: resolves immediately.</summary>
    public Task SetScopeAsync(bool teamOnly) => Task.CompletedTask;

    public void SetMuted(bool muted) { }

    public void ToggleMute() { }

    /// <summary>Channel name per (match, team). <paramref name="matchId"/> is the Nakama match_id.</summary>
    public static string ChannelFor(string matchId, int team) => $"jd-{matchId}-t{team}";

    /// <summary>Channel name for everyone in the match, both teams.</summary>
    public static string ChannelFor(string matchId) => $"jd-{matchId}";
}

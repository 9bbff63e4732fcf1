using System;
using System.Threading.Tasks;
using Unity.Services.Vivox;
using UnityEngine;

/// <summary>
/// Voice chat for the current match over Vivox: one channel for the whole match, or the team's own when scoped to the
/// team. A failed Vivox login leaves voice unavailable and never blocks the match.
/// </summary>
public class VoiceChatService : MonoBehaviour
{
    public static VoiceChatService Instance { get; private set; }

    /// <summary>Raised whenever the channel, its scope, or the mute flag changes.</summary>
    public static event Action StateChanged;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// Starts muted: the microphone goes live only when the player unmutes.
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

    /// <summary>Logs in to Vivox if needed and joins the match's channel (the team's when scoped to the team), muted.</summary>
    public async Task JoinForMatchAsync(string matchId, int team)
    {
        _matchId = matchId;
        _team    = team;
        if (!await EnsureLoggedInAsync()) return;
        SetMuted(true);
        await SwitchToAsync(CurrentChannel());
    }

    /// <summary>Leaves the match's channel; the Vivox login stays for the next match.</summary>
    public async Task LeaveAsync()
    {
        _matchId = null;
        await SwitchToAsync(null);
    }

    /// <summary>Moves to the team's channel or the whole match's; outside a match only the choice is kept.</summary>
    public async Task SetScopeAsync(bool teamOnly)
    {
        _teamScope = teamOnly;
        if (IsAvailable && _matchId != null) await SwitchToAsync(CurrentChannel());
        else RaiseStateChanged();
    }

    public void SetMuted(bool muted)
    {
        if (!IsAvailable) return;
        if (muted) VivoxService.Instance.MuteInputDevice();
        else VivoxService.Instance.UnmuteInputDevice();
        IsMuted = VivoxService.Instance.IsInputDeviceMuted;
        RaiseStateChanged();
    }

    public void ToggleMute() => SetMuted(!IsMuted);

    string CurrentChannel() => _teamScope ? ChannelFor(_matchId, _team) : ChannelFor(_matchId);

    async Task<bool> EnsureLoggedInAsync()
    {
        if (IsAvailable) return true;
        try
        {
            await VivoxService.Instance.InitializeAsync();
            if (!VivoxService.Instance.IsLoggedIn) await VivoxService.Instance.LoginAsync();
            IsAvailable = true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Voice: Vivox is unavailable - {e.Message}");
        }
        RaiseStateChanged();
        return IsAvailable;
    }

    /// <summary>Leaves the channel it is in and joins <paramref name="channel"/> (none when null).</summary>
    async Task SwitchToAsync(string channel)
    {
        if (channel == _channelName) return;
        try
        {
            if (_channelName != null)
            {
                var left = _channelName;
                _channelName = null;
                IsConnected  = false;
                await VivoxService.Instance.LeaveChannelAsync(left);
            }
            if (channel != null)
            {
                await VivoxService.Instance.JoinGroupChannelAsync(channel, ChatCapability.AudioOnly);
                _channelName = channel;
                IsConnected  = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Voice: could not switch to {channel ?? "no channel"} - {e.Message}");
        }
        RaiseStateChanged();
    }

    /// <summary>Channel name per (match, team). <paramref name="matchId"/> is the Nakama match_id.</summary>
    public static string ChannelFor(string matchId, int team) => $"jd-{matchId}-t{team}";

    /// <summary>Channel name for everyone in the match, both teams.</summary>
    public static string ChannelFor(string matchId) => $"jd-{matchId}";
}

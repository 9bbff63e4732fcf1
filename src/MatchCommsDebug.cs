/*
 * Keeps a running record of in-match text and voice chat and prints it to the Unity log on demand.
 * While enabled it listens for chat messages, match-ready and voice-state events, counting what
 * arrives and caching the latest message and voice state. Function keys polled each frame send
 * numbered test messages to everyone or to the team, toggle the mic, or print a status report. The
 * report takes the match assignment from the cached OnMatchReady event or, failing that, from the
 * MatchmakingService in the scene, then lists network, chat and voice state side by side.
 */
using System;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reports the state of text and voice chat, for checking comms ACROSS MACHINES.
/// Place it in both builds: the point is to confirm a message sent in one window
/// arrives in the other.
///
/// <para>
/// It logs because voice can fail silently, so relying on hearing the other player
/// is a poor way to troubleshoot.
/// </para>
/// </summary>
public class MatchCommsDebug : MonoBehaviour
{
    /// <summary>
    /// These are KeyCode values but are read through the Input System by name in Pressed, so a
    /// KeyCode whose name has no matching Key never registers as pressed.
    /// </summary>
    [Header("Keys")]
    [SerializeField]
    private KeyCode sendAllKey = KeyCode.F9;

    [SerializeField]
    private KeyCode sendTeamKey = KeyCode.F10;

    [SerializeField]
    private KeyCode toggleMuteKey = KeyCode.F11;

    [SerializeField]
    private KeyCode statusKey = KeyCode.F12;

    [Header("Options")]
    [Tooltip("Draw a compact overlay. Needed when testing from a standalone build, "
        + "where the Unity console is not visible.")]
    [SerializeField]
    private bool drawOverlay = true;

    [Tooltip("Text sent by the chat keys. A counter is appended so repeated sends "
        + "are distinguishable from one message echoing twice.")]
    [SerializeField]
    private string testMessage = "comms test";

    // The latest match assignment, from OnMatchReady or read back from MatchmakingService.
    private MatchAssignment _assignment;

    /// <summary>
    /// Counts successful sends only; it also numbers the next test line, so a refused send leaves
    /// the number unchanged and the retry reuses it.
    /// </summary>
    private int _sent;
    private int _received;
    /// <summary>
    /// Starts as a placeholder so the report has something to print before any message arrives.
    /// </summary>
    private string _lastReceived = "(none)";
    private string _lastVoiceState = "(no event yet)";

    /// <summary>
    /// Each subscription here is removed in OnDisable, so a disabled or destroyed object stops
    /// receiving these static events.
    /// </summary>
    private void OnEnable()
    {
        MatchChat.OnMessage += HandleMessage;
        MatchmakingService.OnMatchReady += HandleMatchReady;
        VoiceChatService.StateChanged += HandleVoiceStateChanged;
    }

    private void OnDisable()
    {
        MatchChat.OnMessage -= HandleMessage;
        MatchmakingService.OnMatchReady -= HandleMatchReady;
        VoiceChatService.StateChanged -= HandleVoiceStateChanged;
    }

    /// <summary>
    /// Runs after OnEnable has subscribed, so the first report reflects the scene as loaded.
    /// </summary>
    private void Start()
    {
        // Log what was reachable at scene load.
        LogStatus();
    }

    private void Update()
    {
        // Each key is checked independently, so two keys pressed in the same frame both act, in
        // this order.
        if (Pressed(sendAllKey)) SendTest(false);
        if (Pressed(sendTeamKey)) SendTest(true);
        if (Pressed(toggleMuteKey)) ToggleMute();
        if (Pressed(statusKey)) LogStatus();
    }

    /// <summary>The key's press this frame, read through the Input System (the legacy Input class is off).</summary>
    private static bool Pressed(KeyCode code) =>
        Keyboard.current != null && Enum.TryParse(code.ToString(), out Key key) && Keyboard.current[key].wasPressedThisFrame;

    private void HandleMatchReady(MatchAssignment assignment)
    {
        // Replaced on every match-ready event, so the report follows the latest match;
        // EnsureAssignment never overwrites a value set here.
        _assignment = assignment;
    }

    /// <summary>
    /// Catch a match joined before this object was live.
    ///
    /// <c>OnMatchReady</c> can have fired before the scene loaded, so read back the
    /// assignment sitting on MatchmakingService instead.
    /// </summary>
    private void EnsureAssignment()
    {
        if (_assignment != null)
        {
            return;
        }

        // Includes inactive objects, so a service on a disabled GameObject is still found.
        MatchmakingService matchmaking = FindFirstObjectByType<MatchmakingService>(FindObjectsInactive.Include);
        if (matchmaking == null)
        {
            return;
        }

        MatchAssignment assignment = matchmaking.Assignment;
        // Only a valid assignment is cached; otherwise _assignment stays null and the next report
        // tries again.
        if (assignment != null && assignment.IsValid)
        {
            _assignment = assignment;
        }
    }

    // --- Events ---

    private void HandleMessage(string senderUserId, string senderName, int team,
        int packedAvatar, string message, bool teamOnly)
    {
        _received++;

        // Prove the self-filter from logs rather than assuming it: if a client ever
        // received its own message, nothing else here would show it.
        string me = NakamaConnection.Instance != null ? NakamaConnection.Instance.UserId : null;
        // An empty sender id never counts as mine, even if the local id is also empty, because
        // that check runs first.
        string mine = !string.IsNullOrEmpty(senderUserId) && senderUserId == me
            ? " [MINE]"
            : "";

        // For example, a team-only "go" from another player named Blue on team 1 gives "Blue (team
        // 1) [TEAM]: go".
        _lastReceived = $"{senderName} (team {team}){(teamOnly ? " [TEAM]" : "")}{mine}: {message}";
        Debug.Log($"[Comms] RECV #{_received}  {_lastReceived}  avatar={packedAvatar}  from={senderUserId}");
    }

    private void HandleVoiceStateChanged()
    {
        VoiceChatService voice = VoiceChatService.Instance;
        _lastVoiceState = voice == null
            ? "instance gone"
            : $"available={voice.IsAvailable} connected={voice.IsConnected} muted={voice.IsMuted}";
        Debug.Log("[Comms] VOICE " + _lastVoiceState);
    }

    // --- Actions ---

    private void SendTest(bool teamOnly)
    {
        // With two sends done this builds "comms test #3"; the counter advances only after Send
        // succeeds.
        string line = $"{testMessage} #{_sent + 1}";
        if (MatchChat.Send(line, teamOnly))
        {
            _sent++;
            Debug.Log("[Comms] SENT " + (teamOnly ? "[TEAM] " : "") + line);
        }
        else
        {
            Debug.LogWarning("[Comms] SEND FAILED - " + WhySendFails());
        }
    }

    /// <summary>
    /// Checked in order, so the first unmet condition is the one reported; when both pass, the
    /// reason given is an empty message.
    /// </summary>
    private string WhySendFails()
    {
        if (MatchChat.Instance == null) 
            return "no MatchChat in this scene. It lives on the MatchGoalArbiter object in Map_2.";

        if (!NetworkClient.active) 
            return "not connected to a game server - solo play, or the match never started.";
        
        return "message was empty or whitespace.";
    }

    private void ToggleMute()
    {
        VoiceChatService voice = VoiceChatService.Instance;
        if (voice == null)
        {
            Debug.LogWarning("[Comms] no VoiceChatService. It is created on match assignment by MatchmakingService, so this means no match has been joined yet.");
            return;
        }

        voice.ToggleMute();
        // Reads IsMuted right after ToggleMute, so the log shows whatever state the service
        // reports at that moment.
        Debug.Log("[Comms] mic " + (voice.IsMuted ? "MUTED" : "LIVE"));
    }

    private void LogStatus()
    {
        Debug.Log(BuildReport());
    }

    // --- Report ---

    private string BuildReport()
    {
        // Runs first so every section below sees an assignment read back from MatchmakingService
        // when no event was caught.
        EnsureAssignment();
        VoiceChatService voice = VoiceChatService.Instance;

        // Initial capacity only; the builder grows if the report is longer.
        StringBuilder sb = new StringBuilder(512);
        sb.AppendLine("===== JD comms status =====");

        sb.AppendLine("[net]");
        sb.AppendLine($"  NetworkClient.active : {NetworkClient.active}");
        if (_assignment != null)
        {
            sb.AppendLine($"  assignment           : mode={_assignment.mode} team={_assignment.team} " +
                          $"slot={_assignment.slot} scene={_assignment.scene}");
            sb.AppendLine($"  game server          : {_assignment.host}:{_assignment.port}");
            sb.AppendLine($"  matchId              : {_assignment.matchId}");
        }
        else
        {
            sb.AppendLine("  assignment           : none yet (no match joined this session)");
        }

        sb.AppendLine("[chat]");
        sb.AppendLine($"  scene object         : {(MatchChat.Instance != null ? "PRESENT" : "MISSING")}");
        // Uses the same two conditions WhySendFails checks first, so a "no" is always followed by
        // one of its first two messages.
        sb.AppendLine($"  can send now         : {(MatchChat.Instance != null && NetworkClient.active ? "yes" : "no - " + WhySendFails())}");
        sb.AppendLine($"  sent / received      : {_sent} / {_received}");
        sb.AppendLine($"  last received        : {_lastReceived}");

        sb.AppendLine("[voice]");
        if (voice == null)
        {
            sb.AppendLine("  service              : absent - created on match assignment");
        }
        else
        {
            sb.AppendLine($"  available            : {voice.IsAvailable}" + (voice.IsAvailable ? "" : "   <- Vivox not enabled for this project in the UGS dashboard"));
            sb.AppendLine($"  connected            : {voice.IsConnected}");
            // The hint prints whichever key is configured, so it stays accurate if the key is
            // changed in the inspector.
            sb.AppendLine($"  muted                : {voice.IsMuted}" + (voice.IsMuted ? $"   <- press {toggleMuteKey} to go live" : ""));
            sb.AppendLine(string.IsNullOrEmpty(voice.ChannelName)
                ? "  channel              : none joined"
                : "  channel              : " + voice.ChannelName);

            if (_assignment != null)
            {
                // Shows both channel names the service derives for this match, for comparison with
                // the channel actually joined above.
                sb.AppendLine($"  match-wide would be  : {VoiceChatService.ChannelFor(_assignment.matchId)}   team: {VoiceChatService.ChannelFor(_assignment.matchId, _assignment.team)}");
            }
        }

        if (_assignment != null)
        {
            // The same HasTeammates check the chat panel uses to hide its scope toggles, applied
            // to the assignment's mode key.
            if (!_assignment.mode.FromModeKey().HasTeammates())
            {
                sb.AppendLine("  NOTE: " + _assignment.mode + " has no teammates, so the UI hides the scope "
                    + $"toggles. {sendTeamKey} still sends team-scoped - to nobody but you.");
            }
        }

        sb.AppendLine($"[keys] {sendAllKey}=send all  {sendTeamKey}=send team  "
            + $"{toggleMuteKey}=toggle mic  {statusKey}=this report");
        sb.Append("===========================");
        return sb.ToString();
    }
}

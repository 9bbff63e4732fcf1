/*
 * Holds the server and feature settings as an editable asset. NakamaConnection builds its client
 * once from host, port, serverKey and Scheme, attaches a Unity logger when verboseLogging is on,
 * and uses uniqueDeviceIdPerInstance to choose a per-client identity suffix.
 */
using UnityEngine;

/// <summary>
/// Server coordinates for the Nakama backend.
///
/// Deliberately a ScriptableObject asset rather than hardcoded constants: the host is a LAN
/// IP during development and a real domain once deployed, and changing it should never
/// require editing code.
/// </summary>
[CreateAssetMenu(fileName = "OnlineConfig", menuName = "JD/Online Config")]
public class OnlineConfig : ScriptableObject
{
    /// <summary>
    /// NakamaConnection creates its Client only while none exists, so changes to host, port,
    /// serverKey or useSsl after the first connect do not reach the live client.
    /// </summary>
    [Header("Nakama")]
    [Tooltip("Host or IP of the Nakama server. On a LAN this is the Docker host's LAN IP (e.g. 192.168.0.103) - NOT localhost, or phones can't reach it.")]
    public string host = "127.0.0.1";

    [Tooltip("Nakama client port. 7350 by default.")]
    public int port = 7350;

    [Tooltip("Matches NAKAMA_SERVER_KEY in server/.env. This is a public identifier, not a secret - it is safe to ship in the client.")]
    public string serverKey = "jd_dev_serverkey_change_me";

    [Tooltip("Enable for HTTPS/WSS. Must be on in production - device-ID auth over plaintext is trivially sniffable.")]
    public bool useSsl = false;

    [Header("Laravel")]
    [Tooltip("Base URL of the Laravel API, including the /api prefix. Same LAN-IP rule as host: phones cannot reach localhost.")]
    public string laravelBaseUrl = "http://127.0.0.1:8090/api";

    [Tooltip("Master switch for the Laravel account system. Off = legacy silent device auth, PlayerPrefs wallet, no login screen.")]
    public bool enableLaravel = true;

    /// <summary>
    /// When on, the suffix is the folder name after "/VP/" in the data path, used only if no
    /// command-line or environment suffix was found. It is appended to the device id and to the
    /// stored session keys.
    /// </summary>
    [Header("Development")]
    [Tooltip("Give every client on this machine its own Nakama account.\n\nTwo clients on one Mac (Editor + a build, or two Editors) share PlayerPrefs, so they authenticate into the SAME account - and a match then looks like one player who never shows up.\n\nLeave ON while testing locally. Turn OFF for release, or every launch creates a brand-new account.")]
    public bool uniqueDeviceIdPerInstance = false;

    [Header("Chat")]
    [Tooltip("In-match text chat over the Mirror connection.")]
    public bool enableTextChat = true;

    [Tooltip("Vivox voice chat. Kill-switch for unconfigured UGS projects and review builds - a failed Vivox login never blocks the match either way.")]
    public bool enableVoiceChat = true;

    [Header("Behaviour")]
    [Tooltip("Seconds to wait for the matchmaker before giving up and showing an error.")]
    public float matchmakingTimeoutSeconds = 120f;

    [Tooltip("Seconds to wait for MATCH_READY after the matchmaker pairs us.")]
    public float matchReadyTimeoutSeconds = 30f;

    [Tooltip("Seconds the Match Start screen stands between MATCH_READY and connecting to the game server. 0 connects at once. Every client holds for the same time, and the server's fill timeout only starts at the first connection, so this never eats into it - but keep it well under the ticket TTL (config.lua TICKET_TTL_SEC).")]
    public float matchIntroSeconds = 5f;

    /// <summary>
    /// Read only when the client is created; when off, the client keeps its own default logger.
    /// </summary>
    [Tooltip("Verbose Nakama logging in the Unity console.")]
    public bool verboseLogging = true;

    /// <summary>
    /// useSsl switches both the client's scheme and HttpBaseUrl together.
    /// </summary>
    public string Scheme => useSsl ? "https" : "http";

    public string HttpBaseUrl => $"{Scheme}://{host}:{port}";
}

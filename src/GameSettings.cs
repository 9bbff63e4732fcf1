/*
 * Keeps seven player preferences in static fields backed by PlayerPrefs. The first get or set of
 * any property runs Load. Load fills every field from its key, using these defaults: status,
 * stranger chat and invites on; voice blocking and FPS off; sensitivity 1; haptics High. It also
 * hooks Flush once to losing focus and to quitting. A setter writes its key and raises Changed
 * only when the value differs. The disk is written only through Flush.
 */
using System;
using UnityEngine;

/// <summary>
/// The player's game preferences, persisted under a "settings." prefs namespace in the same way
/// as <see cref="TELVOVIO.Audio.AudioSettings"/>: read on first use, cached, written on
/// <see cref="Flush"/>, and announced through <see cref="Changed"/> on every change.
/// </summary>
public static class GameSettings
{
    private const string KShowStatus = "settings.showStatus";
    private const string KChatFromStrangers = "settings.chatFromStrangers";
    private const string KMatchInvites = "settings.matchInvites";
    private const string KBlockVoiceChat = "settings.blockVoiceChat";
    private const string KShowFps = "settings.showFps";
    private const string KCameraSensitivity = "settings.cameraSensitivity";
    private const string KHapticIntensity = "settings.hapticIntensity";

    /// <summary>The sensitivity at which the camera turns at its inspector gains.</summary>
    private const float DefaultCameraSensitivity = 1f;

    private static bool _showStatus, _chatFromStrangers, _matchInvites, _blockVoiceChat, _showFps;
    private static float _cameraSensitivity;
    private static HapticIntensity _hapticIntensity;
    private static bool _loaded;
    private static bool _flushHooked;

    /// <summary>Fires whenever any setting changes.</summary>
    public static event Action Changed;

    private static void Load()
    {
        // The flag is set before the reads, so later calls return at once.
        if (_loaded) return;
        _loaded = true;
        _showStatus = PlayerPrefs.GetInt(KShowStatus, 1) == 1;
        _chatFromStrangers = PlayerPrefs.GetInt(KChatFromStrangers, 1) == 1;
        _matchInvites = PlayerPrefs.GetInt(KMatchInvites, 1) == 1;
        _blockVoiceChat = PlayerPrefs.GetInt(KBlockVoiceChat, 0) == 1;
        _showFps = PlayerPrefs.GetInt(KShowFps, 0) == 1;
        _cameraSensitivity = PlayerPrefs.GetFloat(KCameraSensitivity, DefaultCameraSensitivity);
        _hapticIntensity = (HapticIntensity)PlayerPrefs.GetInt(KHapticIntensity, (int)HapticIntensity.High);

        // The hooks are added at most once, so Flush is never subscribed twice.
        if (_flushHooked) return;
        _flushHooked = true;
        // Saves when focus is lost, not when it returns.
        Application.focusChanged += focused => { if (!focused) Flush(); };
        Application.quitting += Flush;
    }

    public static bool ShowStatus { get { Load(); return _showStatus; } set { Load(); SetBool(ref _showStatus, KShowStatus, value); } }
    public static bool ChatFromStrangers { get { Load(); return _chatFromStrangers; } set { Load(); SetBool(ref _chatFromStrangers, KChatFromStrangers, value); } }
    public static bool MatchInvites { get { Load(); return _matchInvites; } set { Load(); SetBool(ref _matchInvites, KMatchInvites, value); } }
    public static bool BlockVoiceChat { get { Load(); return _blockVoiceChat; } set { Load(); SetBool(ref _blockVoiceChat, KBlockVoiceChat, value); } }
    public static bool ShowFps { get { Load(); return _showFps; } set { Load(); SetBool(ref _showFps, KShowFps, value); } }

    public static float CameraSensitivity
    {
        get { Load(); return _cameraSensitivity; }
        set
        {
            Load();
            // Approximately keeps a near-equal float from rewriting the key or raising Changed.
            if (Mathf.Approximately(_cameraSensitivity, value)) return;
            _cameraSensitivity = value;
            PlayerPrefs.SetFloat(KCameraSensitivity, value);
            Changed?.Invoke();
        }
    }

    /// <summary>Multiplier on the camera's look gains: 1 at the default sensitivity.</summary>
    public static float CameraSensitivityScale => CameraSensitivity / DefaultCameraSensitivity;

    public static HapticIntensity HapticIntensity
    {
        get { Load(); return _hapticIntensity; }
        set
        {
            Load();
            // Setting the current intensity does nothing.
            if (_hapticIntensity == value) return;
            _hapticIntensity = value;
            PlayerPrefs.SetInt(KHapticIntensity, (int)value);
            Changed?.Invoke();
        }
    }

    /// <summary>Writes the cached values to disk.</summary>
    public static void Flush() => PlayerPrefs.Save();

    /// <summary>
    /// The setters run Load before calling this. That way the comparison sees the stored value, not
    /// the unloaded default; otherwise a value equal to the default would be skipped and never
    /// written.
    /// </summary>
    private static void SetBool(ref bool field, string key, bool value)
    {
        if (field == value) return;
        field = value;
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        Changed?.Invoke();
    }
}

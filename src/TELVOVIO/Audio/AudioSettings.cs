using System;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Player volume preferences, persisted under an "audio." prefs namespace so
    /// adding it never disturbs the game's own keys. Volumes are linear sliders
    /// applied live via PlayerPrefs + an event, so a settings panel only needs to
    /// read/write properties — no AudioManager reference required.
    /// </summary>
    public static class AudioSettings
    {
        private const string KMaster  = "audio.master";
        private const string KMusic   = "audio.music";
        private const string KSfx     = "audio.sfx";
        private const string KVoice   = "audio.voice";
        private const string KMusicOn = "audio.musicOn";
        private const string KSfxOn   = "audio.sfxOn";
        private const string KMuteAll = "audio.muteAll";

        /// <summary>
        /// Values are read from PlayerPrefs on first use, not at startup, so reading a setting
        /// never depends on initialization order.
        /// </summary>
        private static float _master = -1f, _music, _sfx, _voice;
        private static bool _musicOn, _sfxOn, _muteAll;
        private static bool _loaded;

        /// <summary>Fires whenever any setting changes.</summary>
        public static event Action Changed;

        private static void Load()
        {
            if (_loaded) return;
            _loaded   = true;
            _master   = PlayerPrefs.GetFloat(KMaster, 1f);
            _music    = PlayerPrefs.GetFloat(KMusic, 0.8f);
            _sfx      = PlayerPrefs.GetFloat(KSfx, 1f);
            _voice    = PlayerPrefs.GetFloat(KVoice, 0.8f);
            _musicOn  = PlayerPrefs.GetInt(KMusicOn, 1) == 1;
            _sfxOn    = PlayerPrefs.GetInt(KSfxOn, 1) == 1;
            _muteAll  = PlayerPrefs.GetInt(KMuteAll, 0) == 1;

            // The flush hooks are added once only; a later reload would otherwise add duplicate
            // handlers.
            if (_flushHooked) return;
            _flushHooked = true;
            // Saving on focus loss matters because mobile platforms may kill a backgrounded app
            // without firing quitting.
            Application.focusChanged += focused => { if (!focused) Flush(); };
            Application.quitting += Flush;
        }

        public static float MasterVolume { get { Load(); return _master; } set { Load(); SetFloat(ref _master, KMaster, value); } }
        public static float MusicVolume  { get { Load(); return _music;  } set { Load(); SetFloat(ref _music,  KMusic,  value); } }
        public static float SfxVolume    { get { Load(); return _sfx;    } set { Load(); SetFloat(ref _sfx,    KSfx,    value); } }
        public static float VoiceVolume  { get { Load(); return _voice;  } set { Load(); SetFloat(ref _voice,  KVoice,  value); } }

        public static bool MusicEnabled { get { Load(); return _musicOn; } set { Load(); SetBool(ref _musicOn, KMusicOn, value); } }
        public static bool SfxEnabled   { get { Load(); return _sfxOn;  } set { Load(); SetBool(ref _sfxOn,  KSfxOn,  value); } }
        public static bool MuteAll      { get { Load(); return _muteAll; } set { Load(); SetBool(ref _muteAll, KMuteAll, value); } }

        /// <summary>
        /// Final linear gain for a channel: master × channel, zero when toggled off.
        /// This is the single place category preferences are folded in.
        /// </summary>
        public static float Gain(AudioChannel channel)
        {
            Load();
            // Mute-all takes priority over every channel, including Voice and Default.
            if (_muteAll) return 0f;
            float category;
            switch (channel)
            {
                case AudioChannel.Music:    if (!_musicOn) return 0f; category = _music; break;
                // Ambience follows the SFX toggle and SFX slider, since there is no separate
                // ambience setting.
                case AudioChannel.Ambience: if (!_sfxOn) return 0f; category = _sfx;   break;
                case AudioChannel.Sfx:
                case AudioChannel.Ui:
                case AudioChannel.Footsteps:
                                            if (!_sfxOn) return 0f; category = _sfx;   break;
                // Voice has no on/off toggle; only mute-all or a zero slider silences it.
                case AudioChannel.Voice:    category = _voice; break;
                default:                    category = 1f;     break;
            }
            // Gain is linear; with defaults master 1 and music 0.8, music plays at 0.8.
            return _master * category;
        }

        /// <summary>
        /// Persist without waiting for Unity's autosave. Called when the app loses
        /// focus and on quit.
        /// </summary>
        public static void Flush() => PlayerPrefs.Save();

        private static void SetFloat(ref float field, string key, float value)
        {
            // Values are clamped to 0–1 before comparing, so out-of-range input is stored clamped
            // and a value that does not change fires no event.
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(field, value)) return;
            field = value;
            PlayerPrefs.SetFloat(key, value);
            // Changed fires synchronously, so every handler runs inside the setter call.
            Changed?.Invoke();
        }

        private static bool _flushHooked;

        private static void SetBool(ref bool field, string key, bool value)
        {
            if (field == value) return;
            field = value;
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            Changed?.Invoke();
        }
    }
}

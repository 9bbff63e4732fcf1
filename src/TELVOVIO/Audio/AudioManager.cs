// AudioManager — the runtime core of the audio library.
//
// Self-bootstrapping singleton: no scene setup is required. The first access
// (or, at the latest, a RuntimeInitializeOnLoadMethod hook) materialises a
// hidden [AudioManager] parented to nothing and marked DontDestroyOnLoad.
//
// Owns:
//   Music     two pooled sources ping-ponged for crossfading
//   Ambience  up to two layer sets ping-ponged, each layer randomising its
//             start offset so long beds never phase-match
//   SFX       a flat pool (spatial or 2D) with no per-play allocation
//   Footsteps a thin router onto the same pool
//   UI        a dedicated 2D source
//
// Everything plays at the volume the clip carries times the channel gain from
// AudioSettings, so player sliders and category mute take effect immediately.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Owns every AudioSource it plays through, each on a child object carrying an
    /// AudioChannelSource; volumes are always written as that tag's baseVolume and applied through
    /// Apply, so a fade and the player's channel gain multiply instead of overwriting each other.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by EnsureExists or Awake and cleared in OnDestroy only when the destroyed manager is
        /// the one held here.
        /// </summary>
        private static AudioManager _instance;

        /// <summary>Lazily creates the manager. Safe to call from any Awake/OnEnable order.</summary>
        public static AudioManager Instance
        {
            get
            {
                // Running EnsureExists on every read lets a component's Awake reach the manager
                // before the AfterSceneLoad bootstrap hook has run.
                EnsureExists();
                return _instance;
            }
        }

        /// <summary>
        /// Left empty, it is loaded from Resources in Awake; every lookup below uses library?. so a
        /// missing library ends in a warning or a silent return.
        /// </summary>
        [SerializeField] private AudioLibrary library;
        /// <summary>
        /// Read once in Awake to build the effect pool; the pool never grows or shrinks afterwards.
        /// </summary>
        [SerializeField] private int sfxPoolSize = 16;
        /// <summary>
        /// Fade lengths in seconds, used whenever a caller passes a negative fade.
        /// </summary>
        [SerializeField] private float defaultMusicFade = 1.5f;
        [SerializeField] private float defaultAmbienceFade = 2f;

        public AudioLibrary Library => library;

        public string CurrentMusic => _currentMusic;
        public string CurrentAmbience => _currentAmbience;

        // ── Bootstrap ────────────────────────────────────────

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            EnsureExists();
        }

        /// <summary>
        /// Resolves in order: cached instance, a manager already present in a scene, then a new
        /// object.
        /// </summary>
        private static void EnsureExists()
        {
            if (_instance != null) return;

            // A scene-placed manager keeps its serialized library and pool size, so it is
            // preferred to creating one.
            _instance = FindAnyObjectByType<AudioManager>();
            if (_instance != null) return;

            AudioLibrary lib = Resources.Load<AudioLibrary>("JD_AudioLibrary");
            GameObject go = new GameObject("[AudioManager]");
            // AddComponent runs Awake at once on this active object, so sources are built and the
            // library is loaded from Resources there before the assignment below.
            _instance = go.AddComponent<AudioManager>();
            _instance.library = lib;
        }

        // ── Sources ──────────────────────────────────────────

        private bool _musicOnA = true;
        /// <summary>
        /// Two music voices; _musicOnA marks the one holding the current track, and every PlayMusic
        /// call swaps the roles.
        /// </summary>
        private AudioSource _musicA, _musicB;
        private string _currentMusic;
        /// <summary>
        /// The current track's own volume, kept so DuckMusic scales relative to it rather than to
        /// 1.
        /// </summary>
        private float _musicTrackVolume = 1f;

        /// <summary>
        /// Two ambience layer sets grown on demand; one carries the current profile while the other
        /// is faded out during a switch.
        /// </summary>
        private readonly List<AudioSource> _ambA = new List<AudioSource>();
        private readonly List<AudioSource> _ambB = new List<AudioSource>();
        private bool _ambOnA = true;
        private string _currentAmbience;

        private readonly List<AudioSource> _pool = new List<AudioSource>();
        /// <summary>
        /// Round-robin cursor into _pool, kept within 0 to _pool.Count - 1 by the modulo in
        /// NextPooled.
        /// </summary>
        private int _poolNext;

        private AudioSource _ui;

        /// <summary>
        /// One handle per kind of fade, so a new request of the same kind can stop the coroutine
        /// already running.
        /// </summary>
        private Coroutine _musicFade, _ambFade, _musicDuck;

        // ── Lifecycle ────────────────────────────────────────

        private void Awake()
        {
            // A second manager, for example one placed in a later scene, destroys itself so the
            // first one survives scene loads alone.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            if (library == null)
                library = Resources.Load<AudioLibrary>("JD_AudioLibrary");
            library?.BuildIndex();

            _musicA = MakeSource("Music A", AudioChannel.Music, loop: true);
            _musicB = MakeSource("Music B", AudioChannel.Music, loop: true);
            _ui     = MakeSource("UI",      AudioChannel.Ui,    loop: false);

            // Every effect voice is created here, so PlayClip and PlayFootstep never create
            // sources.
            for (int i = 0; i < sfxPoolSize; i++)
                _pool.Add(MakeSource("SFX " + i, AudioChannel.Sfx, loop: false));

            // Subscribed after the sources exist, because ApplySettings touches the music voices.
            AudioSettings.Changed += ApplySettings;
        }

        private void OnDestroy()
        {
            AudioSettings.Changed -= ApplySettings;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Each voice sits on its own child object so a spatial one-shot can be moved to its
        /// position; sources start 2D, without autoplay, at a base volume of 1.
        /// </summary>
        private AudioSource MakeSource(string name, AudioChannel ch, bool loop)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            AudioChannelSource tag = go.AddComponent<AudioChannelSource>();
            tag.channel = ch;
            tag.baseVolume = 1f;
            return src;
        }

        private void ApplySettings()
        {
            // Includes inactive objects so disabled voices also pick up the new gain before they
            // are enabled again.
            foreach (AudioChannelSource tag in FindObjectsByType<AudioChannelSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                tag.Apply();

            // Honour the music toggle by pausing/resuming rather than stopping,
            // so re-enabling continues from the same point.
            bool musicOn = AudioSettings.MusicEnabled;
            // Both voices are checked because the outgoing one may still be audible mid-crossfade.
            foreach (AudioSource src in new[] { _musicA, _musicB })
            {
                if (src.clip == null) continue;
                // The time check resumes only sources that had advanced past their start, leaving
                // untouched ones that never began.
                if (musicOn && !src.isPlaying && src.time > 0f) src.UnPause();
                else if (!musicOn && src.isPlaying) src.Pause();
            }
        }

        // ── Music ────────────────────────────────────────────

        /// <summary>Crossfade to a named track. No-op when it is already playing.</summary>
        public void PlayMusic(string trackName, float fade = -1f)
        {
            AudioLibrary.MusicTrack track = library?.GetMusic(trackName);
            if (track == null || track.clip == null)
            {
                Debug.LogWarning($"[Audio] music '{trackName}' not in library");
                return;
            }
            // Comparing by name means a repeat request for the current track does nothing, even if
            // it is ducked or paused.
            if (_currentMusic == trackName) return;
            _currentMusic = trackName;
            _musicTrackVolume = track.volume;

            // With _musicOnA true, voice A fades out and B takes the new clip, after which B
            // counts as current.
            AudioSource from = _musicOnA ? _musicA : _musicB;
            AudioSource to   = _musicOnA ? _musicB : _musicA;
            _musicOnA = !_musicOnA;

            to.clip = track.clip;
            to.loop = track.loop;
            // Resets the position so a voice reused for a new clip starts at its beginning.
            to.time = 0f;

            // A stopped fade leaves voices at the baseVolume they had reached; the new Crossfade
            // reads those as its starting levels, so fading out continues from there.
            if (_musicFade != null) StopCoroutine(_musicFade);
            _musicFade = StartCoroutine(Crossfade(new[] { from }, new[] { to }, new[] { track.volume },
                                                  fade < 0f ? defaultMusicFade : fade, AudioChannel.Music));
        }

        /// <summary>
        /// Fade the current music to a fraction of its track volume.
        /// </summary>
        public void DuckMusic(float level, float time = 1f)
        {
            // Acts on the current voice and does nothing when no track has ever been assigned to
            // it.
            AudioSource src = _musicOnA ? _musicA : _musicB;
            if (src.clip == null) return;
            if (_musicDuck != null) StopCoroutine(_musicDuck);
            // For level 0.3 on a track of volume 0.8 the target baseVolume is 0.24; level is
            // clamped to 0–1 first.
            _musicDuck = StartCoroutine(DuckRoutine(src, Mathf.Clamp01(level) * _musicTrackVolume, time));
        }

        /// <summary>
        /// Linear fade on unscaled time, so ducking still progresses while the game runs with
        /// timeScale 0.
        /// </summary>
        private IEnumerator DuckRoutine(AudioSource src, float target, float time)
        {
            AudioChannelSource tag = src.GetComponent<AudioChannelSource>();
            float from = tag.baseVolume;
            float t0 = Time.unscaledTime;
            // The floor prevents a division by zero when time is 0; the snap after the loop then
            // sets the target.
            time = Mathf.Max(0.01f, time);
            while (Time.unscaledTime - t0 < time)
            {
                tag.baseVolume = Mathf.Lerp(from, target, (Time.unscaledTime - t0) / time);
                tag.Apply();
                yield return null;
            }
            tag.baseVolume = target;
            tag.Apply();
        }

        public void StopMusic(float fade = -1f)
        {
            // Clearing the name lets the same track be started again later.
            _currentMusic = null;
            if (_musicFade != null) StopCoroutine(_musicFade);
            // Both voices fade out together and nothing fades in.
            _musicFade = StartCoroutine(Crossfade(new[] { _musicA, _musicB }, Array.Empty<AudioSource>(),
                                                  Array.Empty<float>(),
                                                  fade < 0f ? defaultMusicFade : fade, AudioChannel.Music));
        }

        // ── Ambience ─────────────────────────────────────────

        /// <summary>Crossfade to a named profile's layer set. No-op when already playing.</summary>
        public void PlayAmbience(string profileName, float fade = -1f)
        {
            AudioLibrary.AmbienceProfile prof = library?.GetAmbience(profileName);
            if (prof == null) { Debug.LogWarning($"[Audio] ambience '{profileName}' not in library"); return; }
            // Same rule as music: a request for the profile already playing does nothing.
            if (_currentAmbience == profileName) return;
            _currentAmbience = profileName;

            List<AudioSource> from = _ambOnA ? _ambA : _ambB;
            List<AudioSource> to   = _ambOnA ? _ambB : _ambA;
            _ambOnA = !_ambOnA;

            // Grow the target set to match the layer count.
            while (to.Count < prof.layers.Count)
                to.Add(MakeSource("Ambience " + to.Count, AudioChannel.Ambience, loop: true));

            // used and vols stay index-aligned, which Crossfade relies on when it reads toVol[i]
            // for to[i].
            List<AudioSource> used = new List<AudioSource>();
            List<float> vols = new List<float>();
            for (int i = 0; i < to.Count; i++)
            {
                // Layers without a clip and spare sources beyond the layer count are not added to
                // used, so they are not faded in.
                if (i < prof.layers.Count && prof.layers[i].clip != null)
                {
                    AudioLibrary.AmbienceLayer layer = prof.layers[i];
                    to[i].clip = layer.clip;
                    // A 60 s bed starts somewhere between 0 and 54 s, so repeated visits and
                    // parallel layers rarely line up.
                    to[i].time = UnityEngine.Random.Range(0f, layer.clip.length * 0.9f);
                    used.Add(to[i]);
                    vols.Add(layer.volume);
                }
                else
                {
                    to[i].clip = null; // release anything holding this source
                }
            }

            if (_ambFade != null) StopCoroutine(_ambFade);
            _ambFade = StartCoroutine(Crossfade(from.ToArray(), used.ToArray(), vols.ToArray(),
                                                fade < 0f ? defaultAmbienceFade : fade, AudioChannel.Ambience));
        }

        public void StopAmbience(float fade = -1f)
        {
            _currentAmbience = null;
            // Both sets are faded, so a profile still fading in from a previous switch is silenced
            // too.
            var from = new List<AudioSource>(_ambA);
            from.AddRange(_ambB);
            if (_ambFade != null) StopCoroutine(_ambFade);
            _ambFade = StartCoroutine(Crossfade(from.ToArray(), Array.Empty<AudioSource>(),
                                                Array.Empty<float>(),
                                                fade < 0f ? defaultAmbienceFade : fade, AudioChannel.Ambience));
        }

        /// <summary>
        /// Moves outgoing sources from their current baseVolume to 0 and incoming ones from 0 to
        /// toVol along SmoothStep of elapsed unscaled time; a quarter of the way in k is 0.15625,
        /// so an outgoing 0.8 sits at 0.675 and an incoming 1 at 0.156.
        /// </summary>
        private IEnumerator Crossfade(AudioSource[] from, AudioSource[] to, float[] toVol, float time, AudioChannel ch)
        {
            // Start levels are captured before any change, so a fade interrupted part way
            // continues from where it stopped.
            float[] fromStart = new float[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                AudioChannelSource tag = from[i].GetComponent<AudioChannelSource>();
                fromStart[i] = tag.baseVolume;
            }

            // Incoming sources are silenced before Play so they don't start at full volume;
            // sources already playing are not restarted.
            for (int i = 0; i < to.Length; i++)
            {
                AudioChannelSource tag = to[i].GetComponent<AudioChannelSource>();
                tag.baseVolume = 0f;
                tag.Apply();
                if (!to[i].isPlaying) to[i].Play();
            }

            float t0 = Time.unscaledTime;
            time = Mathf.Max(0.01f, time);
            while (Time.unscaledTime - t0 < time)
            {
                float k = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - t0) / time);
                for (int i = 0; i < from.Length; i++)
                {
                    AudioChannelSource tag = from[i].GetComponent<AudioChannelSource>();
                    tag.baseVolume = fromStart[i] * (1f - k);
                    tag.Apply();
                }
                for (int i = 0; i < to.Length; i++)
                {
                    AudioChannelSource tag = to[i].GetComponent<AudioChannelSource>();
                    tag.baseVolume = toVol[i] * k;
                    tag.Apply();
                }
                yield return null;
            }

            // At the end outgoing sources are stopped and zeroed, and incoming ones snap to their
            // exact targets whatever the last frame's k was.
            for (int i = 0; i < from.Length; i++)
            {
                from[i].Stop();
                AudioChannelSource tag = from[i].GetComponent<AudioChannelSource>();
                tag.baseVolume = 0f;
                tag.Apply();
            }
            for (int i = 0; i < to.Length; i++)
            {
                AudioChannelSource tag = to[i].GetComponent<AudioChannelSource>();
                tag.baseVolume = toVol[i];
                tag.Apply();
            }
        }

        // ── SFX ──────────────────────────────────────────────

        /// <summary>
        /// Play a named sound effect. Pitch varies by the entry's own variance times
        /// the caller's pitch; pass a position for a spatialised one-shot.
        /// </summary>
        public AudioSource PlaySfx(string name, Vector3? position = null, float volumeScale = 1f, float pitch = 1f)
        {
            AudioLibrary.SfxEntry entry = library?.GetSfx(name);
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            {
                Debug.LogWarning($"[Audio] sfx '{name}' not in library");
                return null;
            }
            // One of the entry's clips is chosen uniformly at random each call.
            AudioClip clip = entry.clips[UnityEngine.Random.Range(0, entry.clips.Length)];

            // With pitchVariance 0.1 and caller pitch 1.2 the pitch lands between 1.08 and 1.32;
            // calls without a position are forced to 2D.
            return PlayClip(clip, AudioChannel.Sfx, entry.volume * volumeScale,
                            pitch * (1f + UnityEngine.Random.Range(-entry.pitchVariance, entry.pitchVariance)),
                            position, position != null ? entry.spatialBlend : 0f, entry.maxDistance);
        }

        /// <summary>Play a raw clip through the pool (for callers that own their clip).</summary>
        public AudioSource PlayClip(AudioClip clip, AudioChannel channel, float volume, float pitch = 1f,
                                    Vector3? position = null, float spatialBlend = 1f, float maxDistance = 40f)
        {
            // Returns null when the channel gain is zero, so a muted or disabled category uses no
            // voice; callers get null for a missing clip as well.
            if (clip == null || AudioSettings.Gain(channel) <= 0f) return null;

            AudioSource src = NextPooled();
            AudioChannelSource tag = src.GetComponent<AudioChannelSource>();
            // Pool voices are shared by effects and footsteps, so the channel is rewritten and
            // applied on every play before Play starts.
            tag.channel = channel;
            tag.baseVolume = volume;
            tag.Apply();

            // Positionless sounds sit at the origin, which does not matter because their
            // spatialBlend is set to 0.
            src.transform.position = position ?? Vector3.zero;
            src.spatialBlend = position != null ? spatialBlend : 0f;
            src.maxDistance = maxDistance;
            // maxDistance 40 gives min(3, 6) = 3; maxDistance 10 gives 1.5.
            src.minDistance = Mathf.Min(3f, maxDistance * 0.15f);
            src.pitch = pitch;
            src.clip = clip;
            src.Play();
            return src;
        }

        /// <summary>
        /// Scans from the cursor, wrapping around, for the first idle voice: with 16 voices, cursor
        /// 14 and voices 14 and 15 busy, index 0 is returned and the cursor becomes (14 + 2 + 1) %
        /// 16 = 1.
        /// </summary>
        private AudioSource NextPooled()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                AudioSource src = _pool[(_poolNext + i) % _pool.Count];
                if (!src.isPlaying)
                {
                    _poolNext = (_poolNext + i + 1) % _pool.Count;
                    return src;
                }
            }
            // All busy — steal the oldest voice rather than drop the new one.
            AudioSource stolen = _pool[_poolNext];
            _poolNext = (_poolNext + 1) % _pool.Count;
            stolen.Stop();
            return stolen;
        }

        // ── UI ───────────────────────────────────────────────

        public void PlayUi(UiSound sound)
        {
            // Unknown sounds or sounds without a clip are ignored without a warning, unlike
            // effects.
            AudioLibrary.UiEntry entry = library?.GetUi(sound);
            if (entry == null || entry.clip == null) return;
            if (AudioSettings.Gain(AudioChannel.Ui) <= 0f) return;
            AudioChannelSource tag = _ui.GetComponent<AudioChannelSource>();
            tag.baseVolume = entry.volume;
            tag.Apply();
            _ui.pitch = 1f;
            // PlayOneShot lets successive UI sounds overlap on the single UI voice instead of
            // cutting each other off.
            _ui.PlayOneShot(entry.clip);
        }

        // ── Footsteps ────────────────────────────────────────

        /// <summary>
        /// One footstep. The caller decides stride; we supply surface selection,
        /// random pick, pitch variance, running accent, and spatialised output.
        /// </summary>
        public void PlayFootstep(SurfaceType surface, Vector3 position, bool running = false, float volumeScale = 1f)
        {
            AudioLibrary.FootstepSet set = library?.GetFootsteps(surface);
            // A missing or empty set plays nothing and logs nothing.
            if (set == null || set.clips == null || set.clips.Length == 0) return;
            AudioClip clip = set.clips[UnityEngine.Random.Range(0, set.clips.Length)];
            // Volume 0.6 with runVolume 1.3 while running gives 0.78; footsteps are always fully
            // spatial with a 25 m reach, and only the set's variance changes the pitch.
            PlayClip(clip, AudioChannel.Footsteps,
                     set.volume * (running ? set.runVolume : 1f) * volumeScale,
                     1f + UnityEngine.Random.Range(-set.pitchVariance, set.pitchVariance),
                     position, spatialBlend: 1f, maxDistance: 25f);
        }
    }
}

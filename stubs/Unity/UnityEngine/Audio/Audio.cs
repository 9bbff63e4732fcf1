// Stand-in for UnityEngine.AudioSource, AudioClip and AudioListener: nothing is heard; a source plays for its clip's length
// (isPlaying, time advance with the frames at its pitch; loops when looping) and keeps what is set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed partial class AudioClip
    {
        /// <summary>Seconds; a placeholder clip is 1 s unless its asset reference says otherwise ({"name": ..., "length": ...}).</summary>
        public float length = 1f;
    }

    /// <summary>Where the sound is heard from; one sits on the camera or the player.</summary>
    public sealed partial class AudioListener : Behaviour { }

    public sealed partial class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> Sounding = new List<AudioSource>();

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;

        [NonSerialized] private bool _playing, _paused;
        [NonSerialized] private float _time;
        /// <summary>Seconds left on each sound started with PlayOneShot.</summary>
        [NonSerialized] private readonly List<float> _oneShots = new List<float>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterAudio()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 110, AdvanceAll);
            Engine.AddReset(() => Sounding.Clear());
        }

        /// <summary>True while the clip (or a one-shot) is playing: not before Play, after Stop or Pause, or once a non-looping clip has run out.</summary>
        public bool isPlaying => !_paused && (_playing || _oneShots.Count > 0);

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get => _time;
            set => _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        internal override void OnEngineEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        /// <summary>A disabled source falls silent, as in Unity.</summary>
        internal override void OnEngineDisable() => Halt();
        internal override void OnEngineDestroyed() => Halt();

        private void Halt()
        {
            _playing = _paused = false;
            _time = 0f;
            _oneShots.Clear();
            Sounding.Remove(this);
        }

        private bool CanSound => isActiveAndEnabled;

        /// <summary>Starts the clip: a stopped source from its time (0 unless set since it stopped), a playing or paused one from the start.</summary>
        public void Play()
        {
            if (!CanSound) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (clip == null) return;
            if (_playing || _paused) _time = 0f;
            _playing = true;
            _paused = false;
            if (!Sounding.Contains(this)) Sounding.Add(this);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>Plays the clip alongside whatever the source plays, for the clip's length; clip and time are left alone.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !CanSound) return;
            _oneShots.Add(clip.length);
            if (!Sounding.Contains(this)) Sounding.Add(this);
        }

        public void Stop()
        {
            _playing = _paused = false;
            _time = 0f;
            _oneShots.Clear();
            Sounding.Remove(this);
        }

        /// <summary>Holds the position; UnPause (or Play from the start) resumes.</summary>
        public void Pause()
        {
            if (_playing || _oneShots.Count > 0) _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            if (!Sounding.Contains(this)) Sounding.Add(this);
        }

        /// <summary>Creates "One shot audio" at the position, plays the clip and destroys it after the clip's length, as Unity does.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        /// <summary>Audio runs on real time (unscaled), at the source's pitch.</summary>
        private static void AdvanceAll()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var s in Sounding.ToArray())
                if (s) s.Advance(dt);
                else Sounding.Remove(s);
        }

        private void Advance(float dt)
        {
            if (_paused) return;
            float step = dt * Mathf.Abs(pitch);
            for (int i = _oneShots.Count - 1; i >= 0; i--)
                if ((_oneShots[i] -= step) <= 0f) _oneShots.RemoveAt(i);

            if (_playing)
            {
                float len = clip != null ? clip.length : 0f;
                _time += step;
                if (_time >= len)
                {
                    if (loop && len > 0f) _time %= len;
                    else { _playing = false; _time = 0f; }
                }
            }
            if (!_playing && _oneShots.Count == 0) Sounding.Remove(this);
        }
    }
}

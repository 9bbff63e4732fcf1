// Stand-in for UnityEngine.Video.VideoPlayer: plays (for a fixed placeholder length) a url naming an existing file, else raises errorReceived; nothing is decoded or shown.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, RenderTexture = 2 }
    public enum VideoAudioOutputMode { AudioSource = 1, Direct = 2 }

    public sealed class VideoPlayer : Behaviour
    {
        /// <summary>How long a playable file runs here (its frames are not read).</summary>
        private const double PlaceholderLength = 10.0;

        private static readonly List<VideoPlayer> Active = new List<VideoPlayer>();

        [SerializeField] private string m_Url = "";
        public VideoSource source = VideoSource.VideoClip;
        public bool isLooping;
        public bool playOnAwake = true;
        public VideoRenderMode renderMode = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.AudioSource;
        [SerializeField] private ushort m_ControlledAudioTrackCount = 1;
        [SerializeField] private float[] m_TrackVolume = { 1f };

        [NonSerialized] private bool _preparing, _prepared, _playing, _paused, _playWhenPrepared, _startedSent;
        [NonSerialized] private double _time;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterVideo()
        {
            Engine.AddHook(Engine.Phase.AfterUpdate, 120, AdvanceAll);
            Engine.AddReset(() => Active.Clear());
        }

        /// <summary>A file path or file:// url; setting one also selects the url source and unloads what was prepared.</summary>
        public string url
        {
            get => m_Url;
            set
            {
                if (m_Url == (value ?? "")) return;
                m_Url = value ?? "";
                source = VideoSource.Url;
                _prepared = _preparing = _playing = _paused = _startedSent = false;
                _time = 0;
            }
        }

        public bool isPlaying => _playing && !_paused;

        public ushort controlledAudioTrackCount
        {
            get => m_ControlledAudioTrackCount;
            set
            {
                m_ControlledAudioTrackCount = value;
                Array.Resize(ref m_TrackVolume, value);
            }
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume) { if (trackIndex < m_TrackVolume.Length) m_TrackVolume[trackIndex] = Mathf.Clamp01(volume); }
        public float GetDirectAudioVolume(ushort trackIndex) => trackIndex < m_TrackVolume.Length ? m_TrackVolume[trackIndex] : 0f;

        internal override void OnEngineEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
            if (playOnAwake && source == VideoSource.Url && !string.IsNullOrEmpty(m_Url)) Play();
        }

        internal override void OnEngineDisable()
        {
            Stop();
            Active.Remove(this);
        }

        internal override void OnEngineDestroyed() => Active.Remove(this);

        /// <summary>Opens the content on the next frame: prepareCompleted, or errorReceived when the url names no file.</summary>
        public void Prepare()
        {
            if (_prepared || _preparing) return;
            _preparing = true;
            if (!Active.Contains(this)) Active.Add(this);
        }

        /// <summary>Plays once prepared (preparing first if needed); isPlaying is true from now on.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) return;
            _paused = false;
            _playing = true;
            if (!_prepared) { _playWhenPrepared = true; Prepare(); }
        }

        /// <summary>Stops and releases the content: the next Play prepares it again from the start.</summary>
        public void Stop()
        {
            _playing = _paused = _prepared = _preparing = _playWhenPrepared = _startedSent = false;
            _time = 0;
        }

        private string FilePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_Url)) return null;
                if (m_Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    return Uri.TryCreate(m_Url, UriKind.Absolute, out var u) ? u.LocalPath : m_Url.Substring(7);
                // Any other scheme, such as http, gives no path, so such a url always fails to
                // prepare. Unity's VideoPlayer also streams http and https urls.
                return m_Url.Contains("://") ? null : m_Url;
            }
        }

        private static void AdvanceAll()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var v in Active.ToArray())
                if (v && v.isActiveAndEnabled) Engine.Guard(() => v.Advance(dt));
        }

        private void Advance(float dt)
        {
            if (_preparing)
            {
                _preparing = false;
                var path = source == VideoSource.Url ? FilePath : null;
                if (path == null || !File.Exists(path))
                {
                    _playing = _playWhenPrepared = false;
                    Debug.LogWarning($"VideoPlayer cannot play url : {m_Url}");
                    return;
                }
                _prepared = true;
                _playWhenPrepared = false;
                return;
            }
            if (!_prepared || !_playing || _paused) return;
            if (!_startedSent)
            {
                _startedSent = true;
                return;
            }
            _time += dt;
            if (_time < PlaceholderLength) return;
            // Reaching the end raises no event here, whereas Unity's VideoPlayer invokes
            // loopPointReached at this point, whether or not it loops.
            if (isLooping) _time %= PlaceholderLength;
            else { _playing = false; _time = 0; _startedSent = false; }
        }
    }
}

using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Level-mover audio — one source on the moving object, so it’s heard ONLY
    /// when the level really is moving (velocity threshold), never when idle or
    /// when a player merely stands next to it.
    ///
    ///   • startClip — one-shot the instant movement begins (winch clank-to-go)
    ///   • loop      — continuous grind/drone while moving (optional)
    ///   • stopClip  — one-shot when it settles (clunk)
    ///
    /// Uses a 3D spatial source that attenuates linearly with distance, so a
    /// distant mover is nearly silent.
    /// </summary>
    public class MoverAudio : MonoBehaviour
    {
        /// <summary>
        /// Assigned to the source in Awake only, so changing it later at runtime has no effect on
        /// the loop.
        /// </summary>
        public AudioClip loop;
        public AudioClip startClip;
        public AudioClip stopClip;

        [Range(0f, 1f)] public float loopVolume = 0.7f;
        [Range(0f, 1f)] public float clankVolume = 0.8f;
        /// <summary>Below this speed (m/s) the mover counts as stationary.</summary>
        public float movingSpeed = 0.15f;
        public float fadeIn = 0.6f;
        public float fadeOut = 0.8f;
        /// <summary>Beyond this distance the loop is fully silent (spatial range).</summary>
        public float maxDistance = 45f;

        private AudioSource _src;
        private AudioChannelSource _tag;
        private Vector3 _last;
        private bool _moving;
        private float _level;

        private void Awake()
        {
            // The source is created here rather than required, so the object needs no AudioSource
            // set up in the editor.
            _src = gameObject.AddComponent<AudioSource>();
            _src.clip = loop;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 1f;                      // 3D
            _src.rolloffMode = AudioRolloffMode.Linear;  // fades to nothing with distance
            _src.minDistance = 4f;
            // Read once in Awake; later edits to maxDistance change only the start/stop one-shots,
            // not this loop.
            _src.maxDistance = maxDistance;        // silent beyond this
            _src.dopplerLevel = 0f;

            // Tag this source as SFX so the Mixer sliders/Settings mix it in.
            _tag = gameObject.AddComponent<AudioChannelSource>();
            _tag.channel = AudioChannel.Sfx;
            // Start at zero so the loop is inaudible until _level ramps up.
            _tag.baseVolume = 0f;

            _last = transform.position;
        }

        private void Update()
        {
            // Speed from actual displacement → only true when the level is moving.
            var speed = (transform.position - _last).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            // Stored after measuring so the next frame's speed covers exactly one frame of
            // displacement.
            _last = transform.position;

            // Upper cap: ignore huge snap frames so an instant relocation
            // can't fire a spurious burst of start/stop clips.
            var moving = speed > movingSpeed && speed < 200f;

            // One-shots fire only on a change of state, never every frame while moving or idle.
            if (moving != _moving)
            {
                _moving = moving;
                var clip = moving ? startClip : stopClip;
                if (clip != null)
                    AudioManager.Instance.PlayClip(clip, AudioChannel.Sfx, clankVolume, 1f,
                        transform.position, 1f, maxDistance);
                // Skipped if still playing from a fade-out, so the loop resumes where it was
                // instead of restarting.
                if (moving && loop != null && !_src.isPlaying) _src.Play();
            }

            // Ease the loop in/out.
            _level = Mathf.MoveTowards(_level, moving ? 1f : 0f,
                Time.deltaTime / (moving ? fadeIn : fadeOut));
            // With fadeIn 0.6 the level rises by deltaTime/0.6 per frame, so it is full after 0.6
            // s of motion.
            _tag.baseVolume = loopVolume * _level;   // loop is silent unless moving
            _tag.Apply();
            // Stopped only once fully faded, so a brief halt mid-fade never cuts the loop off
            // abruptly.
            if (!moving && _level <= 0f && _src.isPlaying) _src.Stop();
        }
    }
}

using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Tags an AudioSource with its category, then keeps its volume synced to
    /// AudioSettings. Attached to every voice the manager creates so a settings
    /// change — including the master slider mid-crossfade — reaches every sound.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioChannelSource : MonoBehaviour
    {
        public AudioChannel channel = AudioChannel.Sfx;

        [Range(0f, 1f)]
        public float baseVolume = 1f;

        private AudioSource _src;

        /// <summary>
        /// The tag subscribes to settings itself, so sources outside the manager follow slider
        /// changes as well.
        /// </summary>
        private void Awake()
        {
            _src = GetComponent<AudioSource>();
            AudioSettings.Changed += Apply;
        }

        private void OnEnable()
        {
            Apply();
        }

        private void OnDestroy()
        {
            AudioSettings.Changed -= Apply;
        }

        public void Apply()
        {
            // The source is looked up again if missing, since Apply can be called before Awake has
            // run.
            if (_src == null) _src = GetComponent<AudioSource>();
            if (_src != null) _src.volume = baseVolume * AudioSettings.Gain(channel);
        }
    }
}

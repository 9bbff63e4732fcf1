/*
 * Links the settings sliders and toggles to the static AudioSettings values while the panel is
 * enabled. OnEnable copies each current value into its control and then subscribes a lambda that
 * writes user changes back. OnDisable removes those same lambdas, so listeners don't pile up when
 * the panel is shown repeatedly. Controls left unassigned are skipped.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TELVOVIO.Audio
{
    public class AudioSettingsPanel : MonoBehaviour
    {
        public Slider master;
        public Slider music;
        public Slider sfx;
        public Toggle musicOn;
        public Toggle sfxOn;

        /// <summary>
        /// Keep the exact delegate instances, because RemoveListener only matches the instance that
        /// was added; a fresh lambda would remove nothing.
        /// </summary>
        private UnityAction<float> onMaster, onMusic, onSfx;
        private UnityAction<bool> onMusicOn, onSfxOn;

        private void OnEnable()
        {
            // Syncing without notify means other listeners on the control don't fire just because
            // the panel opened.
            if (master) { master.SetValueWithoutNotify(AudioSettings.MasterVolume); master.onValueChanged.AddListener(onMaster = v => AudioSettings.MasterVolume = v); }
            if (music) { music.SetValueWithoutNotify(AudioSettings.MusicVolume); music.onValueChanged.AddListener(onMusic = v => AudioSettings.MusicVolume = v); }
            if (sfx) { sfx.SetValueWithoutNotify(AudioSettings.SfxVolume); sfx.onValueChanged.AddListener(onSfx = v => AudioSettings.SfxVolume = v); }
            if (musicOn) { musicOn.SetIsOnWithoutNotify(AudioSettings.MusicEnabled); musicOn.onValueChanged.AddListener(onMusicOn = v => AudioSettings.MusicEnabled = v); }
            if (sfxOn) { sfxOn.SetIsOnWithoutNotify(AudioSettings.SfxEnabled); sfxOn.onValueChanged.AddListener(onSfxOn = v => AudioSettings.SfxEnabled = v); }
        }

        private void OnDisable()
        {
            if (master) master.onValueChanged.RemoveListener(onMaster);
            if (music) music.onValueChanged.RemoveListener(onMusic);
            if (sfx) sfx.onValueChanged.RemoveListener(onSfx);
            if (musicOn) musicOn.onValueChanged.RemoveListener(onMusicOn);
            if (sfxOn) sfxOn.onValueChanged.RemoveListener(onSfxOn);
        }
    }
}

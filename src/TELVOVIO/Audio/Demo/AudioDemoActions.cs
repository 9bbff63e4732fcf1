using UnityEngine;

namespace TELVOVIO.Audio.Demo
{
    /// <summary>
    /// Wire your own test buttons (UI Button OnClick) to these to audition
    /// music, ambience, SFX and UI sounds by clip key.
    /// </summary>
    public class AudioDemoActions : MonoBehaviour
    {
        public void MusicA() => AudioManager.Instance.PlayMusic("TunnelSprint");
        public void MusicB() => AudioManager.Instance.PlayMusic("DemoLoop");
        public void MusicStop() => AudioManager.Instance.StopMusic();

        public void AmbienceWind() => AudioManager.Instance.PlayAmbience("Wind");
        public void AmbienceCity() => AudioManager.Instance.PlayAmbience("City");
        public void AmbienceStop() => AudioManager.Instance.StopAmbience();

        public void SfxPowerUp() => AudioManager.Instance.PlaySfx("powerup");

        public void UiSuccess() => AudioManager.Instance.PlayUi(Audio.UiSound.Success);
        public void UiError() => AudioManager.Instance.PlayUi(Audio.UiSound.Error);

        /// <summary>Manual footstep for testing a surface (pass "Metal", "Grass", …).</summary>
        public void Step(string surface)
        {
            // Enum.Parse is case-sensitive and throws on an unknown name, and Camera.main must
            // exist; the step plays 3 m in front of the camera.
            AudioManager.Instance.PlayFootstep(
                (SurfaceType)System.Enum.Parse(typeof(SurfaceType), surface),
                Camera.main.transform.position + Camera.main.transform.forward * 3f,
                false, 1f);
        }
    }
}

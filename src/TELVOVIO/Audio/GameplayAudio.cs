/*
 * Turns gameplay events into named sound effects played through AudioManager; the handlers are
 * subscribed once by Install after the first scene loads. A bounce plays two effects at the
 * mushroom, while the king's charge sound is kept so the launch event can stop it before firing
 * the launch effects.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Binds the library to gameplay events.
    /// </summary>
    public static class GameplayAudio
    {
        // The Mushroom King's charge sound plays until the release, which stops
        // it and fires the king's own one-shot.
        private static AudioSource _kingCharge;
        /// <summary>
        /// Remembered at start so StopKingCharge stops the pooled voice only while it is still
        /// playing the charge clip, since the pool may have handed that voice to another sound.
        /// </summary>
        private static AudioClip _kingChargeClip;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            MushroomJumperBounce.OnBounced += OnMushroomBounce;
            MushroomKingLauncher.OnCharge += OnKingCharge;
            MushroomKingLauncher.OnLaunch += OnKingLaunch;
            NavBeacon.OnReached += OnBeaconReached;
        }

        /// <summary>Plays the named sfx at the position through the AudioManager and returns the voice.</summary>
        public static AudioSource PlayFor(PlayerController who, string sfx, Vector3 at,
                                          float volumeScale = 1f, float pitch = 1f)
        {
            // Returns null when the effect is missing or the effects channel gain is zero.
            return AudioManager.Instance.PlaySfx(sfx, at, volumeScale, pitch);
        }

        private static void OnMushroomBounce(MushroomJumperBounce m, Collider player)
        {
            PlayerController pc;
            PlayerImpulse.TryGet(player, out pc);
            Vector3 at = m.transform.position;
            PlayFor(pc, "mushroom_bounce", at);
            PlayFor(pc, "launch_whoosh", at, 0.7f, 1.1f);
        }

        private static void OnKingCharge(MushroomKingLauncher k, PlayerController pc)
        {
            // Ending any earlier charge first keeps repeated charges from stacking.
            StopKingCharge();
            _kingCharge = PlayFor(pc, "mushroom_king_charge", k.transform.position);
            // Stays null when no voice was returned, and StopKingCharge then does nothing.
            _kingChargeClip = _kingCharge != null ? _kingCharge.clip : null;
        }

        private static void OnKingLaunch(MushroomKingLauncher k, PlayerController pc)
        {
            StopKingCharge();
            PlayFor(pc, "mushroom_king_launch", k.transform.position);
            PlayFor(pc, "launch_whoosh", k.transform.position, 1f, 0.9f);
        }

        private static void StopKingCharge()
        {
            // The clip check stops a reused voice only while it still holds the charge clip, so
            // another sound that took it over keeps playing.
            if (_kingCharge != null && _kingCharge.isPlaying && _kingCharge.clip == _kingChargeClip)
                _kingCharge.Stop();
            _kingCharge = null;
            _kingChargeClip = null;
        }

        private static void OnBeaconReached(NavBeacon b)
        {
        }
    }
}

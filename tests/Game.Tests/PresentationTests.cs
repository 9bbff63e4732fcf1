// Audio, effects, video and IK joined to the running game: Map_2 as the player builds it, and the menu's video.
using System.IO;
using System.Linq;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Xunit;
using AudioSettings = TELVOVIO.Audio.AudioSettings;

namespace Game.Tests
{
    /// <summary>
    /// Tests start a match with StartMatch, move the player with Place, drive inputs through
    /// InputHost and read sounds and effects from the running scene.
    /// </summary>
    public class PresentationTests : MatchTest
    {
        /// <summary>The voice playing the named clip, if any.</summary>
        private static AudioSource Playing(string clip) =>
            Object.FindObjectsByType<AudioSource>().FirstOrDefault(s => s.isPlaying && s.clip != null && s.clip.name == clip);

        /// <summary>
        /// Live particle count of the player's child system with that name. First throws if there
        /// is none.
        /// </summary>
        private static int Particles(string system) =>
            Player.GetComponentsInChildren<ParticleSystem>().First(p => p.name == system).particleCount;

        [Fact]
        public void MusicDucksAfterTheIntroCrossfadesAndFollowsPersistedVolume()
        {
            StartMatch();
            Run(1.5f);
            Assert.Equal("TunnelSprint", AudioManager.Instance.CurrentMusic);
            var intro = Playing("TunnelSprint");
            // While the intro runs, the music plays at half of 0.8 times the channel gain. With a
            // gain of 1 that is 0.4, checked to three decimals.
            Assert.Equal(0.8f * 0.5f * AudioSettings.Gain(AudioChannel.Music), intro.volume, 3);

            AudioManager.Instance.PlayMusic("DemoLoop");
            // Two seconds are enough for the crossfade to end. The old clip stops and DemoLoop
            // plays at the full 0.8 times gain.
            Run(2f);
            Assert.Null(Playing("TunnelSprint"));
            var demo = Playing("DemoLoop");
            Assert.Equal(0.8f * AudioSettings.Gain(AudioChannel.Music), demo.volume, 3);

            float saved = AudioSettings.MusicVolume;
            try
            {
                AudioSettings.MusicVolume = 0.5f;
                // Volume changes reach the source already playing, because its volume still tracks
                // Gain after MusicVolume changes.
                Assert.Equal(0.8f * AudioSettings.Gain(AudioChannel.Music), demo.volume, 3);
                // Flush writes the setting out. After Reset and Setup, the stored "audio.music" is
                // read back as 0.5.
                AudioSettings.Flush();
                Engine.Reset();
                global::Player.Program.Setup(false, DataFolder);
                Assert.Equal(0.5f, PlayerPrefs.GetFloat("audio.music"));
            }
            finally { AudioSettings.MusicVolume = saved; }
        }

        [Fact]
        public void AMutedChannelStaysSilent()
        {
            StartMatch();
            // SfxEnabled is static and persists, so it is restored in finally even if an assert
            // fails.
            AudioSettings.SfxEnabled = false;
            try
            {
                InputHost.Press("Jump");
                Run(0.1f);
                Assert.Null(Playing("jump"));
            }
            finally { AudioSettings.SfxEnabled = true; }
            // The second jump needs the player on the ground and the key released and pressed
            // again.
            RunUntil(() => Player.IsGrounded);
            InputHost.Release("Jump");
            InputHost.Press("Jump");
            Run(0.1f);
            Assert.NotNull(Playing("jump"));
        }

        [Fact]
        public void EnteringAZoneSwitchesTheAmbience()
        {
            StartMatch();
            Assert.Equal("City", AudioManager.Instance.CurrentAmbience);
            // Standing at z 25 puts the player in the zone whose ambience is Wind.
            Place(new Vector3(0f, 0f, 25f));
            Assert.Equal("Wind", AudioManager.Instance.CurrentAmbience);
            Assert.NotNull(Playing("Wind"));
        }

        [Fact]
        public void FootstepsPickTheTaggedSurfaceAndTheHeightPicksTheAmbience()
        {
            StartMatch();
            var feet = Player.GetComponent<CharacterFootsteps>();
            Assert.Equal(SurfaceType.Grass, feet.CurrentSurface);
            // Placed on the wood surface at z 7.5, walking for 0.8 seconds plays the wood step
            // clip.
            Place(new Vector3(0f, 0.1f, 7.5f));
            InputHost.Press("Move");
            Run(0.8f);
            Assert.Equal(SurfaceType.Wood, feet.CurrentSurface);
            Assert.NotNull(Playing("step_wood"));
            InputHost.Release("Move");

            // Up the lift, the view is in the map's high band: the wind comes in; back down, the city's hum.
            Assert.Equal("City", AudioManager.Instance.CurrentAmbience);
            Place(new Vector3(35f, 0.5f, 10f));
            RunUntil(() => AudioManager.Instance.CurrentAmbience == "Wind");
            // The lift carried the player above 9 in height. That height band brought in Wind, and
            // returning to the origin brings back City.
            Assert.True(Player.transform.position.y > 9f);
            Place(new Vector3(0f, 0f, 0f));
            RunUntil(() => AudioManager.Instance.CurrentAmbience == "City");
        }

        [Fact]
        public void JumpPadsDashAndPowerUpPlayTheirSounds()
        {
            StartMatch();
            InputHost.Press("Jump");
            Run(0.1f);
            Assert.NotNull(Playing("jump"));
            InputHost.Release("Jump");

            // The player is placed before a jump pad and then a mushroom while Move is held. After
            // each, it waits for landing before the next.
            Place(new Vector3(0f, 0f, 19f));
            InputHost.Press("Move");
            RunUntil(() => Playing("jump_pad") != null, 2f);
            Run(0.5f);
            RunUntil(() => Player.IsGrounded, 5f);
            Place(new Vector3(15f, 0f, 8f));
            RunUntil(() => Playing("mushroom_bounce") != null, 2f);
            Run(0.5f);
            RunUntil(() => Player.IsGrounded, 5f);
            InputHost.Release("Move");

            InputHost.Press("DashEnable");
            Run(0.1f);
            Assert.NotNull(Playing("powerup_dash"));
            Assert.NotNull(Playing("powerup_equip"));
            // Waits a second after equipping before dashing.
            Run(1f);
            InputHost.Press("Dash");
            Run(0.1f);
            Assert.NotNull(Playing("dash_boost"));
        }

        [Fact]
        public void ALiftPlaysItsStartLoopAndStop()
        {
            StartMatch();
            var lift = GameObject.Find("Lift");
            Place(new Vector3(35f, 0.5f, 10f));
            RunUntil(() => Playing("lift_start") != null, 3f);
            Run(0.5f);
            Assert.True(lift.GetComponent<AudioSource>().isPlaying);
            Assert.Equal("lift_loop", lift.GetComponent<AudioSource>().clip.name);
            // Once the lift has risen above 10.2, a short wait lets its stop clip start.
            RunUntil(() => lift.transform.position.y > 10.2f, 5f);
            Run(0.2f);
            Assert.NotNull(Playing("lift_stop"));
        }

        [Fact]
        public void UiButtonsPlayTheirSound()
        {
            StartMatch();
            var uiVoice = GameObject.Find("UI").GetComponent<AudioSource>();
            Assert.False(uiVoice.isPlaying);
            // The click is on the Pause element of the router's current screen. The UI object's
            // source must go from silent to playing.
            UIToolkitHost.Click(MatchUI.Instance.Router.Current.Root.Q("Pause"));
            Assert.True(uiVoice.isPlaying);
        }

        [Fact]
        public void ACheckpointRespawnPlaysThePresentationAndGivesInputBack()
        {
            StartMatch();
            var presentation = Player.GetComponent<RespawnPresentation>();
            // A drop to y -60 sets off the respawn.
            Place(new Vector3(0f, -60f, 0f));
            Run(0.1f);
            Assert.True(presentation.IsPlaying);
            Assert.NotNull(Playing("respawn"));
            // Press reports 0 while the presentation holds input and 1 after it ends, here after
            // two seconds.
            Assert.Equal(0, InputHost.Press("Move"));
            InputHost.Release("Move");
            Run(2f);
            Assert.False(presentation.IsPlaying);
            Assert.Equal(1, InputHost.Press("Move"));
        }

        [Fact]
        public void AWinPlaysTheGoalsCelebrationOnce()
        {
            StartMatch();
            var goal = Object.FindAnyObjectByType<WinPlatformVFX>();
            // The goal has no particle systems until it is reached. Raising the win again
            // afterwards must not add more.
            Assert.Empty(goal.GetComponentsInChildren<ParticleSystem>());
            Place(new Vector3(0f, 0.5f, 55f));
            Run(0.5f);
            var systems = goal.GetComponentsInChildren<ParticleSystem>();
            Assert.Contains(systems, p => p.particleCount > 0);
            GameManager.RaiseMatchWon(0);
            Assert.Equal(systems.Length, goal.GetComponentsInChildren<ParticleSystem>().Length);
        }

        [Fact]
        public void JumpLandingAndBoostEffectsFireFromCharacterVfx()
        {
            StartMatch();
            // Streaks are empty before the jump, so a count above zero afterwards comes from the
            // jump itself.
            Assert.Equal(0, Particles("~VFX_Streaks"));
            InputHost.Press("Jump");
            Run(0.1f);
            Assert.True(Particles("~VFX_Streaks") > 0);
            InputHost.Release("Jump");

            Place(new Vector3(-15f, 2.5f, 12f));
            Place(new Vector3(-15f, 8f, 5f));
            // Falling onto the ground from height yields landing smoke and a ring.
            RunUntil(() => Player.IsGrounded, 3f);
            Run(0.05f);
            Assert.True(Particles("~VFX_Smoke") > 0);
            Assert.True(Particles("~VFX_Ring") > 0);

            InputHost.Press("DashEnable");
            Run(0.1f);
            InputHost.Press("Dash");
            Run(0.1f);
            // The activation beat gets its side-on shot, which hands back to play.
            Assert.Equal(500, Object.FindObjectsByType<CinemachineCamera>().Single(c => c.name == "~BoostCam").Priority.Value);
            Run(1.5f);
            InputHost.Press("Move");
            // Boost effects are checked only once the player is boosting and moving faster than 2.
            RunUntil(() => Player.IsBoosting && Player.CurrentVelocity.magnitude > 2f, 3f);
            Run(0.05f);
            Assert.True(Particles("~VFX_Stars") > 0);
            Assert.True(Player.GetComponent<LightningAura>().IsOn);
            RunUntil(() => !Object.FindObjectsByType<CinemachineCamera>().Any(c => c.name == "~BoostCam"));
        }

        [Fact]
        public void FootAndHandIkSetTheirGoals()
        {
            StartMatch();
            // Standing at height 0.1, the left foot goal carries real weight and sits at that
            // height to one decimal.
            Place(new Vector3(0f, 0.1f, 8f));
            Run(0.5f);
            var animator = Player.GetComponent<Animator>();
            Assert.Equal(PlayerTraversalController.TraversalState.Idle, Player.GetComponent<PlayerTraversalController>().currentState);
            Assert.True(animator.GetIKPositionWeight(AvatarIKGoal.LeftFoot) > 0.5f);
            Assert.Equal(0.1f, animator.GetIKPosition(AvatarIKGoal.LeftFoot).y, 1);

            var grip = new GameObject("Grip").transform;
            grip.position = new Vector3(0.3f, 2f, 8.5f);
            // Both hands are given the same grip transform, so the right hand's goal must match it
            // at full weight.
            Player.GetComponent<HandIK>().SetHandTargets(grip, grip);
            Run(0.5f);
            Assert.Equal(1f, animator.GetIKPositionWeight(AvatarIKGoal.RightHand));
            Assert.Equal(grip.position, animator.GetIKPosition(AvatarIKGoal.RightHand));
        }

        [Fact]
        public void TheMenuVideoLoopsItsFileAndFollowsTheMusicVolume()
        {
            // Only the Home scene is loaded, with no match, so the menu video is tested on its
            // own.
            Engine.LoadFirstScene("Home");
            var video = Object.FindAnyObjectByType<VidSequencePlayer>().GetComponent<VideoPlayer>();
            Run(1.5f);
            Assert.True(video.isPlaying);
            Assert.Equal(Path.Combine(Application.streamingAssetsPath, "MenuLoop.mp4"), video.url);
            // Audio track 0 of the video follows the music channel gain.
            Assert.Equal(AudioSettings.Gain(AudioChannel.Music), video.GetDirectAudioVolume(0));

            float saved = AudioSettings.MusicVolume;
            try
            {
                AudioSettings.MusicVolume = 0.25f;
                // Here the music gain is MasterVolume times MusicVolume, so with a master of 1 the
                // video plays at 0.25.
                Assert.Equal(AudioSettings.MasterVolume * 0.25f, video.GetDirectAudioVolume(0));
            }
            finally { AudioSettings.MusicVolume = saved; }
            Run(12f);
            Assert.True(video.isPlaying);   // the film loops past its length
        }
    }
}

// The solo match on Map_2 as the player builds it: the intro, the HUD, the player's moves, the map's props, the
// beacons and checkpoints, the goal and what follows it, pause and leave.
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    public class GameplayTests : EngineTest
    {
        private static PlayerController Player => GameManager.Instance.MyPlayer;

        /// <summary>A label's text on the screen shown.</summary>
        private static string Text(string name) => MatchUI.Instance.Router.Current.Root.Q<TextElement>(name)?.text;

        /// <summary>Loads Map_2 and runs the intro until the HUD is up.</summary>
        private static void StartMatch()
        {
            GlobalScript.CurrentGameMode = GameMode.Solo;
            Engine.LoadFirstScene("Map_2");
            RunUntil(() => MatchUI.Instance.Router?.Current?.ScreenName == "Hud", 30f);
            Run(0.1f);
        }

        /// <summary>Puts the player at a spot, facing along <paramref name="facing"/>, and lets it settle.</summary>
        private static void Place(Vector3 at, Vector3? facing = null)
        {
            Player.Motor.SetPositionAndRotation(at, Quaternion.LookRotation(facing ?? Vector3.forward), true);
            Run(0.2f);
        }

        [Fact]
        public void IntroPlaysThenHandsTheCameraAndHudToPlay()
        {
            GlobalScript.CurrentGameMode = GameMode.Solo;
            Engine.LoadFirstScene("Map_2");
            Run(1f);
            Assert.True(MatchIntroCutscene.IsPlaying);
            Assert.Null(MatchUI.Instance.Router.Current);
            Assert.Equal(0, InputHost.Press("Move"));

            RunUntil(() => MatchUI.Instance.Router.Current != null, 30f);
            Run(0.5f);
            Assert.False(MatchIntroCutscene.IsPlaying);
            Assert.Equal("Hud", MatchUI.Instance.Router.Current.ScreenName);
            var gameplayCam = Assert.Single(Object.FindObjectsByType<CinemachineCamera>());
            Assert.Equal("ThirdPersonCam", gameplayCam.name);
            Assert.True(Vector3.Distance(Camera.main.transform.position, gameplayCam.transform.position) < 0.1f);
            Assert.Equal(1, InputHost.Press("Move"));
        }

        [Fact]
        public void WalkingSprintingDrainStaminaThatRefills()
        {
            StartMatch();
            InputHost.Press("Move");
            Run(1f);
            float walked = Player.transform.position.z;
            Assert.True(walked > 2f, $"walked {walked}");
            Assert.Equal(100f, Player.CurrentStamina);

            InputHost.Press("Sprint");
            Run(1f);
            Assert.True(Player.IsSprinting);
            Assert.True(Player.transform.position.z - walked > 6f, "a sprint outruns a walk");
            Assert.InRange(Player.CurrentStamina, 85f, 90f);

            InputHost.Release("Sprint");
            InputHost.Release("Move");
            float tired = Player.CurrentStamina;
            Run(1f);
            Assert.Equal(tired, Player.CurrentStamina);
            Run(1f);
            Assert.True(Player.CurrentStamina > tired);
        }

        [Fact]
        public void JumpLeavesTheGroundAndCoyoteTimeForgivesALateJumpOnly()
        {
            StartMatch();
            InputHost.Press("Jump");
            Run(0.2f);
            Assert.False(Player.IsGrounded);
            Assert.True(Player.transform.position.y > 0.5f);
            RunUntil(() => Player.IsGrounded);

            // Walking off the ledge block: within coyote time a jump still goes up, after it the player keeps falling.
            Place(new Vector3(-15f, 2.5f, 12.5f));
            InputHost.Press("Move");
            RunUntil(() => !Player.IsGrounded);
            InputHost.Release("Jump");
            InputHost.Press("Jump");
            Run(0.05f);
            Assert.True(Player.CurrentVelocity.y > 5f);

            RunUntil(() => Player.IsGrounded);
            Place(new Vector3(-15f, 2.5f, 12.5f));
            RunUntil(() => !Player.IsGrounded);
            Run(0.25f);
            InputHost.Release("Jump");
            InputHost.Press("Jump");
            Run(0.05f);
            Assert.True(Player.CurrentVelocity.y < 0f);
        }

        [Fact]
        public void HudCountsTimeAltitudeCoinsAndCheckpoints()
        {
            StartMatch();
            Assert.Equal("0/2", Text("Collected"));
            Assert.Equal("0/3", Text("Checkpoints"));
            InputHost.Press("Move");
            Run(3f);
            Assert.Equal("00:03", Text("Timer"));
            Assert.Equal("2/2", Text("Collected"));
            Assert.Equal("1/3", Text("Checkpoints"));

            Place(new Vector3(-15f, 2.5f, 12f));
            Run(0.1f);
            Assert.Equal("8FT", Text("Altitude"));
        }

        [Fact]
        public void ACoinCountsOnceAndLeaves()
        {
            StartMatch();
            Place(new Vector3(0f, 0f, 4.5f));
            Run(0.2f);
            Place(new Vector3(0f, 0f, 4.5f));
            Assert.Equal(1, CoinTracker.Count);
            Run(2f);
            Assert.Single(Object.FindObjectsByType<MapCoin>());
        }

        [Fact]
        public void LedgeGrabHangsAndClimbsOver()
        {
            StartMatch();
            Place(new Vector3(-15f, 0f, 10f));
            InputHost.Press("Move");
            InputHost.Press("Jump");
            RunUntil(() => Player.CurrentState == PlayerController.CharacterState.LedgeHanging, 3f);
            InputHost.Release("Move");
            InputHost.Release("Jump");
            Run(0.5f);
            Assert.Equal(PlayerController.CharacterState.LedgeHanging, Player.CurrentState);
            InputHost.Press("Jump");
            RunUntil(() => Player.CurrentState == PlayerController.CharacterState.ClimbingOver, 1f);
            RunUntil(() => Player.IsGrounded, 3f);
            Assert.InRange(Player.transform.position.y, 2.4f, 2.7f);
        }

        [Fact]
        public void StickyGlovesClimbAWallDrainingStaminaToTheTop()
        {
            StartMatch();
            Place(new Vector3(-25f, 0f, 9.5f));
            InputHost.Press("Sticky");
            Assert.True(Player.HasPowerUp(PowerUp.Sticky));
            InputHost.Press("Move");
            RunUntil(() => Player.CurrentState == PlayerController.CharacterState.WallClimbing, 3f);
            Run(1f);
            Assert.True(Player.CurrentStamina < 90f);
            Assert.True(Player.transform.position.y > 1f);
            RunUntil(() => Player.IsGrounded && Player.transform.position.y > 4.9f, 10f);
        }
    }
}

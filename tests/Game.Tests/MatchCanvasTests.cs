// Map_2's uGUI HUD canvas beside the UI Toolkit HUD, as the player's start builds it: the power-up banner and quick buttons,
// the gear slots, the height bar and coin count following the match; the joystick; the end panel and the quit button.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// These tests start a match through MatchTest's helpers, then only read and click the
    /// HUDCanvas hierarchy by child path, so renaming any child in the scene breaks them.
    /// </summary>
    public class MatchCanvasTests : MatchTest
    {
        /// <summary>
        /// The canvas is looked up by name on every use, so it is always the one in the currently
        /// loaded scene; GameObject.Find sees only active objects and returns null otherwise, and
        /// reading .transform then throws.
        /// </summary>
        private static Transform Hud => GameObject.Find("HUDCanvas").transform;

        /// <summary>
        /// Path is relative to the canvas and may descend with slashes, e.g.
        /// "GearDash/numberBar/Count".
        /// </summary>
        private static string Text(string path) => Hud.Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Quick buttons are named "Quick" plus the enum name, so PowerUp.Dash looks up
        /// "QuickDash"; the CanvasGroup's alpha, blocksRaycasts and interactable say whether the
        /// button is live.
        /// </summary>
        private static CanvasGroup Quick(PowerUp powerUp) => Hud.Find("Quick" + powerUp).GetComponent<CanvasGroup>();

        [Fact]
        public void HudFollowsThePowerUpGearHeightAndCoins()
        {
            StartMatch();
            var banner = Hud.Find("PowerUpBanner");
            var height = Hud.Find("HeightBar").GetComponent<Image>();
            // At start the dash gear holds ten charges, no quick button is visible and the height
            // bar is a quarter full.
            Assert.Equal("x10", Text("GearDash/numberBar/Count"));
            Assert.Equal(0f, Quick(PowerUp.Dash).alpha);
            Assert.Equal(0.25f, height.fillAmount, 2);

            // Clicking the gear slot spends one charge and turns the power-up on; after half a
            // second the banner is expected at an x scale of 0.2.
            Assert.True(UGuiHost.Click(Hud.Find("GearDash").gameObject));
            Run(0.5f);
            Assert.Equal("x9", Text("GearDash/numberBar/Count"));
            Assert.True(Player.HasPowerUp(PowerUp.Dash));
            Assert.Equal("Dash", Text("PowerUpBanner/PowerUpName"));
            Assert.Equal(0.2f, banner.localScale.x, 3);
            Assert.True(Quick(PowerUp.Dash).alpha == 1f && Quick(PowerUp.Dash).blocksRaycasts);
            Assert.Equal(0f, Quick(PowerUp.Sticky).alpha);
            Assert.True(UGuiHost.Click(Hud.Find("GearDash").gameObject));   // already on: no second charge is spent
            Assert.Equal("x9", Text("GearDash/numberBar/Count"));

            // Holding Move for two seconds must pick up exactly two coins along the route.
            InputHost.Press("Move");
            Run(2f);
            InputHost.Release("Move");
            Assert.Equal("2", Text("Coins/CoinCount"));
            // After placing the runner, the expected fill is 22.5 / 80, about 0.281.
            Place(new Vector3(-15f, 2.5f, 12f));
            Assert.Equal(22.5f / 80f, height.fillAmount, 2);

            // Ten more seconds outlast the power-up: the banner collapses and the dash quick
            // button is hidden and not clickable.
            Run(10f);
            Assert.Equal(0f, banner.localScale.x, 3);
            Assert.False(Quick(PowerUp.Dash).alpha > 0f || Quick(PowerUp.Dash).interactable);
        }

        [Fact]
        public void JoystickDragMovesTheRunnerAndReleaseStopsIt()
        {
            StartMatch();
            var stick = Hud.Find("Joystick").GetComponent<VirtualJoystickPlayerInput>();
            var knob = (RectTransform)stick.transform.Find("Knob");
            // The player's `drag Joystick 0 300 2`: pressed at its centre, then 2.5 px up a frame.
            var drag = UGuiHost.Drag(UGuiHost.Find("Joystick"), new Vector2(0f, 300f), 120);
            Assert.True(drag.MoveNext());
            Engine.Step(global::Player.Program.FrameTime);
            drag.MoveNext();
            Assert.Equal(Vector2.zero, stick.Value);   // inside the dead zone
            // Sixty more frames carry the pointer about 61 × 2.5 = 152.5 px up, past the knob's 75
            // px reach, so the value saturates at (0, 1) and the knob is clamped at 75.
            for (int i = 0; i < 60; i++)
            {
                Engine.Step(global::Player.Program.FrameTime);
                drag.MoveNext();
            }
            Assert.Equal(new Vector2(0f, 1f), stick.Value);
            Assert.Equal(new Vector2(0f, 75f), knob.anchoredPosition);
            Assert.True(Player.transform.position.z > 2f);

            while (drag.MoveNext()) Engine.Step(global::Player.Program.FrameTime);
            Assert.Equal(Vector2.zero, knob.anchoredPosition);
            // Half a second lets the runner settle; the position must then stay put for another
            // half second.
            Run(0.5f);
            float stopped = Player.transform.position.z;
            Run(0.5f);
            Assert.Equal(stopped, Player.transform.position.z, 2);
        }

        [Fact]
        public void EndPanelShowsTheWinWithTheCoinsAndItsContinueGoesHome()
        {
            StartMatch();
            var end = Hud.Find("MatchEnd");
            // Both result panels start hidden.
            Assert.False(end.Find("MatchWin").gameObject.activeSelf || end.Find("MatchLoss").gameObject.activeSelf);
            InputHost.Press("Move");
            // Holding Move reaches the finish within 30 s, and this solo run counts as a win.
            RunUntil(() => GameManager.MatchOver, 30f);
            InputHost.Release("Move");
            Assert.True(end.Find("MatchWin").gameObject.activeSelf);
            Assert.False(end.Find("MatchLoss").gameObject.activeSelf);
            Assert.Equal("Coins: 2", Text("MatchEnd/MatchCoins"));

            Assert.True(UGuiHost.Click(UGuiHost.Find("Continue")));
            RunUntil(() => SceneManager.GetActiveScene().name == "Home", 10f);
        }

        [Fact]
        public void EndPanelShowsALossWhenTheOtherTeamWins()
        {
            // The map is loaded directly in one-versus-one mode so that team 1 winning is shown as
            // the player's loss.
            GlobalScript.CurrentGameMode = GameMode.OneVsOne;
            Engine.LoadFirstScene("Map_2");
            Run(0.5f);
            GameManager.RaiseMatchWon(1);
            Assert.True(Hud.Find("MatchEnd/MatchLoss").gameObject.activeSelf);
            Assert.False(Hud.Find("MatchEnd/MatchWin").gameObject.activeSelf);
        }

        [Fact]
        public void QuitButtonLeavesTheMatchForHome()
        {
            StartMatch();
            // Quitting must load Home within ten seconds.
            Assert.True(UGuiHost.Click(UGuiHost.Find("QuitButton")));
            RunUntil(() => SceneManager.GetActiveScene().name == "Home", 10f);
        }
    }
}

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
    /// <summary>Tests of the match on Map_2: its player, the start of play and placing the player at a prop.</summary>
    public abstract class MatchTest : EngineTest
    {
        /// <summary>
        /// Read through GameManager.Instance on every access, so it always follows the player of
        /// the scene currently loaded rather than one captured when an earlier test ran.
        /// </summary>
        protected static PlayerController Player => GameManager.Instance.MyPlayer;

        /// <summary>Loads Map_2 and runs the intro until the HUD is up.</summary>
        protected static void StartMatch()
        {
            // The game mode is set before the scene loads, the same order every test that starts
            // Map_2 keeps.
            GlobalScript.CurrentGameMode = GameMode.Solo;
            Engine.LoadFirstScene("Map_2");
            // The null-conditionals let the wait start while the router or its first screen do not
            // exist yet during the intro; 30 seconds of real time bounds the whole intro.
            RunUntil(() => MatchUI.Instance.Router?.Current?.ScreenName == "Hud", 30f);
            // A short extra run lets the HUD's first frame finish before the test reads or clicks
            // anything.
            Run(0.1f);
        }

        /// <summary>Puts the player at a spot, facing along <paramref name="facing"/>, and lets it settle.</summary>
        protected static void Place(Vector3 at, Vector3? facing = null)
        {
            // With no facing given the player looks along +z, the direction the walking tests
            // measure progress in.
            Player.Motor.SetPositionAndRotation(at, Quaternion.LookRotation(facing ?? Vector3.forward), true);
            // Zeroing the velocity stops speed from before the teleport carrying the player away
            // from the spot.
            Player.Motor.BaseVelocity = Vector3.zero;
            Run(0.2f);
        }
    }

    public class GameplayTests : MatchTest
    {
        /// <summary>A label's text on the screen shown.</summary>
        private static string Text(string name) => MatchUI.Instance.Router.Current.Root.Q<TextElement>(name)?.text;

        [Fact]
        public void IntroPlaysThenHandsTheCameraAndHudToPlay()
        {
            GlobalScript.CurrentGameMode = GameMode.Solo;
            Engine.LoadFirstScene("Map_2");
            Run(1f);
            // One second in, the intro is still running and no screen is up.
            Assert.True(MatchIntroCutscene.IsPlaying);
            Assert.Null(MatchUI.Instance.Router.Current);
            // A press that reaches the player returns 1, so 0 here shows that input is held back
            // while the intro plays.
            Assert.Equal(0, InputHost.Press("Move"));

            RunUntil(() => MatchUI.Instance.Router.Current != null, 30f);
            Run(0.5f);
            Assert.False(MatchIntroCutscene.IsPlaying);
            Assert.Equal("Hud", MatchUI.Instance.Router.Current.ScreenName);
            // Exactly one camera other than the ride camera must exist, and it must be the
            // third-person one.
            var gameplayCam = Assert.Single(Object.FindObjectsByType<CinemachineCamera>(), c => c.name != "RideCam");
            Assert.Equal("ThirdPersonCam", gameplayCam.name);
            // The main camera sitting within 0.1 of it shows the view has been handed to gameplay.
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
            // One second of walking from the spawn must cover more than 2 units along z.
            Assert.True(walked > 2f, $"walked {walked}");
            // Walking alone leaves stamina full at 100.
            Assert.Equal(100f, Player.CurrentStamina);

            InputHost.Press("Sprint");
            Run(1f);
            Assert.True(Player.IsSprinting);
            // A second of sprinting must add more than 6 units on top of the walked distance.
            Assert.True(Player.transform.position.z - walked > 6f, "a sprint outruns a walk");
            Assert.InRange(Player.CurrentStamina, 85f, 90f);

            InputHost.Release("Sprint");
            InputHost.Release("Move");
            float tired = Player.CurrentStamina;
            Run(1f);
            // For the first second after stopping, stamina does not move, so a refill starts only
            // after a pause.
            Assert.Equal(tired, Player.CurrentStamina);
            Run(1f);
            Assert.True(Player.CurrentStamina > tired);
        }

        [Fact]
        public void JumpLeavesTheGroundAndCoyoteTimeForgivesALateJumpOnly()
        {
            StartMatch();
            // Jump stays held from here until the release further down.
            InputHost.Press("Jump");
            Run(0.2f);
            Assert.False(Player.IsGrounded);
            Assert.True(Player.transform.position.y > 0.5f);
            RunUntil(() => Player.IsGrounded);

            // Walking off the ledge block: within coyote time a jump still goes up, after it the player keeps falling.
            Place(new Vector3(-15f, 2.5f, 12.5f));
            InputHost.Press("Move");
            RunUntil(() => !Player.IsGrounded);
            // Jump is still held from the first jump, so it is released and pressed again to make
            // a fresh press.
            InputHost.Release("Jump");
            InputHost.Press("Jump");
            Run(0.05f);
            // Jumping just after leaving the ledge still launches upward at more than 5.
            Assert.True(Player.CurrentVelocity.y > 5f);

            RunUntil(() => Player.IsGrounded);
            // Move and Jump are still held, so the player walks off the same ledge again without
            // new input.
            Place(new Vector3(-15f, 2.5f, 12.5f));
            RunUntil(() => !Player.IsGrounded);
            // Waiting a quarter second off the ledge takes the player past coyote time, so the
            // fresh press must leave them still falling.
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
            // At the start, none of the two coins and none of the three checkpoints are counted.
            Assert.Equal("0/2", Text("Collected"));
            Assert.Equal("0/3", Text("Checkpoints"));
            InputHost.Press("Move");
            Run(3f);
            Assert.Equal("00:03", Text("Timer"));
            // Walking forward for three seconds picks up both coins and passes one checkpoint, and
            // the timer shows whole seconds as mm:ss.
            Assert.Equal("2/2", Text("Collected"));
            Assert.Equal("1/3", Text("Checkpoints"));

            Place(new Vector3(-15f, 2.5f, 12f));
            Run(0.1f);
            // Altitude is shown as whole feet with an FT suffix.
            Assert.Equal("8FT", Text("Altitude"));
        }

        [Fact]
        public void BagSpendsAChargeForDoubleJumpAndBoost()
        {
            StartMatch();
            // Clicking Bag opens it, and a slot in it can then take a click.
            Assert.True(UIToolkitHost.Click(UIToolkitHost.Find("Bag")));
            Assert.True(UIToolkitHost.Click(UIToolkitHost.Find("BagDoubleJump")));
            Assert.True(Player.HasPowerUp(PowerUp.DoubleJump));
            // The slot's label shows the charges left after one is spent on the power-up.
            Assert.Equal("x9", UIToolkitHost.Find("BagDoubleJump").Q<Label>().text);

            InputHost.Press("Jump");
            Run(0.3f);
            InputHost.Release("Jump");
            // Jump is released after 0.3 seconds so the next press counts as a second jump, made
            // while airborne.
            float falling = Player.CurrentVelocity.y;
            InputHost.Press("Jump");
            Run(0.05f);
            // The mid-air jump must raise vertical speed by more than 3 over the speed just before
            // it.
            Assert.True(Player.CurrentVelocity.y > falling + 3f, "the second jump lifts mid-air");
            InputHost.Release("Jump");
            RunUntil(() => Player.IsGrounded);

            UIToolkitHost.Click(UIToolkitHost.Find("Bag"));
            UIToolkitHost.Click(UIToolkitHost.Find("BagDash"));
            Assert.Equal("x9", UIToolkitHost.Find("BagDash").Q<Label>().text);
            InputHost.Press("Dash");
            Run(2f);
            // Two seconds after Dash, the boost is still on.
            Assert.True(Player.IsBoosting);
            InputHost.Press("Move");
            Run(1.5f);
            // The measurement starts after 1.5 seconds of walking so the player is already at full
            // speed.
            float start = Player.transform.position.z;
            Run(1f);
            // More than 7 units in a second, against more than 2 for the plain walk in the stamina
            // test.
            Assert.True(Player.transform.position.z - start > 7f, "a boosted walk outruns a walk");
        }

        [Fact]
        public void JumpPadAndMushroomKingLaunchThePlayer()
        {
            StartMatch();
            Place(new Vector3(0f, 0f, 18f));
            InputHost.Press("Move");
            // Walking from here onto the jump pad must give an upward speed above 10 within two
            // seconds.
            RunUntil(() => Player.CurrentVelocity.y > 10f, 2f);
            Run(0.5f);
            // The player must come down again within five seconds, so the next placement starts
            // from the ground.
            RunUntil(() => Player.IsGrounded, 5f);
            InputHost.Release("Move");

            Place(new Vector3(25f, 0f, 7f));
            InputHost.Press("Move");
            RunUntil(() => Player.CurrentVelocity.y > 10f, 2f);
            // Move is released once launched, so the height reached comes from the mushroom's
            // launch, not from walking.
            InputHost.Release("Move");
            RunUntil(() => Player.CurrentVelocity.y < 0f, 5f);
            // At the top of the arc, where vertical speed turns negative, the player is above 10.
            Assert.True(Player.transform.position.y > 10f);
        }

        [Fact]
        public void LiftsCarryThePlayerUpAndComeBack()
        {
            StartMatch();
            var lift = GameObject.Find("Lift").transform;
            Place(new Vector3(35f, 0.5f, 10f));
            Run(4f);
            // Four seconds on the lift take both the lift and the player above 9.
            Assert.True(lift.position.y > 9f);
            Assert.True(Player.transform.position.y > 9f);
            Place(new Vector3(35f, 0f, 0f));
            Run(5f);
            // With the player stepped off, the lift is back below 0.5 within five seconds.
            Assert.True(lift.position.y < 0.5f);

            var doorLift = GameObject.Find("DoorLift").transform;
            Place(new Vector3(45f, 0.5f, 10f));
            Run(1.5f);
            // The door lift covers its travel in 1.5 seconds each way.
            Assert.True(doorLift.position.y > 5f);
            Assert.True(Player.transform.position.y > 5f);
            Place(new Vector3(45f, 0f, 0f));
            Run(1.5f);
            Assert.True(doorLift.position.y < 0.1f);
        }

        [Fact]
        public void FlowerTrapHoldsThePlayerThenLetsGo()
        {
            StartMatch();
            var trap = Object.FindAnyObjectByType<FlowerTrap>();
            // Waiting for the trap to be open first means the player walks into an open trap
            // rather than a closed one.
            RunUntil(() => trap.CurrentPhase == FlowerTrap.Phase.Open, 15f);
            Place(new Vector3(55f, 0f, 10f));
            RunUntil(() => trap.CurrentPhase == FlowerTrap.Phase.Closed, 15f);
            Assert.True(trap.IsTrapping);
            // While the trap holds the player, a move press reaches nothing.
            Assert.Equal(0, InputHost.Press("Move"));

            RunUntil(() => trap.CurrentPhase == FlowerTrap.Phase.Opening, 10f);
            Assert.False(trap.IsTrapping);
            // On release the player is at z 12.6, checked to one decimal place.
            Assert.Equal(12.6f, Player.transform.position.z, 1);
            Assert.Equal(1, InputHost.Press("Move"));
        }

        [Fact]
        public void BeaconsLightInOrderAndALongFallRespawnsAtTheLastCheckpoint()
        {
            StartMatch();
            var navigator = Object.FindAnyObjectByType<BeaconNavigator>();
            // The chain's order is its own, so its first entry is the beacon named with a 3.
            Assert.Equal("Beacon (3)", navigator.chain[0].name);
            Assert.True(navigator.chain[0].IsActive);
            Place(new Vector3(0f, 0f, 12f));
            Run(1f);
            // Reaching the first beacon moves the active index to 1 and the light to the next
            // beacon.
            Assert.Equal(1, navigator.ActiveIndex);
            Assert.False(navigator.chain[0].IsActive);
            Assert.True(navigator.chain[1].IsActive);

            // Facing +x, the walk that follows runs off the map until a fall is counted.
            Place(new Vector3(70f, 0f, 12f), Vector3.right);
            InputHost.Press("Move");
            RunUntil(() => MatchSession.Falls == 1, 10f);
            InputHost.Release("Move");
            // The respawn point is the checkpoint reached earlier, not the spot of the fall.
            Assert.Equal(new Vector3(0f, 1f, 15f), Player.transform.position);
            Assert.Equal("1", Text("Falls"));
        }

        [Fact]
        public void SoloPracticeLoadsMap2ThroughTheLoadingOverlay()
        {
            Engine.LoadFirstScene("Loading");
            GlobalScript.CurrentGameMode = GameMode.Solo;
            LoadingOverlay.Instance.LoadScene("Map_2", LoadingOverlay.Reason.Solo);
            // The overlay is up at once, before any frame has run.
            Assert.True(LoadingOverlay.Instance.IsUp);
            // The scene switch and the overlay going down must both happen within ten seconds.
            RunUntil(() => SceneManager.GetActiveScene().name == "Map_2" && !LoadingOverlay.Instance.IsUp, 10f);
            Assert.True(Player.isActiveAndEnabled);
            Assert.NotNull(MatchUI.Instance);
        }

        [Fact]
        public void ALoadThatLeftTheOldSceneArrivesWhenThePlateGoesDownEarly()
        {
            Engine.LoadFirstScene("UIKit");
            GlobalScript.CurrentGameMode = GameMode.Solo;
            var overlay = LoadingOverlay.Instance;
            // A matchmaking error or the lobby closing once the interstitial scene is up, before the load is tracked.
            overlay.LoadScene("Map_2", LoadingOverlay.Reason.Solo);
            RunUntil(() => SceneManager.GetActiveScene().name == "Loading");
            Assert.Equal(LoadingOverlay.Phase.Waiting, overlay.Current);
            // Dismissed while waiting in the interstitial scene, the overlay must still let the
            // requested load finish.
            overlay.Dismiss("matchmaking error");
            RunUntil(() => SceneManager.GetActiveScene().name == "Map_2" && !overlay.IsUp);

            // The watchdog while the scene's activation is held for the bar.
            global::Player.Scenes.Set(overlay, "watchdogSeconds", 0.5f);
            overlay.LoadScene("UIKit");
            // Even with the watchdog firing, the load must arrive and the overlay must go down.
            RunUntil(() => SceneManager.GetActiveScene().name == "UIKit" && !overlay.IsUp);
        }

        [Fact]
        public void ReachingTheGoalWinsOnceBanksTheCoinsAndLobbyGoesHome()
        {
            using var account = StandInServer.Account();
            var config = global::Player.Scenes.Config;
            config.laravelBaseUrl = account.Url + "/api";
            LaravelApi.Configure(config);
            var signIn = LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "gameplay-test" });
            RunUntil(() => signIn.IsCompleted);
            // The guest session is saved before the match so the match's coin report is made for
            // this account.
            LaravelSession.Save(signIn.Result);
            int wins = 0;
            // Counts wins through the static event; the finally below unsubscribes so the handler
            // cannot reach later tests.
            void Won(int team) => wins++;
            GameManager.OnMatchWon += Won;
            try
            {
                StartMatch();
                // The balance is read after the match starts and before any coin is banked.
                long before = LaravelApiWallet();
                InputHost.Press("Move");
                // Walking straight ahead reaches the goal within 30 seconds.
                RunUntil(() => GameManager.MatchOver, 30f);
                Run(2f);
                // The extra two seconds after the match ends must not raise a second win.
                Assert.Equal(1, wins);
                Assert.Equal("Victory", MatchUI.Instance.Router.Current.ScreenName);
                Assert.Equal("VICTORY", Text("OutcomeWord"));
                // The player's card on the victory screen lists both coins as collected.
                Assert.Contains("2/2", UIToolkitHost.Texts(MatchUI.Instance.Router.Current.Root.Q("CardYou")));
                RunUntil(() => MatchCoinsService.Reported, 10f);
                // The wallet grows by exactly the amount the service reports as awarded, at least
                // one per coin.
                Assert.Equal(before + MatchCoinsService.LastAwarded, LaravelApiWallet());
                Assert.True(MatchCoinsService.LastAwarded >= 2);

                Assert.True(UIToolkitHost.Click(MatchUI.Instance.Router.Current.Root.Q("Lobby")));
                RunUntil(() => SceneManager.GetActiveScene().name == "Home", 10f);
                // Going to the lobby does not fire the win event again.
                Assert.Equal(1, wins);
            }
            finally { GameManager.OnMatchWon -= Won; }
        }

        /// <summary>
        /// Fetches the current balance, stepping frames until the request completes so that Result
        /// is read from a finished task.
        /// </summary>
        private static long LaravelApiWallet()
        {
            var wallet = LaravelApi.GetAsync<WalletDto>("/me/wallet");
            RunUntil(() => wallet.IsCompleted);
            return wallet.Result.Coins;
        }

        [Fact]
        public void PauseFreezesSoloTimeAndLeaveAsksThenGoesHome()
        {
            StartMatch();
            Run(1f);
            Assert.True(UIToolkitHost.Click(MatchUI.Instance.Router.Current.Root.Q("Pause")));
            Run(0.1f);
            Assert.IsType<PausePopup>(MatchUI.Instance.Popups.Current);
            // The pause popup sets time scale to 0.
            Assert.Equal(0f, Time.timeScale);
            float frozen = MatchSession.Elapsed;
            Run(2f);
            // Two seconds of frames leave the match clock unchanged, so it runs on scaled time.
            Assert.Equal(frozen, MatchSession.Elapsed);

            UIToolkitHost.Click(MatchUI.Instance.Popups.Current.Root.Q("Resume"));
            Run(1.5f);
            Assert.Equal(1f, Time.timeScale);
            // After resuming, the clock has moved on by more than a second of the 1.5 seconds run.
            Assert.True(MatchSession.Elapsed > frozen + 1f);

            UIToolkitHost.Click(MatchUI.Instance.Router.Current.Root.Q("Pause"));
            Run(0.5f);
            UIToolkitHost.Click(MatchUI.Instance.Popups.Current.Root.Q("Quit"));
            Run(0.5f);
            Assert.IsType<LeaveMatchPopup>(MatchUI.Instance.Popups.Current);
            // The leave prompt keeps the game paused.
            Assert.Equal(0f, Time.timeScale);
            UIToolkitHost.Click(MatchUI.Instance.Popups.Current.Root.Q("Leave"));
            RunUntil(() => SceneManager.GetActiveScene().name == "Home", 10f);
            // Leaving for Home puts time scale back to 1.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ALongFallReopensACompletedBeaconChainAtTheNearestBeacon()
        {
            StartMatch();
            var navigator = Object.FindAnyObjectByType<BeaconNavigator>();
            foreach (var z in new[] { 12f, 30f, 45f })
            {
                // Visiting the three beacons in turn completes the chain.
                Place(new Vector3(0f, 0f, z));
                Run(1f);
            }
            Assert.True(navigator.Completed);

            Place(new Vector3(0f, 25f, 28f));
            // A drop from high above, near the second beacon, lands the player there.
            RunUntil(() => Player.IsGrounded, 5f);
            Run(0.1f);
            Assert.False(navigator.Completed);
            Assert.Equal(1, navigator.ActiveIndex);
            // The landing reopens the chain at index 1 without counting a fall.
            Assert.Equal(0, MatchSession.Falls);
        }

        [Fact]
        public void RidesCarryTheRunnerAndTheirCameraTakesTheView()
        {
            StartMatch();
            // Each ride is a name, a spot on its deck and the height the runner must pass.
            foreach (var (name, deck, top) in new[] { ("Drone", new Vector3(15f, 0.5f, 30f), 9.9f), ("Helicopter", new Vector3(30f, 0.5f, 30f), 8f) })
            {
                var ride = GameObject.Find(name).transform;
                Place(deck);
                RunUntil(() => ride.position.y > top, 20f);
                Assert.True(Player.transform.position.y > top);
                Run(0.1f);
                // Once the ride has lifted the runner, the main camera sits on that ride's own
                // camera.
                Assert.True(Vector3.Distance(Camera.main.transform.position, ride.Find("RideCamAnchor/RideCam").position) < 0.1f, name + "'s camera");
            }

            // The crane slews its boom round with the runner on it.
            var crane = GameObject.Find("Crane").transform;
            Place(new Vector3(-30f, 0.5f, 50f));
            Run(9f);
            // After nine seconds the boom faces 236 degrees, checked to the whole degree, and the
            // runner is within 0.3 of the spot it carried them to.
            Assert.Equal(236f, crane.eulerAngles.y, 0);
            Assert.True(Vector3.Distance(new Vector3(-38.3f, 0.4f, 34.4f), Player.transform.position) < 0.3f);
        }

        [Fact]
        public void MovingPlatformsCarryTheRunnerAndThePowerUpRingSpinsReverse()
        {
            StartMatch();
            // The piston's deck keeps its tilted rig's rotation, taken once.
            var rig = GameObject.Find("PistonRig").transform;
            var deck = GameObject.Find("PistonDeck").GetComponent<KinematicCharacterController.PhysicsMover>();
            // The deck's rotation matches its tilted rig to within a tenth of a degree.
            Assert.True(Quaternion.Angle(rig.rotation, deck.TransientRotation) < 0.1f);
            // The runner is placed only once the deck is at its lowest, so it rides the whole way
            // up.
            RunUntil(() => deck.transform.position.y < 0.1f);
            Place(new Vector3(15f, 0.8f, -10f));
            RunUntil(() => deck.transform.position.y > 1.5f);
            // The runner stays grounded and sits above the deck as it rises.
            Assert.True(Player.IsGrounded && Player.transform.position.y > deck.transform.position.y + 0.3f);

            Place(new Vector3(25f, 0.6f, -10f));
            // The start values lie outside any expected height, so the first frame sets both
            // bounds.
            float low = 9f, high = -9f;
            for (int i = 0; i < 400; i++)
            {
                Engine.Step(global::Player.Program.FrameTime);
                low = Mathf.Min(low, Player.transform.position.y);
                high = Mathf.Max(high, Player.transform.position.y);
            }
            // A spread of more than 0.3 in the runner's height shows the raft moving them.
            Assert.True(high - low > 0.3f, "the raft bobs with the runner on it");

            var gear = GameObject.Find("Gear").transform;
            Place(new Vector3(37f, 0.5f, -10f));
            // The runner's offset from the gear's centre, compared with the same offset two
            // seconds later.
            var from = Player.transform.position - gear.position;
            Run(2f);
            // Two seconds on the gear turn the runner 60 degrees round its centre, checked to the
            // whole degree.
            Assert.Equal(60f, Vector3.Angle(from, Player.transform.position - gear.position), 0);

            var ring = GameObject.Find("Ring").transform;
            float angle = ring.localEulerAngles.z;
            Run(0.5f);
            // DeltaAngle takes the shortest signed turn, so a change from 10 to 340 reads as -30,
            // not 330; half a second must turn the ring 30 degrees in the negative direction.
            Assert.Equal(-30f, Mathf.DeltaAngle(angle, ring.localEulerAngles.z), 0);
        }

        [Fact]
        public void MushroomPadsHopTheRunnerFromPadToPad()
        {
            StartMatch();
            Place(new Vector3(45f, 0f, -19f));
            Run(2f);   // the camera settles behind the runner, whose stick is read along its view
            InputHost.Press("Move");
            InputHost.Press("Jump");
            var stoodOn = new System.Collections.Generic.HashSet<string>();
            // Three hundred frames with Move and Jump held, recording every collider the runner
            // stands on.
            for (int i = 0; i < 300; i++)
            {
                Engine.Step(global::Player.Program.FrameTime);
                if (Player.IsGrounded) stoodOn.Add(Player.Motor.GroundingStatus.GroundCollider.name);
            }
            // All three pads must appear; standing on anything else as well is allowed.
            Assert.Superset(new System.Collections.Generic.HashSet<string> { "MushroomPad (1)", "MushroomPad (2)", "MushroomPad (3)" }, stoodOn);
        }

        [Fact]
        public void ArrowsLightTheLegAheadWarnOfTheHazardAndTheGuideSpeaks()
        {
            StartMatch();
            // Sorting by z puts the arrows in the order the path meets them, inactive ones
            // included.
            var arrows = Object.FindObjectsByType<NavArrow>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(a => a.transform.position.z).ToArray();
            // An arrow counts as lit only when its object is active and its renderer draws.
            bool Lit(NavArrow a) => a.gameObject.activeInHierarchy && a.GetComponentInChildren<Renderer>().enabled;
            Color Tint(NavArrow a)
            {
                var block = new MaterialPropertyBlock();
                a.GetComponentInChildren<Renderer>().GetPropertyBlock(block);
                // The tint is read from the renderer's property block, not its material.
                return block.GetColor(Shader.PropertyToID("_ArrowColor"));
            }
            var bubble = GameObject.Find("Guide").GetComponentInChildren<CanvasGroup>(false);
            var checkpoint = GameObject.Find("Waypoint_Checkpoint");
            var guideMarker = GameObject.Find("Waypoint_NPC").GetComponent<CanvasGroup>();
            // At the start the first five arrows are lit and the sixth is not.
            Assert.Equal(new[] { true, true, true, true, true, false }, arrows.Take(6).Select(Lit));
            Assert.Equal(1f, checkpoint.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(1f, guideMarker.alpha);
            // The checkpoint marker shows its distance in whole metres.
            Assert.Equal("22 m", checkpoint.GetComponentInChildren<TMPro.TMP_Text>(false).text);
            Assert.Equal(0f, bubble.alpha);

            InputHost.Press("Move");
            RunUntil(() => Player.transform.position.z > 13f);
            Run(0.5f);
            Assert.Equal(1f, bubble.alpha);
            // Past z 13, the first leg's five arrows go dark and the next five light, and the
            // guide's bubble shows.
            Assert.DoesNotContain(arrows.Take(5), Lit);
            Assert.All(arrows.Skip(5).Take(5), a => Assert.True(Lit(a)));
            Run(1f);
            // A second later the guide's marker has faded out.
            Assert.Equal(0f, guideMarker.alpha);

            RunUntil(() => Player.transform.position.z > 33f);
            var leg = arrows.Skip(10).ToArray();
            // On the leg past z 33 every arrow but the first has a red channel above 4, beyond the
            // ordinary 0 to 1 range, which is how the hazard warning is told apart.
            Assert.Equal(new[] { false, true, true, true }, leg.Select(a => Tint(a).r > 4f));
            // The second leg's arrows are dark by then.
            Assert.DoesNotContain(arrows.Skip(5).Take(5), Lit);
        }

        [Fact]
        public void MapPickupsJoinThePlayersPowerUps()
        {
            StartMatch();
            Place(new Vector3(-15f, 0f, -5f));
            // Place runs frames after moving the player, so each pickup is taken before the check.
            Assert.True(Player.HasPowerUp(PowerUp.Dash));
            Place(new Vector3(-20f, 0f, -5f));
            Assert.True(Player.HasPowerUp(PowerUp.DoubleJump));
            Place(new Vector3(-25f, 0f, -5f));
            Assert.True(Player.HasPowerUp(PowerUp.Cloak));
            Place(new Vector3(-30f, 0f, -5f));
            Assert.True(Player.HasPowerUp(PowerUp.Sticky));
            // All bits set: with the sticky gloves every layer can be climbed.
            Assert.Equal(~0, Player.ClimbableMask.value);
            Assert.Equal(10, GearCharges.Get(PowerUp.Dash));

            Place(new Vector3(-10f, 0f, -5f));
            // A second dash pickup adds one charge to the ten already there.
            Assert.Equal(11, GearCharges.Get(PowerUp.Dash));
            Place(new Vector3(-35f, 0f, -5f));
            // The juice pickup adds one more juice charge.
            Assert.Equal(11, GearCharges.Get(PowerUp.Juice));
        }

        [Fact]
        public void ACoinCountsOnceAndLeaves()
        {
            StartMatch();
            Place(new Vector3(0f, 0f, 4.5f));
            Run(0.2f);
            // Standing on the same spot again must not count the coin a second time.
            Place(new Vector3(0f, 0f, 4.5f));
            Assert.Equal(1, CoinTracker.Count);
            Run(2f);
            // Two seconds later only the map's other coin object is left.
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
            // With Move and Jump released, the player still hangs half a second later.
            Run(0.5f);
            Assert.Equal(PlayerController.CharacterState.LedgeHanging, Player.CurrentState);
            InputHost.Press("Jump");
            RunUntil(() => Player.CurrentState == PlayerController.CharacterState.ClimbingOver, 1f);
            RunUntil(() => Player.IsGrounded, 3f);
            // The climb ends standing on top of the block, between 2.4 and 2.7 high.
            Assert.InRange(Player.transform.position.y, 2.4f, 2.7f);
        }

        [Fact]
        public void StickyGlovesClimbAWallDrainingStaminaToTheTop()
        {
            StartMatch();
            Place(new Vector3(-25f, 0f, 9.5f));
            InputHost.Press("Sticky");
            // Pressing Sticky gives the power-up at once, with no frame run.
            Assert.True(Player.HasPowerUp(PowerUp.Sticky));
            InputHost.Press("Move");
            RunUntil(() => Player.CurrentState == PlayerController.CharacterState.WallClimbing, 3f);
            Run(1f);
            // A second of climbing has used stamina.
            Assert.True(Player.CurrentStamina < 90f);
            Assert.True(Player.transform.position.y > 1f);
            // The climb ends with the runner standing on the wall's top, above 4.9, within ten
            // seconds.
            RunUntil(() => Player.IsGrounded && Player.transform.position.y > 4.9f, 10f);
        }
    }
}

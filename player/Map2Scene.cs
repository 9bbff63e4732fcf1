// The host's part: the match scene Map_2. A straight route north (+z) from the spawn: coins, three beacons, a jump
// pad, the goal platform; the props whose jobs the match offers stand beside it (a ledge block, a climbable wall,
// the mushrooms, the lifts, the flower trap, the pickups). The rides, moving props, route guidance and presentation
// (Map2Rides.cs), the uGUI HUD canvas (MatchCanvas.cs) and the server objects (ServerScene.cs) have builders of their own.
using KinematicCharacterController;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using VelvoDor.Customization;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The map's climbable walls (sticky gloves) have a layer of their own.</summary>
        public const int ClimbableLayer = 10;

        private static void BuildMap2()
        {
            var actions = PlayerActions();
            var player = AddMatchPlayer(Make("Player"), actions);
            var game = Make("GameManager").AddComponent<GameManager>().Set("localPlayer", player);
            game.minimumHeight = -20f;
            game.maximumHeight = 60f;
            BuildRoute();
            BuildProps();
            BuildRides();
            BuildMovingProps();
            BuildPresentation();
            // The rides' cameras stand before the player's, which wins their tie at rest.
            BuildMatchCamera(actions);
            BuildMatchUI();
            BuildMatchCanvas();
            BuildServerParts();
        }

        /// <summary>A solid box (Default layer) of the given size, its centre at <paramref name="center"/>.</summary>
        private static GameObject Box(string name, Vector3 center, Vector3 size, Transform parent = null)
        {
            var go = Make(name, parent);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A trigger box, as pads and goal volumes are.</summary>
        private static GameObject Trigger(string name, Vector3 center, Vector3 size, Transform parent = null)
        {
            var go = Box(name, center, size, parent);
            go.GetComponent<BoxCollider>().isTrigger = true;
            return go;
        }

        // ── The player ──

        /// <summary>The game's input actions (map "Player"), bound to the pad controls the on-screen stick and button feed.</summary>
        private static InputActionMap PlayerActions()
        {
            var map = new InputActionMap("Player");
            map.AddAction("Move", InputActionType.Value, "<Gamepad>/leftStick", expectedControlType: "Vector2");
            map.AddAction("Look", InputActionType.Value, "<Gamepad>/rightStick", expectedControlType: "Vector2");
            map.AddAction("Jump", InputActionType.Button, "<Gamepad>/buttonSouth");
            foreach (var name in new[] { "Sprint", "Crouch", "Dive", "Dash", "DashEnable", "Cloak", "Juice", "Sticky", "DoubleJump" })
                map.AddAction(name, InputActionType.Button);
            return map;
        }

        /// <summary>The match's player on <paramref name="go"/>: motor and capsule, animator, controller with its input actions (the scene's, or its own), presentation.</summary>
        public static PlayerController AddMatchPlayer(GameObject go, InputActionMap actions = null)
        {
            go.tag = "Player";
            go.layer = LayerMask.NameToLayer("Player");
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<KinematicCharacterMotor>().SetCapsuleDimensions(0.5f, 2f, 1f);
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = "PlayerLocomotion", rootMotionParameter = "Velocity", rootMotionSpeed = 9.4f,
                axisMotions = new[] { ("ClimbY", Vector3.up * 2f), ("ClimbX", Vector3.right * 2f) },
            };
            var look = Make("CamLook", go.transform);
            look.transform.localPosition = new Vector3(0f, 1.5f, 0f);

            var pc = go.AddComponent<PlayerController>();
            actions ??= PlayerActions();
            foreach (var (field, action) in new[] { ("moveAction", "Move"), ("sprintAction", "Sprint"), ("jumpAction", "Jump"),
                         ("crouchAction", "Crouch"), ("diveAction", "Dive"), ("dashAction", "Dash"), ("dashEnableAction", "DashEnable"),
                         ("cloakAction", "Cloak"), ("juiceAction", "Juice"), ("stickyAction", "Sticky"), ("doubleJumpAction", "DoubleJump") })
                pc.Set(field, InputActionReference.Create(actions.FindAction(action)));
            pc.Set("groundMask", (LayerMask)(1 | 1 << ClimbableLayer))
              .Set("ledgeMask", (LayerMask)1)
              .Set("climbableMask", (LayerMask)(1 << ClimbableLayer))
              // The hands hang just under the lip, where the ledge checks find the wall.
              .Set("hangHeightBelowLedge", 1.65f);
            pc.playerCamLookTransform = look.transform;
            go.AddComponent<PlayerTraversalController>();
            go.AddComponent<CharacterVFX>();
            go.AddComponent<CharacterFootsteps>();
            go.AddComponent<RespawnPresentation>();
            go.AddComponent<FootIK>().groundLayer = 1;
            go.AddComponent<HandIK>();
            go.AddComponent<BoostActivationCinematic>();
            // The runner's body as the customizer's model has it: the saved look lands on these six renderers.
            var catalog = Resources.Load<AvatarCatalog>("AvatarCatalog");
            var body = SlotRenderers(go, catalog);
            go.AddComponent<AvatarApplier>().Set("catalog", catalog).Set("slotRenderers", body);
            // The limbs that are swapped for custom parts (arms, legs, shoes) draw both faces.
            go.AddComponent<LimbVisualFixer>().targetRenderers = new[] { body[2], body[3], body[5] };
            return pc;
        }

        // ── The route: ground, coins, beacons, goal, spawn points ──

        private static void BuildRoute()
        {
            Box("Ground", new Vector3(0f, -0.5f, 30f), new Vector3(120f, 1f, 100f)).AddComponent<SurfaceTag>().surface = SurfaceType.Grass;
            foreach (var z in new[] { 5f, 7f })
            {
                var coin = Trigger("Coin", new Vector3(0f, 1f, z), new Vector3(0.6f, 0.6f, 0.6f));
                coin.AddComponent<MapCoin>();
                coin.AddComponent<CollectibleSparkle>();
            }

            var beacons = Make("Beacons");
            var navigator = beacons.AddComponent<BeaconNavigator>();
            beacons.AddComponent<BeaconCheckpoints>();
            beacons.AddComponent<CheckpointSaveSystem>();
            // The chain runs highest number first.
            foreach (var (n, z) in new[] { (3, 12f), (2, 30f), (1, 45f) })
            {
                var beacon = Make($"Beacon ({n})", beacons.transform);
                beacon.transform.position = new Vector3(0f, 0f, z);
                beacon.AddComponent<NavBeacon>().triggerRadius = 2.5f;
            }

            var goal = Box("GoalPlatform", new Vector3(0f, 0.25f, 55f), new Vector3(8f, 0.5f, 8f));
            Trigger("Goal", new Vector3(0f, 1.5f, 55f), new Vector3(8f, 2f, 8f), goal.transform).AddComponent<VPlatformGoal>();
            goal.AddComponent<WinPlatformVFX>();
            BuildGuidance(beacons);
        }

        // ── Props beside the route ──

        private static void BuildProps()
        {
            // On the route: a plank bridge (footsteps on wood), a wind zone, the jump pad.
            Box("Bridge_Plank", new Vector3(0f, 0.05f, 9f), new Vector3(3f, 0.1f, 4f)).AddComponent<SurfaceTag>().surface = SurfaceType.Wood;
            Trigger("WindZone", new Vector3(0f, 2f, 25f), new Vector3(20f, 4f, 4f)).AddComponent<AmbienceZone>().ambienceProfile = "Wind";
            Trigger("JumpPad", new Vector3(0f, 0.2f, 20f), new Vector3(2f, 0.4f, 2f)).AddComponent<JumpPad>();

            // West: a ledge block to grab and a climbable wall (sticky gloves).
            Box("LedgeBlock", new Vector3(-15f, 1.25f, 12f), new Vector3(4f, 2.5f, 2f));
            Box("ClimbWall", new Vector3(-25f, 2.5f, 12f), new Vector3(4f, 5f, 2f)).layer = ClimbableLayer;

            // East: the mushrooms, the lifts and the flower trap, each in its own lane.
            var mushroom = Trigger("Mushroom", new Vector3(15f, 0.3f, 10f), new Vector3(2f, 0.6f, 2f));
            mushroom.AddComponent<MushroomJumperBounce>();
            mushroom.AddComponent<JumpPad>();
            var king = Trigger("MushroomKing", new Vector3(25f, 0.5f, 10f), new Vector3(3f, 1f, 3f)).AddComponent<MushroomKingLauncher>();
            king.peakHeight = 12f;
            king.launchDirection = Vector3.forward;

            var lift = Box("Lift", new Vector3(35f, 0.25f, 10f), new Vector3(4f, 0.5f, 4f));
            lift.AddComponent<Rigidbody>().isKinematic = true;
            var liftController = lift.AddComponent<LiftController>();
            liftController.destination = Make("LiftTop").transform;
            liftController.destination.position = new Vector3(35f, 10.25f, 10f);
            liftController.activationDelay = 1f;
            liftController.returnDelay = 2f;
            var liftAudio = lift.AddComponent<MoverAudio>();
            liftAudio.loop = new AudioClip { name = "lift_loop" };
            liftAudio.startClip = new AudioClip { name = "lift_start" };
            liftAudio.stopClip = new AudioClip { name = "lift_stop" };

            var doorLift = Make("DoorLift");
            doorLift.transform.position = new Vector3(45f, 0f, 10f);
            doorLift.AddComponent<Rigidbody>().isKinematic = true;
            Box("Floor", new Vector3(45f, 0.25f, 10f), new Vector3(4f, 0.5f, 4f), doorLift.transform);
            var cabin = Make("Cabin", doorLift.transform);
            cabin.AddComponent<MeshRenderer>();
            cabin.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            cabin.transform.localScale = new Vector3(4f, 3f, 4f);
            var door = Make("Door", doorLift.transform);
            door.AddComponent<MeshRenderer>();
            door.transform.localPosition = new Vector3(0f, 1.5f, -2f);
            var doorLiftController = doorLift.AddComponent<SlidingDoorLift>();
            doorLiftController.cabin = cabin.transform;
            doorLiftController.doorPanels = new[] { door.transform };
            doorLiftController.ascendHeight = 10f;

            var flower = Make("FlowerTrap");
            flower.transform.position = new Vector3(55f, 0f, 10f);
            var mouth = flower.AddComponent<SphereCollider>();
            mouth.radius = 1.5f;
            mouth.center = Vector3.up;
            mouth.isTrigger = true;
            flower.AddComponent<FlowerTrap>().mouth = mouth;

            // South-west: the map's pickups, one of each kind.
            Trigger("GearPickup", new Vector3(-10f, 1f, -5f), Vector3.one).AddComponent<GearPickup>().gearToGrant = GearPickup.GearType.Dash;
            Trigger("DashPickup", new Vector3(-15f, 1f, -5f), Vector3.one).AddComponent<DashPickup>();
            Trigger("DoubleJumpPickup", new Vector3(-20f, 1f, -5f), Vector3.one).AddComponent<DoubleJumpPickup>();
            Trigger("InvisibilityPickup", new Vector3(-25f, 1f, -5f), Vector3.one).AddComponent<InvisibilityPickup>();
            Trigger("WallClimbPickup", new Vector3(-30f, 1f, -5f), Vector3.one).AddComponent<WallClimbPickup>();
            var powerUp = Make("PowerUp");
            powerUp.transform.position = new Vector3(-35f, 1f, -5f);
            powerUp.AddComponent<CustomizablePowerUp>().powerUp = PowerUp.Juice;
            Trigger("Take", powerUp.transform.position, Vector3.one, powerUp.transform).AddComponent<TakeablePowerUp>();
            // Its icon faces the camera and spins in place, inside a ring turning the other way.
            var icon = Make("Icon", powerUp.transform);
            icon.transform.localPosition = Vector3.zero;
            icon.AddComponent<LookAtCamera>();
            Visual("Glyph", icon.transform, Vector3.zero, new Vector3(0.6f, 0.6f, 0.05f)).AddComponent<PowerUpRotation>();
            var ring = Visual("Ring", icon.transform, Vector3.zero, new Vector3(1f, 1f, 0.05f)).AddComponent<PowerUpRotation>();
            ring.rotationSpeed = 60f;
            ring.reverse = true;

            Make("PlatformVFX").AddComponent<PlatformVFX>();
            Make("MatchIntro").AddComponent<MatchIntroCutscene>();
        }

        // ── Cameras: the main camera with its brain, and the player's orbit rig ──

        private static void BuildMatchCamera(InputActionMap actions)
        {
            var main = Make("Main Camera");
            main.tag = "MainCamera";
            main.AddComponent<Camera>();
            main.AddComponent<CinemachineBrain>();

            var rig = Make("ThirdPersonCam");
            rig.AddComponent<CinemachineCamera>();
            rig.AddComponent<CinemachineOrbitalFollow>();
            // Aims at the LookAt target LocalPlayerCameraBinder hands it (the player's CamLook).
            rig.AddComponent<CinemachineRotationComposer>();
            // The orbit reads the player's Look action: a full stick turns it 180 degrees a second, and tilts it 90 (Y inverted,
            // as Cinemachine has it).
            var look = InputActionReference.Create(actions.FindAction("Look"));
            rig.AddComponent<CinemachineInputAxisController>().Controllers.AddRange(new[]
            {
                new CinemachineInputAxisController.Controller { Name = "Look Orbit X", Input = { InputAction = look, Gain = 180f } },
                new CinemachineInputAxisController.Controller { Name = "Look Orbit Y", Input = { InputAction = look, Gain = -90f } },
            });
            rig.AddComponent<ThirdPersonCameraController>();
            rig.AddComponent<LocalPlayerCameraBinder>();
        }

        // ── The match UI: MatchUI on Match.uxml, a child per screen and popup ──

        private static void BuildMatchUI()
        {
            var ui = Make("MatchUI");
            ui.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Match");
            var hud = Make("Hud", ui.transform);
            hud.AddComponent<HudScreen>();
            Make("MoveZone", hud.transform).AddComponent<UITKOnScreenStick>()
                .Set("elementName", "MoveZone").Set("m_ControlPath", "<Gamepad>/leftStick");
            Make("JumpZone", hud.transform).AddComponent<UITKOnScreenButton>()
                .Set("elementName", "JumpZone").Set("m_ControlPath", "<Gamepad>/buttonSouth");
            Make("Setting", ui.transform).AddComponent<SettingScreen>();
            Make("Victory", ui.transform).AddComponent<MatchOutcomeScreen>();
            Make("SummitLost", ui.transform).AddComponent<MatchOutcomeScreen>();
            Make("MatchResults", ui.transform).AddComponent<MatchResultsScreen>();
            Make("Pause", ui.transform).AddComponent<PausePopup>();
            Make("LeaveMatch", ui.transform).AddComponent<LeaveMatchPopup>();
            Make("Message", ui.transform).AddComponent<MessagePopup>();
            ui.AddComponent<MatchUI>().Set("objectives", Resources.Load<MatchObjectiveSet>("Map2Objectives"));
        }
    }
}

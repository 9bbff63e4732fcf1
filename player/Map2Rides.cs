// The host's part: Map_2's rides and moving props (the drone, the helicopter and the crane north of the spawn; the moving,
// floating and spinning platforms and the mushroom pads south-east of it), its route guidance (the nav arrows with their
// hazard, the guide NPC) and its presentation (height-driven audio, ambient life, clouds, the rim light). Each stands on
// the ground within the stick's reach of the spawn, with the room its ride needs.
using KinematicCharacterController;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>A placeholder body of the given size: a mesh renderer with no collider.</summary>
        private static GameObject Visual(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            var go = Make(name, parent);
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            return go;
        }

        /// <summary>A vehicle's ride camera rig: the anchor child RideCamera glues to it, with the vehicle's own camera under it.</summary>
        private static void AddRideCamera(GameObject vehicle)
        {
            var anchor = Make("RideCamAnchor", vehicle.transform);
            Make("RideCam", anchor.transform).AddComponent<CinemachineCamera>();
            vehicle.AddComponent<RideCamera>();
        }

        // ── Rides: north of the spawn, each with its flight path clear ──

        private static void BuildRides()
        {
            // The drone: step onto its deck and it flies up to a perch over the field, and home once left.
            var drone = Make("Drone");
            drone.transform.position = new Vector3(15f, 0f, 30f);
            drone.AddComponent<SurfaceTag>().surface = SurfaceType.Metal;
            Box("DroneDeck", new Vector3(15f, 0.2f, 30f), new Vector3(3f, 0.4f, 3f), drone.transform);
            var tilt = Visual("DroneTilt", drone.transform, new Vector3(0f, 0.6f, 0f), Vector3.one);
            for (int i = 1; i <= 4; i++)
                Visual($"prop_{i}_jnt", tilt.transform, new Vector3(i <= 2 ? -1.4f : 1.4f, 0.2f, i % 2 == 1 ? 1.4f : -1.4f), new Vector3(1f, 0.05f, 0.1f));
            var rider = drone.AddComponent<DroneRider>();
            rider.destination = Make("DroneDestination").transform;
            rider.destination.position = new Vector3(15f, 10f, 50f);
            drone.AddComponent<DronePropSpin>();
            AddRideCamera(drone);

            // The helicopter: it lifts off and flies its path of waypoints over the field's north end.
            var heli = Make("Helicopter");
            heli.transform.position = new Vector3(30f, 0f, 30f);
            heli.AddComponent<SurfaceTag>().surface = SurfaceType.Metal;
            Box("HeliDeck", new Vector3(30f, 0.2f, 30f), new Vector3(4f, 0.4f, 4f), heli.transform);
            var cabin = Visual("HeliTilt", heli.transform, new Vector3(0f, 1.5f, 0f), new Vector3(2f, 1.5f, 4f));
            var rotor = Visual("Rotor", cabin.transform, new Vector3(0f, 0.6f, 0f), new Vector3(4f, 0.05f, 0.3f));
            rotor.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "RotorSpin" };
            var path = Make("HeliPath");
            foreach (var point in new[] { new Vector3(30f, 8f, 45f), new Vector3(40f, 12f, 60f), new Vector3(25f, 10f, 70f) })
                Make("Waypoint", path.transform).transform.position = point;
            heli.AddComponent<HelicopterRider>().pathRoot = path.transform;
            AddRideCamera(heli);

            // The crane: stand on its turntable or boom and it slews round with a heavy shake, and back once left.
            var crane = Make("Crane");
            crane.transform.position = new Vector3(-30f, 0f, 40f);
            crane.AddComponent<SurfaceTag>().surface = SurfaceType.Metal;
            Box("CraneDeck", new Vector3(-30f, 0.2f, 40f), new Vector3(4f, 0.4f, 4f), crane.transform);
            Box("CraneBoom", new Vector3(-30f, 0.2f, 47f), new Vector3(2f, 0.4f, 10f), crane.transform);
            Visual("CraneMast", crane.transform, new Vector3(0f, 4.4f, -1.5f), new Vector3(1f, 8f, 1f));
            crane.AddComponent<CraneRotator>();
        }

        // ── Moving props: south-east of the spawn, in a row along z = -10 ──

        private static void BuildMovingProps()
        {
            // A piston head (tilted a little) rising and sinking; its deck follows it as a mover, so it carries the runner.
            var piston = Make("PistonRig");
            piston.transform.SetPositionAndRotation(new Vector3(15f, 0f, -10f), Quaternion.Euler(0f, 0f, 6f));
            // Slow enough to step on at the bottom of its stroke, and too short a stroke to walk under.
            var stroke = piston.AddComponent<PlatformUpDown>();
            stroke.Speed = 1f;
            stroke.Height = 2f;
            Visual("Piston", piston.transform, new Vector3(0f, -1f, 0f), new Vector3(1f, 2f, 1f));
            var deck = Box("PistonDeck", new Vector3(15f, -0.1f, -10f), new Vector3(4f, 0.4f, 4f));
            deck.transform.rotation = piston.transform.rotation;
            var ride = deck.AddComponent<KccRidePlatform>();
            ride.followRig = piston.transform;
            ride.levelOnly = false;

            // A raft bobbing on the spot, and a rock floating above it that nobody stands on.
            var raft = Box("Raft", new Vector3(25f, 0.1f, -10f), new Vector3(4f, 0.3f, 4f));
            raft.AddComponent<SurfaceTag>().surface = SurfaceType.Wood;
            raft.AddComponent<FloatingObjectMover>().Set("floatHeight", 0.2f);
            Visual("FloatingRock", null, new Vector3(25f, 4f, -14f), new Vector3(2f, 1.5f, 2f)).AddComponent<FloatingObjects>();

            // A flat gear turning under the runner's feet.
            var gear = Box("Gear", new Vector3(35f, 0.2f, -10f), new Vector3(5f, 0.4f, 5f));
            gear.AddComponent<SurfaceTag>().surface = SurfaceType.Metal;
            gear.AddComponent<GearRotator>();

            // Mushroom pads climbing north: jump onto the first (a long cap, easy to land on), then the stick picks each hop.
            foreach (var (n, top, z, depth) in new[] { (1, 0.8f, -15f, 4f), (2, 2.2f, -9f, 2.4f), (3, 3.6f, -3f, 2.4f) })
                Box($"MushroomPad ({n})", new Vector3(45f, top - 0.2f, z), new Vector3(2.4f, 0.4f, depth)).AddComponent<MushroomPad>();
        }

        // ── Route guidance: arrows along the route to each beacon, a hazard beside it, a guide who speaks ──

        private static void BuildGuidance(GameObject beacons)
        {
            // Each leg's arrows lead to the chain's beacon of that index; the legs still ahead wait hidden until theirs starts.
            var arrows = Make("NavArrows");
            foreach (var (leg, zs) in new[] { (0, new[] { 2f, 4f, 6f, 8f, 10f }), (1, new[] { 15f, 18f, 21f, 24f, 27f }), (2, new[] { 33f, 36f, 39f, 42f }) })
                for (int i = 0; i < zs.Length; i++)
                {
                    var arrow = Make("NavArrow", arrows.transform);
                    arrow.transform.position = new Vector3(0f, 0.05f, zs[i]);
                    Visual("Chevron", arrow.transform, Vector3.zero, new Vector3(1f, 0.02f, 1f));
                    var nav = arrow.AddComponent<NavArrow>();
                    nav.targetBeaconIndex = leg;
                    nav.order = i;
                    arrow.SetActive(leg == 0);
                }
            beacons.AddComponent<NavArrowDirector>().arrowRoot = arrows.transform;

            var thorns = Visual("Thorns", null, new Vector3(3f, 0.5f, 39f), new Vector3(2f, 1f, 2f));
            var hazard = thorns.AddComponent<NavHazard>();
            hazard.alwaysDangerous = true;
            hazard.radius = 5f;

            var guide = Make("Guide");
            guide.transform.position = new Vector3(-4f, 0f, 16f);
            Visual("Body", guide.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.8f));
            guide.AddComponent<NpcSpeechBubble>().message = "The summit is straight ahead!";
            var fire = Make("CampfireSmoke");
            fire.transform.position = new Vector3(-6f, 0.2f, 16f);
            fire.transform.localScale = Vector3.one * 1.5f;
            fire.AddComponent<ParticleSystem>();
            fire.AddComponent<ScaleParticles>();
        }

        // ── Presentation: the map's audio bands, ambient life, clouds and the rim light ──

        private static void BuildPresentation()
        {
            // The city's hum at the foot of the climb; wind once the view is up high (untagged surfaces there read as stone).
            Make("MapAudio").AddComponent<MapAudioZones>().zones = new System.Collections.Generic.List<MapAudioZones.Zone>
            {
                new MapAudioZones.Zone { name = "Base", minY = -100f, ambience = "City" },
                new MapAudioZones.Zone { name = "Heights", minY = 12f, defaultSurface = SurfaceType.Stone, ambience = "Wind" },
            };

            Make("AmbientLife").AddComponent<AmbientLifeVFX>();
            var palms = Make("Palms");
            for (int i = 0; i < 3; i++)
                Visual($"BananaLeaf_0{i + 1}", palms.transform, new Vector3(-10f, 2f, 20f + i * 2f), new Vector3(1f, 4f, 1f));

            var clouds = Visual("CloudLayer", null, new Vector3(0f, 45f, 30f), new Vector3(120f, 0.1f, 100f));
            clouds.GetComponent<MeshRenderer>().sharedMaterial.mainTexture = new Texture2D(4, 4) { name = "clouds" };
            clouds.AddComponent<CloudTextureScroller>();
            var volume = Make("VolumetricClouds");
            volume.transform.position = new Vector3(0f, 30f, 30f);
            volume.transform.localScale = new Vector3(120f, 10f, 100f);
            volume.AddComponent<VolumetricCloudController>();

            Make("RimLight").AddComponent<CharacterRimLight>();
        }
    }
}

using System;
using Mirror;
using Mirror.FizzySteam;
using UnityEngine;
using UnityEngine.Rendering;

// The hub's regions (x east, z north; the floor spans HubSize around the origin). Each area puts its hub
// objects in its own region, by position constants its tests use:
//   centre      |x| < 12, -12 < z < 16  the spawn (origin, looking north) and the corridor ahead of it (|x| < 2)
//                                       stay empty; the rest is free ground tests set their own objects on
//   north       |x| < 12, z > 16        the corridor's far end, kept empty
//   west        x < -12, -12 < z < 16   pawn body (PawnCourse: block, ladder, bench; Props: crate)
//   east        x > 12, -12 < z < 16    world interactions (World: books, orbs; fire corner, z < -6)
//   south       |x| < 12, z < -12       pawn systems (Items: stands, x < 4), spells (Spells: wand rack, x > 4)
//   south-west  x < -12, z < -12        economy (Economy: shop, lost items; basement below; AstralPlane: get-off totem)
//   south-east  x > 12, z < -12         dungeon and rounds (Dungeon, Rounds: circles)
//   north-west  x < -12, z > 16         the other NPCs
//   north-east  x > 12, z > 16          traps and triggers (World, x < 22), presentation (x > 22: water and tall grass)
namespace Host
{
    // The game scene: the hub the players start in, the game's UI, the game and network managers and the
    // GameController that the boot machine drives. ScenePreAwake comes first: it sets up the scene's
    // singleton managers before the other scripts wake.
    public static class GameScene
    {
        public static readonly Vector3 HubSpawn = Vector3.zero;
        public static readonly Vector3 HubSize = new Vector3(64f, 10f, 64f);

        // The layer the pawn's grounding looks for (its controller's default grounding layer).
        public const int GroundLayer = 7;

        public static void Create()
        {
            Component preAwake = Build.Script(Build.Object("ScenePreAwake"), "ScenePreAwake");
            InputActions.Manager();
            Component tagLayers = Build.Script(Build.Object("TagLayerManager"), "TagLayerManager");
            Component uiManager = GameUi.Create(out GameObject settings);
            Presentation.Create(uiManager);

            Cameras();
            Build.Script(Build.Object("VfxManager"), "VfxManager");
            Surfaces();

            GameObject gameObject = Build.Object("GameManager");
            Build.Add<NetworkIdentity>(gameObject);
            Component gameManager = Build.Script(gameObject, "GameManager");
            Build.Set(gameManager, "alertMeterByRoundDurationCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(gameManager, "hubBounds", HubBounds());
            Build.Set(gameManager, "ChaosVfxParent", Build.Object("ChaosVfx", gameObject).transform);
            Build.Set(gameManager, "ghostSequenceAmbientVolume", Build.Add<Volume>(Build.Object("GhostSequenceVolume", gameObject)));
            Build.Set(gameManager, "eventPrefab", InterestEventPrefab());
            Economy.Create(gameManager);
            Build.Wire(gameManager, 1);
            Build.SetList(preAwake, "_managers", tagLayers, uiManager, gameManager);

            GameObject network = Build.Object("NetworkManager");
            Component networkManager = Build.Script(network, "YapNetworkManager");
            Build.Set(networkManager, "dontDestroyOnLoad", false);
            Build.Set(networkManager, "autoCreatePlayer", true);
            Build.Set(networkManager, "playerPrefab", PawnPrefab.Create());
            Items.Register((NetworkManager)networkManager);
            Build.SetList(networkManager, "defaultPlayerNames", "Apprentice", "Scribe", "Acolyte", "Hermit");
            Spells.Create(networkManager);
            Economy.Shop();
            Economy.Register(networkManager);

            GameObject controllerObject = Build.Object("GameController");
            Component controller = Build.Script(controllerObject, "GameController");
            Build.Set(controller, "_telepathyTransportPrefab", TransportPrefab<TelepathyTransport>("TelepathyTransport"));
            Build.Set(controller, "_steamTransportPrefab", TransportPrefab<FizzySteamworks>("FizzySteamworks"));
            Build.Set(controller, "_gameManager", gameManager);
            Build.Set(controller, "_uiSettings", settings);

            Hub();
            Dungeon.Create(preAwake);
            Economy.Furnish();
            Puzzles.Create((NetworkManager)networkManager);
            Rounds.Create(preAwake, gameManager);
            AstralPlane.Create(preAwake);
            Npcs.Create(gameManager);
            Presentation.Scene();
            Npcs.Keepers();

            Component installer = Build.Script(Build.Object("SceneServices"), "SceneServiceInstaller");
            Build.SetList(installer, "_services", networkManager, uiManager);
        }

        // The scene's camera rig: the main camera that the local pawn's view drives, and its virtual camera.
        private static void Cameras()
        {
            GameObject rig = Build.Object("CameraManager");
            Component cameras = Build.Script(rig, "CameraManager");
            GameObject main = Build.Object("Main Camera", rig, HubSpawn + new Vector3(0f, PawnPrefab.EyeHeight, 0f));
            main.tag = "MainCamera";
            Build.Set(cameras, "_mainCamera", Build.Add<Camera>(main));
            Build.Set(cameras, "_postProcessVolume", Build.Add<Volume>(Build.Object("PostProcess", rig)));
            Build.Wire(cameras, 1);
        }

        // The ground's surface kinds (one entry each, found by the ground's tag) that footsteps sound on.
        private static void Surfaces()
        {
            Component surfaces = Build.Script(Build.Object("SurfaceManager"), "SurfaceManager");
            Type kinds = Build.ScriptType("SurfaceManager")?.GetNestedType("SurfaceType");
            foreach (string kind in kinds != null ? Enum.GetNames(kinds) : new string[0])
            {
                Build.Append(surfaces, "surfaceConfig", ("surfaceTag", kind));
            }
            Build.Set(surfaces, "defaultSurfaceType", "Stone");
            Build.Set(surfaces, "surfaceLayer", (LayerMask)(1 << GroundLayer));
        }

        // A level's stone floor on the ground layer, its top at the parent's origin.
        public static void Floor(GameObject parent, Vector3 size)
        {
            GameObject floor = Build.Object("Floor", parent, new Vector3(0f, -0.5f, 0f));
            floor.layer = GroundLayer;
            floor.tag = "Stone";
            Build.Add<BoxCollider>(floor).size = size;
        }

        // The hub: a stone floor to stand on, with a patch of water and one of tall grass, and the start position the
        // host's player is spawned at.
        private static void Hub()
        {
            GameObject hub = Build.Object("Hub");
            Floor(hub, new Vector3(HubSize.x, 1f, HubSize.z));
            Build.Add<NetworkStartPosition>(Build.Object("SpawnPoint", hub, HubSpawn));
            PawnCourse.Hub(hub);
            Props.Hub(hub);
            Items.Hub(hub);
            Death.Hub(hub);
            World.Hub(hub);
            World.Traps();
            foreach ((string surface, float x) in new[] { ("Water", 26f), ("TallGrass", 30f) })
            {
                GameObject patch = Build.Object(surface, hub, new Vector3(x, 0.01f, 26f));
                patch.layer = GroundLayer;
                patch.tag = surface;
                Build.Add<BoxCollider>(patch).size = new Vector3(3f, 0.02f, 3f);
            }
        }

        private static Component HubBounds()
        {
            Component bounds = Build.Script(Build.Object("HubBounds", null, new Vector3(0f, HubSize.y / 2f, 0f)), "SerializedBounds");
            Build.Set(bounds, "size", HubSize);
            return bounds;
        }

        // The noise and interest events the game spawns where something happens, for the NPCs to hear.
        private static GameObject InterestEventPrefab()
        {
            GameObject prefab = Build.Prefab("InterestEvent");
            Build.Script(prefab, "InterestEventCaster");
            SphereCollider reach = Build.Add<SphereCollider>(prefab);
            reach.isTrigger = true;
            reach.radius = 1f;
            return prefab;
        }

        private static T TransportPrefab<T>(string name) where T : Transport
        {
            GameObject prefab = Build.Prefab(name);
            return prefab.AddComponent<T>();
        }
    }
}

using System.Collections;
using System.Linq;
using System.Reflection;
using Mirror;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Host
{
    // The game scene's dungeon: the DungeonManager with its generator, gameplay, tasks, minimap and nav mesh
    // surface; a level config for each round of a quota, sharing one dungeon set of the room and door prefabs
    // (Rooms.cs); and in the hub the dungeon teleport circle that starts a round, and the waiting room the
    // players come back to.
    public static class Dungeon
    {
        public static readonly Vector3 CirclePosition = new Vector3(18f, 0f, -20f);

        public static void Create(Component preAwake)
        {
            Rooms.Create();

            GameObject generatorObject = Build.Object("DungeonGenerator");
            Component generator = Build.Script(generatorObject, "DungeonGenerator");
            Build.Set(generator, "generateOnStart", false);
            Build.Set(generator, "logDetailedTiming", false);

            GameObject dungeon = Build.Object("Dungeon");
            Build.Add<NetworkIdentity>(dungeon);
            Component manager = Build.Script(dungeon, "DungeonManager");
            Component gameplay = Build.Script(dungeon, "DungeonGameplay");
            Component tasks = Build.Script(dungeon, "DungeonTasks");
            Component npcSpawner = Build.Script(dungeon, "DungeonNpcSpawner");
            Build.SetList(npcSpawner, "npcPrefabs", Npcs.RoomKinds.Select(Npcs.Prefab).ToArray());
            Build.Set(gameplay, "generator", generator);
            Build.Set(gameplay, "playerSpawner", Build.Script(dungeon, "NetworkSpawner"));
            Build.Set(gameplay, "npcSpawner", npcSpawner);
            Tasks.Configure(tasks);

            NavMeshSurface surface = Build.Add<NavMeshSurface>(dungeon);
            surface.navMeshData = new NavMeshData(surface.agentTypeID) { name = "DungeonNavMesh" };

            Build.Set(manager, "waitingRoomSpawnContainer", GameObject.Find("Hub").transform);
            Build.Set(manager, "generator", generator);
            Build.Set(manager, "minimap", Minimap(generator));
            Build.Set(manager, "gameplay", gameplay);
            Build.Set(manager, "tasks", tasks);
            Build.Set(manager, "navMeshSurface", surface);
            ScriptableObject set = DungeonSet();
            Build.SetList(manager, "availableLayouts", ShortCrypt());
            Build.Set(manager, "selectedLayoutIndex", 0);
            for (int level = 0; level < 3; level++)
            {
                Build.Append(manager, "levelConfigs", ("dungeonSet", set), ("maxActiveNpcs", 3 + level), ("minPowerLevel", 5 + level * 2), ("maxPowerLevel", 10 + level * 3), ("maxNpcTier", 1 + level));
            }

            Rooms.Circle(Build.Object("DungeonCircle", GameObject.Find("Hub"), CirclePosition), "TeleportDungeonCircle");
            Compass();

            AddManagers(preAwake, manager, gameplay, tasks);
        }

        public static Component Find(string script)
        {
            return (Component)Object.FindFirstObjectByType(Build.ScriptType(script), FindObjectsInactive.Include);
        }

        private static ScriptableObject DungeonSet()
        {
            ScriptableObject set = Build.Asset("DungeonSet");
            Build.SetList(set, "spawnRooms", Rooms.Entrance);
            Build.SetList(set, "possibleRooms", Rooms.Halls.Append(Rooms.ExtractionRoom).Concat(Npcs.DungeonRooms()).ToArray());
            Build.SetList(set, "deadendRooms", Rooms.DeadEndRoom);
            Build.SetList(set, "doors", Rooms.Door);
            Build.SetList(set, "deadendDoors", Rooms.DeadEndDoor);
            Build.Set(set, "doorPositionOffset", new Vector3(0f, Rooms.FloorHeight, 0f));
            Build.SetList(set, "roomTargets");
            for (int level = 0; level < 3; level++)
            {
                Build.Append(set, "roomTargets", ("minCount", 5 + level * 2), ("targetCount", 7 + level * 2));
            }
            return set;
        }

        // A hand-made layout the host can pick in the dungeon panel: the entrance, a corridor and the extraction
        // room in a row, its doors joined as the layout editor bakes them.
        private static ScriptableObject ShortCrypt()
        {
            ScriptableObject layout = Build.Asset("LayoutData", "ShortCrypt");
            Build.Set(layout, "layoutName", "Short Crypt");
            Build.Append(layout, "rooms", ("roomPrefab", Rooms.Entrance), ("voxelPosition", Vector3.zero));
            Build.Append(layout, "rooms", ("roomPrefab", Rooms.Halls[0]), ("voxelPosition", new Vector3(0f, Rooms.EntranceDepth, 2f)));
            Build.Append(layout, "rooms", ("roomPrefab", Rooms.ExtractionRoom), ("voxelPosition", new Vector3(0f, Rooms.EntranceDepth, 5f)));
            layout.GetType().GetMethod("ComputeAndCacheDoorConnections").Invoke(layout, null);
            return layout;
        }

        // The map of the dungeon's rooms, drawn from their voxels into its container beside the generator.
        private static Component Minimap(Component generator)
        {
            GameObject root = Build.Object("DungeonMinimap");
            Component minimap = Build.Script(root, "DungeonMinimap");
            Build.Set(minimap, "generator", generator);
            Build.Set(minimap, "minimapContainer", Build.Object("MinimapContainer", root).transform);
            foreach (string material in new[] { "roomMaterial", "doorMaterial", "playerMarkerMaterial", "pathRoomMaterial", "puzzleRoomMaterial" })
            {
                Build.Set(minimap, material, new Material(Shader.Find("Unlit/Color")) { name = material });
            }
            Build.Wire(minimap, 0);
            return minimap;
        }

        // The compass on the round's HUD, pointing at the extraction circle while a round is on.
        private static void Compass()
        {
            GameObject uiGame = Find("UIGame").gameObject;
            Component compass = Build.Script(Ui.Node("UICompass", uiGame), "UICompass");
            GameObject orb = Build.Prefab("CompassOrb");
            Build.Wire(Build.Script(orb, "UICompassReferences"), 0);
            Build.Set(compass, "compassReferencesPrefab", orb);
            Build.Wire(compass, 1);
        }

        // The scene's managers wake in the listed order: the dungeon's after those already listed.
        public static void AddManagers(Component preAwake, params Component[] managers)
        {
            FieldInfo field = preAwake.GetType().GetField("_managers", BindingFlags.Instance | BindingFlags.NonPublic);
            Build.Set(preAwake, "_managers", ((IEnumerable)field.GetValue(preAwake)).Cast<object>().Concat(managers).ToArray());
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace Host
{
    // The dungeon's room and door prefabs, as the level designer makes them: each room a RoomData with its
    // voxels and doors (local voxel coordinates, one voxel VoxelSize units a side) and a GameplayRoom with its
    // points and the networked objects it spawns; a floor box under each voxel and a wall on each outer face
    // that is not a door. The dungeon grows from the entrance at the world origin, where the hub stands, so
    // the entrance hangs its voxels EntranceDepth voxels below its origin and every room lies under the hub.
    public static class Rooms
    {
        public const float VoxelSize = 4f;
        public const int EntranceDepth = -5;
        public const string ExtractionRoomType = "ExtractionRoom";

        // The floor's top stands a little above the bottom of its voxels, so what stands on it lies in the voxel.
        public const float FloorHeight = 0.5f;

        public static GameObject Entrance { get; private set; }
        public static GameObject ExtractionRoom { get; private set; }
        public static GameObject DeadEndRoom { get; private set; }
        public static GameObject[] Halls { get; private set; }
        public static GameObject Door { get; private set; }
        public static GameObject DeadEndDoor { get; private set; }
        public static GameObject ExtractionCircle { get; private set; }
        public static GameObject DeadEndCircle { get; private set; }
        public static GameObject RandomPart { get; private set; }
        public static GameObject ReturnPad { get; private set; }

        public static void Create()
        {
            ExtractionCircle = Circle(Build.Prefab("ExtractionCircle"), "TeleportExtractionCircle");
            Component extraction = ExtractionCircle.GetComponent(Build.ScriptType("TeleportExtractionCircle"));
            Build.Set(extraction, "circleRadius", 2.5f);
            Build.Set(extraction, "missingPlayersDuration", 2f);
            Build.Set(extraction, "fadeDuration", 0.5f);
            Build.Set(extraction, "alphaCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(extraction, "scaleCurve", AnimationCurve.Linear(0f, 0.5f, 1f, 1f));
            DeadEndCircle = Circle(Build.Prefab("DeadEndCircle"), "TeleportDeadEndCircle");
            ReturnPad = Circle(Build.Prefab("ReturnPad"), "TeleportInteract");
            Build.Set(ReturnPad.GetComponent(Build.ScriptType("TeleportInteract")), "useTransform", false);
            Build.Set(ReturnPad.GetComponent(Build.ScriptType("TeleportInteract")), "teleportPosition", GameScene.HubSpawn);
            RandomPart = RandomParts(("Pillar", new Vector3(1f, VoxelSize, 1f)), ("Rubble", new Vector3(2f, 0.5f, 2f)));

            int y = EntranceDepth;
            Entrance = Room("Entrance", "Entrance", Box(2, 2, y), (new Vector3Int(0, y, 1), Vector3Int.forward), (new Vector3Int(1, y, 0), Vector3Int.right), (new Vector3Int(0, y, 0), Vector3Int.left));
            Points(Entrance, Box(2, 2, y));
            // The pad in the entrance's middle takes a player back up to the hub; the hub's circle brings them down.
            Spawnable(Entrance, ReturnPad, new Vector3(0.5f, y, 0.5f));

            Halls = new[]
            {
                Room("Corridor", "Corridor", Box(1, 3, 0), (Vector3Int.zero, Vector3Int.back), (new Vector3Int(0, 0, 2), Vector3Int.forward)),
                Room("Crossing", "Crossing", Box(1, 1, 0), (Vector3Int.zero, Vector3Int.back), (Vector3Int.zero, Vector3Int.forward), (Vector3Int.zero, Vector3Int.left), (Vector3Int.zero, Vector3Int.right)),
                Room("Hall", "Hall", Box(2, 2, 0), (Vector3Int.zero, Vector3Int.back), (new Vector3Int(1, 0, 1), Vector3Int.forward)),
            };
            foreach (GameObject hall in Halls)
            {
                Points(hall, new[] { Vector3Int.zero });
            }
            Spawnable(Halls[2], RandomPart, new Vector3(0.5f, 0f, 0.5f));

            // Same shape and first door as the hall, so a door the finalizer caps takes the hall on a tie.
            ExtractionRoom = Room("ExtractionRoom", ExtractionRoomType, Box(2, 2, 0), (Vector3Int.zero, Vector3Int.back));
            ScriptableObject rules = Build.Asset("RoomRules", "ExtractionRoomRules");
            Build.Set(rules, "minCount", 1);
            Build.Set(rules, "minDistanceFromSpawn", 2);
            Build.Set(ExtractionRoom.GetComponent(Build.ScriptType("RoomData")), "roomRules", rules);
            Spawnable(ExtractionRoom, ExtractionCircle, new Vector3(0.5f, 0f, 0.5f));

            // The largest room a cap fits, so open doors end in dead ends that teleport elsewhere.
            DeadEndRoom = Room("DeadEnd", "DeadEnd", Box(2, 3, 0), (Vector3Int.zero, Vector3Int.back));
            Spawnable(DeadEndRoom, DeadEndCircle, new Vector3(0.5f, 0f, 1f));

            Door = DoorPrefab();
            DeadEndDoor = Build.Prefab("DeadEndDoor");
            Wall(DeadEndDoor, new Vector3(0f, VoxelSize / 2f, 0f), new Vector3(VoxelSize, VoxelSize, 0.5f));
        }

        // Where a point of a room stands: on the floor of a local voxel position (fractions between voxels).
        public static Vector3 Floor(Vector3 voxel) => voxel * VoxelSize - new Vector3(0f, VoxelSize / 2f - FloorHeight, 0f);

        public static Vector3Int[] Box(int width, int depth, int y)
        {
            var voxels = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    voxels.Add(new Vector3Int(x, y, z));
                }
            }
            return voxels.ToArray();
        }

        public static GameObject Room(string name, string type, Vector3Int[] voxels, params (Vector3Int at, Vector3Int direction)[] doors)
        {
            GameObject room = Build.Prefab(name);
            Component data = Build.Script(room, "RoomData");
            Build.Set(data, "roomType", type);
            Build.Set(data, "roomNameLocalisationKey", "ROOM_" + name.ToUpperInvariant());
            foreach (Vector3Int voxel in voxels)
            {
                Build.Append(data, "localVoxels", ("position", (Vector3)voxel));
            }
            foreach ((Vector3Int at, Vector3Int direction) in doors)
            {
                Build.Append(data, "doors", ("position", (Vector3)at), ("direction", (Vector3)direction));
            }
            Build.Script(room, "GameplayRoom");

            GameObject geometry = Build.Object("Geometry", room);
            var cells = new HashSet<Vector3Int>(voxels);
            foreach (Vector3Int voxel in voxels)
            {
                GameObject floor = Build.Object("Floor", geometry, Floor(voxel) - new Vector3(0f, FloorHeight / 2f, 0f));
                floor.layer = GameScene.GroundLayer;
                floor.tag = "Stone";
                Presentation.Solid(floor, new Vector3(VoxelSize, FloorHeight, VoxelSize));
                foreach (Vector3Int side in new[] { Vector3Int.forward, Vector3Int.back, Vector3Int.left, Vector3Int.right })
                {
                    if (!cells.Contains(voxel + side) && !doors.Contains((voxel, side)))
                    {
                        Vector3 size = side.x != 0 ? new Vector3(0.5f, VoxelSize, VoxelSize) : new Vector3(VoxelSize, VoxelSize, 0.5f);
                        Wall(geometry, (Vector3)voxel * VoxelSize + (Vector3)side * (VoxelSize / 2f), size);
                    }
                }
            }
            return room;
        }

        private static void Wall(GameObject parent, Vector3 center, Vector3 size)
        {
            GameObject wall = Build.Object("Wall", parent, center);
            wall.tag = "Stone";
            Build.Add<BoxCollider>(wall).size = size;
        }

        // The room's entity points: where players start (in the entrance) and NPCs spawn.
        public static void Points(GameObject room, Vector3Int[] voxels)
        {
            var points = new List<Component>();
            foreach (Vector3Int voxel in voxels)
            {
                Component point = Build.Script(Build.Object("EntityPoint", room, Floor(voxel)), "RoomPoint");
                Build.Set(point, "pointType", "Entity");
                points.Add(point);
            }
            Build.SetList(room.GetComponent(Build.ScriptType("GameplayRoom")), "points", points.ToArray());
        }

        // A networked object the room spawns on the server: the registered prefab, and its inactive stand-in in
        // the room that marks where it goes.
        public static void Spawnable(GameObject room, GameObject prefab, Vector3 voxel, float yaw = 0f)
        {
            GameObject marker = Build.Object(prefab.name, room, Floor(voxel));
            marker.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            marker.SetActive(false);
            Build.Append(room.GetComponent(Build.ScriptType("GameplayRoom")), "networkSpawnables",
                ("registeredPrefab", prefab), ("instanceObj", marker), ("localPosition", marker.transform.localPosition),
                ("localRotation", marker.transform.localRotation), ("localScale", Vector3.one));
        }

        // A spot of a room that takes one of its parts at random when the round starts (each part equally likely).
        private static GameObject RandomParts(params (string name, Vector3 size)[] parts)
        {
            GameObject container = Build.Prefab("RandomPart");
            Build.Add<NetworkIdentity>(container);
            Component script = Build.Script(container, "RoomRandomPartContainer");
            foreach ((string name, Vector3 size) in parts)
            {
                GameObject part = Build.Prefab(name);
                BoxCollider box = Build.Add<BoxCollider>(part);
                box.size = size;
                box.center = new Vector3(0f, size.y / 2f, 0f);
                Build.Append(script, "weightedRandomParts", ("part", Build.Script(part, "RoomRandomPart")), ("weight", 0.5f));
            }
            return container;
        }

        // A teleport circle (or pad) on the floor that players interact with: a trigger they look at, its outline.
        public static GameObject Circle(GameObject circle, string script)
        {
            Build.Add<NetworkIdentity>(circle);
            // The layer the pawn's vision finds interactables on (its default interactable mask).
            circle.layer = World.PropLayer;
            BoxCollider area = Build.Add<BoxCollider>(circle);
            area.isTrigger = true;
            area.center = new Vector3(0f, 1f, 0f);
            area.size = new Vector3(2f, 2f, 2f);
            Build.Add<Outline>(circle);
            Build.Wire(Build.Script(circle, script), 1, circle);
            return circle;
        }

        // The door spawned between two connected rooms: its trigger, the mesh it hides while someone passes.
        private static GameObject DoorPrefab()
        {
            GameObject door = Build.Prefab("Door");
            Build.Add<NetworkIdentity>(door);
            Build.Script(door, "GeneratorDoor");
            Component gameplayDoor = Build.Script(door, "GameplayDoor");
            Build.Set(gameplayDoor, "doorMesh", Build.Object("DoorMesh", door));
            BoxCollider trigger = Build.Add<BoxCollider>(door);
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1.5f, 0f);
            trigger.size = new Vector3(3f, 3f, 1f);
            Build.Set(gameplayDoor, "doorTrigger", door);
            Build.Set(gameplayDoor, "doorSpawnLocation", Build.Object("DoorSpawn", door).transform);
            Build.Set(gameplayDoor, "doorNetObject", World.LockableDoorPrefab(VoxelSize - 0.7f).GetComponent(Build.ScriptType("LockableDoor")));
            return door;
        }
    }
}

using System.Linq;
using Host;
using UnityEngine;
using ZALVIFEN;

// The puzzle tests' part of the world: the puzzle room set down away from the hub, its puzzles spawned as the
// dungeon spawns a room's objects.
internal static class PuzzleRoom
{
    // Where the room is set down: its floor at height 0, far east of the hub.
    public static readonly Vector3 Spot = new Vector3(100f, -Rooms.Floor(Vector3.up * Rooms.EntranceDepth).y, 0f);

    public static GameplayRoom Place(GameWorld world, GameObject roomPrefab)
    {
        var room = UnityEngine.Object.Instantiate(roomPrefab, Spot, Quaternion.identity).GetComponent<GameplayRoom>();
        // Spawns the room's objects as the dungeon would. The two frames let them appear before
        // the tests look them up.
        room.ServerSpawnObjects();
        world.Frames(2);
        return room;
    }

    /// <summary>
    /// Single throws on none or on more than one, so each test places the room only once.
    /// </summary>
    public static T Single<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    // The floor point of a room voxel (a corner's puzzle stands there).
    public static Vector3 At(Vector3 voxel) => Spot + Rooms.Floor(voxel);
}

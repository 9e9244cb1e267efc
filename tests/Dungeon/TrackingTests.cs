/*
 * Both tests start in the hub, start a round, and then walk the pawn out of the entrance room by
 * placing it in a doorway and holding the Move input until its current room changes. The first
 * test checks the HUD room name and the minimap's room, door and player-marker children. It reads
 * the compass's smoothed alignment from a private field while the pawn faces toward and then away
 * from the extraction circle. It also checks that extraction back to the lobby switches the
 * compass frame off and empties the minimap. The second test checks that exactly one minimap tile
 * is outlined, the one for the room the pawn walked into.
 */
using System.Linq;
using System.Reflection;
using DungeonGeneration;
using TMPro;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The room the player is in (with its name on the HUD), the minimap of the dungeon's rooms with the
// player's marker, and the compass pointing at the extraction circle while a round is on.
[Collection("UnityPlayerLoop")]
public class TrackingTests
{
    [Fact]
    public void The_room_tracker_minimap_and_compass_follow_the_player_through_the_dungeon()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        // Inactive objects are included so the compass is found even when its object is inactive.
        UICompass compass = Object.FindFirstObjectByType<UICompass>(FindObjectsInactive.Include);
        GameObject activeFrame = compass.transform.Find("compassActiveFrame").gameObject;
        // Outside a round, the active frame is expected to be hidden.
        Assert.False(activeFrame.activeSelf);
        DungeonPlay.Play(world, 5);

        Assert.True(activeFrame.activeSelf);
        RoomData entrance = world.Pawn.CurrentRoom;
        Assert.Equal("Entrance", entrance.roomType);
        TMP_Text roomName = UIManager.Instance.uiGame.uiGameRound.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "roomDisplayNameText");
        Assert.Equal("Entrance", roomName.text);

        Transform map = DungeonManager.Instance.Minimap.minimapContainer;
        // Every child whose name starts with "Minimap_", other than door tiles, is a room tile, so
        // there must be one per room.
        Assert.Equal(DungeonPlay.Rooms.Length, map.Cast<Transform>().Count(t => t.name.StartsWith("Minimap_") && t.name != "Minimap_Door"));
        // There is one door tile for each door that actually spawned, not for every planned door.
        Assert.Equal(DungeonManager.Instance.Generator.AllDoorsData.Count(d => d.spawnedDoor != null), map.Cast<Transform>().Count(t => t.name == "Minimap_Door"));

        // Walk out of the entrance through one of its doors.
        Door door = entrance.Doors.First(d => d.spawnedDoor != null);
        // The door's voxel position is turned into a world offset with the room's rotation, then
        // lowered by 1.5 units.
        Vector3 doorway = entrance.transform.position + door.position.GetVoxelWorldPos(entrance.rotation) + Vector3.down * 1.5f;
        Vector3 outward = door.direction.GetVoxelWorldDir(entrance.rotation);
        world.Pawn.SvTeleport(doorway, false, false);
        CameraManager.Instance.ForceLookAtDirection(outward);
        // Holds forward input for up to 200 frames until the room changes, then releases it so the
        // pawn stops.
        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.CurrentRoom != entrance, 200);
        world.Do("set Move 0 0");
        RoomData next = world.Pawn.CurrentRoom;
        // Cross-checks the tracker against the generator's lookup one unit above the pawn's feet.
        Assert.Same(DungeonManager.Instance.Generator.GetRoomAtPosition(world.Pawn.transform.position + Vector3.up), next);
        // The room reached must share a graph connection with the entrance, on either end.
        Assert.Contains(entrance.node.connections, c => c.a == next.node || c.b == next.node);
        Assert.NotEqual("Entrance", roomName.text);
        // The marker's local x must match the pawn's world x when both are rounded to one decimal
        // place.
        Assert.Equal(world.Pawn.transform.position.x, map.Find("PlayerMarker").localPosition.x, 1);

        // The compass lights up during the round and lines up when the player faces the extraction circle.
        Assert.True(activeFrame.activeSelf);
        // The private field is read through reflection, since the test has no public way to see
        // the smoothed alignment.
        FieldInfo alignment = typeof(UICompass).GetField("_smoothedAlignment", BindingFlags.Instance | BindingFlags.NonPublic);
        Vector3 toCircle = DungeonPlay.ExtractionCircle.transform.position - world.Pawn.transform.position;
        // The direction is flattened to the horizontal plane before the camera is turned.
        CameraManager.Instance.ForceLookAtDirection(new Vector3(toCircle.x, 0f, toCircle.z));
        // 100 frames give the smoothed value time to settle before it is compared.
        world.Frames(100);
        Assert.True((float)alignment.GetValue(compass) > 0.9f);
        CameraManager.Instance.ForceLookAtDirection(new Vector3(-toCircle.x, 0f, -toCircle.z));
        world.Frames(100);
        // Facing directly away from the circle must drive the alignment below -0.9.
        Assert.True((float)alignment.GetValue(compass) < -0.9f);

        DungeonPlay.Extract(world);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 300);
        Assert.False(activeFrame.activeSelf);
        // After returning to the lobby, the minimap container has no children left.
        Assert.Equal(0, map.childCount);
    }

    [Fact]
    public void The_minimap_outlines_only_the_room_the_player_is_in()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.Play(world, 5);
        RoomData entrance = world.Pawn.CurrentRoom;
        Transform map = DungeonManager.Instance.Minimap.minimapContainer;

        Door door = entrance.Doors.First(d => d.spawnedDoor != null);
        world.Pawn.SvTeleport(entrance.transform.position + door.position.GetVoxelWorldPos(entrance.rotation) + Vector3.down * 1.5f, false, false);
        CameraManager.Instance.ForceLookAtDirection(door.direction.GetVoxelWorldDir(entrance.rotation));
        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.CurrentRoom != entrance, 200);
        world.Do("set Move 0 0");

        // Door tiles are included in the search too, so the check also proves that no door is
        // outlined.
        Outline[] lit = map.Cast<Transform>().Where(t => t.name.StartsWith("Minimap_")).Select(t => t.GetComponent<Outline>()).Where(o => o != null && o.enabled).ToArray();
        // Assert.Single fails unless exactly one tile is lit, and returns that tile so its name
        // can be compared.
        Assert.Equal("Minimap_" + world.Pawn.CurrentRoom.gameObject.name, Assert.Single(lit).name);
    }
}

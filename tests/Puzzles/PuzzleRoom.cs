using System;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using ZALVIFEN;

// The puzzle tests' part of the world: the puzzle room set down away from the hub, its puzzles spawned as the
// dungeon spawns a room's objects, and the player's voice as a sung tone.
internal static class PuzzleRoom
{
    // Where the room is set down: its floor at height 0, far east of the hub.
    public static readonly Vector3 Spot = new Vector3(100f, -Rooms.Floor(Vector3.up * Rooms.EntranceDepth).y, 0f);

    public static GameplayRoom Place(GameWorld world, GameObject roomPrefab)
    {
        var room = UnityEngine.Object.Instantiate(roomPrefab, Spot, Quaternion.identity).GetComponent<GameplayRoom>();
        room.ServerSpawnObjects();
        world.Frames(2);
        return room;
    }

    public static T Single<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    // The floor point of a room voxel (a corner's puzzle stands there).
    public static Vector3 At(Vector3 voxel) => Spot + Rooms.Floor(voxel);

    private static long _sample;

    // Sings a steady tone (0 Hz: silence) for some frames: each frame the voice chat's processor hands the voice
    // analysis one frame of microphone audio (20 ms at 16 kHz). The processor that would pass the recorder's
    // frames on is not among the game's files and the microphone records nothing here, so its hand-over
    // (FrameCaptured) is raised with the tone.
    public static void Sing(this GameWorld world, float hz, int frames)
    {
        var processor = UnityEngine.Object.FindFirstObjectByType<BaseVoiceProcessor>();
        MethodInfo raise = typeof(BaseVoiceProcessor).GetMethod("FrameCaptured", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int f = 0; f < frames; f++)
        {
            var frame = new float[320];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = hz > 0f ? 0.5f * (float)Math.Sin(2.0 * Math.PI * hz * (_sample + i) / 16000.0) : 0f;
            }
            _sample += frame.Length;
            raise.Invoke(processor, new object[] { frame });
            world.Frames(1);
        }
    }
}

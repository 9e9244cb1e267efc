/*
 * Each test reads the audio state straight from components: the FMOD event the audio manager holds
 * as its music or ambience, an instance's playback state, timeline position or parameter, and
 * timers on prop and footstep components. Private fields come through RenderingTests.Field. The
 * tests drive play with GameWorld commands and frame counts, then check which event is current or
 * whether an instance is playing. The music and ambience tests compare event paths, so they depend
 * on the event names in the FMOD project.
 */
using System.Linq;
using System.Reflection;
using FMOD.Studio;
using FMODUnity;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Music and sound: the music the audio manager plays (lobby, a guard's chase over it, the dungeon's
// ambience), sounds muffled by the level between them and the listener, footsteps by surface, and a prop's sounds.
[Collection("UnityPlayerLoop")]
public class SoundTests
{
    // Where the tests stand: the presentation's region of the hub.
    private static readonly Vector3 Spot = new Vector3(26f, 0f, 24f);

    /// <summary>
    /// Looks up the audio manager again on every use, so each test sees the one in its own world.
    /// </summary>
    private static AudioManager Audio => Object.FindFirstObjectByType<AudioManager>();

    /// <summary>
    /// Path of the music event the audio manager holds as playing.
    /// </summary>
    private static string Music => RenderingTests.Field<EventReference>(Audio, "_playingMusicEvent").Path;

    /// <summary>
    /// Wraps FMOD's out-parameter call so a playback state can be used inline in an assertion.
    /// </summary>
    private static PLAYBACK_STATE State(EventInstance instance)
    {
        instance.getPlaybackState(out PLAYBACK_STATE state);
        return state;
    }

    [Fact]
    public void A_chasing_guards_music_plays_over_the_lobbys_which_then_resumes_where_it_left_off()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        // On arrival in the hub, the lobby music and lobby ambience are current. The 100 frames
        // that follow give the lobby music time to advance before the chase starts.
        Assert.Equal("event:/Music/Lobby", Music);
        Assert.Equal("event:/Ambience/Lobby", RenderingTests.Field<EventReference>(Audio, "_currentAmbienceEvent").Path);
        world.Frames(100);

        // A guard 4 units ahead, facing the pawn, switches the music to the chase event within 200
        // frames.
        GameObject guard = NpcTest.SpawnFacingPawn(world, "Guard", 4f);
        world.RunUntil(() => Music == "event:/Music/Chase", 200);

        // Destroying the guard on the server brings the lobby music back within two frames.
        NetworkServer.Destroy(guard);
        world.Frames(2);
        Assert.Equal("event:/Music/Lobby", Music);
        // FMOD timeline positions are in milliseconds. A reading between 2000 and 6000 shows the
        // lobby music kept its place instead of starting again from 0.
        RenderingTests.Field<EventInstance>(Audio, "_playingMusicInstance").getTimelinePosition(out int lobby);
        Assert.InRange(lobby, 2000, 6000);
    }

    [Fact]
    public void A_sound_behind_a_wall_is_muffled_and_one_in_the_open_is_not()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        // A 4 by 3 by 0.3 wall stands 3 units ahead at head height, between the pawn and a point 6
        // units ahead.
        world.LookAt(Spot + new Vector3(0f, 1.5f, 6f));
        var wall = new GameObject("Wall");
        wall.transform.position = Spot + new Vector3(0f, 1.5f, 3f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.3f);
        world.Frames(2);

        // Plays the clatter event at a point and reads back the occlusion parameter the audio
        // manager set on it.
        float Occlusion(Vector3 at)
        {
            EventInstance sound = Audio.PlayEvent(EventReference.Find("event:/Props/Clatter"), at, 1f, true, null, false);
            sound.getParameterByName("Audio Occlusion", out float value);
            return value;
        }

        // Behind the wall the parameter is 0.5; four units to the left, in the open, it is 0.
        Assert.Equal(0.5f, Occlusion(Spot + new Vector3(0f, 1.5f, 6f)));
        Assert.Equal(0f, Occlusion(Spot + new Vector3(-4f, 1.5f, 0f)));
    }

    [Fact]
    public void Steps_in_the_hubs_water_and_tall_grass_show_their_effect_and_play_their_loop_which_stops_back_on_stone()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Re-reads the footstep component's private loop instance on each call, so it always
        // returns the instance currently stored there.
        EventInstance Loop() => RenderingTests.Field<EventInstance>(world.Pawn.GetComponentInChildren<ViewStateMoveJump>(true).FootstepComponent, "surfaceLoopInstance");
        foreach (string surface in new[] { "Water", "TallGrass" })
        {
            Vector3 patch = GameObject.FindWithTag(surface).transform.position;
            // Counts the live step effects for this surface; Unity adds "(Clone)" to instantiated
            // objects' names.
            int Steps() => Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Count(p => p.name == surface + "StepVfx(Clone)");
            // Starts 4 units south of the tagged patch and walks north into it.
            world.GoTo(new Vector3(patch.x, 0f, patch.z - 4f));

            world.Do("set Move 0 1");
            // Once a step effect has appeared, the surface's loop is playing, and its path is the
            // surface name followed by Loop.
            world.RunUntil(() => Steps() > 0, 150);
            Assert.Equal(PLAYBACK_STATE.PLAYING, State(Loop()));
            Loop().getDescription(out EventDescription loop);
            loop.getPath(out string path);
            Assert.Equal("event:/Footsteps/" + surface + "Loop", path);
            // Walks on until 2.5 units past the patch's centre, stops, and 40 frames later the
            // loop has stopped.
            world.RunUntil(() => world.Pawn.transform.position.z > patch.z + 2.5f, 150);
            world.Do("set Move 0 0");
            world.Frames(40);
            Assert.Equal(PLAYBACK_STATE.STOPPED, State(Loop()));
        }
    }

    [Fact]
    public void A_held_music_box_hums_until_dropped_and_chimes_now_and_then()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        // The box floats 1.3 up and 0.9 ahead with gravity off, so it stays in reach for Interact.
        var box = World.Place<NetworkPuppetProp>(Presentation.MusicBox(), Spot + new Vector3(0f, 1.3f, 0.9f));
        box.Rigidbody.useGravity = false;
        world.Frames(3);
        var sounds = box.GetComponent<PropSfxEventPlay>();

        world.Do("press Interact");
        world.RunUntil(() => box.CurrentState.state == PropState.BeingHeld, 20);
        // Two held loops play while the box is held, the one in _heldLoopInstance and the one in
        // _heldLoopLocalPlayerInstance.
        EventInstance hum = RenderingTests.Field<EventInstance>(sounds, "_heldLoopInstance");
        EventInstance close = RenderingTests.Field<EventInstance>(sounds, "_heldLoopLocalPlayerInstance");
        Assert.Equal(PLAYBACK_STATE.PLAYING, State(hum));
        Assert.Equal(PLAYBACK_STATE.PLAYING, State(close));
        // The next chime is set between 4.9 and 10 seconds after pickup.
        float firstChime = RenderingTests.Field<float>(sounds, "nextHeldRandomEventTime");
        Assert.InRange(firstChime - Time.time, 4.9f, 10f);

        world.Do("press Drop");
        world.RunUntil(() => box.CurrentState.state != PropState.BeingHeld, 20);
        // After the drop neither loop is playing; NotEqual also passes while an instance is still
        // stopping.
        Assert.NotEqual(PLAYBACK_STATE.PLAYING, State(hum));
        Assert.NotEqual(PLAYBACK_STATE.PLAYING, State(close));
    }

    [Fact]
    public void The_dungeon_has_the_castles_ambience_without_the_lobby_music_which_comes_back_in_the_hub()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        // Inside the dungeon the ambience is the castle's and the music is not the lobby's.
        Assert.Equal("event:/Ambience/Castle", RenderingTests.Field<EventReference>(Audio, "_currentAmbienceEvent").Path);
        Assert.NotEqual("event:/Music/Lobby", Music);

        DungeonPlay.Extract(world);
        // After extracting, waits up to 300 frames for the lobby game state, then two more frames
        // before the lobby ambience and music are checked.
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 300);
        world.Frames(2);
        Assert.Equal("event:/Ambience/Lobby", RenderingTests.Field<EventReference>(Audio, "_currentAmbienceEvent").Path);
        Assert.Equal("event:/Music/Lobby", Music);
    }
}

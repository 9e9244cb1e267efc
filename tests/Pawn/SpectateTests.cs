/*
 * Tests spectator mode in a dungeon round, with remote players joining through RemotePlayer.Join.
 * InRoundWithTwoFriends builds the shared setup and returns the world, so each test owns it and
 * disposes it with using. The tests check whom the spectator watches, the caption on the spectate
 * panel, which pawn holds view authority, and the return to the pawn on revive.
 */
using System.Linq;
using TMPro;
using Xunit;
using ZALVIFEN;

// Watching the living after death: a player who joins mid-round and the local player once dead, the spectate
// panel with its caption, Previous and Next to change whom to watch, and the way back when revived. Friends
// join from other machines during the round (dead until raised).
[Collection("UnityPlayerLoop")]
public class SpectateTests
{
    /// <summary>
    /// Friends join dead, so they get 60 frames and are then revived on the server. They are placed
    /// 1.5 m along x and 3.5 m along z from the local pawn, so "nearest" picks Near without doubt.
    /// Two frames let the teleports settle.
    /// </summary>
    private static (GameWorld world, RemotePlayer near, RemotePlayer far) InRoundWithTwoFriends()
    {
        GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        RemotePlayer near = RemotePlayer.Join(world, "Near");
        RemotePlayer far = RemotePlayer.Join(world, "Far");
        world.Frames(60);
        near.Pawn.Hurtbox.SvDoRevive();
        far.Pawn.Hurtbox.SvDoRevive();
        near.Pawn.SvTeleport(world.Pawn.transform.position + new UnityEngine.Vector3(1.5f, 0f, 0f), false, false);
        far.Pawn.SvTeleport(world.Pawn.transform.position + new UnityEngine.Vector3(0f, 0f, 3.5f), false, false);
        world.Frames(2);
        return (world, near, far);
    }

    /// <summary>
    /// Searches inactive children too; Single throws if no label, or more than one, is named
    /// spectatingText.
    /// </summary>
    private static string Caption => UIManager.Instance.uiGame.uiSpectate.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "spectatingText").text;

    [Fact]
    public void A_player_joining_mid_round_watches_from_among_the_dead()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        RemotePlayer late = RemotePlayer.Join(world, "Late");
        world.Frames(2);
        // Two frames after joining, the late player is dead but not yet spectating.
        Assert.True(late.Pawn.IsDead);
        Assert.False(late.Pawn.Spectate.SpectatorEnabled);

        world.Frames(55);
        // By 55 frames more, spectating has started and watches the local pawn, the only living
        // one.
        Assert.True(late.Pawn.Spectate.SpectatorEnabled);
        Assert.Equal(world.Pawn.PlayerNetId, late.Pawn.Spectate.SpectatedPlayerId);
    }

    [Fact]
    public void A_dead_player_watches_the_nearest_friend_switches_with_next_and_returns_when_revived()
    {
        (GameWorld world, RemotePlayer near, RemotePlayer far) = InRoundWithTwoFriends();
        using (world)
        {
            // 200 damage kills the pawn; the 55 frames give spectating time to start.
            world.Pawn.Hurtbox.OnHit(200);
            world.Frames(55);
            Assert.True(world.Pawn.Spectate.SpectatorEnabled);
            Assert.Equal(near.Pawn.PlayerNetId, world.Pawn.Spectate.SpectatedPlayerId);
            Assert.True(UIManager.Instance.uiGame.uiSpectate.IsOpen);
            Assert.Equal("Spectating Near", Caption);
            // View authority moves to the watched pawn.
            Assert.True(near.Pawn.HasViewAuthority);

            // Next switches at once, without frames, and takes view authority away from Near.
            world.Do("press Next");
            Assert.Equal(far.Pawn.PlayerNetId, world.Pawn.Spectate.SpectatedPlayerId);
            Assert.Equal("Spectating Far", Caption);
            Assert.False(near.Pawn.HasViewAuthority);
            world.Frames(15);
            world.Do("press Previous");
            Assert.Equal(near.Pawn.PlayerNetId, world.Pawn.Spectate.SpectatedPlayerId);

            // Reviving ends spectating, closes the panel and gives view authority back to the
            // local pawn.
            world.Pawn.Hurtbox.SvDoRevive();
            world.Frames(2);
            Assert.False(world.Pawn.Spectate.SpectatorEnabled);
            Assert.False(UIManager.Instance.uiGame.uiSpectate.IsOpen);
            Assert.True(world.Pawn.HasViewAuthority);
        }
    }

    [Fact]
    public void When_the_watched_friend_dies_the_spectator_moves_on_to_another()
    {
        (GameWorld world, RemotePlayer near, RemotePlayer far) = InRoundWithTwoFriends();
        using (world)
        {
            world.Pawn.Hurtbox.OnHit(200);
            world.Frames(55);
            Assert.Equal(near.Pawn.PlayerNetId, world.Pawn.Spectate.SpectatedPlayerId);

            // Once Near dies, the spectator moves on to Far, the only friend still alive.
            near.Pawn.Hurtbox.OnHit(200);
            world.Frames(55);
            Assert.Equal(far.Pawn.PlayerNetId, world.Pawn.Spectate.SpectatedPlayerId);
            Assert.Equal("Spectating Far", Caption);
        }
    }
}

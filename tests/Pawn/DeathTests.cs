/*
 * Exercises the pawn's hurtbox by calling OnHit directly and reading health and death back.
 * Starting in the hub or entering the dungeon decides whether a blow counts. Other tests drop the
 * pawn from twelve units up and let a protection status absorb one hit. They also raise a friend
 * who joins remotely and arrives dead, either with a thrown revive potion or by saying the hub
 * chant's words as each appears.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Damage, death and revival of the pawn: blows as NPCs and traps deal them (the hurtbox's OnHit), falls, the
// protection status, and bringing a dead friend back with a potion of life. Harm counts only while a round
// is being played in the dungeon.
[Collection("UnityPlayerLoop")]
public class DeathTests
{
    [Fact]
    public void Blows_outside_a_round_do_no_harm()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.Pawn.Hurtbox.OnHit(60);
        world.Frames(2);

        Assert.Equal(100, world.Pawn.Hurtbox.Health);
        Assert.False(world.Pawn.IsDead);
    }

    [Fact]
    public void A_deadly_blow_in_the_dungeon_kills_the_pawn_and_drops_what_it_holds()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        NetworkPuppetProp potion = world.Take("PotionHp");
        DungeonPlay.EnterDungeon(world);
        PawnHurtbox hurtbox = world.Pawn.Hurtbox;

        // Traced: two 40 blows in the same frame leave 60, not 20, because the second one has no
        // effect. After 55 frames an 80 blow takes health to 0.
        hurtbox.OnHit(40);
        hurtbox.OnHit(40);
        Assert.Equal(60, hurtbox.Health);

        world.Frames(55);
        hurtbox.OnHit(80);
        world.Frames(2);
        Assert.Equal(0, hurtbox.Health);
        Assert.True(world.Pawn.IsDead);
        // A dead pawn lies in the ragdoll controller state, its right hand is empty, and the
        // potion it held is back to Idle as a loose prop.
        Assert.IsType<ControllerStateRagdoll>(world.Pawn.ControllerStateMachine.CurrentState);
        Assert.Null(world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(PropState.Idle, potion.CurrentState.state);
    }

    [Fact]
    public void Protection_takes_a_blow_in_place_of_health()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        PawnHurtbox hurtbox = world.Pawn.Hurtbox;
        world.Pawn.PawnStatus.AddStatus((StatusSO)Host.Statuses.Get("StatusProtectionSO"), 5f);

        // The first 30 is absorbed by protection and uses it up, so the second 30 takes health
        // from 100 to 70.
        hurtbox.OnHit(30);
        Assert.Equal(100, hurtbox.Health);
        Assert.False(hurtbox.IsProtected);

        hurtbox.OnHit(30);
        Assert.Equal(70, hurtbox.Health);
    }

    [Fact]
    public void A_hard_fall_hurts()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        Vector3 ground = world.Pawn.transform.position;

        // Teleporting twelve units above the ground must cost health on landing, and the pawn must
        // end between -0.5 and +1.5 of its starting height.
        world.Pawn.SvTeleport(ground + Vector3.up * 12f, false, false);
        world.RunUntil(() => world.Pawn.Hurtbox.Health < 100, 150);
        Assert.InRange(world.Pawn.transform.position.y, ground.y - 0.5f, ground.y + 1.5f);
    }

    [Fact]
    public void A_potion_of_life_smashed_on_a_dead_friend_brings_them_back()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        world.Take("PotionRevive");
        DungeonPlay.EnterDungeon(world);
        RemotePlayer friend = RemotePlayer.Join(world, "Friend");
        world.Frames(2);
        // Two frames after joining the round, the remote friend is dead.
        Assert.True(friend.Pawn.IsDead);

        // From the room's middle side of the friend, throw the bottle at them.
        Vector3 body = friend.Pawn.transform.position;
        Vector3 middle = world.Pawn.CurrentRoom.bounds.center;
        middle.y = body.y;
        world.GoTo(body + (middle - body).normalized * 2.5f);
        world.LookAt(body + Vector3.up);
        // Holding Drop for 110 frames throws the held bottle. The revive must restore full health
        // and turn spectating off.
        world.Do("hold Drop 110");
        world.RunUntil(() => !friend.Pawn.IsDead, 140);

        Assert.Equal(friend.Pawn.Hurtbox.MaxHealth, friend.Pawn.Hurtbox.Health);
        Assert.False(friend.Pawn.Spectate.SpectatorEnabled);
    }

    [Fact]
    public void The_hub_chant_raises_a_friend_who_dies_while_someone_stands_in_it()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        RemotePlayer friend = RemotePlayer.Join(world, "Friend");
        world.Frames(2);
        // The friend is revived first, so that it dies again while the pawn stands four units from
        // the chant position.
        friend.Pawn.Hurtbox.SvDoRevive();
        world.GoTo(Host.Death.ChantPosition + new Vector3(0f, 0f, 4f));
        world.Frames(25);

        friend.Pawn.Hurtbox.OnHit(200);
        world.Frames(10);
        Assert.True(friend.Pawn.IsDead);
        // The body must end within three units of the chant position.
        Assert.InRange(Vector3.Distance(friend.Pawn.transform.position, Host.Death.ChantPosition), 0f, 3f);

        // The chant shows its words one by one above the circle; the living say each as it comes up.
        Transform chant = GameObject.Find("ReviveChant").transform;
        foreach (string word in new[] { "RISE", "AGAIN", "FRIEND" })
        {
            world.RunUntil(() => chant.GetComponentsInChildren<TMPro.TMP_Text>(false).Any(t => t.text == word), 250);
            world.Do("say " + word.ToLowerInvariant());
        }
        world.RunUntil(() => !friend.Pawn.IsDead, 200);
        Assert.Equal(friend.Pawn.Hurtbox.MaxHealth, friend.Pawn.Hurtbox.Health);
    }
}

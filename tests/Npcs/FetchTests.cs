using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Fetch;
using static NpcTest;

// The fetch (FetchStateMachine): a pawn in a player's likeness that follows the pawn it spots, screams at it
// and flees; hit three times it flees at once.
[Collection("UnityPlayerLoop")]
public class FetchTests
{
    [Fact]
    public void Fetch_in_the_players_likeness_follows_the_pawn_screams_and_flees_out_of_the_world()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject fetch = Npcs.Spawn("Fetch", world.Pawn.transform.position + new Vector3(0f, 0f, -7f));
        Pawn body = fetch.GetComponent<Pawn>();
        world.Frames(60);
        Assert.Equal(world.Pawn.CostumeId, body.CostumeId);
        Assert.NotNull(body.PropInteractions.NetworkCurrentRightHandNetworkProp);

        RunUntilIn<Alert.FollowState>(world, fetch, 200);
        world.RunUntil(() => Vector3.Distance(fetch.transform.position, world.Pawn.transform.position) < 2.5f, 300);
        RunUntilIn<Alert.AttackState>(world, fetch, 300);
        Assert.True(fetch.GetComponent<FetchStateMachine>().isAttacking);
        world.RunUntil(() => hits > 0, 60);

        RunUntilIn<Caution.FleeState>(world, fetch, 200);
        world.RunUntil(() => fetch == null, 400);
    }

    [Fact]
    public void Three_blows_while_it_follows_send_the_fetch_fleeing_before_it_screams()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject fetch = Npcs.Spawn("Fetch", world.Pawn.transform.position + new Vector3(0f, 0f, -7f));
        PawnHurtbox body = fetch.GetComponent<Pawn>().Hurtbox;
        bool screamed = false;
        Machine(fetch).OnStateChange += (from, to) => screamed |= to is Alert.AttackState;
        RunUntilIn<Alert.FollowState>(world, fetch, 200);

        for (int blow = 1; blow <= 3; blow++)
        {
            Assert.True(In<Alert.FollowState>(fetch));
            world.RunUntil(() => !body.IsInvulnerable, 100);
            Assert.True(body.OnHit(10));
            world.Frames(1);
        }
        RunUntilIn<Caution.FleeState>(world, fetch, 5);
        Assert.False(screamed);
    }
}

using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.UsEnemy;
using static NpcTest;

// The "us" enemy (UsEnemyStateMachine): a squad of lookalikes that call a phrase at the pawn it spots; said
// back, the phrase sends the squad away; unanswered, the squad casts at the pawn.
[Collection("UnityPlayerLoop")]
public class UsEnemyTests
{
    [Fact]
    public void A_squad_calls_its_phrase_at_the_pawn_and_vanishes_when_it_is_said_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject[] squad = Squad(world);
        UsEnemyStateMachine caller = squad[0].GetComponent<UsEnemyStateMachine>();
        world.RunUntil(() => squad.All(In<Alert.ChaseVoiceState>), 300);
        Assert.Equal(world.Pawn.netIdentity, caller.lastTargetPlayer);
        Assert.Equal("MARCO POLO", caller.SelectedPuzzleWord);
        Assert.Equal("MARCO POLO", squad[0].GetComponentInChildren<TMPro.TMP_Text>().text);

        world.Do("say marco polo");
        world.RunUntil(() => squad.All(In<Alert.WaitForSquadStateSolved>), 10);
        Assert.True(caller.isFleeing);
        world.RunUntil(() => squad.All(member => member == null), 300);
    }

    [Fact]
    public void Half_the_phrase_does_not_answer_and_the_squad_casts_at_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject[] squad = Squad(world);
        world.RunUntil(() => squad.All(In<Alert.ChaseVoiceState>), 300);

        world.Do("say marco");
        world.Frames(10);
        Assert.All(squad, member => Assert.True(In<Alert.ChaseVoiceState>(member)));
        world.RunUntil(() => squad.All(In<Alert.CastState>), 400);
        world.RunUntil(() => hits > 0, 200);
    }

    // A squad of three sent out by its spawner a little way before the pawn, facing it.
    private static GameObject[] Squad(GameWorld world)
    {
        Npcs.UsEnemySpawner(world.Pawn.transform.position + new Vector3(0f, 0f, 5f), 3, 3, 180f);
        world.Frames(2);
        return Object.FindObjectsByType<UsEnemyStateMachine>(FindObjectsSortMode.None).Select(u => u.gameObject).ToArray();
    }
}

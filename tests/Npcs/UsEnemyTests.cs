using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.UsEnemy;
using static NpcTest;

// The "us" enemies (UsEnemyStateMachine) the dungeon's crypt sends out (UsEnemySpawner): a squad of lookalikes that
// call a phrase at the pawn they spot; said back, the phrase sends the squad away.
[Collection("UnityPlayerLoop")]
public class UsEnemyTests
{
    [Fact]
    public void The_crypts_squad_calls_its_phrase_at_the_pawn_and_vanishes_when_it_is_said_back()
    {
        using GameWorld world = InDungeon(level: 0, seed: 3);
        GameObject[] squad = All<UsEnemyStateMachine>();
        // On level 0 with seed 3 the crypt sends out a squad of 3 to 6.
        Assert.InRange(squad.Length, 3, 6);
        Assert.Equal("Crypt", RoomOf(squad[0].transform));

        InRoom(world, squad[0], new Vector3(0.5f, 0f, 0f));
        // Waits for every member to reach ChaseVoiceState, not just the caller.
        world.RunUntil(() => System.Array.TrueForAll(squad, In<Alert.ChaseVoiceState>), 300);
        var caller = squad[0].GetComponent<UsEnemyStateMachine>();
        Assert.Equal("MARCO POLO", caller.SelectedPuzzleWord);
        // Said in lower case, yet it still matches "MARCO POLO".
        world.Do("say marco polo");
        world.RunUntil(() => caller.isFleeing, 10);
        // Members are destroyed, and a destroyed Unity object compares equal to null.
        world.RunUntil(() => System.Array.TrueForAll(squad, member => member == null), 300);
    }
}

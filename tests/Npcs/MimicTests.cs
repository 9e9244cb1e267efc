using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Mimic;
using static NpcTest;

// The mimic (MimicStateMachine) of the dungeon: a prop until a pawn comes close, then it grabs and chews on the
// pawn, spits it out and crawls off to wait again.
[Collection("UnityPlayerLoop")]
public class MimicTests
{
    [Fact]
    public void A_mimic_reveals_itself_to_a_pawn_close_by_grabs_chews_and_spits_it_out()
    {
        using GameWorld world = InDungeon(level: 0, seed: 14);
        GameObject mimic = Find<MimicStateMachine>();
        var machine = mimic.GetComponent<MimicStateMachine>();
        Assert.True(machine.isWaiting);

        InRoom(world, mimic, new Vector3(0f, 0f, 0.5f));
        RunUntilIn<Alert.RevealState>(world, mimic, 150);
        RunUntilIn<Alert.EatingState>(world, mimic, 300);
        Assert.Same(world.Pawn, machine.GrabbedPawn);
        int bites = 0;
        world.Pawn.Hurtbox.HitEvent += () => bites++;
        world.RunUntil(() => bites > 0, 30);
        RunUntilIn<Alert.RetreatState>(world, mimic, 300);
        Assert.Equal(0, world.Pawn.GrabbedByNpcLocks);
    }
}

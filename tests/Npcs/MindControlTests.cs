using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc;
using ZALVIFEN.Npc.Slime;
using static NpcTest;

// NPCs a player controls (MindControlOnTrigger on the scout spell's eye, IPlayerControllableNpc, NpcPlayerControlled):
// the scout eye flown into an NPC hands it to its caster, whose move input walks it and whose fire input makes it
// attack; interact lets it go back to its own behaviour.
[Collection("UnityPlayerLoop")]
public class MindControlTests
{
    [Fact]
    public void The_scout_eye_takes_over_a_slime_the_player_walks_it_and_lets_it_go()
    {
        using GameWorld world = InDungeon(level: 0, seed: 3);
        Wands.Take(world);
        GameObject slime = Find<SlimeStateMachine>();
        var machine = slime.GetComponent<SlimeStateMachine>();
        InRoom(world, slime, Vector3.forward);

        world.Do("say scout");
        // Saying "scout" casts the eye, and exactly one must be out.
        world.RunUntil(() => Wands.All<Scout>().Length == 1, 20);
        // Move input flies the eye forward into the slime ahead of the pawn.
        world.Do("set Move 0 1");
        world.RunUntil(() => machine.IsPlayerControlled, 100);
        world.Do("set Move 0 0");
        // The eye is used up by the takeover.
        Assert.Empty(Wands.All<Scout>());
        Assert.Same(world.Pawn, slime.GetComponent<NpcBehaviour>().ControllingPawn);
        RunUntilIn<NpcPlayerControlled.MovementState<SlimeStateMachine>>(world, slime, 5);

        // Walking forward for 25 frames must carry the slime more than 0.5 m.
        Vector3 start = slime.transform.position;
        world.Do("set Move 0 1");
        world.Frames(25);
        world.Do("set Move 0 0");
        Assert.True(Vector3.Distance(slime.transform.position, start) > 0.5f);
        world.Do("press Fire");
        RunUntilIn<NpcPlayerControlled.AttackState<SlimeStateMachine>>(world, slime, 5);

        // The attack runs for 30 frames before the slime is let go.
        world.Frames(30);
        world.Do("press Interact");
        world.RunUntil(() => !machine.IsPlayerControlled, 10);
        Assert.Null(slime.GetComponent<NpcBehaviour>().ControllingPawn);
    }
}

using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Jester;
using static NpcTest;

// The jester (JesterStateMachine): patrols, roams, throws open the hiding spots it comes near and chases the
// pawn it finds.
[Collection("UnityPlayerLoop")]
public class JesterTests
{
    [Fact]
    public void Jester_throws_open_the_closet_the_pawn_hides_in_and_goes_for_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject closet = Npcs.HidingCloset(world.Pawn.transform.position + new Vector3(0f, 0f, 4f), 180f);
        world.GoTo(closet.transform.position + new Vector3(0f, 0f, -1.5f));
        world.LookAt(closet.transform.position + Vector3.up);
        world.Do("press Interact");
        world.Frames(25);
        Assert.IsType<ControllerStateEmote>(world.State());

        GameObject jester = Npcs.Spawn("Jester", closet.transform.position + new Vector3(5f, 0f, -4f), 90f);
        RunUntilIn<Patroling.WanderState>(world, jester, 100);

        // Something knocks by the closet: the jester comes to look, and checks the closet on its way.
        GameManager.Instance.CreateInterestEvent(closet.transform.position, 12f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Caution.SearchState>(world, jester, 100);
        RunUntilIn<OpenHideable.OpenHideableState>(world, jester, 300);
        world.RunUntil(() => world.State() is ControllerStateMoveJump, 100);
        Assert.True(Vector3.Distance(closet.transform.Find("Front").position, world.Pawn.transform.position) < 0.5f);

        RunUntilIn<Alert.ChaseState>(world, jester, 100);
        Assert.True(jester.GetComponent<JesterStateMachine>().isChasing);
        world.RunUntil(() => hits > 0, 300);
    }

    [Fact]
    public void A_jester_that_cannot_get_round_to_a_closets_door_gives_up_and_roams()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject closet = Npcs.HidingCloset(world.Pawn.transform.position + new Vector3(0f, 0f, 4f), 180f);
        GameObject jester = Npcs.Spawn("Jester", closet.transform.position + new Vector3(0f, 0f, 7f), 180f);
        RunUntilIn<Patroling.WanderState>(world, jester, 100);
        GameManager.Instance.CreateInterestEvent(closet.transform.position, 12f, InterestEventType.Noise, 0, 0.1f);

        // Its straight way to the door runs into the closet's back.
        RunUntilIn<OpenHideable.MoveToHideableState>(world, jester, 300);
        RunUntilIn<Roaming.IdleState>(world, jester, 450);
        Assert.True(jester.transform.position.z > closet.transform.position.z);
    }
}

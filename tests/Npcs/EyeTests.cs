using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Eye;
using static NpcTest;

// The eye (EyeStateMachine): waits hidden, appears floating near the pawn, looks around, spots it,
// marks it with its laser and strikes, then fades away; it comes back sooner at higher alert levels.
[Collection("UnityPlayerLoop")]
public class EyeTests
{
    [Fact]
    public void The_eye_appears_near_the_pawn_spots_it_and_strikes()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject eye = Npcs.Spawn("Eye", new Vector3(0f, 0f, 8f));
        var machine = eye.GetComponent<EyeStateMachine>();
        world.Frames(1);
        Assert.True(machine.isWaiting);

        RunUntilIn<Visibility.AppearState>(world, eye, 400);
        float distance = Vector3.Distance(eye.transform.position, world.Pawn.transform.position);
        Assert.InRange(distance, 2.9f, 6f);
        Assert.True(eye.transform.position.y > 1f);

        RunUntilIn<Attack.SpottedState>(world, eye, 600);
        Assert.Same(world.Pawn, machine.targetedPawn);
        RunUntilIn<Attack.AttackState>(world, eye, 150);
        world.RunUntil(() => hits > 0, 60);
        RunUntilIn<Visibility.WaitingState>(world, eye, 200);
        Assert.True(machine.isWaiting);
    }

    [Fact]
    public void At_the_danger_alert_level_the_eye_comes_back_sooner()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject eye = Npcs.Spawn("Eye", new Vector3(0f, 0f, 8f));
        world.Frames(1);

        GameManager.Instance.ModifyChaosAlertMeter(3.2f);
        Assert.Equal(GameManager.AlertLevel.Danger, GameManager.Instance.CurrentAlertLevel);
        // 4 to 6 s of waiting at the normal level, a third of it at danger.
        RunUntilIn<Visibility.PreAppearState>(world, eye, 110);
    }
}

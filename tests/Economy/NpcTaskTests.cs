using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Guard;

// The tasks counted on monsters during a round: pushed into a pit, caught by a tornado, shrunk, turned
// into fish, a guard's helmet knocked off, a slime swollen until it bursts; and valuables moved by a spell.
[Collection("UnityPlayerLoop")]
public class NpcTaskTests
{
    [Fact]
    public void A_monster_that_falls_into_a_pit_counts_for_the_slayer_and_scores()
    {
        using GameWorld world = Enter(out GameObject guard);
        GameplayTask task = TaskTests.Task<KillNpcTaskSO>(world);
        NpcBehaviour npc = guard.GetComponent<NpcBehaviour>();
        int score = GameManager.Instance.RoundScore;
        var pit = new GameObject("Pit");
        pit.transform.position = guard.transform.position;
        pit.AddComponent<BoxCollider>().size = new Vector3(2f, 4f, 2f);
        pit.AddComponent<FallZone>();
        world.Frames(3);

        Assert.True(npc.IsKilled);
        Assert.Equal(1, task.CurrentProgress);
        Assert.True(GameManager.Instance.RoundScore > score);
    }

    [Fact]
    public void A_kill_credited_to_a_prop_counts_only_if_a_player_handled_the_prop()
    {
        using GameWorld world = Enter(out GameObject first);
        GameObject second = Spawn(world, "Guard");
        GameplayTask task = TaskTests.Task<KillNpcWithPlayerInteractedPropTaskSO>(world);
        GameObject untouched = ShopTests.Spawn(Economy.ValuablePrefab, Ahead(world, 2f), still: true);
        GameObject handled = ShopTests.Spawn(Economy.ValuablePrefab, Ahead(world, 1f), still: true);
        handled.GetComponent<ValuableObject>().SetAndPropagateRecentInteractor(world.Pawn.netId);

        first.GetComponent<NpcBehaviour>().SvKill(false, untouched.GetComponent<Mirror.NetworkIdentity>());
        Assert.Equal(0, task.CurrentProgress);
        second.GetComponent<NpcBehaviour>().SvKill(false, handled.GetComponent<Mirror.NetworkIdentity>());
        Assert.True(task.isCompleted);
    }

    [Fact]
    public void A_monster_caught_by_a_cast_tornado_counts_for_the_storm_caller()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = TaskTests.Task<TornadoNpcTaskSO>(world);
        Spawn(world, "Guard");
        world.Do("say tornado");
        world.RunUntil(() => task.CurrentProgress == 1, 300);
    }

    [Fact]
    public void Shrinking_a_monster_counts_for_the_shrinker()
    {
        using GameWorld world = Enter(out GameObject guard);
        GameplayTask task = TaskTests.Task<ShrinkMonsterTaskSO>(world);
        guard.GetComponent<NpcBehaviour>().IsShrunk = true;
        Assert.Equal(1, task.CurrentProgress);
    }

    [Fact]
    public void A_monster_turned_into_a_fish_counts_for_the_fishmonger()
    {
        using GameWorld world = Enter(out GameObject guard);
        GameplayTask task = TaskTests.Task<NpcFishifyTaskSO>(world);
        NpcBehaviour npc = guard.GetComponent<NpcBehaviour>();
        npc.OnFishified(npc);
        Assert.Equal(1, task.CurrentProgress);
    }

    [Fact]
    public void Knocking_off_the_only_guard_helmet_completes_the_unmasked_task()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameObject guard = Spawn(world, "Guard");
        GameplayTask task = TaskTests.Task<GuardRemoveHelmetTaskSO>(world);
        Assert.Equal(1, task.TargetProgress);
        Vector3 helmet = guard.transform.position + Vector3.up * Npcs.Height;
        NpcTest.ThrownProp(world, helmet - guard.transform.forward * 2f, guard.transform.forward * 10f);
        world.RunUntil(() => guard.GetComponent<GuardStateMachine>().helmetRemoved, 50);
        Assert.True(task.isCompleted);
    }

    [Fact]
    public void A_slime_swollen_until_it_bursts_counts_for_the_overfed_task()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = TaskTests.Task<SlimeGrowExplodeTaskSO>(world);
        GameObject slime = Spawn(world, "Slime");
        var grower = slime.GetComponent<ZALVIFEN.Npc.Slime.SlimeGrower>();
        for (int i = 0; i < 300 && slime != null; i++)
        {
            grower.OnStreamHit(world.Pawn.netIdentity, default, null);
            world.Frames(1);
        }
        Assert.Equal(1, task.CurrentProgress);
    }

    [Fact]
    public void A_valuable_caught_by_a_tornado_counts_for_the_mover_and_scores()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = TaskTests.Task<TagObjectsTaskSO>(world);
        int score = GameManager.Instance.RoundScore;
        ShopTests.Spawn(Economy.ValuablePrefab, Ahead(world, 3f) + Vector3.up * 0.5f, still: true);
        world.Do("say tornado");
        world.RunUntil(() => task.CurrentProgress == 1, 200);
        Assert.Equal(score + 10 + (task.isCompleted ? 100 : 0), GameManager.Instance.RoundScore);
    }

    private static GameWorld Enter(out GameObject guard)
    {
        GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        guard = Spawn(world, "Guard");
        return world;
    }

    // A monster of that kind three metres ahead of the player, facing away.
    private static GameObject Spawn(GameWorld world, string kind)
    {
        GameObject npc = Npcs.Spawn(kind, Ahead(world, 3f), Quaternion.LookRotation(Across).eulerAngles.y);
        world.Frames(3);
        return npc;
    }

    // The entrance room lies across from its spawn point: the player looks that way, the wand hand a little right.
    private static readonly Vector3 Across = new Vector3(1f, 0f, 1f).normalized;

    private static Vector3 Ahead(GameWorld world, float distance)
    {
        CameraManager.Instance.ForceLookAtDirection(Across);
        world.Frames(5);
        return world.Pawn.transform.position + Across * distance + Vector3.Cross(Vector3.up, Across) * 0.4f;
    }
}

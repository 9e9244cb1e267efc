/*
 * Exercises the round's task list: how many tasks are handed out and for how many points, how a
 * collected scroll adds one and how the task scroll shows them, how saved progress loads, and how
 * each task kind counts only the events it is built for. Task returns the active task of a kind,
 * or collects one through Collect, which lays a scroll at InFront and presses Interact. Other test
 * classes also use Task, Collect, InFront and Approach, so the reach and aim set here apply across
 * the suite.
 */
using System.Linq;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The round's tasks: DungeonTasks hands them out, the player reads them on the task scroll (TaskList) and
// collects more from task scrolls; each kind counts what it counts while a round is played, and a completed
// task adds its points to the round's score.
[Collection("UnityPlayerLoop")]
public class TaskTests
{
    [Fact]
    public void The_task_scroll_lists_the_tasks_and_a_collected_one()
    {
        using GameWorld world = GameWorld.StartInHub();
        // A fresh hub hands out six tasks worth 600 points together; collecting a scroll adds a
        // seventh.
        Assert.Equal(6, DungeonTasks.Instance.ActiveTasks.Count);
        Assert.Equal(600, DungeonTasks.Instance.CalculateTotalTaskPoints());

        ShopTests.Stand(world, Economy.CounterEndStand);
        GameplayTask collected = Collect<TradeWithCatacombMerchantTaskSO>(world);
        Assert.True(collected.wasCollected);
        Assert.Equal(7, DungeonTasks.Instance.ActiveTasks.Count);

        world.Do("press TaskList");
        world.Frames(5);
        UITaskItem[] rows = world.Pawn.GetComponentsInChildren<UITaskItem>(true);
        // The rows must show the active tasks' names in the same order, translated with the
        // current translator. The collected merchant task reads Bargain Hunter.
        Assert.Equal(DungeonTasks.Instance.ActiveTasks.Select(t => t.GetTaskName(Translator())), rows.Select(r => r.TitleText));
        Assert.Contains("Bargain Hunter", rows.Select(r => r.TitleText));
        // The second text in each row holds the progress, which starts at 0 for every task.
        Assert.All(rows, r => Assert.StartsWith("0 / ", r.GetComponentsInChildren<TMPro.TextMeshProUGUI>()[1].text));
        Assert.Equal(7, UIManager.Instance.uiGame.uiGameRound.uiTaskList.GetComponentsInChildren<UITaskItem>(true).Length);
    }

    [Fact]
    public void Saved_tasks_come_back_with_their_progress_when_the_game_is_loaded()
    {
        using GameWorld world = GameWorld.Boot();
        // Clicks through the boot menus by button name, in this order, before the save is edited.
        foreach (string button in new[] { "Continue", "Continue", "Skip", "Play" })
        {
            world.Click(button);
        }
        Service.Get(out SaveManager save);
        save.LoadSlot(0);
        // Writes the active-task entry into slot 0 before the slot is loaded. The assertion
        // expects the entry to load as the kill task at 2 of 3 and the merchant trade at 1 of 2,
        // in that order.
        save.SetString("DUNGEON.TASKS.ACTIVE", "0:2,15:1");
        save.WriteCurrent();
        world.Click("SaveSlot");
        // Waits until both the pawn exists and the task list is no longer empty.
        world.RunUntil(() => world.Pawn != null && DungeonTasks.Instance.ActiveTasks.Count > 0, 1000);

        Assert.Equal(new[] { "KillNpcTaskSO:2 / 3", "TradeWithCatacombMerchantTaskSO:1 / 2" },
            DungeonTasks.Instance.ActiveTasks.Select(t => t.SourceSO.name + ":" + t.GetProgressString()));
    }

    [Fact]
    public void A_room_scroll_collected_is_given_up_when_the_round_ends_and_the_others_stay()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        // Takes the first scroll found in the dungeon. Approach places the pawn beside it and
        // turns the camera toward it.
        CollectableTaskInteractable scroll = Object.FindObjectsByType<CollectableTaskInteractable>(FindObjectsSortMode.None).First();
        Approach(world, scroll.transform.position);
        world.Do("press Interact");
        world.Frames(5);
        GameplayTask collected = DungeonTasks.Instance.ActiveTasks.Single(t => t.wasCollected);
        Assert.Equal(7, DungeonTasks.Instance.ActiveTasks.Count);
        // Collecting adds a seventh task and disables the scroll's component.
        Assert.False(scroll.enabled);
        DungeonPlay.Extract(world);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 500);

        // Back in the lobby, the collected task object is destroyed (Unity's null check) and the
        // list holds six tasks again, none of them collected.
        Assert.True(collected == null);
        Assert.Equal(6, DungeonTasks.Instance.ActiveTasks.Count);
        Assert.DoesNotContain(DungeonTasks.Instance.ActiveTasks, t => t.wasCollected);
    }

    [Fact]
    public void Picking_up_vases_counts_only_while_a_round_is_played_and_scores_each()
    {
        using GameWorld world = GameWorld.StartInHub();
        ShopTests.Stand(world, Economy.CounterEndStand);
        GameplayTask task = Task<PickupPropScoreTaskSO>(world);
        // The target is three pickups. The first pickup happens in the hub, outside a round, and
        // must not count.
        Assert.Equal(3, task.TargetProgress);
        PickUpVase(world);
        Assert.Equal(0, task.CurrentProgress);

        DungeonPlay.EnterDungeon(world);
        PickUpVase(world);
        Assert.Equal(1, task.CurrentProgress);
        // One pickup in the dungeon gives progress 1 and a round score of 5.
        Assert.Equal(5, GameManager.Instance.RoundScore);
    }

    [Fact]
    public void Stashing_ingredients_completes_the_forager_task_for_its_points()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Unlocking the hub key lets ingredients be stashed; BasementTests shows that a locked
        // basement keeps them.
        GameManager.Instance.SetUnlockedHubKey(true);
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = Task<StashIngredientsTaskSO>(world);
        int score = GameManager.Instance.RoundScore;
        for (int i = 0; i < 2; i++)
        {
            GameObject ingredient = ShopTests.Spawn(Economy.IngredientPrefab, InFront(world), still: true);
            ShopTests.Hold(world, "Interact");
            // Holding Interact stashes the ingredient and destroys it in the world. Two stashes
            // complete the task and add its 100 points.
            Assert.True(ingredient == null);
        }

        Assert.True(task.isCompleted);
        Assert.Equal(score + 100, GameManager.Instance.RoundScore);
    }

    [Fact]
    public void Freeing_a_stuck_sword_counts_for_the_unstuck_task()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = Task<UnstickTriggerTaskSO>(world);
        // The sword is instantiated at InFront and spawned on the server, so that Interact can
        // reach it.
        GameObject sword = Object.Instantiate(Tasks.StuckSword(), InFront(world), Quaternion.identity);
        NetworkServer.Spawn(sword);
        world.Frames(5);
        world.Do("press Interact");
        world.Frames(5);

        Assert.False(sword.GetComponent<UnstickTrigger>().IsSticked);
        Assert.True(task.isCompleted);
    }

    [Fact]
    public void A_freed_sword_tells_its_listeners_once_who_freed_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameObject sword = Object.Instantiate(Tasks.StuckSword(), InFront(world), Quaternion.identity);
        var unstick = sword.GetComponent<UnstickTrigger>();
        var freedBy = new System.Collections.Generic.List<NetworkIdentity>();
        // A new UnityEvent is set before spawning, so the list records only the calls made when
        // this sword is freed.
        unstick.onUnstick = new UnityEngine.Events.UnityEvent<NetworkIdentity>();
        unstick.onUnstick.AddListener(freedBy.Add);
        NetworkServer.Spawn(sword);
        world.Frames(5);
        world.Do("press Interact");
        world.Frames(5);

        // One entry, holding the pawn's identity, shows the event fired once and named the pawn.
        Assert.Equal(new[] { world.Pawn.netIdentity }, freedBy);
    }

    [Fact]
    public void Keeping_a_stream_on_the_basin_counts_its_seconds()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = Task<MaintainStreamTaskSO>(world);
        GameObject basin = Object.Instantiate(Tasks.StreamBasin(), InFront(world), Quaternion.identity);
        NetworkServer.Spawn(basin);
        // After 125 frames with one stream hit each, the task reads 2. A further 100 frames
        // without hits leave it at 2, so time without a stream adds nothing.
        for (int frame = 0; frame < 125; frame++)
        {
            basin.GetComponent<StreamInteractable>().OnStreamHit(world.Pawn.netIdentity, default, null);
            world.Frames(1);
        }
        Assert.Equal(2, task.CurrentProgress);

        world.Frames(100);
        Assert.Equal(2, task.CurrentProgress);
    }

    [Fact]
    public void Score_reached_counts_only_if_nothing_was_broken_first()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = Task<GainScoreWithoutBreakingPropsTaskSO>(world);
        GameObject vase = ShopTests.Spawn(Economy.ValuablePrefab, InFront(world), still: true);
        // Breaks the vase first, credited to the pawn, then adds 500 to the round score, which
        // leaves the task incomplete. The next test shows that 500 completes it when nothing was
        // broken.
        vase.GetComponent<NetworkPhysicsPropDestroy>().SvDoDestroy(Vector3.forward, true, world.Pawn.netIdentity);
        GameManager.Instance.ModifyRoundScore(500);
        Assert.False(task.isCompleted);
    }

    [Fact]
    public void Reaching_the_score_without_breaking_anything_completes_the_careful_task()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = Task<GainScoreWithoutBreakingPropsTaskSO>(world);
        // A gain of 499 leaves the task short and one more completes it. The round score of 600 is
        // the 500 gained plus the task's 100.
        GameManager.Instance.ModifyRoundScore(499);
        Assert.False(task.isCompleted);
        GameManager.Instance.ModifyRoundScore(1);
        Assert.True(task.isCompleted);
        Assert.Equal(600, GameManager.Instance.RoundScore);
    }

    [Fact]
    public void A_wizard_killed_by_a_player_and_one_revived_count_for_their_tasks()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask kill = Task<KillPawnTaskSO>(world);
        GameplayTask revive = Task<RevivePawnTaskSO>(world);
        // Hits the pawn for its full health with its own net id as owner, which kills it and
        // counts for the kill task. Reviving it then completes the revive task.
        world.Pawn.Hurtbox.OnHit(world.Pawn.Hurtbox.MaxHealth, ownerNetId: world.Pawn.netId);
        Assert.True(world.Pawn.IsDead);
        Assert.True(kill.isCompleted);

        world.Pawn.Hurtbox.SvDoRevive();
        Assert.True(revive.isCompleted);
    }

    // The task of that kind on the list: handed out with the others, or collected from its scroll.
    internal static GameplayTask Task<T>(GameWorld world) where T : GameplayTaskSO
    {
        // Returns an already active task of that kind first, and collects a scroll only if there
        // is none.
        return DungeonTasks.Instance.ActiveTasks.FirstOrDefault(t => t.SourceSO is T) ?? Collect<T>(world);
    }

    // The player picks up the task's scroll lying before them.
    internal static GameplayTask Collect<T>(GameWorld world) where T : GameplayTaskSO
    {
        DungeonTasks tasks = DungeonTasks.Instance;
        // The scroll's id is the asset's index in the constant, random and collectable lists
        // joined in that order; FindIndex returns -1 if no asset has that type.
        int id = tasks.constantTasks.Concat(tasks.randomTasks).Concat(tasks.collectableTasks).ToList().FindIndex(so => so is T);
        GameObject scroll = Object.Instantiate(Tasks.CollectablePrefab, InFront(world), Quaternion.identity);
        scroll.GetComponent<CollectableTaskInteractable>().Initialize(id);
        NetworkServer.Spawn(scroll);
        world.Frames(5);
        world.Do("press Interact");
        world.Frames(5);
        // Single fails if the press did not add the task, or if two tasks of that kind are active.
        return tasks.ActiveTasks.Single(t => t.SourceSO is T);
    }

    // The player steps up beside something lying on the floor and looks down at it.
    internal static void Approach(GameWorld world, Vector3 target)
    {
        // From a side with no wall (a wall beside the target would push the pawn out of the room).
        Vector3 side = new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back }.First(d => !Physics.Raycast(target + Vector3.up, d, 1.5f));
        // The side chosen is the first of four directions with no hit within 1.5 units from one
        // unit above the target; First throws if all four are blocked. The pawn goes one unit off
        // that way, and after it settles the camera is turned from its own position toward the
        // target.
        world.Pawn.SvTeleport(target + side, false, false);
        world.Frames(5);
        CameraManager.Instance.ForceLookAtDirection(target - Camera.main.transform.position);
        world.Frames(5);
    }

    // A spot at arm's length where the player looks.
    internal static Vector3 InFront(GameWorld world)
    {
        Transform eyes = Camera.main.transform;
        // Returns the point 1.2 units ahead along the camera's forward, where the helpers lay
        // props and scrolls before pressing Interact.
        return eyes.position + eyes.forward * 1.2f;
    }

    private static void PickUpVase(GameWorld world)
    {
        // A kinematic vase is laid where the pawn looks. The pickup must land in the right hand
        // before Drop releases it.
        ShopTests.Spawn(Economy.ValuablePrefab, InFront(world), still: true);
        world.Frames(5);
        world.Do("press Interact");
        world.Frames(5);
        Assert.NotNull(world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        world.Do("press Drop");
        world.Frames(5);
    }

    private static Translator Translator()
    {
        // Gets the current translator from the localisation service, which turns task names into
        // the text shown on the scroll.
        Service.Get(out LocalisationManager localisation);
        return localisation.CurrentTranslator;
    }
}

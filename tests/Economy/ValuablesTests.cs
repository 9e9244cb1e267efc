/*
 * Each test starts a fresh GameWorld in the hub. It then places valuables with the ShopTests
 * helpers Stand and Spawn, or walks the pawn into them through scripted input commands. After
 * advancing frames, it checks what the scene shows. Sparkles reads back the children a look has
 * added under a valuable. The tests share the UnityPlayerLoop collection, so xunit runs them one
 * at a time rather than in parallel.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Valuables: looking at one shows its worth (by value tiers, props with the plain sparkle); bumping into
// one marks the player as its recent interactor, passed on to the valuables touching it, for ten seconds;
// the dungeon's gold piles pay their gold; the chalice's tooltip names it.
[Collection("UnityPlayerLoop")]
public class ValuablesTests
{
    [Fact]
    public void Looking_at_valuables_shows_the_sparkle_of_their_worth()
    {
        using GameWorld world = GameWorld.StartInHub();
        ShopTests.Stand(world, Economy.CounterEndStand);
        // The statue sits 0.2 right and 0.2 up from the counter end, and the vase 0.3 to its left,
        // so both lie near the spot the pawn faces from CounterEndStand.
        GameObject statue = ShopTests.Spawn(Economy.StatuePrefab, Economy.CounterEnd + new Vector3(0.2f, 0.2f, 0f), still: true);
        GameObject vase = ShopTests.Spawn(Economy.ValuablePrefab, Economy.CounterEnd + new Vector3(-0.3f, 0f, 0f), still: true);
        world.Frames(60);

        // Each assert expects exactly one child, so a second sparkle added by looking again during
        // the 60 frames would fail it.
        Assert.Equal(new[] { "HighValueSparkle(Clone)" }, Sparkles(statue));
        Assert.Equal(new[] { "ValueSparkle(Clone)" }, Sparkles(vase));
    }

    [Fact]
    public void Bumping_a_valuable_marks_it_and_those_touching_it_for_ten_seconds()
    {
        using GameWorld world = GameWorld.StartInHub();
        Vector3 at = new Vector3(0f, 0.15f, -6f);
        // The bumped valuable is placed 1.5 ahead of where the pawn will stand, so forward
        // movement runs straight into it.
        ValuableObject bumped = ShopTests.Spawn(Economy.ValuablePrefab, at, still: true).GetComponent<ValuableObject>();
        ValuableObject touching = ShopTests.Spawn(Economy.ValuablePrefab, at + new Vector3(0.35f, 0f, 0f), still: true).GetComponent<ValuableObject>();
        // The second valuable is 0.35 away along x, close enough to touch the first; the third is
        // 3 away, so it must stay unmarked.
        ValuableObject apart = ShopTests.Spawn(Economy.ValuablePrefab, at + new Vector3(3f, 0f, 0f), still: true).GetComponent<ValuableObject>();
        ShopTests.Stand(world, at + new Vector3(0f, -0.15f, -1.5f));
        // Moving forward for 30 frames carries the pawn the 1.5 units into the bumped valuable
        // before movement stops.
        world.Do("set Move 0 1");
        world.Frames(30);
        world.Do("set Move 0 0");

        Assert.Equal(world.Pawn.netId, bumped.RecentInteractorNetId);
        Assert.Equal(world.Pawn.netId, touching.RecentInteractorNetId);
        // A RecentInteractorNetId of 0 means no interactor is recorded.
        Assert.Equal(0u, apart.RecentInteractorNetId);
        // Five hundred frames must pass the ten-second mark, so this relies on each frame stepping
        // at least 0.02 s (10 / 500).
        world.Frames(500);
        Assert.Equal(0u, bumped.RecentInteractorNetId);
    }

    [Fact]
    public void A_gold_pile_found_in_a_dungeon_hall_is_picked_up_for_its_gold()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        // First throws if the dungeon holds no gold pile, which fails the test rather than
        // skipping it.
        InteractablePropGold gold = Object.FindObjectsByType<InteractablePropGold>(FindObjectsSortMode.None).First();
        TaskTests.Approach(world, gold.transform.position);
        world.Do("press Interact");
        world.Frames(5);

        // Unity's overloaded == makes a destroyed object compare equal to null, so this checks
        // that the pickup destroyed the pile.
        Assert.True(gold == null);
        // The purse must read exactly 5 after this single pickup.
        Assert.Equal(5, GameManager.Instance.Gold);
    }

    [Fact]
    public void Looking_at_the_chalice_shows_its_name()
    {
        using GameWorld world = GameWorld.StartInHub();
        ShopTests.Stand(world, Economy.CounterEndStand);
        ShopTests.Spawn(Economy.ChalicePrefab, Economy.CounterEnd, still: true);
        world.Frames(10);

        // The true argument includes inactive children, and the first prompt under the tooltip is
        // the one expected to carry the name.
        Assert.Equal("Chalice", UIManager.Instance.uiTooltip.GetComponentsInChildren<UIInputPrompt>(true).First().Text.text);
    }

    private static string[] Sparkles(GameObject valuable)
    {
        // GetComponentsInChildren also returns the valuable's own Transform, so the root is
        // filtered out to leave only the spawned children's names.
        return valuable.GetComponentsInChildren<Transform>().Where(t => t.gameObject != valuable).Select(t => t.name).ToArray();
    }
}

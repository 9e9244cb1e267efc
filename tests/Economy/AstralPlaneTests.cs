/*
 * Drives a GameWorld through a quota check, the hub's get-off minigame and a round's end, and
 * asserts on the game state each one leaves behind. Each test owns its world through a using
 * block, so the world is disposed even when an assertion throws. The class belongs to the
 * UnityPlayerLoop collection, so xUnit never runs it in parallel with the other classes in that
 * collection.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The astral plane at a quota's end (the players stand in the quota room, watched in third person, while the
// orb shows their score; one who falls off is brought back), the hub's get-off minigame, and the items a player left in the dungeon.
[Collection("UnityPlayerLoop")]
public class AstralPlaneTests
{
    [Fact]
    public void The_quota_room_holds_the_players_while_the_orb_shows_their_score()
    {
        using GameWorld world = DungeonPlay.StartInHub(round: 1, score: 1400);
        // Calls the early quota check directly instead of playing out a round, then steps the
        // world until the camera has switched to third person.
        GameManager.Instance.SvOnEarlyQuotaCheck(1f);
        world.RunUntil(() => world.Pawn.PawnCamera.CurrentViewMode == PawnCamera.ViewMode.ThirdPerson, 200);
        GameObject quotaRoom = GameObject.Find("AstralPlane");
        Assert.NotNull(quotaRoom);
        Assert.True(Vector3.Distance(world.Pawn.transform.position, quotaRoom.transform.position) < 10f);
        Assert.True(AstralPlaneManager.Instance.AstralPlaneActive);
        // Teleports the pawn 30 units out and 10 below the room's origin, then waits for it to be
        // brought back within 10 units of the room.
        world.Pawn.SvTeleport(quotaRoom.transform.position + new Vector3(30f, -10f, 0f), false, false);
        world.RunUntil(() => Vector3.Distance(world.Pawn.transform.position, quotaRoom.transform.position) < 10f, 100);

        DisplayOrb orb = AstralPlaneManager.Instance.GetComponentInChildren<DisplayOrb>();
        // The orb's text is searched among inactive children too, because it only becomes active
        // later. The expected text pairs the score of 1400 set at start with a quota of 1300.
        world.RunUntil(() => orb.GetComponentInChildren<TMPro.TMP_Text>(true).gameObject.activeInHierarchy, 600);
        Assert.Equal("1400 / 1300", orb.GetComponentInChildren<TMPro.TMP_Text>().text);

        // Once the plane closes, the room must be hidden, the pawn back in the hub and the camera
        // out of third person.
        world.RunUntil(() => !AstralPlaneManager.Instance.AstralPlaneActive, 2000);
        Assert.False(quotaRoom.activeInHierarchy);
        Assert.True(GameManager.Instance.IsPositionInHub(world.Pawn.transform.position));
        Assert.NotEqual(PawnCamera.ViewMode.ThirdPerson, world.Pawn.PawnCamera.CurrentViewMode);
    }

    [Fact]
    public void A_lone_player_wins_the_get_off_minigame_and_is_sent_back_to_the_waiting_room()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn winner = null;
        // The handler is kept in a variable so the same delegate can be removed in finally. The
        // event is static, so a handler left attached would keep firing in later tests.
        System.Action<Pawn> onWon = pawn => winner = pawn;
        GetOffMiniGame.OnPlayerWon += onWon;
        try
        {
            GetOffMiniGame game = Object.FindAnyObjectByType<GetOffMiniGame>();
            // Stands 1.2 units south of the circle's centre, facing north through Stand, so that
            // Interact reaches the minigame.
            ShopTests.Stand(world, AstralPlane.MiniGameCircle + new Vector3(0f, 0f, -1.2f));
            world.Do("press Interact");
            world.Frames(5);
            Assert.True(GameManager.Instance.GameStarting);
            // While the game is starting, the minigame refuses another interaction from the same
            // pawn. Sixty frames after the win it accepts one again.
            Assert.False(game.CanInteract(world.Pawn.netIdentity));

            world.RunUntil(() => !GameManager.Instance.GameStarting, 1000);
            Assert.Same(world.Pawn, winner);
            // Being sent back to the waiting room shows here as the pawn standing at the world
            // origin.
            Assert.Equal(Vector3.zero, world.Pawn.transform.position);
            world.Frames(60);
            Assert.True(game.CanInteract(world.Pawn.netIdentity));
        }
        finally
        {
            GetOffMiniGame.OnPlayerWon -= onWon;
        }
    }

    [Fact]
    public void Of_the_items_a_player_left_in_the_dungeon_some_come_back_to_the_hub()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameObject[] vases = new GameObject[2];
        for (int i = 0; i < vases.Length; i++)
        {
            vases[i] = ShopTests.Spawn(Economy.ValuablePrefab, TaskTests.InFront(world), still: true);
            world.Frames(3);
            world.Do("press Interact");
            world.Frames(5);
        }

        // Fixes Unity's random seed before the round finishes, so any random draw made while
        // finishing is the same on every run.
        Random.InitState(2);
        GameManager.Instance.SvRoundFinish();
        world.Frames(5);
        // Single fails if no vase or both vases sit at the lost-items point. Every other vase must
        // be destroyed (Unity's null check) or lie outside the hub.
        GameObject recovered = Assert.Single(vases, v => v != null && v.transform.position == Economy.LostItemsPoint);
        Assert.All(vases, v => Assert.True(v == recovered || v == null || !GameManager.Instance.IsPositionInHub(v.transform.position)));
    }
}

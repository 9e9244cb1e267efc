/*
 * Plays whole rounds through the DungeonPlay helpers, sometimes writing a saved round and score
 * first. It checks GameManager's state, timer, alert, scores and quota as the game moves between
 * hub, dungeon, astral plane and lobby. Most waits run until CurrentGameState reaches a state
 * within a frame budget rather than for a fixed count. The quota figures below assume a first goal
 * of 1300.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// A round from the hub's dungeon circle to extraction, its timer and alert level, the death penalty,
// and the quota at the end of the last night (game over) or met early (the astral circle).
[Collection("UnityPlayerLoop")]
public class RoundTests
{
    [Fact]
    public void The_dungeon_circle_starts_a_round_that_extraction_ends()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        var circle = Object.FindObjectsByType<TeleportDungeonCircle>(FindObjectsSortMode.None).Single();
        DungeonPlay.Face(world, circle.transform.position);
        // Facing the circle must make it the pawn's current interactable before Interact is
        // pressed.
        Assert.Same(circle, world.Pawn.PropInteractions.CurrentInteractable);
        world.Do("press Interact");
        world.Frames(5);
        Assert.True(GameManager.Instance.GameStarting);
        // While the game is starting, the circle refuses further interaction, so the round cannot
        // be started twice.
        Assert.False(circle.CanInteract(world.Pawn.netIdentity));

        world.RunUntil(() => GameManager.Instance.RoundActive, 1500);
        world.Frames(110);
        Assert.Equal(DungeonManager.DungeonState.Playing, DungeonManager.Instance.CurrentDungeonState);
        Assert.Equal("Entrance", world.Pawn.CurrentRoom.roomType);
        // Entering from a fresh save makes this round 1.
        Assert.Equal(1, GameManager.Instance.CurrentRound);
        float timeLeft = GameManager.Instance.RoundTimeLeft;
        float alert = GameManager.Instance.AlertLevelMeter;
        world.Frames(100);
        // A hundred frames take two seconds off the timer, which is 0.02 s per frame; a precision
        // of 1 compares to one decimal place.
        Assert.Equal(timeLeft - 2f, GameManager.Instance.RoundTimeLeft, 1);
        Assert.True(GameManager.Instance.AlertLevelMeter > alert);
        // Without chaos, the meter rises but the level stays Normal.
        Assert.Equal(GameManager.AlertLevel.Normal, GameManager.Instance.CurrentAlertLevel);

        // Chaos (an NPC alerted, a wall defaced) raises the alert; a smaller raise soon after is ignored.
        GameManager.Instance.ModifyChaosAlertMeter(1.2f);
        // A chaos raise of 1.2 lifts the level to Suspicious.
        Assert.Equal(GameManager.AlertLevel.Suspicious, GameManager.Instance.CurrentAlertLevel);
        float raised = GameManager.Instance.AlertLevelMeter;
        GameManager.Instance.ModifyChaosAlertMeter(0.9f);
        Assert.Equal(raised, GameManager.Instance.AlertLevelMeter);

        GameManager.Instance.ModifyRoundScore(200);
        DungeonPlay.Extract(world);
        // Extraction first puts the pawn in the hub, and only then does the game return to the
        // lobby.
        world.RunUntil(() => GameManager.Instance.IsPositionInHub(world.Pawn.transform.position), 10);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 300);
        // From a fresh save, the 200 added to the round score becomes the whole total.
        Assert.Equal(200, GameManager.Instance.TotalScore);
        Assert.Equal(new[] { "TWO NIGHTS LEFT", "Meet the quota before they run out", "Score Gained", "Dead Wizards: 0", "Final Score", "Total Score" },
            UIManager.Instance.uiGame.uiGameRoundEnd.GetComponentsInChildren<TMPro.TMP_Text>(true).Where(t => t.name.Contains("Title") || t.name.StartsWith("nightsLeft")).Select(t => t.text));
        Assert.Equal(DungeonManager.DungeonState.Waiting, DungeonManager.Instance.CurrentDungeonState);
        // Back in the lobby, the dungeon is torn down and the pawn no longer counts as extracted.
        Assert.Empty(DungeonManager.Instance.Generator.AllRooms);
        Assert.True(GameManager.Instance.IsPositionInHub(world.Pawn.transform.position));
        Assert.False(world.Pawn.IsExtracted);
    }

    [Fact]
    public void The_entrance_pad_takes_a_player_up_to_the_hub_and_the_circle_back_down()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        TeleportInteract pad = Object.FindObjectsByType<TeleportInteract>(FindObjectsSortMode.None).Single();
        DungeonPlay.Face(world, pad.transform.position);
        world.Do("press Interact");
        world.Frames(5);
        // Five frames after using the pad, the pawn is in the hub while the round keeps running.
        Assert.True(GameManager.Instance.IsPositionInHub(world.Pawn.transform.position));
        Assert.False(pad.CanInteract(world.Pawn.netIdentity));
        Assert.True(GameManager.Instance.RoundActive);

        DungeonPlay.Face(world, Dungeon.CirclePosition);
        world.Do("press Interact");
        // The dungeon circle puts the pawn back into the running round's entrance room.
        world.RunUntil(() => world.Pawn.CurrentRoom != null, 100);
        Assert.Equal("Entrance", world.Pawn.CurrentRoom.roomType);
    }

    [Fact]
    public void When_the_round_time_runs_out_the_ghost_sequence_begins()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        var ghostVolume = GameManager.Instance.GetComponentInChildren<UnityEngine.Rendering.Volume>(true);
        Assert.False(ghostVolume.gameObject.activeSelf);

        // With one second left, 250 frames (five seconds at 0.02 s a frame) let it run out.
        GameManager.Instance.SetRoundTimeLeft(1f);
        world.Frames(250);
        // The timer stops at zero rather than going negative, the ghost volume turns on at full
        // weight, and the game stays in the dungeon.
        Assert.Equal(0f, GameManager.Instance.RoundTimeLeft);
        Assert.True(ghostVolume.gameObject.activeSelf);
        Assert.Equal(1f, ghostVolume.weight);
        Assert.Equal(GameManager.GameState.Dungeon, GameManager.Instance.CurrentGameState);
    }

    [Fact]
    public void A_player_who_dies_in_the_dungeon_costs_the_death_penalty()
    {
        using GameWorld world = DungeonPlay.StartInHub(score: 700);
        DungeonPlay.EnterDungeon(world);
        // Under the 300 at which a round's score task (if drawn) adds its reward.
        GameManager.Instance.ModifyRoundScore(200);

        world.Pawn.Hurtbox.SvDoKill();
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 500);
        // Without the death, the total would be 700 + 200 = 900; the expected 810 is 90 less.
        Assert.Equal(810, GameManager.Instance.TotalScore);
        Assert.False(world.Pawn.IsDead);
        // Back in the lobby, the pawn is alive again at full health.
        Assert.Equal(world.Pawn.Hurtbox.MaxHealth, world.Pawn.Hurtbox.Health);
    }

    [Fact]
    public void The_last_night_below_the_quota_ends_in_game_over()
    {
        using GameWorld world = DungeonPlay.StartInHub(round: 2, score: 100);
        DungeonPlay.EnterDungeon(world);
        Assert.True(GameManager.Instance.IsLastRound);
        DungeonPlay.Extract(world);

        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.AstralPlane, 300);
        world.RunUntil(() => UIManager.Instance.uiGame.uiGameOver.IsOpen, 2500);
        // The game-over panel shows the score against the 1300 quota.
        Assert.Equal("100 / 1300", UIManager.Instance.uiGame.uiGameOver.totalScoreText.text);
        Assert.Equal("Night 3", UIManager.Instance.uiGame.uiGameOver.nightText.text);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 500);
        // Game over resets both the total score and the round to zero.
        Assert.Equal(0, GameManager.Instance.TotalScore);
        Assert.Equal(0, GameManager.Instance.CurrentRound);

        world.Click("GameOverContinue");
        // Continue starts a new game, seen as a second STATE_GAME_ACTIVE entry in the log.
        world.RunUntil(() => world.Player.Log.Count(l => l == ">STATE_GAME_ACTIVE") == 2 && world.Pawn != null, 1000);
        Assert.Contains(">STATE_GAME_OVER", world.Player.Log);
        Assert.Equal(0, GameManager.Instance.CurrentRound);
    }

    [Fact]
    public void A_met_quota_opens_the_astral_circle_and_raises_the_next_quota()
    {
        using GameWorld world = DungeonPlay.StartInHub(round: 1, score: 1400);
        var astral = Object.FindObjectsByType<TeleportAstralCircle>(FindObjectsSortMode.None).Single();
        DungeonPlay.Face(world, astral.transform.position);
        world.Do("press Interact");

        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.AstralPlane, 800);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 2500);
        // The next goal of 1690 is the 1300 goal times 1.3.
        Assert.Equal(1690, GameManager.Instance.CurrentQuotaScoreGoal);
        Assert.Equal(1, GameManager.Instance.QuotaSessionsCompleted);
        Assert.Equal(6, GameManager.Instance.Gold);
        Assert.True(GameManager.Instance.UnlockedHubKey);
        // After the astral plane, the total score is back at zero.
        Assert.Equal(0, GameManager.Instance.TotalScore);
    }

    [Fact]
    public void The_astral_circle_refuses_until_the_quota_is_met()
    {
        using GameWorld world = DungeonPlay.StartInHub(score: 1299);
        var astral = Object.FindObjectsByType<TeleportAstralCircle>(FindObjectsSortMode.None).Single();
        DungeonPlay.Face(world, astral.transform.position);
        Assert.False(astral.CanInteract(world.Pawn.netIdentity));
        world.Do("press Interact");
        // Six hundred frames after the refused press, the game is still in the lobby.
        world.Frames(600);
        Assert.Equal(GameManager.GameState.Lobby, GameManager.Instance.CurrentGameState);
    }
}

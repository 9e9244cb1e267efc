using System.Linq;
using DungeonGeneration;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The dungeon's round as the player plays it: a saved game's night and score, the hub's circles, the host's
// dungeon panel and the extraction circle in the dungeon.
internal static class DungeonPlay
{
    /// <summary>
    /// Boots through the title screens into the hub. A nonzero round or score is written into slot
    /// 0 before that slot is picked, so the game loads with those values.
    /// </summary>
    public static GameWorld StartInHub(int round = 0, int score = 0)
    {
        GameWorld world = GameWorld.Boot();
        foreach (string button in new[] { "Continue", "Continue", "Skip", "Play" })
        {
            world.Click(button);
        }
        if (round > 0 || score > 0)
        {
            Service.Get(out SaveManager save);
            save.LoadSlot(0);
            save.SetInt("GAME.ROUND_CURRENT", round);
            save.SetInt("GAME.CURRENT_SCORE", score);
            save.WriteCurrent();
        }
        world.Click("SaveSlot");
        // Both conditions are needed: the callers use the pawn straight away.
        world.RunUntil(() => world.Player.Log.Contains(">STATE_GAME_ACTIVE") && world.Pawn != null, 1000);
        return world;
    }

    // Stands two metres east of an interactable on the floor, looking at it.
    public static void Face(GameWorld world, Vector3 target)
    {
        // The pawn is placed two metres east of the target, which is why the camera then looks
        // west and down at it.
        world.Pawn.SvTeleport(target + Vector3.right * 2f, false, false);
        // The frames after the move and after the turn let each take effect before the caller
        // presses Interact.
        world.Frames(5);
        CameraManager.Instance.ForceLookAtDirection(new Vector3(-1f, -0.5f, 0f));
        world.Frames(5);
    }

    public static void EnterDungeon(GameWorld world)
    {
        Face(world, Dungeon.CirclePosition);
        world.Do("press Interact");
        world.RunUntil(() => GameManager.Instance.RoundActive, 1500);
        // Waits 110 frames after the round goes active before the pawn is used; Play waits the
        // same.
        world.Frames(110);
    }

    /// <summary>
    /// Single throws unless exactly one extraction circle exists, so this only works while a
    /// dungeon's objects are spawned.
    /// </summary>
    public static TeleportExtractionCircle ExtractionCircle => Object.FindObjectsByType<TeleportExtractionCircle>(FindObjectsSortMode.None).Single();

    // Steps onto the extraction circle and waits until it has taken the player out.
    public static void Extract(GameWorld world)
    {
        Face(world, ExtractionCircle.transform.position);
        world.Do("press Interact");
        world.RunUntil(() => world.Pawn.IsExtracted, 300);
    }

    // The host's dungeon panel: a custom seed, then Generate.
    public static void Generate(GameWorld world, int seed)
    {
        UIDungeon panel = UIManager.Instance.uiGame.uiDungeon;
        panel.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "useCustomSeedToggle").isOn = true;
        panel.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "seedInputField").text = seed.ToString();
        world.Frames(60);
        world.Click("generateButton");
        // Generating must show within 10 frames. Without this check, a Ready state left over from
        // an earlier dungeon would satisfy the next wait even if the click did nothing.
        world.RunUntil(() => DungeonManager.Instance.CurrentDungeonState == DungeonManager.DungeonState.Generating, 10);
        world.RunUntil(() => DungeonManager.Instance.CurrentDungeonState == DungeonManager.DungeonState.Ready, 300);
    }

    // The panel's Play on a dungeon generated from a seed: the same dungeon every time.
    public static void Play(GameWorld world, int seed)
    {
        Generate(world, seed);
        world.Click("playButton");
        world.RunUntil(() => GameManager.Instance.RoundActive, 50);
        world.Frames(110);
    }

    /// <summary>
    /// One RoomData per generated room, in the generator's order; Structure and index lookups rely
    /// on that order.
    /// </summary>
    public static RoomData[] Rooms => DungeonManager.Instance.Generator.AllRooms.Select(r => r.GetComponent<RoomData>()).ToArray();
}

using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;
using ZALVIFEN;

// The game as the player starts it (host/): boots, clicks through the first-start menu to Play and a
// save slot, and waits for the local pawn in the hub. Tests that use it share the one Unity world, so
// their classes carry [Collection("UnityPlayerLoop")].
public sealed class GameWorld : IDisposable
{
    /// <summary>
    /// Each world gets its own data folder, so saves never carry over from one test to the next.
    /// Dispose deletes it.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "zalvifen-test-" + Guid.NewGuid().ToString("N"));

    // Unity seeds its random numbers anew each run; the tests take one seed so that each run is the same.
    private const int Seed = 20261210;

    public GamePlayer Player { get; private set; } = new GamePlayer();
    public Pawn Pawn => Pawn.LocalInstance;

    public static GameWorld Boot()
    {
        var world = new GameWorld();
        world.Player.Boot(world._data, "Tester");
        UnityEngine.Random.InitState(Seed);
        world.RunUntil(() => world.Player.CanClick("Continue"), 500);
        return world;
    }

    public static GameWorld StartInHub()
    {
        GameWorld world = Boot();
        // The order is the first-start menu's. Each click waits up to 1000 frames for its button.
        foreach (string button in new[] { "Continue", "Continue", "Skip", "Play", "SaveSlot" })
        {
            world.Click(button);
        }
        // Both are needed: the game-active state line in the log and the local pawn being there.
        world.RunUntil(() => world.Player.Log.Contains(">STATE_GAME_ACTIVE") && world.Pawn != null, 1000);
        return world;
    }

    // Closes the game as the player quits it and starts it again on the same saves and settings, to the menu.
    public void Restart()
    {
        Player.Shutdown();
        Player = new GamePlayer();
        Player.Boot(_data, "Tester");
        // Boots on the same data folder, so saves and settings survive. This waits only for the
        // menu, not the hub.
        RunUntil(() => Player.Log.Contains(">STATE_MENU"), 500);
    }

    public void Click(string button)
    {
        RunUntil(() => Player.CanClick(button), 1000);
        Assert.True(Player.Execute("click " + button));
    }

    public void Do(string line) => Assert.True(Player.Execute(line));

    public void Frames(int count) => Player.Step(count);

    public void RunUntil(Func<bool> until, int maxFrames)
    {
        // The condition is checked before each step, so one that already holds costs no frames.
        for (int frame = 0; frame < maxFrames && !until(); frame++)
        {
            Player.Step();
        }
        // On failure, the last five log lines are shown to tell where the game stopped.
        Assert.True(until(), "not reached within " + maxFrames + " frames; last lines: " + string.Join(" | ", Player.Log.TakeLast(5)));
    }

    public void Dispose()
    {
        // The game is shut down before its data folder is deleted.
        Player.Shutdown();
        if (Directory.Exists(_data))
        {
            Directory.Delete(_data, true);
        }
    }
}

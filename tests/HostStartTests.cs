using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

// The start as the README gives it: the host boots the game, the player clicks through the menu to
// Play and a save slot, and the game scene comes up with the local player's pawn in the hub.
[Collection("UnityPlayerLoop")]
public class HostStartTests
{
    [Fact]
    public void Play_from_the_menu_brings_the_local_pawn_into_the_hub()
    {
        string data = Path.Combine(Path.GetTempPath(), "host-start-test-" + Guid.NewGuid().ToString("N"));
        var player = new GamePlayer();
        try
        {
            player.Boot(data, "Tester");
            Run(player, () => player.CanClick("Continue"), 500);
            Assert.Contains(">STATE_INIT", player.Log);
            Assert.Contains(">STATE_MENU", player.Log);

            ClickWhenReady(player, "Continue");
            ClickWhenReady(player, "Continue");
            ClickWhenReady(player, "Skip");
            ClickWhenReady(player, "Play");
            ClickWhenReady(player, "SaveSlot");
            Run(player, () => player.Log.Contains(">STATE_GAME_ACTIVE") && LocalPawn() != null, 1000);

            Component pawn = LocalPawn();
            Assert.NotNull(pawn);
            Vector3 position = pawn.transform.position;
            Assert.InRange(position.x, -GameScene.HubSize.x / 2f, GameScene.HubSize.x / 2f);
            Assert.InRange(position.z, -GameScene.HubSize.z / 2f, GameScene.HubSize.z / 2f);
            Assert.InRange(position.y, -0.5f, GameScene.HubSize.y);

            Assert.True(player.Execute("quit"));
            Assert.True(player.Quitting);
        }
        finally
        {
            player.Shutdown();
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
        }
    }

    private static void ClickWhenReady(GamePlayer player, string button)
    {
        Run(player, () => player.CanClick(button), 1000);
        Assert.True(player.Execute("click " + button));
    }

    private static void Run(GamePlayer player, Func<bool> until, int maxFrames)
    {
        for (int frame = 0; frame < maxFrames && !until(); frame++)
        {
            player.Step();
        }
        Assert.True(until(), "not reached within " + maxFrames + " frames; last lines: " + string.Join(" | ", player.Log.TakeLast(5)));
    }

    // Pawn.LocalInstance, the pawn of the local player (named, as the game's scripts are built apart).
    private static Component LocalPawn()
    {
        Type pawn = Build.ScriptType("Pawn");
        return pawn?.GetField("LocalInstance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Component;
    }
}

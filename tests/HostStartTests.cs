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
        using GameWorld world = GameWorld.StartInHub();

        // The log shows the game passed through init and the menu on the way in.
        Assert.Contains(">STATE_INIT", world.Player.Log);
        Assert.Contains(">STATE_MENU", world.Player.Log);
        Vector3 position = world.Pawn.transform.position;
        // The hub is centred on the origin; the y range allows for a pawn resting just below the
        // floor.
        Assert.InRange(position.x, -Host.GameScene.HubSize.x / 2f, Host.GameScene.HubSize.x / 2f);
        Assert.InRange(position.z, -Host.GameScene.HubSize.z / 2f, Host.GameScene.HubSize.z / 2f);
        Assert.InRange(position.y, -0.5f, Host.GameScene.HubSize.y);

        world.Do("quit");
        // Quit is only requested here, so the flag is checked.
        Assert.True(world.Player.Quitting);
    }
}

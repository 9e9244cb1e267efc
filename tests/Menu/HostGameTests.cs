using System.Linq;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZALVIFEN;

// Hosting from the save window: the Steam lobby of the chosen type that friends join by, the host's game, and the
// settings menu's Main Menu that saves, stops the host, leaves the lobby and unloads the game without a fault.
[Collection("UnityPlayerLoop")]
public class HostGameTests
{
    [Fact]
    public void The_chosen_lobby_type_makes_the_steam_lobby_and_main_menu_ends_the_hosted_game()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        // The dropdown value is cast from SteamLobbyType, so its options must follow the enum's
        // order.
        GameObject.Find("LobbyType").GetComponentInChildren<TMP_Dropdown>().value = (int)SteamLobbyType.Public;
        world.Click("SaveSlot");
        world.RunUntil(() => world.Pawn != null, 1000);

        Assert.True(Service.Get(out SteamController steam));
        Assert.Equal(SteamLobbyType.Public, steam.GetLobbyType());
        Assert.True(steam.IsLobbyOwner());
        Assert.True(steam.TryGetLobbyConnectPayload(out string connect));
        // The connect payload is the host's Steam ID as a string, the address joiners give the
        // Steam transport.
        Assert.Equal(SteamUser.GetSteamID().ToString(), connect);
        Assert.True(steam.TryGetLobbyData("name", out string name));
        Assert.Equal("Tester's Lobby", name);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);

        // Only log lines written while leaving are checked for exceptions.
        int from = world.Player.Log.Count;
        MenuSteps.LeaveGame(world);

        Assert.DoesNotContain(world.Player.Log.Skip(from), line => line.Contains("Exception"));
        Assert.False(NetworkServer.active);
        Assert.False(NetworkClient.active);
        Assert.Equal(0, steam.GetLobbyMemberCount());
        Assert.False(SceneManager.GetSceneByName("Game").isLoaded);
        Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        // The chosen lobby type is kept in PlayerPrefs for the next hosted game.
        Assert.Equal((int)SteamLobbyType.Public, PlayerPrefs.GetInt("LobbyType"));
    }
}

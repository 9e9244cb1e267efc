/*
 * RemotePlayer connects extra clients to the running host and records what comes back: received
 * messages and the Answer to authentication. SteamRemoteUsers signs in other Steam accounts, hosts
 * lobbies and makes auth tickets for them. Most tests read the log from a count taken beforehand,
 * so earlier lines cannot satisfy the asserts.
 */
using System.Linq;
using Mirror;
using Steamworks;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Joining: a Steam invite takes the player into the friend's lobby and the client start; a host on another machine
// cannot be reached here, so the client's disconnect path takes the player back to the menu. On the host's side each
// joining client is checked (Steam address, version message, auth ticket, lobby membership, friendship, kick
// blacklist, auth timeout), and the client's own checks (version, refusal) end in a window at the menu.
[Collection("UnityPlayerLoop")]
public class JoinTests
{
    [Fact]
    public void Accepting_an_invite_to_a_host_that_cannot_be_reached_brings_the_player_back_to_the_menu()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        CSteamID friend = SteamRemoteUsers.SignIn(true);
        // The friend's lobby is friends-only for 4 members, and its connect data is the friend's
        // Steam ID, which the client then tries as its host address.
        CSteamID lobby = SteamRemoteUsers.HostLobby(friend, ELobbyType.k_ELobbyTypeFriendsOnly, 4, "connect", friend.ToString());
        int from = world.Player.Log.Count;

        SteamRemoteUsers.Invite(friend, lobby);
        // Skipping the first from lines means only a return to the menu after the invite counts.
        world.RunUntil(() => world.Player.Log.Skip(from).Contains(">STATE_MENU"), 1000);

        var log = world.Player.Log.Skip(from).ToList();
        Assert.Contains($"[SteamManager] Entered lobby {lobby}", log);
        Assert.Contains(">STATE_GAME_CLIENT", log);
        Assert.Contains($"Client transport error: FizzySteamworks: could not reach Steam host {friend}", log);
        Assert.Contains(">STATE_TEARDOWN", log);
        Assert.False(NetworkClient.active);
        Assert.True(Service.Get(out SteamController steam));
        Assert.Equal(0, steam.GetLobbyMemberCount());
        world.RunUntil(MenuSteps.MenuIsIn, 1000);
    }

    [Fact]
    public void A_friend_in_the_lobby_with_a_valid_ticket_is_told_the_version_accepted_and_given_a_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        RemotePlayer friend = RemotePlayer.Connect(world);
        // Single requires that exactly one version message arrived, carrying the host's
        // Application.version.
        Assert.Equal(Application.version, friend.Client.received.OfType<ServerVersionMessage>().Single().serverVersion);

        friend.Authenticate(world);
        // Answer is nullable and Value throws when no answer came, so this also requires that a
        // reply arrived.
        Assert.True(friend.Answer.Value.success);
        friend.Client.AddPlayer();
        world.Frames(2);

        Assert.NotNull(friend.Pawn);
        Assert.False(friend.Pawn.isLocalPlayer);
        // The two players are the host's own and the friend's.
        Assert.Equal(2, GameManager.Instance.playersByPlayerId.Count);
    }

    [Fact]
    public void Joiners_failing_a_check_are_refused_and_dropped()
    {
        using GameWorld world = GameWorld.StartInHub();

        // A client whose address is not a Steam ID is dropped before receiving any message.
        RemotePlayer notSteam = RemotePlayer.Connect(world, address: "192.168.1.20");
        RemotePlayer forged = RemotePlayer.Connect(world);
        // Flipping every bit of the ticket's last byte spoils a valid ticket for this client's own
        // Steam ID.
        byte[] ticket = SteamRemoteUsers.AuthTicket(forged.SteamId);
        ticket[ticket.Length - 1] ^= 0xFF;
        forged.Authenticate(world, ticket);
        // One client is not in the lobby and another is not the host's friend; both send valid
        // tickets and must be refused for those reasons.
        RemotePlayer outsider = RemotePlayer.Connect(world, inLobby: false);
        outsider.Authenticate(world);
        RemotePlayer stranger = RemotePlayer.Connect(world, friend: false);
        stranger.Authenticate(world);
        // The silent client never authenticates, so only the auth timeout can drop it.
        RemotePlayer silent = RemotePlayer.Connect(world);

        Assert.False(notSteam.Client.isConnected);
        Assert.Empty(notSteam.Client.received);
        Assert.StartsWith("Steam authentication failed", forged.Answer.Value.message);
        Assert.Equal("You must be in the Steam lobby to join this game.", outsider.Answer.Value.message);
        Assert.Equal("This lobby is FriendsOnly and you are not on the host's friends list.", stranger.Answer.Value.message);
        // A refused client is still connected right after the answer; the drops are checked 60
        // frames later.
        Assert.True(stranger.Client.isConnected);

        world.Frames(60);
        Assert.False(forged.Client.isConnected || outsider.Client.isConnected || stranger.Client.isConnected);
        Assert.True(silent.Client.isConnected);
        // After 450 more frames the silent client is dropped, and only the host's own player is
        // left.
        world.Frames(9 * 50);
        Assert.False(silent.Client.isConnected);
        Assert.Single(GameManager.Instance.playersByPlayerId);
    }

    [Fact]
    public void A_kicked_player_is_dropped_and_refused_when_rejoining()
    {
        using GameWorld world = GameWorld.StartInHub();
        RemotePlayer friend = RemotePlayer.Join(world, "Friend");

        // Clicking the kick button on the friend's entry drops it within two frames.
        world.Click("kickButton");
        world.Frames(2);
        Assert.False(friend.Client.isConnected);
        Assert.Single(GameManager.Instance.playersByPlayerId);

        // Rejoining is refused with the kicked message, and the client is dropped 60 frames later.
        friend.Rejoin(world);
        Assert.False(friend.Answer.Value.success);
        Assert.Equal("You were kicked from this lobby and cannot rejoin.", friend.Answer.Value.message);
        world.Frames(60);
        Assert.False(friend.Client.isConnected);
    }

    [Fact]
    public void A_client_told_of_another_version_or_refused_as_kicked_leaves_and_the_menu_says_why()
    {
        using GameWorld world = GameWorld.StartInHub();
        // The host sends its own local client a version message with a different version, which
        // makes the client stop.
        NetworkServer.localConnection.Send(new ServerVersionMessage { serverVersion = "0.9" });
        world.RunUntil(() => !NetworkClient.active, 500);
        MenuSteps.LeaveGame(world);
        world.RunUntil(() => GameObject.Find("VersionMismatch") != null, 100);
        Assert.Equal("Your game version does not match the host's. Please update your game.", MenuSteps.Text(GameObject.Find("VersionMismatch").transform, "Message"));
        world.Click("VersionMismatchOk");
        Assert.Null(GameObject.Find("VersionMismatch"));

        // The second case starts a fresh hosted game from the menu.
        world.Click("Play");
        world.Click("SaveSlot");
        world.RunUntil(() => world.Pawn != null, 1000);
        // A failed auth answer carrying the kicked message makes the client stop within one frame;
        // the menu then shows a Kicked modal.
        NetworkServer.localConnection.Send(new SteamAuthResponseMessage { success = false, message = "You were kicked from this lobby and cannot rejoin." });
        world.Frames(1);
        Assert.False(NetworkClient.active);
        MenuSteps.LeaveGame(world);
        world.RunUntil(() => world.Player.CanClick("ModalButton"), 100);
        Assert.Equal("Kicked", MenuSteps.Text(GameObject.Find("Modal").transform, "Title"));
        Assert.Equal("OK", MenuSteps.Text(GameObject.Find("Modal").transform, "ModalButton(Clone)"));
        world.Click("ModalButton");
        Assert.False(world.Player.CanClick("ModalButton"));
    }
}

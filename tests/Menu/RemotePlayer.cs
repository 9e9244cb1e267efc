using System.Linq;
using Mirror;
using Steamworks;
using ZALVIFEN;

// Another player's game on another machine joining the local host as the game's client does: its Steam user
// (a friend or not, in the host's Steam lobby or not), its connection through the Steam transport, its Steam auth
// request with the ticket Steam gave it, then its player and name once the host accepts.
internal sealed class RemotePlayer
{
    public CSteamID SteamId { get; private set; }
    public RemoteClient Client { get; private set; }

    /// <summary>
    /// Null until the host gives the connection a player identity.
    /// </summary>
    public Pawn Pawn => Client.connection.identity != null ? Client.connection.identity.GetComponent<Pawn>() : null;

    /// <summary>
    /// Holds the last auth response, or null if none has arrived; the nullable cast makes
    /// LastOrDefault return null rather than a default message.
    /// </summary>
    public SteamAuthResponseMessage? Answer => Client.received.OfType<SteamAuthResponseMessage>().Select(m => (SteamAuthResponseMessage?)m).LastOrDefault();

    public static RemotePlayer Connect(GameWorld world, bool friend = true, bool inLobby = true, string address = null)
    {
        var player = new RemotePlayer { SteamId = SteamRemoteUsers.SignIn(friend) };
        if (inLobby)
        {
            // Lobby membership is one of the host's join checks, so outsiders skip this.
            SteamRemoteUsers.JoinGameOf(player.SteamId, SteamUser.GetSteamID());
        }
        // By default the address is the Steam ID string, as for a real Steam client.
        player.Client = RemoteClient.Connect(address ?? player.SteamId.ToString());
        world.Frames(2);
        return player;
    }

    public static RemotePlayer Join(GameWorld world, string name)
    {
        RemotePlayer player = Connect(world);
        player.Authenticate(world);
        player.Client.AddPlayer();
        world.Frames(2);
        // The name is set through a command on the pawn, so the pawn must exist first.
        player.Pawn.CmdSetPlayerName(name);
        world.Frames(2);
        return player;
    }

    public void Authenticate(GameWorld world, byte[] ticket = null)
    {
        Client.Send(new SteamAuthRequestMessage { steamId = SteamId.m_SteamID, ticketData = ticket ?? SteamRemoteUsers.AuthTicket(SteamId) });
        world.Frames(2);
    }

    public void Rejoin(GameWorld world)
    {
        // The new client replaces the old one, so Answer reads the messages the rejoin receives.
        Client = RemoteClient.Connect(SteamId.ToString());
        world.Frames(2);
        Authenticate(world);
    }
}

namespace ZALVIFEN
{
    // Who may find and join the player's Steam lobby; the numbers are Steam's lobby types.
    public enum SteamLobbyType
    {
        /// <summary>
        /// Keep these numbers; they must equal Steam's own lobby type values.
        /// </summary>
        Private = 0,
        FriendsOnly = 1,
        Public = 2
    }
}

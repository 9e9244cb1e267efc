/// <summary>
/// Spawns its networked objects when the server sets up a dungeon.
/// </summary>
public interface INetworkObjectSpawner
{
    /// <summary>
    /// GameplayRoom's implementation is marked [Server], so only the server calls it.
    /// </summary>
    void ServerSpawnObjects();
}

using UnityEngine;

/// <summary>
/// A part of a room that brings its own networked spawnables, bounds and renderers.
/// </summary>
public interface INetworkSpawnableProvider
{
    /// <summary>
    /// Bounds is nullable, so implementations may return null instead of a value.
    /// </summary>
    GameplayRoom.NetworkSpawnableInfo[] GetNetworkSpawnables();
    Bounds? GetBounds();
    MeshRenderer[] GetRenderers();
}

/*
 * Provides a room part's designer-set network spawnables, stored bounds and renderers through the
 * INetworkSpawnableProvider getters. In play mode, enabling it hides the container of reference
 * geometry.
 */
using Mirror;
using UnityEngine;

[ExecuteInEditMode]
public class RoomRandomPart : MonoBehaviour, INetworkSpawnableProvider
{
    [Tooltip("A transform that contains reference geometry that should not be instantiated but used as visual reference for designing the random part.")]
    [SerializeField] private Transform referenceRenderersContainer;
    [ReadOnly] [SerializeField] private Bounds partBounds;
    [ReadOnly] [SerializeField] private MeshRenderer[] partRenderers;
    [SerializeField] public GameplayRoom.NetworkSpawnableInfo[] partNetworkSpawnables = new GameplayRoom.NetworkSpawnableInfo[0];

    public GameplayRoom.NetworkSpawnableInfo[] GetNetworkSpawnables()
    {
        return partNetworkSpawnables;
    }

    /// <summary>
    /// Wraps the serialized bounds, so this nullable result is never null.
    /// </summary>
    public Bounds? GetBounds()
    {
        return partBounds;
    }

    public MeshRenderer[] GetRenderers()
    {
        return partRenderers;
    }

    private void OnEnable()
    {
        // In edit mode the reference geometry stays visible for laying out the part.
        if (!Application.isPlaying)
        {
            return;
        }

        if (referenceRenderersContainer != null)
        {
            referenceRenderersContainer.gameObject.SetActive(false);
        }
    }
}

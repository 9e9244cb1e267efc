using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// On a spawned door prefab: the graph connection the door stands in.
    /// </summary>
    public class GeneratorDoor : MonoBehaviour
    {
        /// <summary>
        /// Not saved with the prefab or scene, so it is null until set at runtime.
        /// </summary>
        [System.NonSerialized] public GraphConnection data;
    }
}

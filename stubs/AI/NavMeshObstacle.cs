// Stand-in for Unity's NavMeshObstacle (UnityEngine.AI). The straight-line NavMesh does not carve around it, so it only switches on and off.
namespace UnityEngine.AI
{
    /// <summary>
    /// No shape or carving members, unlike Unity's NavMeshObstacle.
    /// </summary>
    public class NavMeshObstacle : Behaviour
    {
    }
}

// Stand-in for Unity's NavMeshObstacle (UnityEngine.AI). It keeps its settings; the straight-line NavMesh does not carve around it.
namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }
}

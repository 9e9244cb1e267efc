// Stand-in for Unity's NavMesh (UnityEngine.AI): the whole world is walkable and paths are straight lines.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (maxDistance < 0f)
            {
                hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
                return false;
            }

            hit = new NavMeshHit
            {
                position = sourcePosition,
                normal = Vector3.up,
                distance = 0f,
                mask = areaMask,
                hit = true
            };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = targetPosition,
                normal = Vector3.zero,
                distance = Vector3.Distance(sourcePosition, targetPosition),
                mask = areaMask,
                hit = false
            };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity, mask = areaMask };
            return false;
        }
    }
}

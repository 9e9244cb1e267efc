// Stand-in for Unity's NavMesh (UnityEngine.AI): the walkable ground is the top of every solid collider that no
// rigidbody moves, kept the default agent's radius from its edges; paths are straight lines.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Unity's default (Humanoid) agent: the baked mesh keeps this far from the ground's edges.
        private const float AgentRadius = 0.5f;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            foreach (Collider ground in Physics.OverlapSphere(sourcePosition, maxDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                Bounds b = ground.bounds;
                if (ground.attachedRigidbody != null || b.extents.x < AgentRadius || b.extents.z < AgentRadius)
                {
                    continue;
                }
                var point = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x + AgentRadius, b.max.x - AgentRadius), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z + AgentRadius, b.max.z - AgentRadius));
                float distance = Vector3.Distance(sourcePosition, point);
                if (distance <= maxDistance && distance < hit.distance)
                {
                    hit = new NavMeshHit { position = point, normal = Vector3.up, distance = distance, mask = areaMask, hit = true };
                }
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        /// <summary>
        /// Always reports a clear line and returns false, whereas Unity's NavMesh.Raycast returns
        /// true when the mesh blocks the way.
        /// </summary>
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

        /// <summary>
        /// Never finds an edge and returns false, where Unity returns true with the nearest edge of
        /// the mesh.
        /// </summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity, mask = areaMask };
            return false;
        }
    }
}

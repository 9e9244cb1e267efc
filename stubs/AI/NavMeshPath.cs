// Stand-in for Unity's NavMeshPath and NavMeshPathStatus (UnityEngine.AI).
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public sealed class NavMeshPath
    {
        private Vector3[] _corners = Array.Empty<Vector3>();

        public Vector3[] corners => (Vector3[])_corners.Clone();

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            _corners = Array.Empty<Vector3>();
            status = NavMeshPathStatus.PathInvalid;
        }

        /// <summary>
        /// Stub only: the path is just the two endpoints marked complete, not a path computed
        /// across a NavMesh.
        /// </summary>
        internal void SetStraight(Vector3 from, Vector3 to)
        {
            _corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }
    }
}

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

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, count);
            return count;
        }

        public void ClearCorners()
        {
            _corners = Array.Empty<Vector3>();
            status = NavMeshPathStatus.PathInvalid;
        }

        internal void SetStraight(Vector3 from, Vector3 to)
        {
            _corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }

        internal Vector3 End => _corners.Length > 0 ? _corners[_corners.Length - 1] : Vector3.zero;

        internal bool IsEmpty => _corners.Length == 0;
    }
}

/*
 * Gives ZALVIFEN code static helpers for formatting, array-index mapping, layer masks, renderer
 * bounds and NavMesh point searches. Each method passes its arguments unchanged to the method of
 * the same name in global::Utilities.Utility and returns that result. Any behaviour on null, zero
 * or failed input is therefore the global method's behaviour.
 */
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    // Inside the ZALVIFEN namespaces "Utilities.Utility" names this class; it hands each call to global::Utilities.Utility.
    public static class Utility
    {
        public static string TryFormat(string format, params object[] args)
        {
            return global::Utilities.Utility.TryFormat(format, args);
        }

        public static int MapToArrayIndex(int value, int maxValue, int arrayLength)
        {
            // The value is passed straight through, and this method adds no range checks.
            return global::Utilities.Utility.MapToArrayIndex(value, maxValue, arrayLength);
        }

        public static Vector3 v3(Vector2 value)
        {
            return global::Utilities.Utility.v3(value);
        }

        public static bool MaskContainsLayer(LayerMask mask, int layer)
        {
            return global::Utilities.Utility.MaskContainsLayer(mask, layer);
        }

        public static Bounds GetRenderersWorldBounds(Transform root)
        {
            return global::Utilities.Utility.GetRenderersWorldBounds(root);
        }

        /// <summary>
        /// foundPoint is whatever the global method writes to it, including when the method returns
        /// false.
        /// </summary>
        public static bool TryFindPointNavMesh(Vector3 position, out Vector3 foundPoint, float radius)
        {
            return global::Utilities.Utility.TryFindPointNavMesh(position, out foundPoint, radius);
        }

        public static Vector3 FindPointNavMesh(Vector3 position, float radius)
        {
            return global::Utilities.Utility.FindPointNavMesh(position, radius);
        }

        public static Vector3 FindPointNavMeshExpandingSphere(Vector3 position)
        {
            return global::Utilities.Utility.FindPointNavMeshExpandingSphere(position);
        }

        public static Vector3 FindPointNavMeshSphereCast(Vector3 origin, Vector3 target, float radius)
        {
            return global::Utilities.Utility.FindPointNavMeshSphereCast(origin, target, radius);
        }

        public static Vector3 GetRandomNavMeshPointInRadiusRange(Vector3 origin, float minRadius, float maxRadius, int attempts)
        {
            // attempts is passed through as given; the global method decides what happens when no
            // attempt succeeds.
            return global::Utilities.Utility.GetRandomNavMeshPointInRadiusRange(origin, minRadius, maxRadius, attempts);
        }
    }
}

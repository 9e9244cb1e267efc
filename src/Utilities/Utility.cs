/*
 * Static helpers grouped by region: formatting that falls back to the raw string instead of
 * throwing, list shuffling and weighted random picks, remapping and small vector and color
 * helpers, combined bounds of a hierarchy in world or local space, NavMesh point queries and a
 * gizmo arc. The methods share no state. The NavMesh helpers build on NavMesh.SamplePosition,
 * mostly through TryFindPointNavMesh, and the random helpers draw from UnityEngine.Random's global
 * state, so their results follow whatever else uses it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using ZALVIFEN;

namespace Utilities
{
    public static class Utility
    {
        private const float DefaultNavMeshSearchRadius = 10f;
        private const int DefaultRandomPointAttempts = 30;
        /// <summary>
        /// Radius of the prop-overlap check; the sphere's center is raised by the same amount so it
        /// rests on the ground.
        /// </summary>
        private const float PropClearanceRadius = 0.5f;

        #region Strings

        public static string TryFormat(string format, params object[] args)
        {
            // Null format gives null without logging.
            if (format == null)
            {
                return null;
            }

            try
            {
                // Only FormatException is caught, e.g. "{1}" with one argument or an unmatched
                // brace, and then the unformatted string is returned.
                return string.Format(format, args);
            }
            catch (FormatException e)
            {
                Debug.LogWarning($"[Utility] Unable to format \"{format}\": {e.Message}");
                return format;
            }
        }

        public static string GetValuePlusSign(int value)
        {
            // Only the prefix: 3 and 0 give "+", -2 gives an empty string since the number prints
            // its own minus.
            return value >= 0 ? "+" : string.Empty;
        }

        #endregion

        #region Collections

        public static void Shuffle<T>(this IList<T> list)
        {
            // The seed comes from UnityEngine.Random; Range's exclusive upper bound means
            // int.MaxValue itself is never drawn.
            DMListExtensions.Shuffle(list, new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        }

        public static void Shuffle<T>(this IList<T> list, int seed)
        {
            DMListExtensions.Shuffle(list, new System.Random(seed));
        }

        /// <summary>
        /// Returns -1 for a null or empty list or when no weight is positive; negative weights
        /// count as zero.
        /// </summary>
        public static int GetRandomIndex<T>(this IList<T> list, Func<T, float> weightSelector)
        {
            if (list == null || list.Count == 0)
            {
                return -1;
            }

            float totalWeight = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                // weightSelector is called twice per element, once here and once in the pick loop,
                // so it must return the same value both times.
                totalWeight += Mathf.Max(0f, weightSelector(list[i]));
            }

            if (totalWeight <= 0f)
            {
                return -1;
            }

            // Example: weights [2, 0, 3], total 5, pick 3.5: index 0 fails (3.5 ≥ 2, pick becomes
            // 1.5), index 1 is skipped, index 2 wins (1.5 < 3).
            float pick = UnityEngine.Random.Range(0f, totalWeight);
            int lastWeighted = -1;
            for (int i = 0; i < list.Count; i++)
            {
                float weight = Mathf.Max(0f, weightSelector(list[i]));
                if (weight <= 0f)
                {
                    continue;
                }

                lastWeighted = i;
                if (pick < weight)
                {
                    return i;
                }

                pick -= weight;
            }

            // Reached when pick equals the total (float Range can return its max) or rounding
            // leaves a remainder; returns the last positively weighted index.
            return lastWeighted;
        }

        public static int MapToArrayIndex(int value, int maxValue, int arrayLength)
        {
            // Zero or one slot, or a non-positive max, always maps to index 0.
            if (arrayLength <= 1 || maxValue <= 0)
            {
                return 0;
            }

            // Example: value 7, max 10, length 4 gives t 0.7, 0.7 × 3 = 2.1, index 2; values above
            // max clamp to the last slot, negatives to 0.
            float t = Mathf.Clamp01((float)value / maxValue);
            return Mathf.Clamp(Mathf.RoundToInt(t * (arrayLength - 1)), 0, arrayLength - 1);
        }

        #endregion

        #region Maths

        public static float Remap(float value, float fromMin, float fromMax, float toMin, float toMax)
        {
            // A zero-width source range would divide by zero, so toMin is returned.
            if (Mathf.Approximately(fromMax, fromMin))
            {
                return toMin;
            }

            // Not clamped: Remap(15, 0, 10, 0, 100) gives 150.
            return (value - fromMin) / (fromMax - fromMin) * (toMax - toMin) + toMin;
        }

        public static Vector3 v3(this Vector2 value)
        {
            // Maps the 2D x and y onto the XZ plane with height 0.
            return new Vector3(value.x, 0f, value.y);
        }

        public static Vector3 y(Vector3 value)
        {
            // Keeps only the vertical component; not an extension method.
            return new Vector3(0f, value.y, 0f);
        }

        public static Color alpha(this Color color, float alpha)
        {
            // Color is a struct passed by value, so only the returned copy changes.
            color.a = alpha;
            return color;
        }

        public static Vector3 GetDirectionNormalized(Vector3 from, Vector3 to)
        {
            // Equal points give a zero vector, as Vector3.normalized does for tiny lengths.
            return (to - from).normalized;
        }

        public static bool MaskContainsLayer(this LayerMask mask, int layer)
        {
            // Layer should be 0–31; C# masks an int shift count to five bits, so 32 tests layer 0.
            return (mask.value & (1 << layer)) != 0;
        }

        #endregion

        #region Bounds

        public static Bounds GetRenderersWorldBounds(Transform root)
        {
            // Only active renderers, root included.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                // No renderers gives a zero-size box at the root's position.
                return new Bounds(root.position, Vector3.zero);
            }

            // Starting from the first renderer's bounds keeps the root's position out of the box.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }

        // World bounds of the colliders under root, and of its renderers unless told not to.
        public static Bounds GetWorldBounds(this Transform root, bool includeRenderers = true)
        {
            bool hasBounds = false;
            // This placeholder is returned only when nothing is found; the first bounds found
            // replaces it.
            Bounds bounds = new Bounds(root.position, Vector3.zero);

            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                Encapsulate(ref bounds, ref hasBounds, collider.bounds);
            }

            if (includeRenderers)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
                {
                    Encapsulate(ref bounds, ref hasBounds, renderer.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// The first call replaces the bounds instead of growing them, so the placeholder point is
        /// not included.
        /// </summary>
        private static void Encapsulate(ref Bounds bounds, ref bool hasBounds, Bounds other)
        {
            if (hasBounds)
            {
                bounds.Encapsulate(other);
            }
            else
            {
                bounds = other;
                hasBounds = true;
            }
        }

        public static Bounds GetCombinedColliderBoundsTransform(Transform space)
        {
            return GetCombinedColliderBoundsTransform(space.GetComponentsInChildren<Collider>(), space);
        }

        /// <summary>
        /// Transforms the eight corners of each collider's world box into space's local frame and
        /// returns their box there; a collider rotated relative to space gets a box larger than
        /// itself.
        /// </summary>
        public static Bounds GetCombinedColliderBoundsTransform(Collider[] colliders, Transform space)
        {
            bool hasBounds = false;
            Bounds local = new Bounds(Vector3.zero, Vector3.zero);

            if (colliders == null)
            {
                // A null array, or one holding only nulls, gives a zero box at the local origin.
                return local;
            }

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                Bounds world = collider.bounds;
                Vector3 min = world.min;
                Vector3 max = world.max;
                // Corner bits pick min or max per axis: bit 0 x, bit 1 y, bit 2 z; corner 5 is
                // (max.x, min.y, max.z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 worldCorner = new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z);
                    Vector3 localCorner = space.InverseTransformPoint(worldCorner);

                    if (!hasBounds)
                    {
                        local = new Bounds(localCorner, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        local.Encapsulate(localCorner);
                    }
                }
            }

            return local;
        }

        #endregion

        #region NavMesh

        public static bool TryFindPointNavMesh(Vector3 position, out Vector3 foundPoint, float radius = DefaultNavMeshSearchRadius)
        {
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, radius, NavMesh.AllAreas))
            {
                foundPoint = hit.position;
                return true;
            }

            // On failure the input comes back unchanged, so callers may use foundPoint either way.
            foundPoint = position;
            return false;
        }

        public static Vector3 FindPointNavMesh(Vector3 position, float radius = DefaultNavMeshSearchRadius)
        {
            // The success flag is dropped; off the NavMesh the original position is returned.
            TryFindPointNavMesh(position, out Vector3 foundPoint, radius);
            return foundPoint;
        }

        public static bool IsPositionOnNavMesh(Vector3 position, float radius)
        {
            return NavMesh.SamplePosition(position, out NavMeshHit _, radius, NavMesh.AllAreas);
        }

        public static Vector3 FindPointNavMeshExpandingSphere(Vector3 position, float startRadius = 1f, float maxRadius = 32f)
        {
            // The radius doubles each try: defaults try 1, 2, 4, 8, 16, 32. A start above
            // maxRadius tries nothing and returns the input.
            for (float radius = Mathf.Max(0.01f, startRadius); radius <= maxRadius; radius *= 2f)
            {
                if (TryFindPointNavMesh(position, out Vector3 foundPoint, radius))
                {
                    return foundPoint;
                }
            }

            return position;
        }

        public static Vector3 FindPointNavMeshSphereCast(Vector3 origin, Vector3 target, float radius, float castRadius = 0.25f)
        {
            Vector3 delta = target - origin;
            float distance = delta.magnitude;
            Vector3 end = target;

            // A zero distance skips the cast, which also avoids dividing by zero; on a hit the end
            // point is the sphere center at contact.
            if (distance > 0f && Physics.SphereCast(origin, castRadius, delta / distance, out RaycastHit hit, distance, TagLayerManager.ObstaclesLayerMask, QueryTriggerInteraction.Ignore))
            {
                end = origin + delta / distance * hit.distance;
            }

            // If nothing is found near the end point, origin is returned, not target.
            return TryFindPointNavMesh(end, out Vector3 foundPoint, radius) ? foundPoint : origin;
        }

        public static Vector3 GetRandomNavMeshPointInRadiusRange(Vector3 origin, float minRadius, float maxRadius, int attempts = DefaultRandomPointAttempts)
        {
            return GetRandomNavMeshPointInRadiusRange(origin, minRadius, maxRadius, attempts, false);
        }

        public static Vector3 GetRandomNavMeshPointInRadiusRangeNoProp(Vector3 origin, float minRadius, float maxRadius, int attempts = DefaultRandomPointAttempts)
        {
            return GetRandomNavMeshPointInRadiusRange(origin, minRadius, maxRadius, attempts, true);
        }

        private static Vector3 GetRandomNavMeshPointInRadiusRange(Vector3 origin, float minRadius, float maxRadius, int attempts, bool avoidProps)
        {
            // Example: min 4, max 10 samples within 3 units; narrow rings still sample at least 1
            // unit.
            float sampleRadius = Mathf.Max(1f, (maxRadius - minRadius) * 0.5f);

            for (int i = 0; i < attempts; i++)
            {
                Vector2 direction = UnityEngine.Random.insideUnitCircle.normalized;
                if (direction == Vector2.zero)
                {
                    direction = Vector2.up;
                }

                // The distance is uniform across the ring width, so points favour the inner edge
                // instead of spreading evenly by area.
                Vector3 candidate = origin + direction.v3() * UnityEngine.Random.Range(minRadius, maxRadius);
                if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, sampleRadius, NavMesh.AllAreas))
                {
                    continue;
                }

                // Snapping can move the point out of the ring, so its horizontal distance is
                // rechecked, ignoring height.
                Vector3 flat = hit.position - origin;
                flat.y = 0f;
                float flatDistance = flat.magnitude;
                if (flatDistance < minRadius || flatDistance > maxRadius)
                {
                    continue;
                }

                // Any prop collider inside the raised sphere rejects the point; triggers are
                // ignored.
                if (avoidProps && Physics.CheckSphere(hit.position + Vector3.up * PropClearanceRadius, PropClearanceRadius, TagLayerManager.PropMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                return hit.position;
            }

            // When every attempt fails: the nearest NavMesh point to origin within maxRadius, or
            // origin itself.
            return FindPointNavMesh(origin, maxRadius);
        }

        public static Vector3 GetNavMeshPositionEdgeRadius(Vector3 position, float sampleDistance, float edgeRadius)
        {
            // A position with no NavMesh nearby comes back as given.
            if (!NavMesh.SamplePosition(position, out NavMeshHit hit, sampleDistance, NavMesh.AllAreas))
            {
                return position;
            }

            Vector3 point = hit.position;
            // Points already at least edgeRadius from the nearest edge, or with no edge found, are
            // kept.
            if (!NavMesh.FindClosestEdge(point, out NavMeshHit edge, NavMesh.AllAreas) || edge.distance >= edgeRadius)
            {
                return point;
            }

            Vector3 away = point - edge.position;
            away.y = 0f;
            // A point sitting on the edge gives a near-zero direction, so the edge normal is used
            // instead.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : edge.normal;

            // Pushed by the shortfall: edge distance 0.2 with edgeRadius 0.5 moves it 0.3; if the
            // pushed point cannot be resampled, the unpushed point is kept.
            Vector3 pushed = point + away * (edgeRadius - edge.distance);
            return NavMesh.SamplePosition(pushed, out NavMeshHit pushedHit, edgeRadius, NavMesh.AllAreas) ? pushedHit.position : point;
        }

        #endregion

        #region Gizmos

        public static void DrawWireSemicircle(Vector3 center, Vector3 forward, float radius, float angle, int segments)
        {
            // At least one segment; forward is flattened onto the ground plane and world forward
            // replaces a vertical one.
            segments = Mathf.Max(1, segments);
            Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flatForward.sqrMagnitude < 0.0001f)
            {
                flatForward = Vector3.forward;
            }

            flatForward.Normalize();
            float halfAngle = angle * 0.5f;
            // The arc spans angle degrees centered on forward, with radii drawn from center to
            // both ends; angle 90 with 4 segments steps 22.5° from -45 to 45.
            Vector3 previous = center + Quaternion.AngleAxis(-halfAngle, Vector3.up) * flatForward * radius;
            Gizmos.DrawLine(center, previous);

            for (int i = 1; i <= segments; i++)
            {
                float current = Mathf.Lerp(-halfAngle, halfAngle, (float)i / segments);
                Vector3 point = center + Quaternion.AngleAxis(current, Vector3.up) * flatForward * radius;
                Gizmos.DrawLine(previous, point);
                previous = point;
            }

            Gizmos.DrawLine(center, previous);
        }

        #endregion
    }
}

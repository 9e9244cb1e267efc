/*
 * Builds wire circles, arrows and capsules as sets of line segments in world space. Private
 * helpers compute the points: circle rings, arrow barbs and capsule segments. The public methods
 * then hand each segment to Debug.DrawLine or Gizmos.DrawLine, and the Gizmos versions restore the
 * previous Gizmos.color.
 */
using System.Collections.Generic;
using UnityEngine;

// Wire shapes drawn with lines: Debug* go through Debug.DrawLine (game view, for a duration), Draw* through Gizmos.
public static class DebugExtension
{
    /// <summary>
    /// Sets the segment count of every circle, including the two rings of each capsule. With 32
    /// segments, points are spaced 11.25 degrees apart.
    /// </summary>
    private const int CircleSegments = 32;

    public static void DebugCircle(Vector3 position, Vector3 up, Color color, float radius = 1f, float duration = 0f, bool depthTest = true)
    {
        Vector3[] points = CirclePoints(position, up, radius);
        for (int i = 0; i < points.Length; i++)
        {
            // The modulo joins the last point back to the first, which closes the ring.
            Debug.DrawLine(points[i], points[(i + 1) % points.Length], color, duration, depthTest);
        }
    }

    public static void DebugCircle(Vector3 position, Color color, float radius = 1f, float duration = 0f, bool depthTest = true)
    {
        // Uses the world up axis, so the circle lies flat in the XZ plane.
        DebugCircle(position, Vector3.up, color, radius, duration, depthTest);
    }

    public static void DebugArrow(Vector3 position, Vector3 direction, Color color, float duration = 0f, bool depthTest = true)
    {
        Vector3 tip = position + direction;
        Debug.DrawLine(position, tip, color, duration, depthTest);
        // A zero direction draws a zero-length shaft and, because ArrowBarbs returns an empty
        // array, no barbs.
        foreach (Vector3 barb in ArrowBarbs(direction))
        {
            Debug.DrawLine(tip, tip + barb, color, duration, depthTest);
        }
    }

    public static void DebugCapsule(Vector3 start, Vector3 end, Color color, float radius = 1f, float duration = 0f, bool depthTest = true)
    {
        foreach ((Vector3 from, Vector3 to) in CapsuleLines(start, end, radius))
        {
            Debug.DrawLine(from, to, color, duration, depthTest);
        }
    }

    public static void DrawCircle(Vector3 position, Vector3 up, Color color, float radius = 1f)
    {
        Color previous = Gizmos.color;
        Gizmos.color = color;
        Vector3[] points = CirclePoints(position, up, radius);
        for (int i = 0; i < points.Length; i++)
        {
            Gizmos.DrawLine(points[i], points[(i + 1) % points.Length]);
        }

        Gizmos.color = previous;
    }

    public static void DrawArrow(Vector3 position, Vector3 direction, Color color)
    {
        Color previous = Gizmos.color;
        Gizmos.color = color;
        DrawArrow(position, direction);
        Gizmos.color = previous;
    }

    /// <summary>
    /// Uses whatever Gizmos.color is current; the coloured overload sets and restores it around
    /// this call.
    /// </summary>
    public static void DrawArrow(Vector3 position, Vector3 direction)
    {
        Vector3 tip = position + direction;
        Gizmos.DrawLine(position, tip);
        foreach (Vector3 barb in ArrowBarbs(direction))
        {
            Gizmos.DrawLine(tip, tip + barb);
        }
    }

    public static void DrawCapsule(Vector3 start, Vector3 end, Color color, float radius = 1f)
    {
        Color previous = Gizmos.color;
        Gizmos.color = color;
        foreach ((Vector3 from, Vector3 to) in CapsuleLines(start, end, radius))
        {
            Gizmos.DrawLine(from, to);
        }

        Gizmos.color = previous;
    }

    private static Vector3[] CirclePoints(Vector3 center, Vector3 up, float radius)
    {
        // A zero up vector falls back to world up instead of producing a NaN normal.
        Vector3 normal = up.sqrMagnitude > 0f ? up.normalized : Vector3.up;
        // When the normal is within about 8 degrees of vertical, crossing it with world up would
        // nearly vanish, so world right is used as the reference.
        Vector3 axis = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
        Vector3[] points = new Vector3[CircleSegments];
        for (int i = 0; i < CircleSegments; i++)
        {
            points[i] = center + Quaternion.AngleAxis(360f * i / CircleSegments, normal) * axis * radius;
        }

        return points;
    }

    private static Vector3[] ArrowBarbs(Vector3 direction)
    {
        if (direction.sqrMagnitude <= 0f)
        {
            return new Vector3[0];
        }

        // Each barb is a quarter of the arrow's length. It points back along the shaft and is
        // turned 20 degrees either way about an axis perpendicular to the shaft.
        Vector3 back = -direction * 0.25f;
        Vector3 side = Vector3.Cross(direction, Mathf.Abs(direction.normalized.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
        return new[]
        {
            Quaternion.AngleAxis(20f, side) * back,
            Quaternion.AngleAxis(-20f, side) * back,
        };
    }

    private static (Vector3, Vector3)[] CapsuleLines(Vector3 start, Vector3 end, float radius)
    {
        Vector3 axis = end - start;
        Vector3 up = axis.sqrMagnitude > 0f ? axis.normalized : Vector3.up;
        Vector3 right = Vector3.Cross(up, Mathf.Abs(up.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
        Vector3 forward = Vector3.Cross(right, up);

        // The end caps are centred `radius` inside the segment ends, like a Physics.CapsuleCast between them.
        float length = axis.magnitude;
        // The offset is clamped to half the length. For a 1-unit segment with radius 1, both cap
        // centres meet at the midpoint and the hemispheres reach past both ends.
        float capOffset = Mathf.Min(radius, length * 0.5f);
        Vector3 top = end - up * capOffset;
        Vector3 bottom = start + up * capOffset;

        var lines = new List<(Vector3, Vector3)>();
        Vector3[] topRing = CirclePoints(top, up, radius);
        Vector3[] bottomRing = CirclePoints(bottom, up, radius);
        for (int i = 0; i < CircleSegments; i++)
        {
            lines.Add((topRing[i], topRing[(i + 1) % CircleSegments]));
            lines.Add((bottomRing[i], bottomRing[(i + 1) % CircleSegments]));
        }

        // Four side lines plus two quarter arcs per side, each of 8 segments, are added to the 64
        // ring segments, giving 132 lines in all.
        foreach (Vector3 side in new[] { right, -right, forward, -forward })
        {
            lines.Add((bottom + side * radius, top + side * radius));
            AddArc(lines, top, side, up, radius);
            AddArc(lines, bottom, side, -up, radius);
        }

        return lines.ToArray();
    }

    private static void AddArc(List<(Vector3, Vector3)> lines, Vector3 center, Vector3 from, Vector3 to, float radius)
    {
        const int arcSegments = 8;
        Vector3 previous = center + from * radius;
        for (int i = 1; i <= arcSegments; i++)
        {
            // from and to are perpendicular unit vectors, so slerping between them traces a
            // quarter circle. The tip lands at the cap's pole.
            Vector3 point = center + Vector3.Slerp(from, to, (float)i / arcSegments) * radius;
            lines.Add((previous, point));
            previous = point;
        }
    }
}

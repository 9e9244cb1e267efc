// Stand-in for Unity's collision geometry (UnityEngine): boxes, spheres and capsules in world space.
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;
        public Vector3 A;
        public Vector3 B;
        public float Radius;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            return new Shape { IsBox = true, Center = center, Rotation = rotation, Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) };
        }

        public static Shape Sphere(Vector3 center, float radius) => new Shape { Center = center, A = center, B = center, Radius = Math.Abs(radius), Rotation = Quaternion.identity };

        public static Shape Capsule(Vector3 a, Vector3 b, float radius) => new Shape { Center = (a + b) * 0.5f, A = a, B = b, Radius = Math.Abs(radius), Rotation = Quaternion.identity };

        public Bounds WorldBounds
        {
            get
            {
                if (IsBox)
                {
                    Vector3 ax = Rotation * new Vector3(Half.x, 0f, 0f);
                    Vector3 ay = Rotation * new Vector3(0f, Half.y, 0f);
                    Vector3 az = Rotation * new Vector3(0f, 0f, Half.z);
                    var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                    return new Bounds(Center, ext * 2f);
                }
                var b = new Bounds(A, Vector3.zero);
                b.Encapsulate(B);
                b.Expand(Radius * 2f);
                return b;
            }
        }

        public Vector3 CoreClosest(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
                local = new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
                return Center + Rotation * local;
            }
            return Geometry.ClosestOnSegment(A, B, p);
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 q = CoreClosest(p);
            if (Radius <= 0f)
            {
                return q;
            }
            Vector3 d = p - q;
            float m = d.magnitude;
            if (m <= Radius)
            {
                return p;
            }
            return q + d / m * Radius;
        }

        public float Distance(Vector3 p) => Math.Max(0f, (p - CoreClosest(p)).magnitude - Radius);

        public bool Contains(Vector3 p) => (p - CoreClosest(p)).magnitude <= Radius + 1e-6f;

        public bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (Contains(origin))
            {
                return false;
            }
            if (IsBox)
            {
                return Geometry.RayBox(this, origin, dir, maxDistance, 0f, out distance, out normal);
            }
            return Geometry.RayCapsule(A, B, Radius, origin, dir, maxDistance, out distance, out normal);
        }

        public bool SphereCast(Vector3 origin, float radius, Vector3 dir, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            if (Distance(origin) <= radius)
            {
                return false;
            }
            bool hit;
            if (IsBox)
            {
                hit = Geometry.SphereTrace(this, origin, dir, radius, maxDistance, out distance);
            }
            else
            {
                hit = Geometry.RayCapsule(A, B, Radius + radius, origin, dir, maxDistance, out distance, out _);
            }
            if (!hit)
            {
                return false;
            }
            Vector3 c = origin + dir * distance;
            point = ClosestPoint(c);
            Vector3 n = c - point;
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }
    }

    internal static class Geometry
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s;
            float t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                c1 = p1;
                c2 = p2;
                return;
            }
            if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        private static void ClosestSegmentBox(Vector3 a, Vector3 b, Shape box, out Vector3 onSegment, out Vector3 onBox)
        {
            Vector3 p = (a + b) * 0.5f;
            Vector3 q = box.CoreClosest(p);
            for (int i = 0; i < 24; i++)
            {
                p = ClosestOnSegment(a, b, q);
                Vector3 nq = box.CoreClosest(p);
                if ((nq - q).sqrMagnitude < 1e-12f)
                {
                    q = nq;
                    break;
                }
                q = nq;
            }
            onSegment = p;
            onBox = q;
        }

        public static bool Overlap(Shape x, Shape y)
        {
            if (!x.WorldBounds.Intersects(y.WorldBounds))
            {
                return false;
            }
            return Penetration(x, y, out _, out _, out _);
        }

        // Normal points from y towards x; depth is how far they overlap.
        public static bool Penetration(Shape x, Shape y, out Vector3 normal, out float depth, out Vector3 point)
        {
            if (x.IsBox && y.IsBox)
            {
                return BoxBox(x, y, out normal, out depth, out point);
            }
            if (x.IsBox)
            {
                bool hit = Penetration(y, x, out normal, out depth, out point);
                normal = -normal;
                return hit;
            }
            if (y.IsBox)
            {
                ClosestSegmentBox(x.A, x.B, y, out Vector3 p, out Vector3 q);
                Vector3 d = p - q;
                float dist = d.magnitude;
                if (dist > 1e-6f)
                {
                    normal = d / dist;
                    depth = x.Radius - dist;
                    point = q;
                    return depth >= 0f;
                }
                Vector3 local = Quaternion.Inverse(y.Rotation) * (p - y.Center);
                int axis = 0;
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float gap = y.Half[i] - Math.Abs(local[i]);
                    if (gap < best)
                    {
                        best = gap;
                        axis = i;
                    }
                }
                Vector3 n = Vector3.zero;
                n[axis] = local[axis] >= 0f ? 1f : -1f;
                normal = y.Rotation * n;
                depth = x.Radius + best;
                point = p;
                return true;
            }
            ClosestSegmentSegment(x.A, x.B, y.A, y.B, out Vector3 cx, out Vector3 cy);
            Vector3 delta = cx - cy;
            float m = delta.magnitude;
            normal = m > 1e-6f ? delta / m : Vector3.up;
            depth = x.Radius + y.Radius - m;
            point = cy + normal * (y.Radius - Math.Max(0f, depth) * 0.5f);
            return depth >= 0f;
        }

        private static bool BoxBox(Shape x, Shape y, out Vector3 normal, out float depth, out Vector3 point)
        {
            Vector3[] ax = { x.Rotation * Vector3.right, x.Rotation * Vector3.up, x.Rotation * Vector3.forward };
            Vector3[] ay = { y.Rotation * Vector3.right, y.Rotation * Vector3.up, y.Rotation * Vector3.forward };
            Vector3 t = x.Center - y.Center;
            normal = Vector3.up;
            depth = float.MaxValue;
            point = (x.Center + y.Center) * 0.5f;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis;
                if (i < 3)
                {
                    axis = ax[i];
                }
                else if (i < 6)
                {
                    axis = ay[i - 3];
                }
                else
                {
                    axis = Vector3.Cross(ax[(i - 6) / 3], ay[(i - 6) % 3]);
                    if (axis.sqrMagnitude < 1e-8f)
                    {
                        continue;
                    }
                    axis = axis.normalized;
                }
                float rx = x.Half.x * Math.Abs(Vector3.Dot(ax[0], axis)) + x.Half.y * Math.Abs(Vector3.Dot(ax[1], axis)) + x.Half.z * Math.Abs(Vector3.Dot(ax[2], axis));
                float ry = y.Half.x * Math.Abs(Vector3.Dot(ay[0], axis)) + y.Half.y * Math.Abs(Vector3.Dot(ay[1], axis)) + y.Half.z * Math.Abs(Vector3.Dot(ay[2], axis));
                float dist = Vector3.Dot(t, axis);
                float overlap = rx + ry - Math.Abs(dist);
                if (overlap < 0f)
                {
                    return false;
                }
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = dist >= 0f ? axis : -axis;
                }
            }
            Vector3 onY = y.CoreClosest(x.Center);
            Vector3 onX = x.CoreClosest(y.Center);
            point = (onX + onY) * 0.5f;
            return true;
        }

        public static bool RayBox(Shape box, Vector3 origin, Vector3 dir, float maxDistance, float inflate, out float distance, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(box.Rotation);
            Vector3 o = inv * (origin - box.Center);
            Vector3 d = inv * dir;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int hitAxis = -1;
            float hitSign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float half = box.Half[i] + inflate;
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -half || o[i] > half)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-half - o[i]) / d[i];
                float t2 = (half - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    hitAxis = i;
                    hitSign = sign;
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (tMin < 0f || tMin > maxDistance || hitAxis < 0)
            {
                return false;
            }
            distance = tMin;
            Vector3 n = Vector3.zero;
            n[hitAxis] = hitSign;
            normal = box.Rotation * n;
            return true;
        }

        public static bool RaySphere(Vector3 center, float radius, Vector3 origin, Vector3 dir, out float t)
        {
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, dir);
            float c = Vector3.Dot(m, m) - radius * radius;
            t = 0f;
            if (c > 0f && b > 0f)
            {
                return false;
            }
            float disc = b * b - c;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f)
            {
                t = 0f;
            }
            return true;
        }

        public static bool RayCapsule(Vector3 a, Vector3 b, float radius, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue;
            normal = Vector3.zero;
            bool hit = false;
            if (RaySphere(a, radius, origin, dir, out float ta) && ta <= maxDistance)
            {
                distance = ta;
                hit = true;
            }
            if (RaySphere(b, radius, origin, dir, out float tb) && tb <= maxDistance && tb < distance)
            {
                distance = tb;
                hit = true;
            }
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 m = origin - a;
                Vector3 dPerp = dir - u * Vector3.Dot(dir, u);
                Vector3 mPerp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dPerp, dPerp);
                float qb = 2f * Vector3.Dot(dPerp, mPerp);
                float qc = Vector3.Dot(mPerp, mPerp) - radius * radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    if (t >= 0f && t <= maxDistance && t < distance)
                    {
                        float along = Vector3.Dot(m + dir * t, u);
                        if (along >= 0f && along <= len)
                        {
                            distance = t;
                            hit = true;
                        }
                    }
                }
            }
            if (!hit)
            {
                distance = 0f;
                return false;
            }
            Vector3 p = origin + dir * distance;
            Vector3 n = p - ClosestOnSegment(a, b, p);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }

        public static bool SphereTrace(Shape shape, Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance)
        {
            distance = 0f;
            if (!RayBox(shape, origin, dir, maxDistance, radius, out float entry, out _))
            {
                return false;
            }
            float t = entry;
            for (int i = 0; i < 64; i++)
            {
                float d = shape.Distance(origin + dir * t) - radius;
                if (d <= 1e-4f)
                {
                    distance = t;
                    return true;
                }
                t += d;
                if (t > maxDistance)
                {
                    return false;
                }
            }
            return false;
        }
    }
}

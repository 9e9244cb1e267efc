// Stand-in for Unity's Physics (UnityEngine): queries over the scene's colliders, rigidbody integration,
// trigger/collision messages from shape overlaps; a touching body is pushed out and stopped, with friction (no bounce).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private sealed class Pair
        {
            public Collider A;
            public Collider B;
            public bool Trigger;
            public Vector3 VelocityA;
            public Vector3 VelocityB;
            public Vector3 Normal;
            public Vector3 Point;
            public float Depth;
        }

        private static readonly List<Collider> _colliders = new List<Collider>();
        private static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private static readonly List<Joint> _joints = new List<Joint>();
        private static readonly HashSet<(int, int)> _ignoredPairs = new HashSet<(int, int)>();
        private static readonly bool[,] _ignoredLayers = new bool[32, 32];
        private static Dictionary<(int, int), Pair> _contacts = new Dictionary<(int, int), Pair>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;

        internal static void Register(Collider c) => _colliders.Add(c);
        internal static void Unregister(Collider c) => _colliders.Remove(c);
        internal static void Register(Rigidbody r) => _bodies.Add(r);
        internal static void Unregister(Rigidbody r) => _bodies.Remove(r);
        internal static void Register(Joint j) => _joints.Add(j);
        internal static void Unregister(Joint j) => _joints.Remove(j);

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        private static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            return c.IsLive && ((1 << c.RawGameObject.layer) & layerMask) != 0 && (!c.isTrigger || HitsTriggers(q));
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in _colliders)
            {
                if (Accept(c, layerMask, q))
                {
                    list.Add(c);
                }
            }
            return list;
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f)
            {
                return hits;
            }
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (c.WorldShape().Raycast(origin, dir, maxDistance, out float d, out Vector3 n))
                {
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = d, m_Normal = n, m_Point = origin + dir * d });
                }
            }
            // Hits come back sorted nearest first, so RaycastAll and RaycastNonAlloc list them in
            // distance order. Unity gives no order for these results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // SphereCast passes over what the sphere starts in; SphereCastAll and NonAlloc (startOverlaps) report it
        // at distance 0, with the normal against the sweep and a zero point.
        private static List<RaycastHit> SphereHits(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool startOverlaps = false)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f)
            {
                return hits;
            }
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (startOverlaps && c.WorldShape().Distance(origin) <= radius)
                {
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Normal = -dir, m_Point = Vector3.zero });
                }
                else if (c.WorldShape().SphereCast(origin, radius, dir, maxDistance, out float d, out Vector3 p, out Vector3 n))
                {
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = d, m_Normal = n, m_Point = p });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static List<RaycastHit> CapsuleHits(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            float len = (point2 - point1).magnitude;
            // The capsule sweep is built from sphere sweeps placed at most radius apart along
            // point1 to point2, keeping the nearest hit per collider. For example, length 2 and
            // radius 0.5 give ceil(4)+1 = 5 spheres at 0, 0.5, 1, 1.5 and 2 along the segment.
            // Unity sweeps the exact capsule.
            int samples = Math.Max(2, (int)Math.Ceiling(len / Math.Max(radius, 0.01f)) + 1);
            for (int i = 0; i < samples; i++)
            {
                Vector3 o = Vector3.Lerp(point1, point2, i / (float)(samples - 1));
                // startOverlaps stays false here, so every capsule cast passes over colliders the
                // capsule starts in. Unity's CapsuleCastAll and CapsuleCastNonAlloc report them at
                // distance 0, as the sphere versions here do.
                foreach (RaycastHit h in SphereHits(o, radius, direction, maxDistance, layerMask, q))
                {
                    if (!best.TryGetValue(h.collider, out RaycastHit prev) || h.distance < prev.distance)
                    {
                        best[h.collider] = h;
                    }
                }
            }
            var hits = new List<RaycastHit>(best.Values);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return First(RayHits(start, d, d.magnitude, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereHits(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(SphereHits(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereHits(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereHits(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CapsuleHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(CapsuleHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CapsuleHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(CapsuleHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static List<Collider> Overlapping(Shape shape, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (Geometry.Overlap(shape, c.WorldShape()))
                {
                    list.Add(c);
                }
            }
            return list;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Box(center, Orientation(orientation), halfExtents), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(Shape.Box(center, Orientation(orientation), halfExtents), mask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Box(center, Orientation(orientation), halfExtents), layermask, queryTriggerInteraction).Count > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        }

        private static Quaternion Orientation(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        private static Shape ShapeAt(Collider collider, Vector3 position, Quaternion rotation)
        {
            Transform t = collider.RawGameObject.RawTransform;
            Shape s = collider.WorldShape();
            Quaternion delta = rotation * Quaternion.Inverse(t.rotation);
            Vector3 origin = t.position;
            Vector3 Move(Vector3 p) => position + delta * (p - origin);
            s.Center = Move(s.Center);
            s.A = Move(s.A);
            s.B = Move(s.B);
            s.Rotation = delta * s.Rotation;
            return s;
        }

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            return ShapeAt(collider, position, rotation).ClosestPoint(point);
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            bool hit = Geometry.Penetration(ShapeAt(colliderA, positionA, rotationA), ShapeAt(colliderB, positionB, rotationB), out direction, out distance, out _);
            if (!hit || distance <= 0f)
            {
                direction = Vector3.zero;
                distance = 0f;
                return false;
            }
            return true;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                _ignoredPairs.Add(Key(collider1, collider2));
            }
            else
            {
                _ignoredPairs.Remove(Key(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => _ignoredPairs.Contains(Key(collider1, collider2));

        public static void IgnoreLayerCollision(int layer1, int layer2) => IgnoreLayerCollision(layer1, layer2, true);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            _ignoredLayers[layer1, layer2] = ignore;
            _ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => _ignoredLayers[layer1, layer2];

        public static void Simulate(float step) => StepSimulation(step);

        internal static bool SweepCollider(Collider own, Vector3 direction, float maxDistance, QueryTriggerInteraction q, Rigidbody body, out RaycastHit hit)
        {
            Shape s = own.WorldShape();
            List<RaycastHit> hits;
            if (s.IsBox)
            {
                // A box is swept as its largest inner sphere, with radius equal to its smallest
                // half extent, and any other shape as its A to B capsule. For half extents (1,
                // 0.2, 1), a sphere of radius 0.2 moves from the centre, so nothing is reported
                // for what only the box's outer parts would meet. Unity sweeps the collider's real
                // shape.
                hits = SphereHits(s.Center, Math.Min(s.Half.x, Math.Min(s.Half.y, s.Half.z)), direction, maxDistance, AllLayers, q);
            }
            else
            {
                hits = CapsuleHits(s.A, s.B, s.Radius, direction, maxDistance, AllLayers, q);
            }
            hits.RemoveAll(h => h.collider.attachedRigidbody == body);
            return First(hits, out hit);
        }

        // One fixed step: joints pull, bodies integrate, overlaps raise trigger and collision messages, then hinges hold their bodies.
        internal static void StepSimulation(float dt)
        {
            foreach (Joint j in _joints.ToArray())
            {
                if (!j.IsDestroyed && j.RawGameObject.activeInHierarchy)
                {
                    j.ApplyForces(dt);
                }
            }
            foreach (Rigidbody rb in _bodies.ToArray())
            {
                if (!rb.IsDestroyed && rb.RawGameObject.activeInHierarchy)
                {
                    rb.Integrate(dt, gravity);
                }
            }
            DetectContacts();
            for (int i = 0; i < _joints.Count; i++)
            {
                Joint j = _joints[i];
                if (!j.IsDestroyed && j.RawGameObject.activeInHierarchy)
                {
                    j.Constrain();
                }
            }
        }

        private static void DetectContacts()
        {
            var live = new List<Collider>();
            var shapes = new Dictionary<Collider, Shape>();
            var bounds = new Dictionary<Collider, Bounds>();
            var bodies = new Dictionary<Collider, Rigidbody>();
            foreach (Collider c in _colliders)
            {
                if (!c.IsLive)
                {
                    continue;
                }
                live.Add(c);
                Shape s = c.WorldShape();
                shapes[c] = s;
                bounds[c] = s.WorldBounds;
                Rigidbody rb = c.attachedRigidbody;
                // A body with detectCollisions off is stored as no body, so its colliders never
                // start a pair. Another body's collider is still tested against them as against a
                // static one, so overlaps raise trigger and collision messages and only the
                // push-out is skipped in Separate. In Unity such a body takes part in no contacts.
                bodies[c] = rb != null && rb.detectCollisions ? rb : null;
            }
            var current = new Dictionary<(int, int), Pair>();
            foreach (Collider a in live)
            {
                Rigidbody ra = bodies[a];
                if (ra == null)
                {
                    continue;
                }
                foreach (Collider b in live)
                {
                    if (a == b)
                    {
                        continue;
                    }
                    Rigidbody rbB = bodies[b];
                    if (rbB != null && b.GetInstanceID() < a.GetInstanceID())
                    {
                        continue;
                    }
                    if (rbB == ra)
                    {
                        continue;
                    }
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && ra.isKinematic && (rbB == null || rbB.isKinematic))
                    {
                        continue;
                    }
                    if (_ignoredLayers[a.RawGameObject.layer, b.RawGameObject.layer])
                    {
                        continue;
                    }
                    (int, int) key = Key(a, b);
                    if (_ignoredPairs.Contains(key) || !bounds[a].Intersects(bounds[b]))
                    {
                        continue;
                    }
                    if (Geometry.Overlap(shapes[a], shapes[b]))
                    {
                        var pair = new Pair { A = a, B = b, Trigger = trigger };
                        if (!trigger)
                        {
                            Rigidbody other = rbB ?? b.attachedRigidbody;
                            pair.VelocityA = ra.linearVelocity;
                            pair.VelocityB = other != null ? other.linearVelocity : Vector3.zero;
                            if (Geometry.Penetration(shapes[a], shapes[b], out pair.Normal, out pair.Depth, out pair.Point))
                            {
                                Separate(ra, other, pair.Normal, pair.Depth);
                            }
                        }
                        current[key] = pair;
                    }
                }
            }
            Dictionary<(int, int), Pair> previous = _contacts;
            _contacts = current;
            foreach (KeyValuePair<(int, int), Pair> kv in current)
            {
                bool stay = previous.ContainsKey(kv.Key);
                Raise(kv.Value, stay ? "Stay" : "Enter", true);
            }
            foreach (KeyValuePair<(int, int), Pair> kv in previous)
            {
                Pair p = kv.Value;
                if (!current.ContainsKey(kv.Key) && p.A.IsLive && p.B.IsLive)
                {
                    Raise(p, "Exit", false);
                }
            }
        }

        // Unity's default material: the share of the pushing speed that a touch takes off sliding.
        private const float Friction = 0.6f;

        // Pushes the moving bodies of a touching pair apart (by inverse mass), takes away their approach speed
        // and, by friction, some of their sliding.
        private static void Separate(Rigidbody ra, Rigidbody rb, Vector3 normal, float depth)
        {
            float wa = ra.isKinematic ? 0f : 1f / ra.mass;
            float wb = rb == null || rb.isKinematic ? 0f : 1f / rb.mass;
            if (wa + wb <= 0f || (rb != null && !rb.detectCollisions))
            {
                return;
            }
            Vector3 relative = (wb > 0f ? rb.linearVelocity : Vector3.zero) - ra.linearVelocity;
            float approach = Math.Max(0f, Vector3.Dot(relative, normal));
            Vector3 slide = relative - normal * Vector3.Dot(relative, normal);
            float slideSpeed = slide.magnitude;
            Vector3 change = normal * approach + (slideSpeed > 0f ? slide * Math.Min(1f, Friction * approach / slideSpeed) : Vector3.zero);
            ra.Separate(normal * (depth * wa / (wa + wb)), change * (wa / (wa + wb)));
            rb?.Separate(normal * (-depth * wb / (wa + wb)), change * (-wb / (wa + wb)));
        }

        // A touch found this step (measured) is reported as it was measured, before the push-out; one that ended
        // is measured again where the bodies are now.
        private static void Raise(Pair p, string phase, bool measured)
        {
            if (p.Trigger)
            {
                SendTo(p.A, "OnTrigger" + phase, p.B);
                SendTo(p.B, "OnTrigger" + phase, p.A);
                return;
            }
            Vector3 normal = p.Normal;
            Vector3 point = p.Point;
            float depth = p.Depth;
            if (!measured)
            {
                Geometry.Penetration(p.A.WorldShape(), p.B.WorldShape(), out normal, out depth, out point);
            }
            Rigidbody ra = p.A.attachedRigidbody;
            Rigidbody rb = p.B.attachedRigidbody;
            // A touch is reported with the speeds the bodies met at, before the push-out took their approach away.
            Vector3 va = ra != null ? ra.GetPointVelocity(point) + (measured ? p.VelocityA - ra.linearVelocity : Vector3.zero) : Vector3.zero;
            Vector3 vb = rb != null ? rb.GetPointVelocity(point) + (measured ? p.VelocityB - rb.linearVelocity : Vector3.zero) : Vector3.zero;
            // The impulse is estimated as approach speed times the reduced mass, with a single
            // contact point. Masses 1 and 3 give 1*3/4 = 0.75, so an approach of 4 along the
            // normal gives 3. A kinematic or missing body counts as infinite mass, so the other
            // body's mass is used, and two of them give 0. Unity reports the solver's impulse and
            // can list several contact points.
            float ma = ra != null && !ra.isKinematic ? ra.mass : float.PositiveInfinity;
            float mb = rb != null && !rb.isKinematic ? rb.mass : float.PositiveInfinity;
            float effective = float.IsInfinity(ma) ? mb : float.IsInfinity(mb) ? ma : ma * mb / (ma + mb);
            if (float.IsInfinity(effective))
            {
                effective = 0f;
            }
            float approach = Math.Max(0f, Vector3.Dot(vb - va, normal));
            Vector3 impulse = normal * approach * effective;
            var contactA = new ContactPoint { m_Point = point, m_Normal = normal, m_Separation = -depth, m_ThisCollider = p.A, m_OtherCollider = p.B, m_Impulse = impulse };
            var contactB = new ContactPoint { m_Point = point, m_Normal = -normal, m_Separation = -depth, m_ThisCollider = p.B, m_OtherCollider = p.A, m_Impulse = -impulse };
            SendTo(p.A, "OnCollision" + phase, new Collision(p.A, p.B, vb - va, impulse, new[] { contactA }));
            SendTo(p.B, "OnCollision" + phase, new Collision(p.B, p.A, va - vb, -impulse, new[] { contactB }));
        }

        private static void SendTo(Collider self, string message, object arg)
        {
            if (self.IsDestroyed || !self.RawGameObject.activeInHierarchy)
            {
                return;
            }
            GameObject go = self.RawGameObject;
            Messages.Send(go, message, arg);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.RawGameObject != go && rb.RawGameObject.activeInHierarchy)
            {
                Messages.Send(rb.RawGameObject, message, arg);
            }
        }

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
            simulationMode = SimulationMode.FixedUpdate;
            _ignoredPairs.Clear();
            Array.Clear(_ignoredLayers, 0, _ignoredLayers.Length);
            _contacts = new Dictionary<(int, int), Pair>();
            _colliders.Clear();
            _bodies.Clear();
            _joints.Clear();
        }
    }
}

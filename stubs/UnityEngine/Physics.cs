// Stand-in for the physics queries of the Unity engine (not the engine): plain box and capsule tests for rays, sweeps, overlaps, penetration and triggers.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; set; }
    public Vector3 normal { get; set; }
    public Vector3 point { get; set; }
    /// <summary>
    /// Always the collider's transform here; Unity returns the transform of the attached Rigidbody
    /// when the collider has one.
    /// </summary>
    public Transform transform => collider != null ? collider.transform : null;
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    static readonly List<RaycastHit> hits = new();
    static readonly List<(Collider c, Shape s)> scratch = new(), triggers = new(), bodies = new();
    static HashSet<(Collider t, Collider o)> touching = new(), touchingNext = new();
    static int stamp, stampFrame = -1;

    // Collider shapes are kept for the frame (like Unity's physics between transform syncs); moves made
    // through physics (Move, MovePosition) and shape or enabled changes renew them at once.
    internal static int Stamp
    {
        get { if (Time.frameCount != stampFrame) { stampFrame = Time.frameCount; stamp++; } return stamp; }
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var found = Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = found.Count > 0 ? found[0] : default;
        return found.Count > 0;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Copy(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Copy(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Copy(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) =>
        Overlap(Shape.Box(center, orientation, halfExtents), results, mask, queryTriggerInteraction);

    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Overlap(Shape.Capsule(point0, point1, radius), results, layerMask, queryTriggerInteraction);

    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        if (Shape.Penetration(colliderA.WorldAt(positionA, rotationA), colliderB.WorldAt(positionB, rotationB), out direction, out distance)) return true;
        direction = Vector3.zero; distance = 0f;
        return false;
    }

    // Enabled colliders on active objects that pass the layer mask (and the trigger rule), with their world shapes.
    internal static List<(Collider c, Shape s)> Colliders(int mask, bool withTriggers, List<(Collider c, Shape s)> into)
    {
        into.Clear();
        foreach (var c in Object.AllLive<Collider>())
            if (c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 && (withTriggers || !c.isTrigger))
                into.Add((c, c.World()));
        return into;
    }

    static int Overlap(Shape query, Collider[] results, int mask, QueryTriggerInteraction q)
    {
        int n = 0;
        // Every mode but Ignore lets triggers in, so UseGlobal acts as Collide; that matches Unity
        // only while Physics.queriesHitTriggers keeps its default of true.
        foreach (var (c, s) in Colliders(mask, q != QueryTriggerInteraction.Ignore, scratch))
            if (n < results.Length && Shape.Near(query, s) && Shape.Penetration(query, s, out _, out _)) results[n++] = c;
        return n;
    }

    static int Copy(List<RaycastHit> from, RaycastHit[] to)
    {
        int n = Math.Min(from.Count, to.Length);
        from.CopyTo(0, to, 0, n);
        return n;
    }

    // Sweeps spheres of radius r placed along p0..p1 (r = 0: a ray); one hit per collider, nearest first.
    // Colliders the swept shape already overlaps are hit at distance 0, as Unity's NonAlloc casts do.
    static List<RaycastHit> Sweep(Vector3 p0, Vector3 p1, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
    {
        hits.Clear();
        float len = dir.magnitude;
        if (len < 1e-9f) return hits;
        dir /= len;
        var start = Shape.Capsule(p0, p1, r);
        // The search box reaches at most 1e6 units from the start, so colliders farther along are
        // never hit, even with maxDistance set to Infinity, which Unity honours.
        var way = dir * (MathF.Min(max, 1e6f) * .5f);
        var reach = start.Extent + Shape.Abs(way);
        // A capsule cast is sampled as sphere casts from at most nine points along p0..p1 (a
        // 3-unit segment with r = 1 gives Ceiling(3) + 1 = 4 points), so an obstacle slipping
        // between samples can be missed, while Unity sweeps the whole capsule.
        int samples = r > 0f ? Math.Min(8, (int)MathF.Ceiling((p1 - p0).magnitude / r)) + 1 : 1;
        foreach (var (c, s) in Colliders(mask, q != QueryTriggerInteraction.Ignore, scratch))
        {
            if (!Shape.Near(start.C + way, reach, s)) continue;
            if (r > 0f && Shape.Penetration(start, s, out _, out _)) { hits.Add(new RaycastHit { collider = c, normal = -dir }); continue; }
            var hit = new RaycastHit { collider = c, distance = -1f };
            float best = max;
            for (int i = 0; i < samples; i++)
            {
                var o = samples == 1 ? p0 : Vector3.Lerp(p0, p1, i / (samples - 1f));
                if (!s.Raycast(r, o, dir, best, out float t, out var n)) continue;
                best = t; hit.distance = t; hit.normal = n; hit.point = o + dir * t - n * r;
            }
            if (hit.distance >= 0f) hits.Add(hit);
        }
        // Hits are sorted nearest first, so RaycastAll and the NonAlloc casts return them in
        // distance order, where Unity leaves their order undefined.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    // After each fixed step: OnTriggerEnter/Stay/Exit between trigger colliders and character controllers or rigidbodies inside them.
    internal static void Simulate()
    {
        triggers.Clear(); bodies.Clear();
        foreach (var c in Object.AllLive<Collider>())
        {
            if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
            // Only a trigger against a non-trigger CharacterController or collider under a
            // Rigidbody is tested; Unity also reports a trigger that itself has the Rigidbody
            // meeting a static collider, and two triggers when one has a Rigidbody.
            if (c.isTrigger) triggers.Add((c, c.World()));
            else if (c is CharacterController || c.GetComponentInParent<Rigidbody>() != null) bodies.Add((c, c.World()));
        }
        touchingNext.Clear();
        foreach (var t in triggers)
            foreach (var b in bodies)
                if (Shape.Near(t.s, b.s) && Shape.Penetration(t.s, b.s, out _, out _)) touchingNext.Add((t.c, b.c));
        foreach (var p in touchingNext) Send(touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter", p);
        // A participant destroyed or switched off meanwhile is dropped without an exit, as in Unity.
        foreach (var p in touching)
            if (!touchingNext.Contains(p) && Live(p.t) && Live(p.o)) Send("OnTriggerExit", p);
        (touching, touchingNext) = (touchingNext, touching);
    }

    static bool Live(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

    static void Send(string message, (Collider t, Collider o) p)
    {
        if (p.t == null || p.o == null) return;
        p.t.gameObject.SendToScripts(message, p.o);
        p.o.gameObject.SendToScripts(message, p.t);
    }
}

// A world shape: an oriented box (centre C, axes X/Y/Z, half size H) or a capsule (segment A-B, radius R).
internal struct Shape
{
    public bool Cap;
    public Vector3 C, X, Y, Z, H, A, B;
    public float R;

    public static Shape Box(Vector3 c, Quaternion q, Vector3 half) =>
        new() { C = c, X = q * Vector3.right, Y = q * Vector3.up, Z = q * Vector3.forward, H = Abs(half) };
    public static Shape Capsule(Vector3 a, Vector3 b, float r) => new() { Cap = true, A = a, B = b, R = r, C = (a + b) * .5f };

    public static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

    // Half size of the world-axis box around the shape.
    public Vector3 Extent => Cap ? Abs((B - A) * .5f) + new Vector3(R, R, R) : Abs(X) * H.x + Abs(Y) * H.y + Abs(Z) * H.z;

    public static bool Near(in Shape a, in Shape b) => Near(a.C, a.Extent, b);
    public static bool Near(Vector3 c, Vector3 extent, in Shape b)
    {
        var d = Abs(b.C - c); var e = extent + b.Extent;
        return d.x <= e.x && d.y <= e.y && d.z <= e.z;
    }

    static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a; float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
    }

    // Nearest point of the box solid, or of the capsule's segment.
    public Vector3 Core(Vector3 p)
    {
        if (Cap) return OnSegment(A, B, p);
        var d = p - C;
        return C + X * Math.Clamp(Vector3.Dot(d, X), -H.x, H.x) + Y * Math.Clamp(Vector3.Dot(d, Y), -H.y, H.y)
            + Z * Math.Clamp(Vector3.Dot(d, Z), -H.z, H.z);
    }

    // Nearest point of the solid (the point itself when inside).
    public Vector3 Closest(Vector3 p)
    {
        var c = Core(p);
        if (!Cap) return c;
        var d = p - c; float m = d.magnitude;
        return m <= R ? p : c + d * (R / m);
    }

    static float Out(float v, float h) { float e = MathF.Abs(v) - h; return e > 0f ? e * e : 0f; }

    // Distance between segment a-b and the core: closed form against a capsule's segment; against a box
    // a ternary search in the box's frame (the distance is convex along the segment).
    public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onCore)
    {
        float t = 0f;
        if (Cap) t = SegmentSegment(a, b, A, B);
        else if ((b - a).sqrMagnitude > 1e-12f)
        {
            Vector3 da = a - C, db = b - C;
            float ax = Vector3.Dot(da, X), ay = Vector3.Dot(da, Y), az = Vector3.Dot(da, Z);
            float dx = Vector3.Dot(db, X) - ax, dy = Vector3.Dot(db, Y) - ay, dz = Vector3.Dot(db, Z) - az, lo = 0f, hi = 1f;
            for (int i = 0; i < 30; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                float g1 = Out(ax + dx * m1, H.x) + Out(ay + dy * m1, H.y) + Out(az + dz * m1, H.z);
                float g2 = Out(ax + dx * m2, H.x) + Out(ay + dy * m2, H.y) + Out(az + dz * m2, H.z);
                if (g1 < g2) hi = m2; else lo = m1;
            }
            t = (lo + hi) * .5f;
        }
        onSegment = a + (b - a) * t;
        onCore = Core(onSegment);
        return (onSegment - onCore).magnitude;
    }

    // Parameter on p1-q1 of its closest approach to p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).
    static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r), c = Vector3.Dot(d1, r);
        if (a < 1e-12f) return 0f;
        if (e < 1e-12f) return Math.Clamp(-c / a, 0f, 1f);
        float b = Vector3.Dot(d1, d2), den = a * e - b * b;
        float s = den > 1e-12f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f, t = (b * s + f) / e;
        return t < 0f ? Math.Clamp(-c / a, 0f, 1f) : t > 1f ? Math.Clamp((b - c) / a, 0f, 1f) : s;
    }

    // Which way and how far a must move to stop overlapping b; false when they do not overlap.
    public static bool Penetration(in Shape a, in Shape b, out Vector3 dir, out float depth)
    {
        dir = Vector3.zero; depth = 0f;
        if (!a.Cap && b.Cap)
        {
            bool hit = Penetration(b, a, out dir, out depth);
            dir = -dir;
            return hit;
        }
        if (!a.Cap)
            return Sat(a, b, out dir, out depth, a.X, a.Y, a.Z, b.X, b.Y, b.Z,
                Vector3.Cross(a.X, b.X), Vector3.Cross(a.X, b.Y), Vector3.Cross(a.X, b.Z),
                Vector3.Cross(a.Y, b.X), Vector3.Cross(a.Y, b.Y), Vector3.Cross(a.Y, b.Z),
                Vector3.Cross(a.Z, b.X), Vector3.Cross(a.Z, b.Y), Vector3.Cross(a.Z, b.Z));
        float d = b.SegmentDistance(a.A, a.B, out var pa, out var pb), reach = a.R + (b.Cap ? b.R : 0f);
        if (d >= reach) return false;
        if (d > 1e-5f || b.Cap)
        {
            dir = d > 1e-6f ? (pa - pb) / d : Vector3.up;
            depth = reach - d;
            return true;
        }
        // The capsule's segment runs through the box: separate along the box faces or the segment-edge crossings.
        var u = a.B - a.A;
        return Sat(a, b, out dir, out depth, b.X, b.Y, b.Z, Vector3.Cross(u, b.X), Vector3.Cross(u, b.Y), Vector3.Cross(u, b.Z));
    }

    static bool Sat(in Shape a, in Shape b, out Vector3 dir, out float depth, params ReadOnlySpan<Vector3> axes)
    {
        dir = Vector3.zero; depth = float.MaxValue;
        foreach (var axis in axes)
        {
            float len = axis.magnitude;
            if (len < 1e-6f) continue;
            var n = axis / len;
            a.Project(n, out float a0, out float a1);
            b.Project(n, out float b0, out float b1);
            float up = b1 - a0, down = a1 - b0;
            if (up <= 0f || down <= 0f) return false;
            if (up < depth) { depth = up; dir = n; }
            if (down < depth) { depth = down; dir = -n; }
        }
        return depth < float.MaxValue;
    }

    void Project(Vector3 n, out float lo, out float hi)
    {
        float c, e;
        if (Cap) { float p = Vector3.Dot(A, n), q = Vector3.Dot(B, n); c = (p + q) * .5f; e = MathF.Abs(p - q) * .5f + R; }
        else
        {
            c = Vector3.Dot(C, n);
            e = MathF.Abs(Vector3.Dot(X, n)) * H.x + MathF.Abs(Vector3.Dot(Y, n)) * H.y + MathF.Abs(Vector3.Dot(Z, n)) * H.z;
        }
        lo = c - e; hi = c + e;
    }

    // A ray (unit direction) against the shape grown by `grow`; a ray that starts inside finds nothing, as in Unity.
    public bool Raycast(float grow, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
    {
        t = 0f; normal = Vector3.zero;
        if (Cap)
        {
            float r = R + grow, best = float.PositiveInfinity;
            if ((o - OnSegment(A, B, o)).sqrMagnitude <= r * r) return false;
            Sphere(A, ref best); Sphere(B, ref best);
            var ab = B - A; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var ax = ab / len; var oa = o - A;
                var dp = d - ax * Vector3.Dot(d, ax); var op = oa - ax * Vector3.Dot(oa, ax);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(op, dp), disc = qb * qb - qa * (op.sqrMagnitude - r * r);
                if (qa > 1e-12f && disc >= 0f)
                {
                    float s = (-qb - MathF.Sqrt(disc)) / qa, along = Vector3.Dot(oa + d * s, ax);
                    if (s >= 0f && along >= 0f && along <= len && s < best) best = s;
                }
            }
            if (best > max) return false;
            t = best;
            var p = o + d * t;
            normal = (p - OnSegment(A, B, p)).normalized;
            return true;

            void Sphere(Vector3 c, ref float bestT)
            {
                var oc = o - c; float b = Vector3.Dot(oc, d), h = b * b - (oc.sqrMagnitude - r * r);
                if (h < 0f) return;
                float s = -b - MathF.Sqrt(h);
                if (s >= 0f && s < bestT) bestT = s;
            }
        }
        // A sphere cast meets a box as a ray against the box grown by grow on each axis, with
        // square corners, so near edges and corners it hits early, where Unity's sweep is exact: r
        // = 1 from (3, 3, 0) along (-1, -1, 0) toward an unrotated box of half size 1 at the
        // origin stops after √2 ≈ 1.41 at the grown corner, though true contact comes only after
        // 2√2 − 1 ≈ 1.83.
        var size = H + new Vector3(grow, grow, grow); var q = o - C;
        float ox = Vector3.Dot(q, X), oy = Vector3.Dot(q, Y), oz = Vector3.Dot(q, Z);
        if (MathF.Abs(ox) <= size.x && MathF.Abs(oy) <= size.y && MathF.Abs(oz) <= size.z) return false;
        float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
        if (!Slab(ox, Vector3.Dot(d, X), size.x, X, ref t0, ref t1, ref normal) || !Slab(oy, Vector3.Dot(d, Y), size.y, Y, ref t0, ref t1, ref normal)
            || !Slab(oz, Vector3.Dot(d, Z), size.z, Z, ref t0, ref t1, ref normal) || t0 < 0f || t0 > max) return false;
        t = t0;
        return true;
    }

    static bool Slab(float o, float d, float h, Vector3 axis, ref float t0, ref float t1, ref Vector3 face)
    {
        if (MathF.Abs(d) < 1e-9f) return MathF.Abs(o) <= h;
        float near = (-h - o) / d, far = (h - o) / d;
        var n = -axis;
        if (near > far) { (near, far) = (far, near); n = axis; }
        if (near > t0) { t0 = near; face = n; }
        if (far < t1) t1 = far;
        return t0 <= t1;
    }
}

// Stand-in for the CharacterController of the Unity engine (not the engine): an upright capsule that moves, slides and stops at colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine;

[Flags]
public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

public class CharacterController : Collider
{
    public Vector3 center { get; set { field = value; Reshape(); } }
    public float height { get; set { field = value; Reshape(); } } = 2f;
    public float radius { get; set { field = value; Reshape(); } } = .5f;
    public float skinWidth { get; set; } = .08f;
    public float stepOffset { get; set; } = .3f;
    public float minMoveDistance { get; set; } = .001f;
    public bool isGrounded { get; private set; }
    public Vector3 velocity { get; private set; }

    readonly List<(Collider c, Shape s)> near = new();

    // Upright whatever the rotation; radius scaled by the wider horizontal scale, height by the vertical one.
    internal override Shape WorldAt(Vector3 position, Quaternion rotation)
    {
        var scale = transform.lossyScale;
        float r = radius * MathF.Max(MathF.Abs(scale.x), MathF.Abs(scale.z));
        float half = MathF.Max(0f, height * MathF.Abs(scale.y) * .5f - r);
        var c = position + rotation * Vector3.Scale(center, scale);
        return Shape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
    }

    // Moves in small steps; after each, pushes out of solid colliders (which slides along them) and
    // steps up onto ledges no higher than stepOffset while on the ground.
    public CollisionFlags Move(Vector3 motion)
    {
        var flags = CollisionFlags.None;
        if (!enabled || !gameObject.activeInHierarchy || motion.magnitude < minMoveDistance) return flags;
        var start = transform.position;
        var body = WorldAt(start, transform.rotation);
        var offset = body.C - start; var half = (body.B - body.A) * .5f; float r = body.R;
        var reach = body.Extent + Shape.Abs(motion) * .5f + Vector3.one * (stepOffset + .1f);
        Physics.Colliders(~0, false, near);
        near.RemoveAll(e => e.c == this || e.c.transform.IsChildOf(transform) || !Shape.Near(body.C + motion * .5f, reach, e.s));

        var pos = start;
        bool ground = isGrounded;
        int steps = Math.Clamp((int)MathF.Ceiling(motion.magnitude / MathF.Max(r * .5f, .01f)), 1, 64);
        for (int i = 0; i < steps; i++)
        {
            pos += motion / steps;
            for (int k = 0; k < 6 && Deepest(pos, offset, half, r, out var dir, out float depth, out float top); k++)
            {
                float lift = top - (pos.y + offset.y - half.y - r) + .001f;
                if (ground && MathF.Abs(dir.y) < .7f && lift > 0f && lift <= stepOffset + .001f
                    && !Deepest(pos + Vector3.up * lift, offset, half, r, out _, out _, out _))
                {
                    pos.y += lift;
                    continue;
                }
                // Walkable ground (up to about 45 degrees) lifts the capsule straight up, so it neither slides
                // down slopes nor loses speed on them; anything steeper pushes it out along the contact normal.
                pos += dir.y >= .7f ? Vector3.up * ((depth + 1e-4f) / dir.y) : dir * (depth + 1e-4f);
                var hit = dir.y > .3f ? CollisionFlags.Below : dir.y < -.3f ? CollisionFlags.Above : CollisionFlags.Sides;
                flags |= hit;
                ground |= hit == CollisionFlags.Below;
            }
        }
        transform.position = pos;
        Moved(transform);
        isGrounded = (flags & CollisionFlags.Below) != 0;
        velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
        return flags;
    }

    // The deepest overlap of the capsule placed at pos, and the top of that collider.
    bool Deepest(Vector3 pos, Vector3 offset, Vector3 half, float r, out Vector3 dir, out float depth, out float top)
    {
        dir = Vector3.zero; depth = 1e-5f; top = 0f;
        var capsule = Shape.Capsule(pos + offset - half, pos + offset + half, r);
        foreach (var (_, s) in near)
            if (Shape.Penetration(capsule, s, out var d, out float p) && p > depth) { dir = d; depth = p; top = s.C.y + s.Extent.y; }
        return depth > 1e-5f;
    }
}

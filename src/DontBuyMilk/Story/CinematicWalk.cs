/*
 * Moves the player through cinematics along collision-checked routes. Plan returns the goal alone
 * when a capsule sweep reaches it directly; otherwise it returns a grid search path thinned by
 * Simplify, or null when the goal is blocked or unreachable. Follow is a coroutine that steers the
 * player along such a list each frame, then turns toward a gaze point. Both queries use a capsule
 * sized from the player's CharacterController and ignore the player's own colliders.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DontBuyMilk.Story
{
    // The high-level route a cinematic is allowed to take. A route point can
    // only reach the next one when the whole capsule path is clear.
    sealed class CinematicWalk
    {
        const float Spacing = .34f;
        readonly PlayerController player;
        readonly CharacterController capsule;

        public CinematicWalk(PlayerController player)
        {
            this.player = player;
            capsule = player.GetComponent<CharacterController>();
        }

        // Walk one route without pretending intermediate points are waits.
        // The gaze is blended in only near the final stop.
        public IEnumerator Follow(IReadOnlyList<Vector3> route, Vector3 gaze)
        {
            var look = player.transform.forward;
            for (var index = 0; index < route.Count; index++)
            {
                var last = index == route.Count - 1;
                // Each point gets at most 4.2 seconds, after which the walk moves on, or stops on
                // the last point, even if that point was not reached.
                for (var time = 0f; time < 4.2f;)
                {
                    var toPoint = Vector3.ProjectOnPlane(route[index] - player.transform.position, Vector3.up);
                    var distance = toPoint.magnitude;
                    if (distance < (last ? 0.055f : 0.11f)) break;
                    var travel = toPoint / distance;
                    // Gaze blending rises from zero at 1.25 m to full at 0.22 m on the final leg,
                    // while look turns at up to 2.1 radians per second.
                    var faceAmount = last ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.25f, 0.22f, distance)) : 0f;
                    var toGaze = (gaze - player.StandingView.position).normalized;
                    look = Vector3.RotateTowards(look, Vector3.Slerp(travel, toGaze, faceAmount), Time.deltaTime * 2.1f, 0f);
                    player.FaceDirection(look);
                    // The final approach slows with distance, so 0.2 m gives 0.31 m/s, and never
                    // drops below 0.11 m/s; other legs move at a steady 0.56 m/s.
                    var speed = last ? Mathf.Clamp(distance * 1.55f, 0.11f, 0.63f) : 0.56f;
                    player.SetDirectedMotion(travel * speed);
                    time += Time.deltaTime;
                    yield return null;
                }
            }
            // Motion is cleared before the 0.28 second turn toward the gaze, and the last call
            // sets the exact direction.
            player.SetDirectedMotion(Vector3.zero);
            for (var elapsed = 0f; elapsed < 0.28f; elapsed += Time.deltaTime)
            {
                var target = (gaze - player.StandingView.position).normalized;
                player.FaceDirection(Vector3.Slerp(look, target, Mathf.SmoothStep(0f, 1f, elapsed / 0.28f)));
                yield return null;
            }
            player.FaceDirection(gaze - player.StandingView.position);
        }

        public List<Vector3> Plan(Vector3 start, Vector3 goal)
        {
            goal.y = start.y;
            if (!Clear(goal)) return null;
            if (CanTravel(start, goal)) return new List<Vector3> { goal };

            // An A* search over a 0.34m ground grid, capped at 900 cells.
            var x0 = Mathf.Min(start.x, goal.x) - 1.8f;
            var z0 = Mathf.Min(start.z, goal.z) - 1.8f;
            // The grid covers both points with a 1.8 m margin: a 3 m by 2 m offset gives
            // ceil(6.6/0.34)+1 = 21 columns and 18 rows, 378 cells.
            var width = Mathf.CeilToInt((Mathf.Abs(goal.x - start.x) + 3.6f) / Spacing) + 1;
            var height = Mathf.CeilToInt((Mathf.Abs(goal.z - start.z) + 3.6f) / Spacing) + 1;
            if (width * height > 900) return null;
            Vector3 Point(int index) => new Vector3(x0 + index % width * Spacing, start.y, z0 + index / width * Spacing);

            var count = width * height;
            var cost = new float[count];
            var from = new int[count];
            var state = new byte[count]; // 0 new, 1 closed, 2 blocked
            for (var i = 0; i < count; i++)
            {
                cost[i] = float.PositiveInfinity; from[i] = -1;
                var candidate = Point(i);
                // Cells within about 1.05 m of start that the capsule can reach directly are
                // seeded with their straight distance. Their from stays -1, which ends route
                // reconstruction there.
                if ((candidate - start).sqrMagnitude < 1.1f && Clear(candidate) && CanTravel(start, candidate)) cost[i] = Vector3.Distance(start, candidate);
            }

            for (var step = 0; step < count; step++)
            {
                // The open cell with the lowest cost plus straight distance to the goal is found
                // by scanning every cell.
                var best = -1; var bestScore = float.PositiveInfinity;
                for (var i = 0; i < count; i++)
                    if (state[i] == 0 && !float.IsInfinity(cost[i]))
                    {
                        var score = cost[i] + Vector3.Distance(Point(i), goal);
                        if (score < bestScore) { bestScore = score; best = i; }
                    }
                if (best < 0) break;
                var previous = Point(best);
                // The search stops at the first expanded cell within 1.5 m of the goal that has a
                // clear sweep to it. The from chain is walked back and reversed, so the list runs
                // from the start side to the goal.
                if ((previous - goal).sqrMagnitude < 1.5f * 1.5f && CanTravel(previous, goal))
                {
                    var route = new List<Vector3> { goal };
                    for (var index = best; index >= 0; index = from[index]) route.Add(Point(index));
                    route.Reverse();
                    return Simplify(start, route);
                }
                state[best] = 1;
                var cx = best % width; var cz = best / width;
                for (var ox = -1; ox <= 1; ox++)
                    for (var oz = -1; oz <= 1; oz++)
                    {
                        var nx = cx + ox; var nz = cz + oz;
                        if (nx < 0 || nx >= width || nz < 0 || nz >= height) continue;
                        var next = nz * width + nx; if (state[next] != 0) continue;
                        var point = Point(next);
                        // Neighbours, diagonals included, are probed only when they would improve.
                        // A blocked cell is marked permanently, while a failed sweep rejects just
                        // this edge.
                        var score = cost[best] + Vector3.Distance(point, previous);
                        if (score >= cost[next]) continue;
                        if (!Clear(point)) { state[next] = 2; continue; }
                        if (!CanTravel(previous, point)) continue;
                        cost[next] = score; from[next] = best;
                    }
            }
            return null;
        }

        /// <summary>
        /// Greedily keeps the farthest route point that a straight sweep reaches from the current
        /// position. When none beyond the next point is reachable, the next one is kept anyway, and
        /// the goal always ends the list.
        /// </summary>
        List<Vector3> Simplify(Vector3 start, List<Vector3> route)
        {
            var smooth = new List<Vector3>();
            for (var index = 0; index < route.Count;)
            {
                var skip = route.Count - 1;
                while (skip > index && !CanTravel(start, route[skip])) skip--;
                start = route[skip]; smooth.Add(start); index = skip + 1;
            }
            return smooth;
        }

        /// <summary>
        /// The capsule is 2.5 cm slimmer than the player's, and at least 0.15 m; a radius of 0.3
        /// gives 0.275, spanning from 0.075 to 1.69 m above the point.
        /// </summary>
        float Radius => Mathf.Max(.15f, capsule.radius - .025f);
        Vector3 Bottom(Vector3 point) => point + Vector3.up * (Radius + .075f);
        Vector3 Top(Vector3 point) => point + Vector3.up * Mathf.Max(Radius + .075f, 1.69f - Radius);

        readonly RaycastHit[] hits = new RaycastHit[24];
        readonly Collider[] overlaps = new Collider[24];
        bool Clear(Vector3 point)
        {
            var count = Physics.OverlapCapsuleNonAlloc(Bottom(point), Top(point), Radius, overlaps, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++) if (!overlaps[i].transform.IsChildOf(player.transform)) return false;
            // Treat a full result buffer as unknown and choose another point.
            return count < overlaps.Length;
        }

        // Sweep the capsule along the whole segment, so a wall crossed between
        // the two points is rejected as well.
        bool CanTravel(Vector3 from, Vector3 to)
        {
            var bottomRoute = to - from;
            if (bottomRoute.sqrMagnitude < .0001f) return true;
            var count = Physics.CapsuleCastNonAlloc(Bottom(from), Top(from), Radius, bottomRoute.normalized, hits, bottomRoute.magnitude, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++) if (!hits[i].collider.transform.IsChildOf(player.transform)) return false;
            return count < hits.Length;
        }
    }
}

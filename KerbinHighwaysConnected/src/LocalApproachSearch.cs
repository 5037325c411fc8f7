/*
 * Searches a fine mesh for a buildable path from any of several start points to the nearest of
 * several end points. The mesh is square, laid in the plane tangent to the sphere at the first
 * start and projected back onto the sphere. The search is A* over (cell, heading) states. A step's
 * cost grows with its grade and with turning, and a step is refused if it is too steep, touches
 * ground below 0.1, or is blocked by statics. Node positions and heights are cached so each is
 * computed once, and the search yields whenever it overruns the frame budget. result receives
 * world positions just above the terrain, or null when no path exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace KerbinHighwaysConnected
{
    /// <summary>
    /// A grade search on a fine mesh in the local frame, from the given start points to the nearest of the end points,
    /// limited to steps gentle enough to build.
    /// </summary>
    internal static class LocalApproachSearch
    {
        private const double Spacing = 90.0;
        private const double Margin = 6500.0;
        /// <summary>
        /// Steps 4 to 7 are the reverses of steps 0 to 3, and neighbouring indices differ by 45
        /// degrees; the turn and edge arithmetic below relies on both.
        /// </summary>
        private static readonly (int X, int Y)[] Steps =
        {
            (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)
        };

        /// <summary>The same search from a single start to a single end.</summary>
        internal static IEnumerator FindDirect(Vector3d start, Vector3d end, double radius, Func<Vector3d, double> height,
            StaticClearance clearance, Action<List<Vector3d>> result) =>
            Find(new List<Vector3d> { start }, new List<Vector3d> { end }, radius, height, clearance, result);

        internal static IEnumerator Find(List<Vector3d> starts, List<Vector3d> ends, double radius, Func<Vector3d, double> height,
            StaticClearance clearance, Action<List<Vector3d>> result)
        {
            var origin = starts[0].normalized;
            var normal = Vector3d.Cross(origin, ends[0]).normalized;
            // When the first start and first end are parallel or opposite, the cross product has
            // no usable length and no frame can be built.
            if (normal.sqrMagnitude < 0.5)
            {
                result(null);
                yield break;
            }
            // along lies in the tangent plane and points toward ends[0], so mesh x runs along the
            // great circle toward it.
            var along = Vector3d.Cross(normal, origin);

            (int X, int Y) Index(Vector3d p)
            {
                // Inverts Node: p is scaled onto the tangent plane at distance radius and divided
                // by Spacing. Because |p| appears in both numerator and denominator, p need not be
                // a unit vector. A point 900 along the plane gives x = 10.
                var scale = radius / (Spacing * Vector3d.Dot(p, origin));
                return ((int)Math.Round(Vector3d.Dot(p, along) * scale), (int)Math.Round(Vector3d.Dot(p, normal) * scale));
            }
            var nodes = new Dictionary<(int X, int Y), Vector3d>();
            Vector3d Node(int x, int y)
            {
                if (!nodes.TryGetValue((x, y), out var cached))
                {
                    // Nodes are cached so that the same Vector3d is reused, which lets the
                    // exact-key height cache hit.
                    nodes.Add((x, y), cached = (origin * radius + along * (x * Spacing) + normal * (y * Spacing)).normalized);
                }
                return cached;
            }
            var heights = new Dictionary<Vector3d, double>();
            double CachedHeight(Vector3d p)
            {
                if (!heights.TryGetValue(p, out var cached))
                {
                    heights.Add(p, cached = height(p));
                }
                return cached;
            }
            // The straight-line distance to the nearest end, used as the search's estimate of the cost still to come.
            double Remaining(Vector3d p)
            {
                var nearest = double.PositiveInfinity;
                foreach (var target in ends)
                {
                    nearest = Math.Min(nearest, (p - target).sqrMagnitude);
                }
                // The chord between the points times the radius is never longer than the arc along
                // the surface.
                return radius * Math.Sqrt(nearest);
            }

            var cells = starts.Concat(ends).Select(Index).ToArray();
            // The window is the box around every start and end, padded by ceil(6500 / 90) = 73
            // cells on each side.
            var pad = (int)Math.Ceiling(Margin / Spacing);
            var minX = cells.Min(k => k.X) - pad;
            var maxX = cells.Max(k => k.X) + pad;
            var minY = cells.Min(k => k.Y) - pad;
            var maxY = cells.Max(k => k.Y) + pad;

            // The graded cost between two mesh points, returning double.PositiveInfinity where it cannot be built.
            double Step(Vector3d a, Vector3d b)
            {
                if (clearance?.Hit(a, b) != null)
                {
                    return double.PositiveInfinity;
                }
                var length = Routes.Distance(a, b, radius);
                var heightA = CachedHeight(a);
                var heightB = CachedHeight(b);
                var middle = CachedHeight((a + b).normalized);
                // The negated test also rejects NaN heights.
                if (!(Math.Min(heightA, Math.Min(middle, heightB)) >= 0.1))
                {
                    return double.PositiveInfinity;
                }
                if (length < 0.001)
                {
                    return 0;
                }
                // This is the grade of the steeper half of the step. Example: a 90 step with its
                // middle 2 above one end gives 4 / 90 ≈ 0.044, which passes; a rise of 4 gives
                // 0.089, which is refused.
                var grade = 2 * Math.Max(Math.Abs(heightA - middle), Math.Abs(heightB - middle)) / length;
                if (!(grade <= 0.0725))
                {
                    return double.PositiveInfinity;
                }
                return length * (1 + EarthworkLimits.GradeCost(grade));
            }

            var near = new Dictionary<(int, int), List<Vector3d>>();
            foreach (var target in ends)
            {
                var k = Index(target);
                for (var x = k.X - 1; x <= k.X + 1; x++)
                {
                    for (var y = k.Y - 1; y <= k.Y + 1; y++)
                    {
                        if (!near.TryGetValue((x, y), out var at))
                        {
                            near[(x, y)] = at = new List<Vector3d>();
                        }
                        at.Add(target);
                    }
                }
            }

            // The set orders entries by priority first. An entry made stale by a cheaper later one
            // is skipped when its cost no longer matches best.
            var frontier = new SortedSet<(double Priority, double Cost, int X, int Y, int Direction)> ();
            var best = new Dictionary<(int X, int Y, int Direction), double>();
            var parents = new Dictionary<(int X, int Y, int Direction), (int X, int Y, int Direction)>();
            var entry = new Dictionary<(int X, int Y, int Direction), Vector3d>();
            foreach (var start in starts)
            {
                var k = Index(start);
                for (var x = k.X - 1; x <= k.X + 1; x++)
                {
                    for (var y = k.Y - 1; y <= k.Y + 1; y++)
                    {
                        var node = Node(x, y);
                        var cost = Step(start, node);
                        // Direction -1 marks a seed state: any first step is allowed from it at no
                        // turn cost, and only seed states have an entry.
                        var state = (x, y, -1);
                        if (double.IsInfinity(cost))
                        {
                            continue;
                        }
                        if (best.TryGetValue(state, out var known) && known <= cost)
                        {
                            continue;
                        }
                        entry[state] = start;
                        best[state] = cost;
                        frontier.Add((cost + Remaining(node), cost, x, y, -1));
                    }
                }
            }

            var bestTotal = double.PositiveInfinity;
            var finishState = default((int X, int Y, int Direction));
            var end = default(Vector3d);
            var edgeCosts = new Dictionary<(int X, int Y, int Direction), double>();
            var elapsed = Stopwatch.StartNew();
            while (frontier.Count > 0)
            {
                if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
                {
                    yield return null;
                    elapsed.Restart();
                }

                var current = frontier.Min;
                // Once the cheapest open priority cannot beat the best finish found so far, no
                // better path can follow.
                if (current.Priority >= bestTotal)
                {
                    break;
                }
                frontier.Remove(current);
                var state = (current.X, current.Y, current.Direction);
                if (current.Cost != best[state])
                {
                    continue;
                }

                var here = Node(current.X, current.Y);
                if (near.TryGetValue((current.X, current.Y), out var candidates))
                {
                    foreach (var finish in candidates)
                    {
                        var total = current.Cost + Step(here, finish);
                        if (total < bestTotal)
                        {
                            bestTotal = total;
                            finishState = state;
                            end = finish;
                        }
                    }
                }

                for (var step = 0; step < Steps.Length; step++)
                {
                    // Direction indices wrap around, so step 7 after step 0 counts as one turn of
                    // 45 degrees.
                    var twist = current.Direction < 0 ? 0 : Math.Abs(step - current.Direction);
                    twist = Math.Min(twist, 8 - twist);
                    if (twist > 1)
                    {
                        continue; // 45 degrees either side, no backtracking
                    }
                    var nx = current.X + Steps[step].X;
                    var ny = current.Y + Steps[step].Y;
                    if (nx < minX || nx > maxX || ny < minY || ny > maxY)
                    {
                        continue;
                    }
                    var neighbour = Node(nx, ny);

                    // Each mesh edge is costed once, whichever way it is crossed; a diagonal step needs both cells beside it.
                    var edge = step < 4 ? (current.X, current.Y, step) : (nx, ny, step - 4);
                    if (!edgeCosts.TryGetValue(edge, out var stepCost))
                    {
                        // A diagonal step also needs both orthogonal corner nodes to stand at 0.1
                        // or higher.
                        var open = !(Steps[step].X != 0 && Steps[step].Y != 0) ||
                            CachedHeight(Node(current.X, ny)) >= 0.1 && CachedHeight(Node(nx, current.Y)) >= 0.1;
                        stepCost = open ? Step(here, neighbour) : double.PositiveInfinity;
                        edgeCosts.Add(edge, stepCost);
                    }

                    // Each 45-degree turn adds 0.24 of a cell, which is 21.6.
                    var cost = current.Cost + stepCost + twist * Spacing * 0.24;
                    var next = (nx, ny, step);
                    if (cost >= bestTotal)
                    {
                        continue;
                    }
                    if (best.TryGetValue(next, out var known) && cost >= known)
                    {
                        continue;
                    }
                    var priority = cost + Remaining(neighbour);
                    if (priority >= bestTotal)
                    {
                        continue;
                    }
                    best[next] = cost;
                    parents[next] = state;
                    frontier.Add((priority, cost, nx, ny, step));
                }
            }

            if (double.IsInfinity(bestTotal))
            {
                result(null);
                yield break;
            }

            var reached = new List<Vector3d> { end };
            while (true)
            {
                // Walks the parent links from the state that made the best finish back to a seed
                // state, skipping points within 0.001 of the previous one.
                var point = Node(finishState.X, finishState.Y);
                if ((reached[reached.Count - 1] - point).magnitude * radius > 0.001)
                {
                    reached.Add(point);
                }
                if (!parents.TryGetValue(finishState, out var parent))
                {
                    break;
                }
                finishState = parent;
            }
            var first = entry[finishState];
            if ((reached[reached.Count - 1] - first).magnitude * radius > 0.001)
            {
                reached.Add(first);
            }
            reached.Reverse();
            // The list is built end first, so it is reversed; each point is then lifted to 0.2
            // above its terrain height.
            result(reached.Count < 2 ? null : reached.Select(p => p * (radius + CachedHeight(p) + 0.2)).ToList());
        }
    }
}

/*
 * Finds a route between two surface directions with A* over a latitude-longitude grid of unit
 * vectors, run as a Unity coroutine that yields a frame whenever the time budget is spent. Search
 * fills a Context with grid size, memoised node heights and the samplers, snaps both ends to
 * nearby usable nodes with Nearest, then expands the eight neighbours of the cheapest open node.
 * Height marks nodes inside static footprints as NaN so they are never entered, and each edge is
 * sampled along its length for water and steep grades. When the search ends, the result callback
 * gets the point list or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    internal static class WideRoutes
    {
        private struct Context
        {
            /// <summary>
            /// Columns around the equator; a node index is row * width + column.
            /// </summary>
            public int width;
            /// <summary>
            /// Grid step in radians, 2π/width, shared by latitude and longitude.
            /// </summary>
            public double angle;
            public Dictionary<int, double> elevation;
            public StaticClearance clearance;
            public Func<Vector3d, double> height;
            /// <summary>
            /// width/2 + 1 rows counted up from the south pole at row 0.
            /// </summary>
            public int rows;
            public double radius;
            /// <summary>
            /// Directed point pairs whose edges may not be used; null means none.
            /// </summary>
            public ISet<(Vector3d, Vector3d)> excluded;
            public Vector3d destination;
        }

        /// <summary>
        /// Maps an index to a unit vector with y as the polar axis; e.g. with width 720 the angle
        /// is about 0.00873 rad, and node 720 * 180 lies on the equator at longitude 0.
        /// </summary>
        private static Vector3d Node(int node, ref Context c)
        {
            double latitude = node / c.width * c.angle - Math.PI / 2;
            double longitude = node % c.width * c.angle;
            double planar = Math.Cos(latitude);
            return new Vector3d(planar * Math.Cos(longitude), Math.Sin(latitude),
                                planar * Math.Sin(longitude));
        }

        /// <summary>
        /// A zero-length Hit tests whether the node itself lies in a footprint; such nodes store
        /// NaN, which every &gt;= 0.1 check rejects.
        /// </summary>
        private static double Height(int node, ref Context c)
        {
            if (!c.elevation.TryGetValue(node, out double height))
            {
                var point = Node(node, ref c);
                height = c.clearance?.Hit(point, point) == null
                    ? c.height(point) : double.NaN;
                c.elevation.Add(node, height);
            }
            return height;
        }

        /// <summary>
        /// site must be a unit direction: its latitude and longitude are rounded to a grid row and
        /// column, then a 5×5 window picks the closest node that is dry, outside footprints and not
        /// excluded to or from site; -1 when none qualifies.
        /// </summary>
        private static int Nearest(Vector3d site, ref Context c)
        {
            int row = (int)Math.Round((Math.Asin(site.y) + Math.PI / 2) / c.angle);
            int column = ((int)Math.Round(Math.Atan2(site.z, site.x) / c.angle) + c.width)
                         % c.width;
            int best = -1;
            double distance = double.PositiveInfinity;
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                {
                    // Row 0 and the last row are never used, matching the neighbour loop in
                    // Search; at row 0 every column is the same point.
                    if (row + dr <= 0 || row + dr >= c.rows - 1) continue;
                    int node = (row + dr) * c.width + (column + dc + c.width) % c.width;
                    var point = Node(node, ref c);
                    double meters = Routes.Distance(site, point, c.radius);
                    if (meters < distance && Height(node, ref c) >= 0.1
                        && !(c.excluded?.Contains((site, point)) ?? false)
                        && !(c.excluded?.Contains((point, site)) ?? false))
                    { best = node; distance = meters; }
                }
            return best;
        }

        /// <summary>
        /// A* heuristic: surface distance from p to the destination node.
        /// </summary>
        private static double Remaining(Vector3d p, ref Context c)
        {
            return Routes.Distance(p, c.destination, c.radius);
        }

        /// <summary>
        /// degrees is the grid spacing; start and end stay exact in the returned list, with grid
        /// points between them.
        /// </summary>
        internal static IEnumerator Search(Vector3d start, Vector3d end,
            double radius, double degrees, Func<Vector3d, double> height,
            StaticClearance clearance, Action<List<Vector3d>> result,
            ISet<(Vector3d, Vector3d)> excluded)
        {
            var c = new Context
            {
                clearance = clearance, height = height, radius = radius,
                excluded = excluded,
                width = (int)Math.Ceiling(360 / degrees)
            };
            // rows and angle follow the rounded-up width, e.g. degrees 0.5 gives 720 columns, 361
            // rows and about 5236 m per step on a 600000 m radius.
            c.rows = c.width / 2 + 1;
            c.angle = 2 * Math.PI / c.width;
            c.elevation = new Dictionary<int, double>();
            var previous = new Dictionary<int, int>();
            var cost = new Dictionary<int, double>();
            // Improved nodes are added again rather than updated, so stale entries remain and are
            // skipped when popped.
            var open = new SortedSet<(double, int)>();
            var watch = Stopwatch.StartNew();
            int origin = Nearest(start, ref c), goal = Nearest(end, ref c);
            // Fails with null when either end has no usable node nearby or both snap to the same
            // node.
            if (origin < 0 || goal < 0 || origin == goal)
            { result(null); yield break; }
            c.destination = Node(goal, ref c);
            cost[origin] = 0; previous[origin] = -1;
            open.Add((Remaining(Node(origin, ref c), ref c), origin));
            while (open.Count > 0)
            {
                var entry = open.Min; open.Remove(entry);
                int node = entry.Item2;
                var point = Node(node, ref c);
                double walked = cost[node];
                // Skips a stale entry whose estimate exceeds the node's current best cost plus
                // heuristic; the 1e-3 slack absorbs rounding.
                if (entry.Item1 > walked + Remaining(point, ref c) + 1e-3) continue;
                // The path is walked back to origin, whose previous is -1, dropping the goal node
                // within 5 m of end and any other node within 5 m of start so endpoints are not
                // doubled, then reversed to run start to end.
                if (node == goal)
                {
                    var route = new List<Vector3d> { end };
                    for (int n = goal; n >= 0; n = previous[n])
                        if (Routes.Distance(Node(n, ref c), n == goal ? end : start,
                                            c.radius) >= 5)
                            route.Add(Node(n, ref c));
                    route.Add(start); route.Reverse();
                    result(route); yield break;
                }
                int column = node % c.width, row = node / c.width;
                double nodeHeight = Height(node, ref c);
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dc == 0 && dr == 0) continue;
                        if (row + dr <= 0 || row + dr >= c.rows - 1) continue;
                        int neighbour = (row + dr)*c.width + (column + dc + c.width)%c.width;
                        double terrain = Height(neighbour, ref c);
                        // The negated test also rejects NaN, i.e. nodes inside footprints.
                        if (!(terrain >= 0.1)) continue;
                        var target = Node(neighbour, ref c);
                        // Only the pair in the direction of travel is checked here.
                        if (c.excluded?.Contains((point, target)) == true) continue;
                        double distance = Routes.Distance(point, target, c.radius);
                        // Cheap lower bound of the full cost below, since summed height changes
                        // can never be less than the direct difference; if it fails to improve,
                        // the sampling is skipped.
                        double tentative = walked + distance + 15 * Math.Abs(terrain - nodeHeight);
                        if (cost.TryGetValue(neighbour, out double old) && tentative >= old)
                            continue;
                        double ascent = 0, previousHeight = nodeHeight, slope = 0;
                        bool blocked = false;
                        // At least 8 sub-steps, one per 1100 m on longer edges; e.g. a 5236 m edge
                        // uses 8 sub-steps of about 654 m.
                        int steps = Math.Max(8, (int)Math.Ceiling(distance / 1100));
                        for (int i = 1; i < steps; i++)
                        {
                            // Chord points are normalised back to unit directions; samples go
                            // straight to height, so they are neither memoised nor tested against
                            // footprints.
                            var between = (point * (steps - i) + target * i).normalized;
                            double level = c.height(between);
                            if (!(level >= 0.1)) { blocked = true; break; }
                            double change = Math.Abs(level - previousHeight);
                            ascent += change;
                            // Each sub-step may rise or fall 3% of its length for free; with 654 m
                            // sub-steps that is about 19.6 m, so a 30 m change adds 10.4 to slope,
                            // costing 1040 against 450 for the climb itself.
                            slope += Math.Max(0, change - distance / steps * 0.03);
                            previousHeight = level;
                        }
                        if (blocked) continue;
                        slope += Math.Max(0,
                            Math.Abs(terrain - previousHeight) - distance / steps * 0.03);
                        // Full edge cost: length, 15 per metre of height change, and 100 per metre
                        // of grade beyond the allowance, including the last leg into the
                        // neighbour.
                        tentative = walked + distance + 15 * (ascent
                            + Math.Abs(terrain - previousHeight)) + 100 * slope;
                        if (cost.TryGetValue(neighbour, out old) && tentative >= old)
                            continue;
                        cost[neighbour] = tentative; previous[neighbour] = node;
                        open.Add((tentative + Remaining(target, ref c), neighbour));
                    }
                // Checked once per expanded node, so a single expansion can overrun
                // FrameBudget.Milliseconds before the frame is yielded.
                if (watch.ElapsedMilliseconds >= FrameBudget.Milliseconds)
                { yield return null; watch.Restart(); }
            }
            // The open set ran out, so no route exists under these rules.
            result(null);
        }
    }
}

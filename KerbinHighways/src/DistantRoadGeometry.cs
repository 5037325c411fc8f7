/*
 * Turns a road's guide segments into chunked, double-sided grey ribbon meshes for drawing far
 * away. Sources picks the usable guides from a road definition: it trims cut-only widths, or
 * samples the centre line when no guide is usable. Build merges runs of continuous, nearly
 * straight guides into single quads and packs them into chunks. Each chunk carries its own origin,
 * radius and widest half-width. EdgeAt and Error are shared helpers: EdgeAt gives the ribbon
 * cross-section at a guide end, and Error measures how far a merged quad strays from the guides it
 * replaces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class DistantRoadGeometry
    {
        private struct Edge
        {
            internal Vector3d Left;
            internal Vector3d Right;
            internal Vector3d Centre;
        }

        /// <summary>
        /// Builds the cross-section at the start (end false) or end of a guide. Forward always runs
        /// from A to B, so both ends of a guide share one axis. The side axis is perpendicular to
        /// forward and to the radial direction, and is then tilted about forward by the bank angle
        /// in radians. Width is applied on each side, so the ribbon is twice the stored value wide.
        /// </summary>
        private static Edge EdgeAt(EarthGuide g, bool end)
        {
            double width = end ? g.WidthB : g.WidthA;
            double bank = end ? g.BankB : g.BankA;
            Vector3d world = end ? g.B : g.A;
            Vector3d forward = ((Vector3d)g.B - g.A).normalized;
            Vector3d radial = (world + Vector3d.up * 600000.0).normalized;
            Vector3d left = Vector3d.Cross(radial, forward).normalized;
            Vector3d up = Vector3d.Cross(forward, left).normalized;
            left = left * Math.Cos(bank) + up * Math.Sin(bank);
            return new Edge
            {
                Left = world - left * width,
                Right = world + left * width,
                Centre = world
            };
        }

        /// <summary>
        /// Gives the squared distance from p to segment a–b, with the projection clamped to the
        /// ends. The 1e-9 floor stops a zero-length segment from dividing by zero; t is then 0.
        /// Example: a (0,0,0), b (10,0,0), p (5,2,0) gives t 0.5 and returns 4.
        /// </summary>
        private static double Error(Vector3d p, Vector3d a, Vector3d b)
        {
            Vector3d line = b - a;
            double t = Math.Max(0.0, Math.Min(1.0, Vector3d.Dot(p - a, line) / Math.Max(1.0e-9, line.sqrMagnitude)));
            return (p - a - line * t).sqrMagnitude;
        }

        internal static List<EarthGuide> Sources(RoadDefinition d)
        {
            var result = new List<EarthGuide>();
            // This is the widest half-width of the road or its connectors, never below 0.5, and it
            // caps cut-only widths.
            double width = Math.Max(0.5, d.HalfWidth);
            foreach (Connector c in d.Connectors)
                width = Math.Max(width, c.HalfWidth);
            foreach (EarthGuide g in d.EarthGuides)
                if ((g.B - g.A).sqrMagnitude > 1.0e-6 && g.WidthA > 0.0 && g.WidthB > 0.0)
                {
                    bool cutOnly = g.CutOnly;
                    // Cut-only guides are narrowed by 2, floored at 0.5 and capped at width.
                    // Example: width 3 and WidthA 6 give min(3, 4) = 3, while WidthA 1.5 gives
                    // 0.5.
                    double widthA = cutOnly ? Math.Min(width, Math.Max(0.5, g.WidthA - 2.0)) : g.WidthA;
                    double widthB = cutOnly ? Math.Min(width, Math.Max(0.5, g.WidthB - 2.0)) : g.WidthB;
                    result.Add(new EarthGuide
                    {
                        A = g.A,
                        B = g.B,
                        WidthA = widthA,
                        WidthB = widthB,
                        BankA = g.BankA,
                        BankB = g.BankB
                    });
                }
            // No usable guides and no positive length give an empty list, which Build turns into
            // no chunks.
            if (result.Count > 0 || d.Length <= 0.0)
                return result;
            double fallbackWidth = Math.Max(0.5, d.HalfWidth);
            // Fallback: splits the centre line into equal spans no longer than 100, or a tenth of
            // the radius (at least 2). Example: length 250 with no radius gives 3 spans, and
            // radius 50 gives step 5 and 50 spans. Banks keep their default.
            int spans = Math.Max(1, (int)Math.Ceiling(d.Length / Math.Min(
                100.0,
                d.Radius > 0.0 ? Math.Max(2.0, d.Radius * 0.1) : 100.0)));
            for (int i = 0; i < spans; i++)
                result.Add(new EarthGuide
                {
                    A = Earthworks.Centre(d, d.Length * i / spans),
                    B = Earthworks.Centre(d, d.Length * (i + 1) / spans),
                    WidthA = fallbackWidth,
                    WidthB = fallbackWidth
                });
            return result;
        }

        /// <summary>
        /// Each merged run adds four vertices and twelve indices to the current chunk, and write
        /// closes the chunk when it grows too long, too large or too far from its origin. Vertices
        /// are stored relative to the chunk origin so that float precision holds.
        /// </summary>
        internal static DistantRoadData[] Build(List<EarthGuide> guides)
        {
            var result = new List<DistantRoadData>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3d origin = Vector3d.zero;
            double distance = 0.0;
            double width = 0.0;
            double radius = 0.0;
            // Closes the chunk. It recentres the vertices on their bounding-box centre, folds that
            // offset into Origin, takes the farthest vertex as radius, then resets the state. It
            // does nothing for an empty chunk.
            Action write = delegate
            {
                if (vertices.Count == 0)
                    return;
                Vector3d min = vertices[0], max = min;
                foreach (Vector3 v in vertices)
                {
                    min = new Vector3d(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3d(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                Vector3d centre = (min + max) * 0.5;
                var local = new Vector3[vertices.Count];
                radius = 0.0;
                for (int i = 0; i < local.Length; i++)
                {
                    Vector3d p = (Vector3d)vertices[i] - centre;
                    local[i] = p;
                    radius = Math.Max(radius, p.magnitude);
                }
                result.Add(new DistantRoadData
                {
                    Origin = origin + centre,
                    Vertices = local,
                    Triangles = triangles.ToArray(),
                    Radius = radius,
                    HalfWidth = width
                });
                vertices.Clear();
                triangles.Clear();
                distance = width = radius = 0.0;
            };
            for (int index = 0; index < guides.Count;)
            {
                Edge first = EdgeAt(guides[index], false);
                int end = index;
                Edge last = EdgeAt(guides[end], true);
                while (end + 1 < guides.Count)
                {
                    EarthGuide next = guides[end + 1], prior = guides[end];
                    // Continuity means the next guide starts within 0.01 of the prior end (squared
                    // 1e-4), with width within 0.01 and bank within 0.0001.
                    if (((Vector3d)next.A - prior.B).sqrMagnitude > 1.0e-4
                        || Math.Abs(next.WidthA - prior.WidthB) > 0.01
                        || Math.Abs(next.BankA - prior.BankB) > 0.0001)
                        break;
                    Edge candidateEnd = EdgeAt(next, true);
                    // The limit is squared, so a run spans at most 500 from its first
                    // cross-section.
                    if ((candidateEnd.Centre - first.Centre).sqrMagnitude > 2.5e5)
                        break;
                    bool accurate = true;
                    // Every joint's outer points must lie within 1 of the straight edges to the
                    // candidate end, or the run stops before the candidate.
                    for (int i = index; i <= end; i++)
                    {
                        Edge source = EdgeAt(guides[i], true);
                        if (Error(source.Left, first.Left, candidateEnd.Left) > 1.0
                            || Error(source.Right, first.Right, candidateEnd.Right) > 1.0)
                        {
                            accurate = false;
                            break;
                        }
                    }
                    if (!accurate)
                        break;
                    end++;
                    last = candidateEnd;
                }
                double span = (last.Centre - first.Centre).magnitude;
                // A new chunk starts past 2000 of total length, at 4096 vertices, or when the run
                // starts more than 2000 (squared 4e6) from the origin. An empty chunk still
                // accepts an oversized run.
                if ((distance + span > 2000.0 || vertices.Count >= 4096)
                    || (vertices.Count > 0 && (first.Centre - origin).sqrMagnitude > 4.0e6))
                    write();
                if (vertices.Count == 0)
                    origin = first.Centre;
                int vertex = vertices.Count;
                foreach (Vector3d p in new[] { first.Left, first.Right, last.Left, last.Right })
                {
                    Vector3d local = p - origin;
                    vertices.Add(local);
                    radius = Math.Max(radius, local.magnitude);
                }
                // Two triangles are listed in each winding, so the quad shows from both sides.
                triangles.AddRange(new[] { vertex, vertex + 2, vertex + 1, vertex + 1, vertex + 2, vertex + 3,
                    vertex + 1, vertex + 2, vertex, vertex + 3, vertex + 2, vertex + 1 });
                width = Math.Max(width, Math.Max(guides[index].WidthA, guides[end].WidthB));
                distance += span;
                index = end + 1;
            }
            write();
            return result.ToArray();
        }
    }
}

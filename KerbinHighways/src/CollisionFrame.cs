/*
 * Maps points between transforms through their nearest shared surface ancestor, and builds road
 * collision meshes. RoadSection describes a cut across the road surface and can be moved into
 * another frame. CollisionSurface gathers triangles with welded vertices and drops degenerate
 * ones. It can also add skirts along open edges and clip polygons against planes. PreciseSection
 * cuts the existing road triangles at a connector plane to get a cross-section. SmoothJoin and
 * Transition then stitch two sections together with quintic or Hermite curves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class CollisionFrame
    {
        /// <summary>
        /// An affine map: Point applies the origin and the linear part, while Vector applies only
        /// the linear part, for use on directions and tangents.
        /// </summary>
        internal struct Mapping
        {
            internal Vector3d Origin, X, Y, Z;
            internal Vector3d Point(Vector3d p) { return Origin + Vector(p); }
            internal Vector3d Vector(Vector3d p) { return X * p.x + Y * p.y + Z * p.z; }
        }

        /// <summary>
        /// Maps the origin and the three unit axes once. The differences give the linear columns,
        /// which is exact because every step of Map is affine. Example: if Map sends zero to
        /// (5,0,0) and right to (7,0,0), then X is (2,0,0).
        /// </summary>
        internal static Mapping Between(Transform source, Transform destination)
        {
            Vector3d origin = Map(source, destination, Vector3d.zero);
            return new Mapping
            {
                Origin = origin,
                X = Map(source, destination, Vector3d.right) - origin,
                Y = Map(source, destination, Vector3d.up) - origin,
                Z = Map(source, destination, Vector3d.forward) - origin
            };
        }

        /// <summary>
        /// Goes from local space to parent space by scaling each axis, then rotating, then
        /// translating. Example: point (1,0,0), scale (2,1,1), identity rotation and position
        /// (0,5,0) give (2,5,0).
        /// </summary>
        internal static Vector3d Forward(Vector3d point, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return (Vector3d)position + RoadFrame.From(rotation).Rotate(
                new Vector3d(point.x * scale.x, point.y * scale.y, point.z * scale.z));
        }

        /// <summary>
        /// Undoes Forward. It solves frame·q = p with cross-product reciprocal vectors over the
        /// determinant, so it doesn't assume the frame is orthonormal, and then divides each axis
        /// by its scale.
        /// </summary>
        internal static Vector3d Inverse(Vector3d point, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            RoadFrame frame = RoadFrame.From(rotation);
            Vector3d p = point - position;
            Vector3d cross = Vector3d.Cross(frame.Y, frame.Z);
            double det = Vector3d.Dot(frame.X, cross);
            return new Vector3d(
                Vector3d.Dot(p, cross) / (det * scale.x),
                Vector3d.Dot(p, Vector3d.Cross(frame.Z, frame.X)) / (det * scale.y),
                Vector3d.Dot(p, Vector3d.Cross(frame.X, frame.Y)) / (det * scale.z));
        }

        /// <summary>
        /// Walks up from source, recording the point as it is expressed in each transform's own
        /// space. It then walks up from destination to the first recorded transform and applies the
        /// inverses back down. It throws if the two chains never meet.
        /// </summary>
        internal static Vector3d Map(Transform source, Transform destination, Vector3d point)
        {
            var supply = new Dictionary<Transform, Vector3d>();
            for (Transform t = source; t != null; t = KKAdapter.SurfaceParent(t))
            {
                // The point is recorded before Forward, so supply[t] holds it in t's local
                // coordinates; after Forward it is in t's parent's space.
                supply.Add(t, point);
                point = Forward(point, t.localPosition, t.localRotation, t.localScale);
            }
            var consume = new List<Transform>();
            Transform anchor = destination;
            while (anchor != null && !supply.ContainsKey(anchor)) { consume.Add(anchor); anchor = KKAdapter.SurfaceParent(anchor); }
            if (anchor == null) throw new InvalidOperationException("Road collision frames have no common scene anchor.");
            point = supply[anchor];
            // consume runs from destination up to just below the anchor, so walking it backwards
            // maps from the anchor's child down to destination.
            for (int i = consume.Count - 1; i >= 0; i--)
            {
                Transform t = consume[i];
                point = Inverse(point, t.localPosition, t.localRotation, t.localScale);
            }
            return point;
        }
    }

    /// <summary>
    /// A cut across the road: edge points, edge tangents along the road, and an optional Profile of
    /// points whose U runs from 0 at Left to 1 at Right.
    /// </summary>
    internal struct RoadSection
    {
        internal Vector3d Left, Right, LeftTangent, RightTangent;
        internal List<RoadCrossPoint> Profile;
        internal RoadCrossPoint At(double u)
        {
            // With fewer than two profile points, the section is a straight line between the
            // edges.
            if (Profile == null || Profile.Count < 2) return new RoadCrossPoint {
                U = u,
                Point = Left * (1 - u) + Right * u,
                Tangent = LeftTangent * (1 - u) + RightTangent * u
            };
            // Picks the first profile point at or past u, using the last segment as a limit; t is
            // clamped, so a u outside the range returns the end points. Example: for U values 0,
            // 0.5 and 1, u = 0.75 picks the points at 0.5 and 1 with t = 0.5.
            int i = 1;
            while (i < Profile.Count - 1 && Profile[i].U < u) i++;
            RoadCrossPoint a = Profile[i - 1], b = Profile[i];
            double t = Math.Max(0, Math.Min(1, (u - a.U) / (b.U - a.U)));
            return new RoadCrossPoint {
                U = u,
                Point = a.Point * (1 - t) + b.Point * t,
                Tangent = a.Tangent * (1 - t) + b.Tangent * t
            };
        }
        /// <summary>
        /// Moves the section into another frame. With reverse it swaps the sides, negates the
        /// tangents and turns U into 1−U, then sorts again so the profile keeps rising. Points are
        /// rounded to single precision before mapping.
        /// </summary>
        internal RoadSection Mapped(CollisionFrame.Mapping map, bool reverse)
        {
            var s = new RoadSection {
                Left = map.Point((Vector3)(reverse ? Right : Left)),
                Right = map.Point((Vector3)(reverse ? Left : Right)),
                LeftTangent = map.Vector(reverse ? -RightTangent : LeftTangent),
                RightTangent = map.Vector(reverse ? -LeftTangent : RightTangent)
            };
            if (Profile != null)
            {
                s.Profile = new List<RoadCrossPoint>();
                foreach (RoadCrossPoint p in Profile) s.Profile.Add(new RoadCrossPoint {
                    U = reverse ? 1 - p.U : p.U,
                    Point = map.Point((Vector3)p.Point),
                    Tangent = map.Vector(reverse ? -p.Tangent : p.Tangent)
                });
                s.Profile.Sort(delegate (RoadCrossPoint a, RoadCrossPoint b) { return a.U.CompareTo(b.U); });
            }
            return s;
        }
    }

    /// <summary>
    /// Welds generated vertices, clips polygons, and supplies a tiny skirt along the open outline
    /// edges of a surface.
    /// </summary>
    internal sealed class CollisionSurface
    {
        /// <summary>
        /// Depth of the skirt, measured along −Vector3.up in the surface's own coordinates.
        /// </summary>
        internal const float EdgeDepth = 0.4f;
        /// <summary>
        /// Subtracted from every vertex before it is stored, so Vertices are relative to this
        /// point.
        /// </summary>
        private readonly Vector3d origin;
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();
        /// <summary>
        /// Only positions that are exactly equal as floats share an index; near-equal ones stay
        /// separate.
        /// </summary>
        private readonly Dictionary<Vector3, int> welded = new Dictionary<Vector3, int>();

        internal CollisionSurface(Vector3d origin = default(Vector3d)) { this.origin = origin; }

        private int Vertex(Vector3 p)
        {
            int index;
            if (welded.TryGetValue(p, out index)) return index;
            index = Vertices.Count;
            Vertices.Add(p);
            welded.Add(p, index);
            return index;
        }

        internal void Triangle(Vector3 a, Vector3 b, Vector3 c) { Triangle((Vector3d)a, (Vector3d)b, (Vector3d)c); }
        internal void Triangle(Vector3d a, Vector3d b, Vector3d c)
        {
            // A triangle whose cross product is almost zero is skipped before any of its vertices
            // are added.
            if (Vector3d.Cross(b - a, c - a).sqrMagnitude < 1e-18) return;
            Triangles.Add(Vertex(a - origin));
            Triangles.Add(Vertex(b - origin));
            Triangles.Add(Vertex(c - origin));
        }
        /// <summary>
        /// The quad is split along the diagonal a–c, with the winding reversed from the order a, b,
        /// c, d.
        /// </summary>
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Triangle(a, c, b);
            Triangle(a, d, c);
        }

        internal void Quad(Vector3d a, Vector3d b, Vector3d c, Vector3d d)
        {
            Triangle(a, c, b);
            Triangle(a, d, c);
        }

        /// <summary>
        /// Each triangle adds its directed edges. An edge shared by two consistently wound
        /// triangles shows up in both directions, so an edge whose reverse is missing lies on the
        /// outline. Each outline edge gets a quad hanging EdgeDepth below it. Edges are matched by
        /// exact coordinates.
        /// </summary>
        internal static CollisionSurface EdgeSkirt(Vector3[] points, int[] triangles)
        {
            var edges = new HashSet<Tuple<Vector3, Vector3>>();
            for (int i = 0; i < triangles.Length; i += 3)
                for (int k = 0; k < 3; k++)
                    edges.Add(Tuple.Create(points[triangles[i + k]], points[triangles[i + (k + 1) % 3]]));
            var skirt = new CollisionSurface();
            foreach (Tuple<Vector3, Vector3> edge in edges)
                if (!edges.Contains(Tuple.Create(edge.Item2, edge.Item1)))
                    skirt.Quad(edge.Item1, edge.Item2, edge.Item2 - Vector3.up * EdgeDepth, edge.Item1 - Vector3.up * EdgeDepth);
            return skirt;
        }

        /// <summary>
        /// Clips against a single plane. It keeps vertices where dot(v − point, outward) ≤ −inset,
        /// so the plane is pulled inward by inset, and adds a vertex at each crossing. Example:
        /// outward (1,0,0), point at the origin and inset 0.5: x = −1 is kept, x = 1 is cut, and a
        /// new vertex appears at x = −0.5.
        /// </summary>
        internal static List<Vector3> Clip(IList<Vector3> polygon, Vector3 point, Vector3 outward, double inset)
        {
            var output = new List<Vector3>();
            if (polygon.Count == 0) return output;
            Vector3 previous = polygon[polygon.Count - 1];
            double previousD = Vector3d.Dot((Vector3d)previous - point, (Vector3d)outward) + inset;
            foreach (Vector3 current in polygon)
            {
                double currentD = Vector3d.Dot((Vector3d)current - point, (Vector3d)outward) + inset;
                if ((previousD <= 0) != (currentD <= 0))
                    output.Add((Vector3d)previous + ((Vector3d)current - previous) * (previousD / (previousD - currentD)));
                if (currentD <= 0) output.Add(current);
                previous = current;
                previousD = currentD;
            }
            return output;
        }

        /// <summary>
        /// A fan from p[0], which gives the right area only for convex polygons; with fewer than
        /// three points it adds nothing.
        /// </summary>
        internal void Polygon(IList<Vector3> p) { for (int i = 1; i + 1 < p.Count; i++) Triangle(p[0], p[i], p[i + 1]); }
        /// <summary>
        /// Returns false for any NaN or infinite vertex, for any triangle whose normal has no
        /// positive part along up, or when there are no triangles at all.
        /// </summary>
        internal bool FacesUp(Vector3d up)
        {
            foreach (Vector3 v in Vertices) if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
            for (int i = 0; i < Triangles.Count; i += 3)
                if (Vector3d.Dot(Vector3d.Cross((Vector3d)Vertices[Triangles[i + 1]] - Vertices[Triangles[i]], (Vector3d)Vertices[Triangles[i + 2]] - Vertices[Triangles[i]]), up) <= 0) return false;
            return Triangles.Count > 0;
        }

        /// <summary>Samples the actual clipped road surface rather than fabricating a rectangle from
        /// centreline and connector width.</summary>
        internal static bool Section(IEnumerable<Tuple<Vector3[], int[]>> parts, Connector connector, float inset,
            out Vector3 left, out Vector3 right, int side = 0, bool full = true)
        {
            // The outputs are written even when no section is found, so only the return value
            // tells whether they mean anything.
            RoadSection profile;
            bool found = PreciseSection(parts, connector, inset, out profile, side, full);
            left = profile.Left;
            right = profile.Right;
            return found;
        }

        internal static bool PreciseSection(IEnumerable<Tuple<Vector3[], int[]>> parts, Connector connector, double inset,
            out RoadSection section, int side = 0, bool full = true)
        {
            // Across the road, lateral is cross(Up, direction); negative values are the Left side
            // and positive values the Right side.
            Vector3 normal = connector.Direction.normalized, lateral = Vector3.Cross(connector.Up, normal).normalized;
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            section = new RoadSection();
            var samples = new List<RoadCrossPoint>();
            foreach (Tuple<Vector3[], int[]> part in parts)
                for (int t = 0; t < part.Item2.Length; t += 3)
                {
                    // Signed distance from the cutting plane, moved by inset. Triangles lying
                    // wholly on one side are skipped.
                    double distanceA = Vector3d.Dot((Vector3d)part.Item1[part.Item2[t]] - connector.Position, normal) + inset;
                    double distanceB = Vector3d.Dot((Vector3d)part.Item1[part.Item2[t + 1]] - connector.Position, normal) + inset;
                    double distanceC = Vector3d.Dot((Vector3d)part.Item1[part.Item2[t + 2]] - connector.Position, normal) + inset;
                    if (Math.Min(distanceA, Math.Min(distanceB, distanceC)) > 0 || Math.Max(distanceA, Math.Max(distanceB, distanceC)) < 0) continue;
                    Vector3d planeNormal = Vector3d.Cross((Vector3d)part.Item1[part.Item2[t + 1]] - part.Item1[part.Item2[t]],
                        (Vector3d)part.Item1[part.Item2[t + 2]] - part.Item1[part.Item2[t]]);
                    double sin = Vector3d.Dot(planeNormal, (Vector3d)connector.Up);
                    // Skips degenerate triangles and any face whose normal makes an angle of about
                    // 84° or more with Up, such as walls and skirts.
                    if (planeNormal.sqrMagnitude < 1e-18 || Math.Abs(sin) < planeNormal.magnitude * 0.1) continue;
                    // Runs along the connector direction but is lifted along Up until it lies in
                    // the triangle's plane. Its dot product with planeNormal cancels to zero, so
                    // it climbs with the slope of the surface.
                    Vector3d surfaceTangent = (Vector3d)normal - (Vector3d)connector.Up * (Vector3d.Dot(planeNormal, (Vector3d)normal) / sin);
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 a = part.Item1[part.Item2[t + i]], b = part.Item1[part.Item2[t + (i + 1) % 3]];
                        double da = Vector3d.Dot((Vector3d)a - connector.Position, normal) + inset;
                        double db = Vector3d.Dot((Vector3d)b - connector.Position, normal) + inset;
                        // Uses only edges that reach strictly into the negative side and cross the
                        // plane; edges parallel to the plane are ignored.
                        if (da * db > 0 || Math.Abs(da - db) < 1e-10 || Math.Min(da, db) > -1e-9) continue;
                        Vector3d point = (Vector3d)a + ((Vector3d)b - a) * (da / (da - db));
                        double across = Vector3d.Dot(point - connector.Position, (Vector3d)lateral);
                        // Skips points too far above or below the connector, using a limit of
                        // max(0.5, 0.2·inset + 0.1). Example: inset 2 gives 0.5, and inset 5 gives
                        // 1.1.
                        if (Math.Abs(Vector3d.Dot(point - connector.Position, connector.Up.normalized)) > Math.Max(0.5, inset * 0.2 + 0.1)) continue;
                        // Limits how far across a point may lie, to HalfWidth + 2.05 + 0.25·inset.
                        // A nonzero side keeps only the negative half or only the positive half.
                        if (Math.Abs(across) > connector.HalfWidth + 2.05 + inset * 0.25
                            || (side < 0 && across >= 0) || (side > 0 && across <= 0)) continue;
                        Vector3d tangent = ((Vector3d)b - a).normalized;
                        // The edge direction is flipped where needed so that it points along the
                        // connector direction.
                        if (Vector3d.Dot(tangent, normal) < 0) tangent = -tangent;
                        if (across < minimum) { minimum = across; section.Left = point; section.LeftTangent = tangent; }
                        if (across > maximum) { maximum = across; section.Right = point; section.RightTangent = tangent; }
                        samples.Add(new RoadCrossPoint { U = across, Point = point, Tangent = surfaceTangent });
                    }
                }
            // Needs the found span to be wider than 95% of the full width when full is set, or
            // wider than 0.05 otherwise. With no samples the span is negative infinity, so the
            // check fails.
            if (!(maximum - minimum > (full ? connector.HalfWidth * 1.9 : 0.05))) return false;
            samples.Sort(delegate (RoadCrossPoint a, RoadCrossPoint b) { return a.U.CompareTo(b.U); });
            section.Profile = new List<RoadCrossPoint>();
            foreach (RoadCrossPoint sample in samples)
            {
                RoadCrossPoint p = sample;
                // Scales U into the range 0 to 1. Example: with a minimum of −3 and a maximum of
                // 3, across 0 becomes 0.5.
                p.U = (p.U - minimum) / (maximum - minimum);
                int last = section.Profile.Count - 1;
                // Samples with the same U are merged: coincident points average their tangents,
                // and otherwise the point higher along Up wins, which keeps the top surface.
                if (last >= 0 && Math.Abs(section.Profile[last].U - p.U) < 1e-7)
                {
                    RoadCrossPoint old = section.Profile[last];
                    if ((old.Point - p.Point).magnitude < 1e-5)
                    {
                        old.Tangent = (old.Tangent + p.Tangent) * 0.5;
                        section.Profile[last] = old;
                    }
                    else if (Vector3d.Dot(p.Point - old.Point, (Vector3d)connector.Up) > 0) section.Profile[last] = p;
                }
                else section.Profile.Add(p);
            }
            // Removes inner points whose position and tangent both lie on the straight blend of
            // their neighbours. Walking backwards means each test sees the neighbours left after
            // any removal.
            for (int i = section.Profile.Count - 2; i > 0; i--)
            {
                var previous = section.Profile[i - 1];
                var current = section.Profile[i];
                var next = section.Profile[i + 1];
                double weight = (current.U - previous.U) / (next.U - previous.U);
                if ((current.Point - previous.Point * (1 - weight) - next.Point * weight).magnitude < 1e-5
                    && (current.Tangent - previous.Tangent * (1 - weight) - next.Tangent * weight).magnitude < 1e-5)
                    section.Profile.RemoveAt(i);
            }
            return true;
        }

        /// <summary>
        /// Cubic Hermite curve: a at u = 0 and b at u = 1, with derivatives da and db at those
        /// ends.
        /// </summary>
        internal static Vector3d Hermite(Vector3d a, Vector3d b, Vector3d da, Vector3d db, double u)
        {
            double u2 = u * u, u3 = u2 * u;
            return a * (2 * u3 - 3 * u2 + 1) + da * (u3 - 2 * u2 + u)
                + b * (-2 * u3 + 3 * u2) + db * (u3 - u2);
        }

        /// <summary>
        /// Quintic Hermite curve with the same ends and first derivatives as Hermite, but with zero
        /// second derivatives at both ends.
        /// </summary>
        internal static Vector3d Quintic(Vector3d a, Vector3d b, Vector3d da, Vector3d db, double u)
        {
            double u2 = u * u, u3 = u2 * u, u4 = u3 * u, u5 = u4 * u;
            return a * (1 - 10 * u3 + 15 * u4 - 6 * u5) + b * (10 * u3 - 15 * u4 + 6 * u5)
                + da * (u - 6 * u3 + 8 * u4 - 3 * u5) + db * (-4 * u3 + 7 * u4 - 3 * u5);
        }

        internal void SmoothJoin(Vector3d leftA, Vector3d rightA, Vector3d leftB, Vector3d rightB,
            Vector3d leftTangentA, Vector3d rightTangentA, Vector3d leftTangentB, Vector3d rightTangentB)
        {
            // Tangents are normalised and then scaled by the distance between the midpoints. steps
            // is ceil(distance / 0.25), kept within 12 to 192: a distance of 10 gives 40 steps, 1
            // gives 12 and 100 gives 192.
            double distance = ((leftB + rightB - leftA - rightA) * .5).magnitude;
            int steps = Math.Max(12, Math.Min(192, (int)Math.Ceiling(distance / .25)));
            var previousLeft = leftA;
            var previousRight = rightA;
            for (int i = 1; i <= steps; i++)
            {
                double u = (double)i / steps;
                var left = Quintic(leftA, leftB, leftTangentA.normalized * distance, leftTangentB.normalized * distance, u);
                var right = Quintic(rightA, rightB, rightTangentA.normalized * distance, rightTangentB.normalized * distance, u);
                // Adds one strip of the ribbon between the last pair of edge points and the
                // current pair.
                Quad(previousLeft, previousRight, right, left);
                previousLeft = left; previousRight = right;
            }
        }

        internal void SmoothJoin(RoadSection a, RoadSection b)
        {
            // The cuts are 0, 1 and every profile U from both sections, so the shape of each
            // profile is kept across the join.
            var cuts = new List<double> { 0, 1 };
            if (a.Profile != null) foreach (RoadCrossPoint p in a.Profile) cuts.Add(p.U);
            if (b.Profile != null) foreach (RoadCrossPoint p in b.Profile) cuts.Add(p.U);
            // When either profile has inner points, it adds evenly spaced cuts about every 2 units
            // across the wider section. Example: a width of 7 gives extra = 4, which adds cuts at
            // 0.25, 0.5 and 0.75.
            if ((a.Profile != null && a.Profile.Count > 2) || (b.Profile != null && b.Profile.Count > 2))
            {
                int extra = Math.Max(1, (int)Math.Ceiling(Math.Max((a.Right - a.Left).magnitude,
                    (b.Right - b.Left).magnitude) / 2));
                for (int i = 1; i < extra; i++) cuts.Add((double)i / extra);
            }
            cuts.Sort();
            // Cuts closer together than 1e-7 are merged after sorting.
            for (int i = cuts.Count - 1; i > 0; i--) if (cuts[i] - cuts[i - 1] < 1e-7) cuts.RemoveAt(i);
            double distance = ((b.Left + b.Right - a.Left - a.Right) * .5).magnitude;
            int steps = Math.Max(12, Math.Min(192, (int)Math.Ceiling(distance / .25)));
            var pa = new RoadCrossPoint[cuts.Count]; var pb = new RoadCrossPoint[cuts.Count];
            var before = new Vector3d[cuts.Count]; var after = new Vector3d[cuts.Count];
            for (int i = 0; i < cuts.Count; i++)
            {
                // At reads both sections at each cut, so a cut missing from one profile is
                // interpolated there.
                pa[i] = a.At(cuts[i]); pb[i] = b.At(cuts[i]); before[i] = pa[i].Point;
            }
            for (int step = 1; step <= steps; step++)
            {
                double u = (double)step / steps;
                for (int i = 0; i < cuts.Count; i++)
                    after[i] = Quintic(pa[i].Point, pb[i].Point, pa[i].Tangent.normalized * distance,
                        pb[i].Tangent.normalized * distance, u);
                // Adds one quad per pair of neighbouring cuts; swapping the arrays lets the row
                // just built become the start of the next row without copying.
                for (int i = 1; i < cuts.Count; i++) Quad(before[i - 1], before[i], after[i], after[i - 1]);
                var swap = before; before = after; after = swap;
            }
        }

        /// <summary>
        /// Both edges share one pair of tangents, scaled by distance but not normalised here. With
        /// end below 1 the strip stops part-way along the curve: end 0.5 with 24 steps samples u
        /// only up to 0.5.
        /// </summary>
        internal void Transition(Vector3d leftA, Vector3d rightA, Vector3d leftB, Vector3d rightB,
            Vector3d tangentA, Vector3d tangentB, int steps = 24, double end = 1)
        {
            double distance = ((leftB + rightB - leftA - rightA) * .5).magnitude;
            Vector3d previousLeft = leftA, previousRight = rightA;
            for (int i = 1; i <= steps; i++)
            {
                double u = (double)i / steps * end;
                Vector3d left = Hermite(leftA, leftB, tangentA * distance, tangentB * distance, u);
                Vector3d right = Hermite(rightA, rightB, tangentA * distance, tangentB * distance, u);
                // The points are rounded to single precision, so this goes through the Vector3
                // overloads of Quad and Triangle.
                Quad((Vector3)previousLeft, (Vector3)previousRight, (Vector3)right, (Vector3)left);
                previousLeft = left; previousRight = right;
            }
        }
    }
}

/*
 * Subdivides a terrain patch mesh near road earthworks and lowers its vertices to the earthwork
 * height, so cuttings appear in the ground. Run maps patch vertices into planet space and queries
 * the EarthworkField for roads near the patch bounds. It then splits each triangle into four,
 * recursively, while a nearby road needs finer edges, and re-walks the leaves to halve any
 * triangle whose edge a neighbour split, which leaves no T-junctions. Each vertex is then set to
 * the field height, mapped back into patch coordinates, and given rebuilt normals and tangents.
 * Build refines to pavement edge length, while Initial stops at the flat earthwork length and
 * reports whether more detail is needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class CuttingRefinement
    {
        /// <summary>
        /// Caps the per-vertex clearance that Run passes to field.Height.
        /// </summary>
        internal const double EdgeLength = 4d;
        internal const double FlatEarthworkEdgeLength = 8d;
        internal const double PavementEdgeLength = 0.5d;
        /// <summary>
        /// Holds the patch-local mesh arrays plus the frame (Origin and axes X, Y, Z) that maps
        /// local coordinates into planet space. Empty Normals, Tangents, Colours or UV channel
        /// arrays are replaced with defaults, but UV must hold four channels.
        /// </summary>
        internal sealed class Input
        {
            internal Vector3[] Vertices, Normals;
            internal Vector4[] Tangents;
            internal Color[] Colours;
            internal Vector2[][] UV;
            internal int[] Triangles;
            internal Vector3d Origin, X, Y, Z;
            internal double Radius;
        }

        /// <summary>
        /// When any nearby road is Concrete, Triangles is also partitioned into NaturalTriangles
        /// and ConcreteTriangles. Otherwise NaturalTriangles is the same array as Triangles and
        /// ConcreteTriangles is empty. Lowered counts vertices dropped by more than 0.001.
        /// </summary>
        internal sealed class Output
        {
            internal Vector3[] Vertices, Normals;
            internal Vector4[] Tangents;
            internal Color[] Colours;
            internal Vector2[][] UV;
            internal int[] Triangles;
            internal int[] NaturalTriangles;
            internal int[] ConcreteTriangles;
            internal int Lowered;
        }

        internal static Output Build(Input input, EarthworkField field,
            CancellationToken cancel = default(CancellationToken),
            Action<string> progress = null)
        {
            return new CuttingRefinement(input, field, cancel, PavementEdgeLength, progress).Run();
        }
        internal sealed class Prepared
        {
            internal Output Mesh;
            internal bool Final;
        }
        /// <summary>
        /// Final is true when the mesh is null or no leaf was kept only because of the 8-unit
        /// minimum. When Final is false, a Build pass at pavement length would subdivide further.
        /// </summary>
        internal static Prepared Initial(Input input, EarthworkField field,
            CancellationToken cancel = default(CancellationToken), Action<string> progress = null)
        {
            var refinement = new CuttingRefinement(input, field, cancel, FlatEarthworkEdgeLength, progress);
            var mesh = refinement.Run();
            return new Prepared { Mesh = mesh, Final = mesh == null || !refinement.needsDetail };
        }

        /// <summary>
        /// Point is the planet-space position and Direction its unit vector. Surface is that
        /// direction at input.Radius, so road proximity tests ignore terrain height. Height is the
        /// distance from the planet centre.
        /// </summary>
        private struct Vertex
        {
            internal Vector3d Point, Direction, Surface;
            internal double Height;
            internal Vector3 Normal;
            internal Vector4 Tangent;
            internal Color Colour;
            internal Vector2 U0, U1, U2, U3;
        }

        private struct Triangle
        {
            internal int A, B, C;
            internal Triangle(int a, int b, int c) { A = a; B = b; C = c; }
        }

        /// <summary>
        /// Per-road values are computed once here. Minimum is the lowest end height minus width
        /// times the sine of the steeper bank, a lower bound on the deck. Grade is rise over run
        /// with the run floored at 0.01, so ends at heights 100 and 110 that are 200 apart give
        /// 0.05. Cross is the steeper bank tangent scaled by sqrt(1 + grade²).
        /// </summary>
        private sealed class Candidate
        {
            internal EarthSegment Road;
            internal Vector3d Axis;
            internal double LengthSquared, Width, Minimum, Grade, Cross;
            internal Candidate(EarthSegment road)
            {
                Road = road;
                Axis = road.B - road.A;
                LengthSquared = Axis.sqrMagnitude;
                Width = Math.Max(road.Width, road.EndWidth);
                Minimum = Math.Min(road.HeightA, road.HeightB) - Width * Math.Max(Math.Abs(Math.Sin(road.BankA)),
                    Math.Abs(Math.Sin(road.BankB)));
                Grade = Math.Abs(road.HeightB - road.HeightA) / Math.Max(0.01, Axis.magnitude);
                Cross = Math.Max(Math.Abs(Math.Tan(road.BankA)), Math.Abs(Math.Tan(road.BankB))) *
                    Math.Sqrt(1d + Grade * Grade);
            }
        }

        private readonly Input input;
        private readonly EarthworkField field;
        private readonly CancellationToken cancel;
        private readonly List<Vertex> vertices = new List<Vertex>();
        private readonly List<Triangle> leaves = new List<Triangle>();
        private readonly List<int> indices = new List<int>();
        /// <summary>
        /// Maps an undirected edge key to the vertex inserted at that edge's midpoint. Triangles
        /// sharing an edge therefore reuse one midpoint, and Conform uses these entries to find
        /// split edges.
        /// </summary>
        private readonly Dictionary<ulong, int> midpoints = new Dictionary<ulong, int>(TerrainEdgeComparer.Instance);
        private readonly List<EarthSegment> nearby = new List<EarthSegment>();
        /// <summary>
        /// Each road in nearby gets one Candidate, built in Run. RootCandidates returns only roads
        /// found here.
        /// </summary>
        private readonly Dictionary<EarthSegment, Candidate> candidateIndex = new Dictionary<EarthSegment, Candidate>();
        /// <summary>
        /// Counts Split and Conform calls so cancellation is checked on every 256th call rather
        /// than every call.
        /// </summary>
        private int visited;
        private readonly double minimumEdge;
        private readonly Action<string> progress;
        /// <summary>
        /// Set when a leaf was kept only because it fits under minimumEdge while exceeding the edge
        /// length its roads call for.
        /// </summary>
        private bool needsDetail;
        private CuttingRefinement(Input input, EarthworkField field, CancellationToken cancel,
            double minimumEdge = PavementEdgeLength, Action<string> progress = null)
        {
            this.input = input;
            this.field = field;
            this.cancel = cancel;
            this.minimumEdge = minimumEdge;
            this.progress = progress;
        }
        private static ulong Edge(int a, int b)
        {
            // The smaller index goes in the high 32 bits, so (a,b) and (b,a) give the same key;
            // Edge(7,3) is (3<<32)|7.
            return ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        }
        private static Vector3d Min(Vector3d a, Vector3d b)
        {
            return new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }
        private static Vector3d Max(Vector3d a, Vector3d b)
        {
            return new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }
        private static Vector2 UV(Vector2[] source, int i)
        {
            // An empty UV channel yields a zero coordinate for every vertex.
            return source.Length == 0 ? default(Vector2) : source[i];
        }
        /// <summary>
        /// Builds a cube around the triangle's sea-level centroid, sized by its farthest corner,
        /// and queries the field with it. Only roads already indexed as candidates are kept.
        /// </summary>
        private Candidate[] RootCandidates(int a, int b, int c)
        {
            var pa = vertices[a].Surface;
            var pb = vertices[b].Surface;
            var pc = vertices[c].Surface;
            var center = (pa + pb + pc) / 3d;
            double radius = Math.Max((pa - center).magnitude,
                Math.Max((pb - center).magnitude, (pc - center).magnitude));
            var half = Vector3d.one * radius;
            var found = new List<Candidate>();
            foreach (var road in field.Query(new EarthworkRegion { Min = center - half, Max = center + half },
                1006d))
            {
                Candidate candidate;
                if (candidateIndex.TryGetValue(road, out candidate)) found.Add(candidate);
            }
            return found.ToArray();
        }
        /// <summary>
        /// Narrows the parent's list. A road is dropped when its lowest deck point is not below the
        /// triangle's highest vertex, since there is nothing to cut. It is also dropped when the
        /// nearest point on its segment lies farther from the centroid than the pad plus the
        /// triangle radius.
        /// </summary>
        private Candidate[] Candidates(int a, int b, int c, Candidate[] candidates)
        {
            var pa = vertices[a].Surface;
            var pb = vertices[b].Surface;
            var pc = vertices[c].Surface;
            var center = (pa + pb + pc) / 3d;
            double radius = Math.Max((pa - center).magnitude,
                Math.Max((pb - center).magnitude, (pc - center).magnitude));
            double maxHeight = Math.Max(vertices[a].Height,
                Math.Max(vertices[b].Height, vertices[c].Height));
            List<Candidate> result = null;
            foreach (var candidate in candidates)
            {
                var road = candidate.Road;
                double separation = maxHeight - candidate.Minimum;
                if (separation <= 0d) continue;
                var axis = candidate.Axis;
                // Clamping t to 0..1 measures distance to the nearest point on the finite segment.
                // The length is floored at 0.01, so zero-length roads avoid division by zero.
                double t = Math.Max(0d, Math.Min(1d, Vector3d.Dot(center - road.A,
                    axis) / Math.Max(0.01, candidate.LengthSquared)));
                // The pad grows with height separation, capped at 500. A road 10 wide with
                // separation 20 gives a pad of 10 + 40 + 4 + 2 = 56.
                double pad = candidate.Width + EarthProfile.CutSpread * Math.Min(EarthProfile.MaximumCut, separation) + EdgeLength + 2d;
                if ((center - road.A - axis * t).sqrMagnitude > (pad + radius) * (pad + radius))
                    continue;
                if (result == null) result = new List<Candidate>();
                result.Add(candidate);
            }
            return result == null ? Array.Empty<Candidate>() : result.ToArray();
        }
        private int Mid(int a, int b)
        {
            ulong key = Edge(a, b);
            int existing;
            if (midpoints.TryGetValue(key, out existing)) return existing;
            var va = vertices[a];
            var vb = vertices[b];
            int result = vertices.Count;
            // Passing 2,000,000 vertices throws, which aborts the whole Run.
            if (result >= 2000000)
                throw new InvalidOperationException("Local cutting exceeded the terrain mesh vertex budget.");
            // The new point is the chord midpoint in planet space, not pushed onto the sphere;
            // only Surface is projected to the radius. The other attributes are averaged linearly.
            var point = (va.Point + vb.Point) * 0.5d;
            var direction = point.normalized;
            vertices.Add(new Vertex {
                Point = point, Direction = direction, Surface = direction * input.Radius,
                Height = point.magnitude, Normal = (va.Normal + vb.Normal) * 0.5f,
                Tangent = (va.Tangent + vb.Tangent) * 0.5f,
                Colour = (va.Colour + vb.Colour) * 0.5f, U0 = (va.U0 + vb.U0) * 0.5f,
                U1 = (va.U1 + vb.U1) * 0.5f, U2 = (va.U2 + vb.U2) * 0.5f, U3 = (va.U3 + vb.U3) * 0.5f
            });
            midpoints.Add(key, result);
            return result;
        }
        private void Split(int a, int b, int c, int depth, Candidate[] candidates)
        {
            // Pre-increment with a 255 mask runs the cancellation check once per 256 visits.
            if ((++visited & 255) == 0) cancel.ThrowIfCancellationRequested();
            var pa = vertices[a].Point;
            var pb = vertices[b].Point;
            var pc = vertices[c].Point;
            double longest = Math.Max((pa - pb).sqrMagnitude,
                Math.Max((pb - pc).sqrMagnitude, (pc - pa).sqrMagnitude));
            // Edges of 0.5 or less (squared 0.25) or depth 22 always end the recursion, with or
            // without roads.
            if (longest <= PavementEdgeLength * PavementEdgeLength || depth >= 22)
                leaves.Add(new Triangle(a, b, c));
            else
            {
                candidates = Candidates(a, b, c, candidates);
                if (candidates.Length == 0)
                    leaves.Add(new Triangle(a, b, c));
                else
                {
                    // The centroid direction at sea level is used for the tighter per-road
                    // distance test below.
                    var center = (vertices[a].Direction + vertices[b].Direction +
                        vertices[c].Direction).normalized * input.Radius;
                    // The longest edge widens the pad, so a large triangle whose corner reaches
                    // the road still counts as near it.
                    double chordTolerance = Math.Sqrt(longest);
                    double allowedEdge = FlatEarthworkEdgeLength;
                    foreach (var candidate in candidates)
                    {
                        var road = candidate.Road;
                        var axis = candidate.Axis;
                        double t = Math.Max(0d, Math.Min(1d, Vector3d.Dot(center - road.A,
                            axis) / Math.Max(0.01, candidate.LengthSquared)));
                        double pad = candidate.Width + 1d + chordTolerance;
                        if ((center - road.A - axis * t).sqrMagnitude >= pad * pad) continue;
                        double grade = candidate.Grade;
                        double cross = candidate.Cross;
                        double surfaceTolerance = 0.1;
                        // The edge limit is the 0.1 surface tolerance divided by combined grade
                        // and cross slope, clamped to 0.5..8. Grade 0.05 with no bank gives 2, and
                        // a flat, unbanked road gives 8.
                        double edge = Math.Max(PavementEdgeLength,
                            Math.Min(FlatEarthworkEdgeLength, surfaceTolerance / Math.Max(1e-6, grade + cross)));
                        allowedEdge = Math.Min(allowedEdge, edge);
                    }
                    // With Initial, minimumEdge is 8, so any edge of 8 or less is kept. With Build
                    // it is 0.5, so allowedEdge decides.
                    if (longest <= Math.Max(minimumEdge, allowedEdge) * Math.Max(minimumEdge, allowedEdge))
                    {
                        if (longest > allowedEdge * allowedEdge) needsDetail = true;
                        leaves.Add(new Triangle(a, b, c));
                    }
                    else
                    {
                        // The four children share midpoints through Mid and keep the a, b, c
                        // winding of the parent.
                        int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                        Split(a, ab, ca, depth + 1, candidates);
                        Split(ab, b, bc, depth + 1, candidates);
                        Split(ca, bc, c, depth + 1, candidates);
                        Split(ab, bc, ca, depth + 1, candidates);
                    }
                }
            }
        }
        /// <summary>
        /// If a leaf edge received a midpoint from a neighbour's split, the leaf is halved from
        /// that midpoint to the opposite corner and each half is rechecked. This keeps the winding
        /// and stops cracks where a refined triangle meets a coarser one.
        /// </summary>
        private void Conform(int a, int b, int c)
        {
            if ((++visited & 255) == 0) cancel.ThrowIfCancellationRequested();
            int middle;
            if (midpoints.TryGetValue(Edge(a, b), out middle)) { Conform(a, middle, c); Conform(middle, b, c); return; }
            if (midpoints.TryGetValue(Edge(b, c), out middle)) { Conform(b, middle, a); Conform(middle, c, a); return; }
            if (midpoints.TryGetValue(Edge(c, a), out middle)) { Conform(c, middle, b); Conform(middle, a, b); return; }
            indices.Add(a); indices.Add(b); indices.Add(c);
        }
        private Output Run()
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Invoke("copying vertices");
            var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            // Starting at the extreme values lets the first vertex set both bounds.
            var max = -min;
            for (int i = 0; i < input.Vertices.Length; i++)
            {
                var v = input.Vertices[i];
                var p = input.Origin + input.X * v.x + input.Y * v.y + input.Z * v.z;
                var surface = p.normalized * input.Radius;
                min = Min(min, surface); max = Max(max, surface);
                vertices.Add(new Vertex { Point = p, Direction = p.normalized, Surface = surface, Height = p.magnitude,
                    Normal = input.Normals.Length == 0 ? (Vector3)p.normalized : input.Normals[i],
                    Tangent = input.Tangents.Length == 0 ? new Vector4(1f, 0f, 0f, 1f) : input.Tangents[i],
                    Colour = input.Colours.Length == 0 ? Color.white : input.Colours[i],
                    U0 = UV(input.UV[0], i), U1 = UV(input.UV[1], i), U2 = UV(input.UV[2], i), U3 = UV(input.UV[3], i) });
            }
            progress?.Invoke("finding roads");
            foreach (var road in field.Query(new EarthworkRegion { Min = min, Max = max }, 1006d))
            {
                // A per-axis box test on the segment endpoints, padded by road width plus a fixed
                // margin, drops field results that lie clear of the patch bounds.
                double pad = Math.Max(road.Width, road.EndWidth) + EarthProfile.MaximumInfluence + EdgeLength;
                if (Math.Min(road.A.x, road.B.x) - pad > max.x || Math.Max(road.A.x, road.B.x) + pad < min.x ||
                    Math.Min(road.A.y, road.B.y) - pad > max.y || Math.Max(road.A.y, road.B.y) + pad < min.y ||
                    Math.Min(road.A.z, road.B.z) - pad > max.z || Math.Max(road.A.z, road.B.z) + pad < min.z)
                    continue;
                nearby.Add(road);
            }
            // With no nearby road, the result is null, as it is when nothing gets lowered.
            if (nearby.Count == 0) return null;
            foreach (var road in nearby) candidateIndex.Add(road, new Candidate(road));
            progress?.Invoke("subdividing (" + nearby.Count + " road sections)");
            for (int i = 0; i < input.Triangles.Length; i += 3)
            {
                cancel.ThrowIfCancellationRequested();
                var a = input.Triangles[i]; var b = input.Triangles[i + 1]; var c = input.Triangles[i + 2];
                Split(a, b, c, 0, RootCandidates(a, b, c));
            }
            progress?.Invoke("joining triangle edges (" + vertices.Count + " vertices)");
            foreach (var leaf in leaves) Conform(leaf.A, leaf.B, leaf.C);
            int count = vertices.Count;
            var result = new Output {
                Vertices = new Vector3[count], Normals = new Vector3[count], Tangents = new Vector4[count],
                Colours = new Color[count], UV = new[] { new Vector2[count], new Vector2[count], new Vector2[count], new Vector2[count] },
                Triangles = indices.ToArray()
            };
            // Each vertex's clearance is the longest edge of any triangle using it, capped at
            // EdgeLength (4), and is passed to field.Height.
            var lowered = new bool[count]; var onConcrete = new bool[count]; var clearance = new double[count];
            progress?.Invoke("measuring triangle clearance (" + (indices.Count / 3) + " triangles)");
            for (int i = 0; i < indices.Count; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                double gap = Math.Max((vertices[a].Point - vertices[b].Point).magnitude,
                    Math.Max((vertices[b].Point - vertices[c].Point).magnitude, (vertices[c].Point - vertices[a].Point).magnitude));
                gap = Math.Min(EdgeLength, gap);
                clearance[a] = Math.Max(clearance[a], gap); clearance[b] = Math.Max(clearance[b], gap); clearance[c] = Math.Max(clearance[c], gap);
            }
            // Dotting with these cross products and dividing by the determinant X·(Y×Z) inverts
            // the basis (Cramer's rule). This maps planet-space points back to patch coordinates
            // even when the axes are not orthonormal.
            var right = Vector3d.Cross(input.Y, input.Z);
            var up = Vector3d.Cross(input.Z, input.X);
            var forward = Vector3d.Cross(input.X, input.Y);
            double determinant = Vector3d.Dot(input.X, right);
            progress?.Invoke("lowering terrain (" + count + " vertices)");
            for (int i = 0; i < count; i++)
            {
                if ((i & 255) == 0) cancel.ThrowIfCancellationRequested();
                var vertex = vertices[i];
                double original = vertex.Height; var direction = vertex.Point / original;
                // Taking the minimum with the original height means the field can only lower
                // terrain, never raise it.
                double height = Math.Min(original,
                    field.Height(direction * input.Radius, original, out onConcrete[i], clearance[i]));
                lowered[i] = original - height > 0.001;
                if (lowered[i]) result.Lowered++;
                var surface = direction * height - input.Origin;
                result.Vertices[i] = new Vector3((float)(Vector3d.Dot(surface, right) / determinant),
                    (float)(Vector3d.Dot(surface, up) / determinant),
                    (float)(Vector3d.Dot(surface, forward) / determinant));
                result.Normals[i] = vertex.Normal; result.Tangents[i] = vertex.Tangent; result.Colours[i] = vertex.Colour;
                result.UV[0][i] = vertex.U0; result.UV[1][i] = vertex.U1; result.UV[2][i] = vertex.U2; result.UV[3][i] = vertex.U3;
            }
            if (result.Lowered == 0) return null;
            progress?.Invoke("building normals (" + (indices.Count / 3) + " triangles)");
            var normals = new Vector3d[count];
            var edited = new bool[count];
            bool splitConcrete = false;
            foreach (var road in nearby) if (road.Concrete) { splitConcrete = true; break; }
            var natural = splitConcrete ? new List<int>() : null;
            var concrete = splitConcrete ? new List<int>() : null;
            for (int i = 0; i < indices.Count; i += 3)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                // Face normals stay unnormalised, so larger triangles weigh more in each vertex's
                // averaged normal.
                var normal = Vector3d.Cross((Vector3d)result.Vertices[b] - result.Vertices[a],
                    (Vector3d)result.Vertices[c] - result.Vertices[a]);
                normals[a] += normal; normals[b] += normal; normals[c] += normal;
                if (lowered[a] || lowered[b] || lowered[c]) edited[a] = edited[b] = edited[c] = true;
                bool concreteFace = false;
                // For triangles touching a concrete vertex, the field is sampled at the centroid,
                // and its flag sends the triangle to the concrete list. All other triangles go to
                // the natural list.
                if (onConcrete[a] || onConcrete[b] || onConcrete[c])
                {
                    var centroid = (vertices[a].Point + vertices[b].Point + vertices[c].Point) / 3d;
                    field.Height(centroid.normalized * input.Radius, centroid.magnitude,
                        out concreteFace, Math.Max(clearance[a], Math.Max(clearance[b], clearance[c])));
                }
                if (splitConcrete) (concreteFace ? concrete : natural).AddRange(new[] { a, b, c });
            }
            // Normals are recomputed only for vertices of triangles that touch a lowered vertex.
            // Every tangent is re-orthogonalised against the final normal, keeping its w
            // handedness.
            for (int i = 0; i < count; i++)
            {
                if (edited[i]) result.Normals[i] = (Vector3)normals[i].normalized;
                var normal = (Vector3d)result.Normals[i];
                var tangent = (Vector3d)new Vector3(result.Tangents[i].x, result.Tangents[i].y, result.Tangents[i].z);
                tangent = (tangent - normal * Vector3d.Dot(normal, tangent)).normalized;
                result.Tangents[i] = new Vector4((float)tangent.x, (float)tangent.y, (float)tangent.z, result.Tangents[i].w);
            }
            result.NaturalTriangles = splitConcrete ? natural.ToArray() : result.Triangles;
            result.ConcreteTriangles = splitConcrete ? concrete.ToArray() : Array.Empty<int>();
            return result;
        }
    }
}

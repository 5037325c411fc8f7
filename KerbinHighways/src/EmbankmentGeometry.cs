/*
 * Turns joined road segments into solid embankment meshes. Build drops cut-only and very short
 * segments and groups consecutive segments that Connected accepts into runs. For each run it makes
 * one four-point cross-section Ring per joint with Section, and reuses the first ring when the run
 * closes into a loop. Runs are split into chunks of at most SectionsPerChunk sections. Each chunk
 * is yielded lazily as its own EmbankmentGeometry, whose vertices Quad stores relative to that
 * chunk's Origin.
 */
namespace KerbinHighways
{    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    internal sealed class EmbankmentGeometry
    {        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();
        /// <summary>
        /// Holds the index of the first vertex of each section's top quad, one entry per section in
        /// order. Every section writes its top, bottom and two sides as 24 vertices.
        /// </summary>
        internal readonly List<int> TopFaces = new List<int>();
        internal Vector3d Origin;
        internal int SectionCount;
        internal bool Concrete;
        internal const int ChunkVertexLimit = 12000, SectionsPerChunk = 50;
        internal const double BuriedDepth = 250;
        private const double StitchTolerance = 0.02;
        /// <summary>
        /// Subtracting the float-rounded origin from the double origin leaves only the rounding
        /// error, which is added to relative before narrowing to float.
        /// </summary>
        internal static Vector3 LocalVertex(Vector3d origin, Vector3 relative) { return (Vector3)(origin - (Vector3d)(Vector3)origin + relative); }
        /// <summary>
        /// Joints must match within small tolerances, and both ends must be flagged round. A
        /// squared distance of 0.0004 is 0.02 in position, and height, width and bank are each
        /// checked too.
        /// </summary>
        private static bool Connected(EarthSegment a, EarthSegment b) { return a.Concrete == b.Concrete && a.RoundEnd && b.RoundStart && (a.B - b.A).sqrMagnitude <= 0.0004 && Math.Abs(a.HeightB - b.HeightA) <= 0.05 && Math.Abs(a.EndWidth - b.Width) <= StitchTolerance && Math.Abs(a.BankB - b.BankA) < 0.0001; }
        /// <summary>
        /// With segments on both sides, the ring sits halfway between their end and start heights
        /// and widths. An open end uses its single segment's own end.
        /// </summary>
        private static Ring Section(EarthSegment before, EarthSegment after)
        {var centre = before == null ? after.A.normalized * after.HeightA : before.B.normalized * before.HeightB; double width = before == null ? after.Width : before.EndWidth; if (before != null && after != null){ centre = (centre + after.A.normalized * after.HeightA) * .5; width = (width + after.Width) * .5; }
            var surface = centre.normalized; var beforeSide = before == null ? Vector3d.zero : Vector3d.Cross(surface, before.B - before.A).normalized; var afterSide = after == null ? Vector3d.zero : Vector3d.Cross(surface, after.B - after.A).normalized;
            var side = before == null ? afterSide : after == null ? beforeSide : Miter(beforeSide, afterSide); double bank = before == null ? after.BankA : after == null ? before.BankB : (before.BankB + after.BankA) * .5; var last = after ?? before; var upward = (last.B.normalized * last.HeightB - last.A.normalized * last.HeightA).normalized;
            // Bank turns the side vector toward beyond, which is perpendicular to both the climb
            // direction and the side, and a zero bank keeps it flat.
            var beyond = Vector3d.Cross(upward, side).normalized; var slanted = bank == 0 ? side : side * Math.Cos(bank) + beyond * Math.Sin(bank); var buriedCentre = centre - surface * BuriedDepth;
            // Open ends push the base 437.5 outward along the segment, so end caps slope like the
            // sides: 437.5 out for every 250 down.
            if (before == null) buriedCentre -= (after.B - after.A).normalized * 437.5; if (after == null) buriedCentre += (before.B - before.A).normalized * 437.5;
            // Points run top-left, top-right, buried-right, buried-left. With width 4 the top
            // spans 8 and the base spans 883, 250 below the surface.
            return new Ring { Centre = centre, Points = new[] { centre - slanted * width, centre + slanted * width, buriedCentre + side * (width + 437.5), buriedCentre - side * (width + 437.5) } }; }
        internal static IEnumerable<EmbankmentGeometry> Build(EarthSegment[] input, Vector3d origin)
        {
            // Segments with a squared length under .01, that is shorter than 0.1, are skipped
            // along with cut-only ones.
            var source = input.Where(s => !s.CutOnly && (s.B - s.A).sqrMagnitude >= .01).ToArray(); bool firstChunk = true;
            for (int first = 0; first < source.Length;)
            {
                int last = first; while (last + 1 < source.Length && Connected(source[last], source[last + 1])) last++;
                // A run is closed when its last segment also connects back to its first.
                int count = last - first + 1; bool closed = Connected(source[last], source[first]);
                var rings = new Ring[count + 1]; rings[0] = Section(closed ? source[last] : null, source[first]);
                for (int i = 1; i < count; i++) rings[i] = Section(source[first + i - 1], source[first + i]);
                // A closed run ends on the very same ring it starts with, so the loop has no gap
                // at its seam.
                rings[count] = closed ? rings[0] : Section(source[last], null);
                for (int start = 0; start < count; start += SectionsPerChunk)
                {
                    // Only the first chunk overall uses the caller's origin; later chunks are
                    // centred on their first ring, which keeps float vertex offsets small. For
                    // example, 120 sections give chunks of 50, 50 and 20.
                    int end = Math.Min(count, start + SectionsPerChunk); var mesh = new EmbankmentGeometry { Origin = firstChunk ? origin : rings[start].Centre, SectionCount = end - start, Concrete = source[first].Concrete };
                    firstChunk = false; bool wholeLoop = closed && start == 0 && end == count;
                    // End caps are added at every chunk boundary, except for a closed run that
                    // fits whole in one chunk.
                    if (!wholeLoop) mesh.Quad(rings[start], 0, rings[start], 1, rings[start], 2, rings[start], 3);
                    for (int i = start; i < end; i++)
                    {
                        var a = rings[i]; var b = rings[i + 1]; mesh.TopFaces.Add(mesh.Vertices.Count);
                        mesh.Quad(a, 0, b, 0, b, 1, a, 1);
                        mesh.Quad(a, 3, a, 2, b, 2, b, 3);
                        // The left side joins top-left to buried-left, and the next quad does the
                        // right side.
                        mesh.Quad(a, 0, a, 3, b, 3, b, 0);
                        mesh.Quad(a, 1, b, 1, b, 2, a, 2);
                    }
                    if (!wholeLoop) mesh.Quad(rings[end], 0, rings[end], 3, rings[end], 2, rings[end], 1); yield return mesh;
                }
                first = last + 1;
            }
        }
        private void Quad(Ring a, int ai, Ring b, int bi, Ring c, int ci, Ring d, int di)
        {
            // Each quad writes six unshared vertices for triangles a-b-c and a-c-d, so faces never
            // share vertices. Fifty sections plus two caps give 1212 vertices.
            int start = Vertices.Count; foreach (var point in new[] { a.Points[ai], b.Points[bi], c.Points[ci], a.Points[ai], c.Points[ci], d.Points[di] }) Vertices.Add((Vector3)(point - Origin)); for (int i = 0; i < 6; i++) Triangles.Add(start + i); }
        /// <summary>
        /// Dividing the bisector by its cosine to a keeps the top width perpendicular to both
        /// segments; a 90 degree turn gives a length of about 1.41. Turns sharper than 120 degrees,
        /// where the cosine falls to .5 or below, fall back to a.
        /// </summary>
        private static Vector3d Miter(Vector3d a, Vector3d b) { var bisector = (a + b).normalized; var cosine = Vector3d.Dot(bisector, a); return cosine > .5 ? bisector / cosine : a; }
        private sealed class Ring
        { internal Vector3d Centre; internal Vector3d[] Points; }
    }
}

/*
 * Turns placed statics on one body into padded rectangles on the sphere surface and reports
 * whether a road segment crosses any of them, returning that static's name. Capture builds the set
 * once per body, measuring each prefab's meshes at most once, and calls Add for each static tall
 * enough to matter. Add files every rectangle under 512 m fine cells and 4096 m coarse cells, or
 * in a separate list when it would span too many cells. Hit and HitSurface test a segment only
 * against the footprints in the fine cells its box touches plus every large one, and MayHitArea
 * gives a cheap coarse pre-check. TerrainCache separately memoises a height sampler by exact
 * direction and empties itself wholesale when full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    /// Static KK objects become surface footprints that routes must avoid.
    internal sealed class StaticClearance
    {
        /// <summary>
        /// Edge of the fine buckets in body-local metres; footprints and segments are matched by
        /// the cells their axis-aligned boxes cover.
        /// </summary>
        private const double CellSize = 512;
        /// <summary>
        /// Edge of the coarse occupancy cells read by MayHitArea; Add also reuses this value as the
        /// fine-cell count above which a footprint goes to large instead of being bucketed.
        /// </summary>
        private const int CoarseCellSize = 4096;
        private readonly double radius;
        /// <summary>
        /// Coarse cells touched by any bucketed footprint; entries are only ever added, so
        /// MayHitArea may answer true where no footprint actually lies.
        /// </summary>
        private readonly HashSet<(int, int, int)> occupied = new HashSet<(int, int, int)>();
        /// <summary>
        /// One footprint is stored in every fine cell its padded box covers, so a single lookup can
        /// meet the same footprint in several cells.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<Footprint>> cells =
            new Dictionary<(int, int, int), List<Footprint>>();
        /// <summary>
        /// Footprints too big to bucket; every HitSurface call tests all of them, and a single
        /// entry makes MayHitArea always true.
        /// </summary>
        private readonly List<Footprint> large = new List<Footprint>();

        /// <summary>
        /// Every footprint centre and every Hit endpoint is projected onto a sphere of this radius.
        /// </summary>
        internal StaticClearance(double radius) { this.radius = radius; }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in their own cell: -1 m maps to
        /// cell -1, not 0.
        /// </summary>
        private static int Cell(double coordinate)
        {
            return (int)Math.Floor(coordinate / CellSize);
        }
        private static int Coarse(double coordinate) { return (int)Math.Floor(coordinate / CoarseCellSize); }

        /// <summary>
        /// Tests the cube center ± reach against coarse cells only, so false proves no bucketed
        /// footprint is near, while true means only that one might be.
        /// </summary>
        internal bool MayHitArea(Vector3d center, double reach)
        {
            if (large.Count != 0) return true;
            int x2 = Coarse(center.x + reach), y2 = Coarse(center.y + reach), z2 = Coarse(center.z + reach);
            for (int x = Coarse(center.x - reach); x <= x2; x++)
                for (int y = Coarse(center.y - reach); y <= y2; y++)
                    for (int z = Coarse(center.z - reach); z <= z2; z++)
                        if (occupied.Contains((x, y, z))) return true;
            return false;
        }

        /// <summary>
        /// Only the direction of center is kept: the footprint is re-placed at radius along it, and
        /// right is the wanted width axis before it is made tangent.
        /// </summary>
        internal void Add(string name, Vector3d center, Vector3d right,
            double halfWidth, double halfLength)
        {
            Vector3d up = center.normalized;
            // Removing the up component makes right tangent at the centre; if right was zero or
            // parallel to up the result is degenerate, and the two fallbacks pick any tangent axis
            // instead.
            right = (right - up * Vector3d.Dot(right, up)).normalized;
            if (right.sqrMagnitude < 0.5) right = Vector3d.Cross(up, Vector3d.forward).normalized;
            if (right.sqrMagnitude < 0.5) right = Vector3d.Cross(up, Vector3d.right).normalized;
            // Right, Forward and up form an orthonormal frame, so Intersects can measure offsets
            // along Right and Forward with plain dot products.
            var footprint = new Footprint
            {
                Name = name,
                Center = up * radius,
                Right = right,
                Forward = Vector3d.Cross(right, up),
                HalfWidth = halfWidth,
                HalfLength = halfLength,
            };

            // Margin growing with the squared half-diagonal over the radius; e.g. halfWidth 100,
            // halfLength 300 and radius 600000 give pad = 2 + 100000/600000 ≈ 2.17 m.
            double pad = 2 + (halfLength * halfLength + halfWidth * halfWidth) / radius;
            // Half-extent of the rotated rectangle along one world axis: each tangent axis adds
            // its half-size times its component on that axis, so the box encloses the rectangle in
            // any orientation.
            double Reach(double axis, double orthogonal) => Math.Abs(axis) * halfWidth
                + Math.Abs(orthogonal) * halfLength + pad;
            var extent = new Vector3d(Reach(right.x, footprint.Forward.x),
                                      Reach(right.y, footprint.Forward.y),
                                      Reach(right.z, footprint.Forward.z));
            var lower = footprint.Center - extent;
            var upper = footprint.Center + extent;
            // Fine cells covered by the box; the first factor is cast to long, so the whole
            // product is formed in 64 bits.
            long blocks = (long)(Cell(upper.x) - Cell(lower.x) + 1)
                        * (Cell(upper.y) - Cell(lower.y) + 1)
                        * (Cell(upper.z) - Cell(lower.z) + 1);
            // More than 4096 cells, e.g. a 20×20×11 block of 4400, sends the footprint to large
            // instead of filing it thousands of times.
            if (blocks > CoarseCellSize)
            {
                large.Add(footprint);
                return;
            }
            // Coarse cells are marked from the same padded box, so MayHitArea cannot miss a
            // bucketed footprint.
            for (int x = Coarse(lower.x); x <= Coarse(upper.x); x++)
                for (int y = Coarse(lower.y); y <= Coarse(upper.y); y++)
                    for (int z = Coarse(lower.z); z <= Coarse(upper.z); z++)
                        occupied.Add((x, y, z));
            for (int x = Cell(lower.x); x <= Cell(upper.x); x++)
                for (int y = Cell(lower.y); y <= Cell(upper.y); y++)
                    for (int z = Cell(lower.z); z <= Cell(upper.z); z++)
                    {
                        var key = (x, y, z);
                        if (!cells.TryGetValue(key, out var bucket))
                            cells.Add(key, bucket = new List<Footprint>());
                        bucket.Add(footprint);
                    }
        }

        /// <summary>
        /// A rectangle in the tangent plane at Center; the test ignores the up axis, so it really
        /// acts as an infinite slab through the body, which HitSurface allows for on large
        /// footprints.
        /// </summary>
        private sealed class Footprint
        {
            internal string Name;
            internal Vector3d Center, Right, Forward;
            internal double HalfWidth, HalfLength;
            /// <summary>
            /// Parametrises the segment as a + t(b - a) for t in [0,1]; each axis narrows [first,
            /// last] to the t values inside its half-size, and the segment hits when the interval
            /// is still non-empty after both axes.
            /// </summary>
            internal bool Intersects(Vector3d a, Vector3d b)
            {
                double first = 0, last = 1;
                a -= Center; b -= Center;
                return Clip(Vector3d.Dot(a, Right), Vector3d.Dot(b, Right), HalfWidth,
                            ref first, ref last)
                    && Clip(Vector3d.Dot(a, Forward), Vector3d.Dot(b, Forward), HalfLength,
                            ref first, ref last);
            }
            /// <summary>
            /// Near-zero delta means the segment runs parallel to this axis, so it is inside for
            /// every t or for none, and the interval is left alone. Otherwise near and far are
            /// where it crosses -half and +half; e.g. a = -20, b = 20, half = 5 gives t = 0.375 and
            /// 0.625.
            /// </summary>
            private static bool Clip(double a, double b, double half, ref double first,
                                     ref double last)
            {
                double delta = b - a;
                if (Math.Abs(delta) < 1e-9) return Math.Abs(a) <= half;
                double near = (-half - a) / delta, far = (half - a) / delta;
                first = Math.Max(first, Math.Min(near, far));
                last = Math.Min(last, Math.Max(near, far));
                return first <= last;
            }
        }

        /// Projects both ends onto the surface before testing footprints.
        internal string Hit(Vector3d start, Vector3d end)
        {
            return HitSurface(start.normalized * radius, end.normalized * radius);
        }

        /// <summary>
        /// Expects both points already on the surface; returns the name of the first footprint the
        /// chord a-b crosses, or null when none does.
        /// </summary>
        internal string HitSurface(Vector3d a, Vector3d b)
        {
            // The positive dot product keeps only large footprints on the same side of the body as
            // the segment's midpoint, since the slab test alone would also match the opposite
            // side.
            foreach (var footprint in large)
                if (Vector3d.Dot(a + b, footprint.Center) > 0 && footprint.Intersects(a, b))
                    return footprint.Name;
            // Scans every fine cell in the segment's axis-aligned box, so cost grows with that
            // box's volume, and a footprint filed in several of those cells may be tested more
            // than once.
            int minY = Cell(Math.Min(a.y, b.y));
            int minZ = Cell(Math.Min(a.z, b.z));
            int maxX = Cell(Math.Max(a.x, b.x)), maxY = Cell(Math.Max(a.y, b.y));
            int maxZ = Cell(Math.Max(a.z, b.z));
            for (int x = Cell(Math.Min(a.x, b.x)); x <= maxX; x++)
                for (int y = minY; y <= maxY; y++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        if (!cells.TryGetValue((x, y, z), out var bucket)) continue;
                        foreach (var footprint in bucket)
                            if (footprint.Intersects(a, b)) return footprint.Name;
                    }
            return null;
        }

        /// Collects footprints of the KK statics placed on the body.
        internal static StaticClearance Capture(CelestialBody body, Highways highways)
        {
            var clearance = new StaticClearance(body.Radius);
            // Static prefabs repeat per road; measure each mesh tree once.
            var bounds = new Dictionary<string, Bounds>();
            var roads = highways.Roads;
            // A null database result is treated as no statics at all.
            foreach (var instance in KerbalKonstructs.Core.StaticDatabase.GetAllStatics() ?? Array.Empty<KerbalKonstructs.Core.StaticInstance>())
            {
                if (instance == null || instance.CelestialBody != body) continue;
                var model = Highways.KKMember(instance, "model");
                // A static whose model name cannot be read as a string is reported under a generic
                // label.
                var name = Highways.KKMember(model, "name") as string ?? "a KK static";
                var scene = instance.gameObject != null ? instance.gameObject.transform : null;
                Vector3d position = instance.RadialPosition;
                Vector3d up = position.normalized;
                // The reference latitude and longitude are used only when RadialPosition is zero
                // and both lie within valid degree ranges.
                if (up.sqrMagnitude < 0.5 && Math.Abs(instance.RefLatitude) <= 90
                    && Math.Abs(instance.RefLongitude) <= 180)
                    up = body.GetRelSurfaceNVector(instance.RefLatitude, instance.RefLongitude);
                Vector3d right = Vector3d.zero;
                double localScale = Math.Abs(instance.ModelScale);
                if (scene != null)
                {
                    Vector3d relative = body.GetRelSurfacePosition(scene.position);
                    // The scene object is trusted only when it lies beyond 90% of the radius from
                    // the centre; otherwise its transform is ignored and the stored position
                    // stands.
                    if (relative.magnitude > body.Radius * 0.9)
                    {
                        up = relative.normalized;
                        // The object's right axis is turned into body-local space so it matches
                        // up, which is body-relative.
                        right = body.transform.InverseTransformDirection(scene.right);
                        var sceneScale = scene.lossyScale;
                        // Native meshes with children often leave ModelScale at one.
                        if (scene.childCount != 0)
                            localScale = Math.Max(localScale, (double)Math.Max(
                                Math.Abs(sceneScale.x), Math.Max(Math.Abs(sceneScale.y),
                                Math.Abs(sceneScale.z))));
                    }
                }
                // Statics still lacking a usable direction are skipped.
                if (up.sqrMagnitude < 0.5) continue;
                // authorRight records whether orientation came from the scene object; without it
                // the footprint below is made square and large enough for any rotation.
                bool authorRight = right.sqrMagnitude > 0.5;
                // Without a real orientation any tangent axis will do; the second fallback covers
                // up lying along Vector3d.up.
                if (!authorRight) right = Vector3d.Cross(Vector3d.up, up).normalized;
                if (right.sqrMagnitude < 0.5) right = Vector3d.Cross(Vector3d.forward, up).normalized;
                right = (right - up * Vector3d.Dot(right, up)).normalized;
                var forward = Vector3d.Cross(right, up);
                // When Highways.JointBounds returns true its bound is used as given and the height
                // filter below is skipped; otherwise the prefab's mesh bounds are measured.
                if (!Highways.JointBounds(instance.UUID == null ? null
                        : roads[instance.UUID], highways.HalfWidth, out var bound))
                {
                    string path = highways.PrefabUrl(model, instance.VariantName);
                    if (!bounds.TryGetValue(path, out bound))
                    {
                        // An empty path yields a null prefab and therefore the flat fallback
                        // bounds.
                        bound = ModelBounds(path.Length == 0 ? null
                            : GameDatabase.Instance.GetModelPrefab(path));
                        bounds.Add(path, bound);
                    }
                    // Statics whose scaled half-height is 8 m or less are dropped; the fallback
                    // from ModelBounds has zero height, so a static whose prefab is missing or
                    // meshless always ends here.
                    if (bound.extents.y * localScale <= 8) continue;
                }
                // Each footprint is widened by the road half-width plus 38 m.
                double pad = highways.HalfWidth + 38;
                if (!authorRight)
                {
                    // Centre offset plus extents length bounds how far any mesh corner lies from
                    // the prefab origin, so a square of that half-side covers the object in any
                    // rotation; e.g. extents (10, 20, 10) at centre (0, 20, 0) give 24.5 + 20 =
                    // 44.5 before scale and pad.
                    double radius = bound.extents.magnitude + bound.center.magnitude;
                    clearance.Add(name, up, right, radius * localScale + pad,
                                  radius * localScale + pad);
                    continue;
                }
                // With a known orientation the rectangle is shifted along right and forward by the
                // bounds' scaled x and z centre; the y offset is dropped because Add re-projects
                // the centre onto the surface, and x and z extents become the half-width and
                // half-length.
                var center = up * body.Radius + (right * bound.center.x
                                                 + forward * bound.center.z) * localScale;
                clearance.Add(name, center, right,
                              bound.extents.x * localScale + pad,
                              bound.extents.z * localScale + pad);
            }
            return clearance;
        }

        /// Bounds of all meshes under the prefab, in the prefab's local space.
        private static Bounds ModelBounds(GameObject prefab)
        {
            var box = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            if (prefab != null)
            {
                var toLocal = prefab.transform.worldToLocalMatrix;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    var meshBounds = filter.sharedMesh.bounds;
                    var matrix = toLocal * filter.transform.localToWorldMatrix;
                    for (int x = -1; x <= 1; x += 2)
                        for (int y = -1; y <= 1; y += 2)
                            for (int z = -1; z <= 1; z += 2)
                            {
                                var corner = matrix.MultiplyPoint3x4(meshBounds.center
                                    + Vector3.Scale(meshBounds.extents, new Vector3(x, y, z)));
                                // The first corner replaces the zero box instead of being
                                // encapsulated, so the origin is not pulled in unless some mesh
                                // reaches it.
                                if (any) box.Encapsulate(corner);
                                else { box = new Bounds(corner, Vector3.zero); any = true; }
                            }
                }
            }
            // A missing prefab falls back to a default flat footprint.
            return any ? box : new Bounds(Vector3.zero, new Vector3(30, 0, 30));
        }
    }

    /// Caches terrain samples per exact direction.
    internal sealed class TerrainCache
    {
        /// <summary>
        /// When a miss finds this many entries, the whole dictionary is emptied before the new
        /// height is stored, so memory stays bounded but every earlier height must be sampled
        /// again.
        /// </summary>
        internal const int Capacity = 2000000;
        private readonly Func<Vector3d, double> sample;
        internal long Hits { get; private set; }
        internal long Misses { get; private set; }
        private Dictionary<Key, double> heights = new Dictionary<Key, double>();

        internal TerrainCache(Func<Vector3d, double> sample) { this.sample = sample; }
        internal int Count { get { return heights.Count; } }

        /// <summary>
        /// Keys compare the three components exactly, so directions differing in the last bit are
        /// separate entries that each miss once.
        /// </summary>
        internal double Height(Vector3d direction)
        {
            var key = new Key(direction);
            if (heights.TryGetValue(key, out var height)) { Hits++; return height; }
            Misses++;
            height = sample(direction);
            if (heights.Count >= Capacity) heights.Clear();
            heights[key] = height;
            return height;
        }

        /// <summary>
        /// Swaps in a fresh dictionary and zeroes the counters, unlike the capacity reset, which
        /// keeps Hits and Misses.
        /// </summary>
        internal void Clear() { heights = new Dictionary<Key, double>(); Hits = Misses = 0; }

        private readonly struct Key : IEquatable<Key>
        {
            private readonly double x, y, z;
            internal Key(Vector3d v) { x = v.x; y = v.y; z = v.z; }
            public bool Equals(Key other) { return x == other.x && y == other.y && z == other.z; }
            public override bool Equals(object other)
            {
                return other is Key key && Equals(key);
            }
            /// <summary>
            /// Multiply-by-397 and xor combination of the component hashes, consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return (x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
            }
        }
    }
}

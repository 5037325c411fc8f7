/*
 * Bends road template meshes along a joint curve at runtime and puts the originals back when done.
 * Apply walks every mesh filter under the chosen model and moves its vertices into this
 * component's frame. BuildData then maps each vertex's template station and height onto the curve,
 * or rebuilds dash meshes as evenly spaced quads. The result is moved back, installed on the
 * filter and any mesh collider, and recorded in the parts list. Release, which Apply calls first
 * and OnDestroy calls last, restores and destroys exactly what that list holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinHighways
{
    /// <summary>
    /// Runtime-only bending of a road template mesh along a joint curve. Each
    /// source vertex is moved into this component's frame, its station and its
    /// height above the spherical template surface are mapped onto the curve, and
    /// the result is moved back into the filter's local space. Nothing is written
    /// to any project asset; the bent copies are owned here and the original
    /// meshes are restored on release.
    /// </summary>
    public sealed class JointMesh : MonoBehaviour
    {
        /// <summary>
        /// One entry per replaced filter; this list is the only record Release has for undoing
        /// Apply.
        /// </summary>
        private readonly List<Part> parts = new List<Part>();
        private string key;
        /// <summary>
        /// True only after Apply finished every filter without an exception, so a partial run never
        /// counts as applied.
        /// </summary>
        private bool complete;
        /// <summary>
        /// Template length in metres along z: a station divided by it is the fraction of the road,
        /// so 125 m maps to the middle of any curve.
        /// </summary>
        private const double TemplateLength = 250.0;

        private sealed class Part
        {
            internal MeshFilter Filter;
            internal MeshCollider Collider;
            internal Mesh Original;
            internal Mesh OriginalCollision;
            internal Mesh Owned;
        }

        internal void Apply(JointCurve curve, string stamp, GameObject model = null)
        {
            // Rebuilds are skipped only for the same stamp when every filter still shows its bent
            // mesh; if anything swapped a mesh, everything is released and rebuilt.
            if (complete && key == stamp && parts.Count > 0 &&
                parts.All(p => p.Filter != null && p.Filter.sharedMesh == p.Owned)) return;
            Release();
            key = stamp;
            try
            {
                // Meshes may come from another model, but their vertices are always bent in this
                // component's frame, not the model's.
                foreach (var filter in (model ?? gameObject).GetComponentsInChildren<MeshFilter>(true))
                {
                    // Names starting with KH_ are left alone; names starting with Dashes take the
                    // dash path in BuildData.
                    if (filter.sharedMesh == null || filter.name.StartsWith("KH_")) continue;
                    var original = filter.sharedMesh;
                    var toFrame = CollisionFrame.Between(filter.transform, transform);
                    Vector3[] local = original.vertices.Select(v => (Vector3)toFrame.Point(v)).ToArray();
                    var bent = Build(curve, local, original.triangles, original.uv, filter.name.StartsWith("Dashes"));
                    var back = CollisionFrame.Between(transform, filter.transform);
                    bent.vertices = bent.vertices.Select(v => (Vector3)back.Point(v)).ToArray();
                    // Every position moved, so normals, tangents and bounds from the original
                    // would no longer fit.
                    bent.RecalculateNormals(); bent.RecalculateTangents(); bent.RecalculateBounds();
                    var collider = filter.GetComponent<MeshCollider>();
                    var part = new Part { Filter = filter, Collider = collider,
                                          Original = original, OriginalCollision = collider != null ? collider.sharedMesh : null, Owned = bent };
                    parts.Add(part);
                    filter.sharedMesh = bent;
                    if (collider != null)
                    {
                        // Clearing the collider first makes it rebuild from the new mesh; convex
                        // stays off so collisions follow the bent surface rather than a hull.
                        collider.sharedMesh = null;
                        collider.sharedMesh = bent;
                        collider.convex = false;
                    }
                }
                // An exception from any filter undoes the filters already replaced before
                // rethrowing, so no half-bent model is left behind.
                complete = true;
            }
            catch { Release(); throw; }
        }

        private static double Station(Vector3 v)
        {
            // Inverts z = R·sin(s/R) on the 600000 m template sphere to get arc length; the clamp
            // keeps Asin from returning NaN. For z = 100 the station is about 100 m.
            return 600000.0 * Math.Asin(Math.Max(-1.0, Math.Min(1.0, v.z / 600000f)));
        }

        private static double Height(Vector3 v)
        {
            // Adds back the sphere's drop below the tangent plane: at station 250 it is about
            // 250²/(2·600000) ≈ 0.052 m, so a vertex at y = −0.052 has height 0.
            return v.y - 600000.0 * (Math.Cos(Station(v) / 600000.0) - 1.0);
        }

        internal static Mesh Build(JointCurve curve, Vector3[] original, int[] indices,
            Vector2[] uv, bool dashed)
        {
            var data = BuildData(curve, original, indices, uv, dashed);
            var mesh = new Mesh { name = "KH generated connector" };
            // 16-bit indices can address only 65536 vertices, so larger connectors switch to
            // 32-bit.
            mesh.indexFormat = data.Vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = data.Vertices;
            mesh.triangles = data.Triangles;
            mesh.uv = data.UV;
            return mesh;
        }

        internal static JointMeshData BuildData(JointCurve curve, Vector3[] original, int[] indices,
            Vector2[] uv, bool dashed)
        {
            var vertices = new List<Vector3>();
            var tris = new List<int>();
            var coords = new List<Vector2>();
            Action<Vector3, Vector2> emit = (v, t) =>
            {
                double station = Station(v);
                // Stations are stretched to the curve: on a 500 m curve, station 125 maps to 250
                // m.
                vertices.Add(curve.Vertex(station / TemplateLength * curve.Length, v.x, Height(v)));
                // The v coordinate is scaled by the same factor (2 in that example), so the
                // texture repeats per metre instead of stretching.
                coords.Add(new Vector2(t.x, t.y * (float)(curve.Length / TemplateLength)));
            };

            if (dashed)
            {
                // Dashes are three metres long and repeat every twelve metres;
                // each dash is split so very short joints stay smooth.
                const double period = 12.0, dashLength = 3.0;
                // Dash geometry is rebuilt as a flat strip spanning the template's full width at
                // its average height; the template triangles are not used.
                double lateralMin = original.Min(v => v.x);
                double lateralMax = original.Max(v => v.x);
                double averageHeight = original.Average(v => Height(v));
                for (double start = 0; start < curve.Length; start += period)
                {
                    double end = Math.Min(curve.Length, start + dashLength);
                    // Slices are 0.5 m up to 900 m and 1.25 m beyond. A 3 m dash gives 6 or 3
                    // slices; a final dash cut short to 2 m gives 4 at the finer step.
                    int sampleCount = (int)Math.Ceiling((end - start) / (curve.Length <= 900 ? 0.5 : 1.25));
                    for (int s = 0; s < sampleCount; s++)
                    {
                        int i0 = vertices.Count;
                        double a = start + (end - start) * s / sampleCount;
                        double b = start + (end - start) * (s + 1) / sampleCount;
                        vertices.Add(curve.Vertex(a, lateralMin, averageHeight));
                        vertices.Add(curve.Vertex(a, lateralMax, averageHeight));
                        vertices.Add(curve.Vertex(b, lateralMin, averageHeight));
                        vertices.Add(curve.Vertex(b, lateralMax, averageHeight));
                        // Here v is the distance along the curve in metres, not a scaled template
                        // coordinate.
                        coords.Add(new Vector2(0f, (float)a));
                        coords.Add(new Vector2(1f, (float)a));
                        coords.Add(new Vector2(0f, (float)b));
                        coords.Add(new Vector2(1f, (float)b));
                        // Two triangles per slice over corners a-left, a-right, b-left and
                        // b-right.
                        tris.AddRange(new[] { i0, i0 + 2, i0 + 1, i0 + 1, i0 + 2, i0 + 3 });
                    }
                }
            }
            else
            {
                // When the uv array does not match the vertex count, every vertex gets zero
                // texture coordinates instead of a misaligned lookup.
                Func<int, Vector2> texture = i => uv.Length == original.Length ? uv[i] : Vector2.zero;
                // Split each triangle into station slices so long faces follow the
                // curve instead of bridging it with a straight edge; positions and
                // texture coordinates are clipped together.
                for (int i = 0; i < indices.Length; i += 3)
                {
                    var poly = new List<VertexUV>();
                    for (int k = 0; k < 3; k++)
                    {
                        int index = indices[i + k];
                        poly.Add(new VertexUV { Point = original[index], UV = texture(index) });
                    }
                    float z0 = poly.Min(v => v.Point.z);
                    float z1 = poly.Max(v => v.Point.z);
                    // A triangle spanning 50 m of template on a 500 m curve covers 100 m of curve,
                    // so at 0.5 m steps it is cut into 200 slices; at least one slice is always
                    // used.
                    int sliceCount = Math.Max(1, (int)Math.Ceiling((z1 - z0) / TemplateLength * curve.Length / (curve.Length <= 900 ? 0.5 : 1.25)));
                    for (int s = 0; s < sliceCount; s++)
                    {
                        var slice = sliceCount == 1 ? poly :
                            Clip(Clip(poly, z0 + (z1 - z0) * s / sliceCount, true),
                                 z0 + (z1 - z0) * (s + 1) / sliceCount, false);
                        // A slice can miss the triangle entirely, leaving fewer than three points.
                        if (slice.Count < 3) continue;
                        int first = vertices.Count;
                        foreach (var v in slice) emit(v.Point, v.UV);
                        // Clipping a triangle by two parallel planes keeps it convex, so a fan
                        // from the first point covers it.
                        for (int k = 1; k < slice.Count - 1; k++)
                        {
                            // Fan triangles that became near-zero area after bending are dropped.
                            if (Vector3d.Cross((Vector3d)vertices[first + k] - vertices[first],
                                    (Vector3d)vertices[first + k + 1] - vertices[first]).sqrMagnitude < 1e-18) continue;
                            tris.Add(first);
                            tris.Add(first + k);
                            tris.Add(first + k + 1);
                        }
                    }
                }
            }
            return new JointMeshData
            {
                Vertices = vertices.ToArray(),
                Triangles = tris.ToArray(),
                UV = coords.ToArray()
            };
        }

        private struct VertexUV { internal Vector3 Point; internal Vector2 UV; }

        /// <summary>
        /// Keeps the part of a polygon on one side of the plane z = plane: z ≥ plane when above is
        /// true, z ≤ plane otherwise. Position and UV are interpolated together.
        /// </summary>
        private static List<VertexUV> Clip(List<VertexUV> source, float plane, bool above)
        {
            var result = new List<VertexUV>();
            if (source.Count == 0) return result;
            VertexUV prev = source[source.Count - 1];
            double prevDistance = (prev.Point.z - plane) * (above ? 1 : -1);
            foreach (var cur in source)
            {
                double curDistance = (cur.Point.z - plane) * (above ? 1 : -1);
                if ((prevDistance >= 0) != (curDistance >= 0))
                {
                    // With prevDistance 2 and curDistance −1, t = 2/3, the point where the edge
                    // meets the plane.
                    float t = (float)(prevDistance / (prevDistance - curDistance));
                    result.Add(new VertexUV { Point = prev.Point + (cur.Point - prev.Point) * t,
                                              UV = prev.UV + (cur.UV - prev.UV) * t });
                }
                if (curDistance >= 0) result.Add(cur);
                prev = cur; prevDistance = curDistance;
            }
            return result;
        }

        internal void Release()
        {
            foreach (var part in parts)
            {
                // Originals come back only where our mesh is still installed, so a mesh set by
                // other code is not overwritten.
                if (part.Filter != null && part.Filter.sharedMesh == part.Owned)
                    part.Filter.sharedMesh = part.Original;
                if (part.Collider != null && part.Collider.sharedMesh == part.Owned)
                    part.Collider.sharedMesh = part.OriginalCollision;
                // The bent meshes were created here and are referenced nowhere else once restored,
                // so they are destroyed.
                if (part.Owned != null) Destroy(part.Owned);
            }
            parts.Clear();
            key = null;
            complete = false;
        }

        public void OnDestroy() { Release(); }
    }
}

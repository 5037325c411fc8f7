/*
 * Samples a terrain quad's vertex colour at a world point by testing every triangle. It also
 * supplies the closest-point weights that TerrainColourIndex shares. Read keeps one snapshot of
 * each quad's mesh arrays for the current frame and replaces it when the quad's mesh or edge state
 * changes. It converts the world point into the quad's local space and passes it to Interpolate.
 * Tint turns a sampled ground colour into a multiplier for a textured material. The snapshot cache
 * is static and is dropped on the first Read of a new frame or by Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways;

// Barycentric triangle interpolation in mesh-local space. This intentionally checks every triangle
// for exact sampling.
internal static class TerrainColourSample {
    /// <summary>
    /// Unity's Mesh.vertices, triangles and colors return fresh arrays, so the snapshot avoids
    /// copying them again on every read.
    /// </summary>
    private sealed class Snapshot {
        internal Mesh Mesh;
        internal int Edge;
        internal Vector3[] Vertices;
        internal int[] Triangles;
        internal Color[] Colours;
    }
    /// <summary>
    /// -1 matches no frame, so the Read after Clear always starts a new frame.
    /// </summary>
    private static int frame = -1;
    private static readonly Dictionary<PQ, Snapshot> snapshots = new();

    internal static void Clear() {
        snapshots.Clear();
        frame = -1;
    }

    // A rebuild swaps PQ meshes. Validate the concrete mesh and retain one snapshot per quad
    // for the whole frame so every read sees a coherent terrain description.
    internal static Color Read(PQ quad, Vector3 world, out float distance) {
        if (frame != Time.frameCount) {
            Clear();
            frame = Time.frameCount;
        }
        Mesh mesh = quad.mesh;
        // A cached snapshot is reused only while the quad still has the same mesh object and edge
        // state.
        if (!snapshots.TryGetValue(quad, out Snapshot snapshot) || snapshot.Mesh != mesh || snapshot.Edge != (int)quad.edgeState) {
            snapshot = new Snapshot { Mesh = mesh, Edge = (int)quad.edgeState, Vertices = mesh.vertices, Triangles = mesh.triangles, Colours = mesh.colors };
            snapshots[quad] = snapshot;
        }
        Vector3[] vertices = snapshot.Vertices;
        int[] triangles = snapshot.Triangles;
        Color[] colors = snapshot.Colours;
        // A mesh without colours yields an empty colour array, fails the length check and throws.
        if (colors.Length != vertices.Length || triangles.Length < 3) throw new InvalidOperationException("Loaded terrain has no readable vertex colours. Move near the road and retry earthworks.");
        // Mesh vertices are in quad-local space, so the query point is moved there before
        // distances are measured.
        Vector3 point = quad.transform.InverseTransformPoint(world);
        return Interpolate(vertices, triangles, colors, point, out distance);
    }

    internal static Color Interpolate(Vector3[] vertices, int[] triangles, Color[] colors, Vector3 point, out float distance) {
        float best = float.PositiveInfinity;
        Color result = Color.clear;
        for (int offset = 0; offset < triangles.Length; offset += 3) {
            int a = triangles[offset], b = triangles[offset + 1], c = triangles[offset + 2];
            Vector3 va = vertices[a], vb = vertices[b], vc = vertices[c];
            if (Vector3.Cross(vb - va, vc - va).sqrMagnitude < 1e-12f) continue;
            Vector3 bary = ClosestWeights(point, va, vb, vc);
            float v = bary.y, w = bary.z;
            Vector3 reconstructed = va * bary.x + vb * v + vc * w;
            float d = (reconstructed - point).sqrMagnitude;
            // The strict comparison keeps the first triangle on a tie, the lowest offset, which is
            // the same rule TerrainColourIndex uses.
            if (d >= best) continue;
            best = d;
            result = colors[a] * bary.x + colors[b] * v + colors[c] * w;
        }
        // Only when every triangle was degenerate: the nearest vertex's colour is used instead.
        if (float.IsPositiveInfinity(best)) {
            for (int i = 0; i < vertices.Length; i++) {
                float d = (vertices[i] - point).sqrMagnitude;
                if (d < best) { best = d; result = colors[i]; }
            }
        }
        distance = (float)Math.Sqrt(best);
        result.a = 1;
        return result;
    }

    // Ericson's closest-point-on-triangle, returned as barycentric weights. Unlike barycentric inversion,
    // this stays defined for points outside the triangle.
    internal static Vector3 ClosestWeights(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // Each early return handles a vertex or edge region. With a=(0,0,0), b=(1,0,0), c=(0,1,0)
        // and p=(-1,-1,0), d1 = d2 = -1, so all weight goes to a.
        if (d1 <= 0 && d2 <= 0) return new Vector3(1, 0, 0);
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return new Vector3(0, 1, 0);
        float vc = d1 * d4 - d3 * d2;
        // For p=(0.5,-1,0) with the same triangle: d1=0.5, d3=-0.5, d2=d4=-1, so vc=-1 and v=0.5.
        // That gives weights (0.5,0.5,0), the point (0.5,0,0).
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { float v = d1 / (d1 - d3); return new Vector3(1 - v, v, 0); }
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return new Vector3(0, 0, 1);
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { float w = d2 / (d2 - d6); return new Vector3(1 - w, 0, w); }
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { float w = (d4 - d3) / (d4 - d3 + d5 - d6); return new Vector3(0, 1 - w, w); }
        float denom = va + vb + vc;
        // A collapsed triangle has a near-zero denominator and is treated as vertex a.
        if (Math.Abs(denom) < 1e-20) return new Vector3(1, 0, 0);
        return new Vector3(va / denom, vb / denom, vc / denom);
    }

    // Divides the ground colour by the texture's average colour, so the texture tinted with the result
    // averages to the ground colour.
    internal static Color Tint(Color ground, Color textureAverage) => new(ground.r / Math.Max(0.01f, textureAverage.r), ground.g / Math.Max(0.01f, textureAverage.g), ground.b / Math.Max(0.01f, textureAverage.b), 1);
}

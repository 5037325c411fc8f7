/*
 * Builds a bounding-volume hierarchy over one mesh's triangles and answers nearest-point colour
 * queries against it. The constructor turns each non-degenerate triangle into a padded Face box.
 * Build then splits the face array recursively in place, with Partition moving the median face
 * along the widest axis to the split point, so each node owns one contiguous range of faces. Read
 * walks the tree with Search, skipping boxes farther than the best hit so far, and blends vertex
 * colours with TerrainColourSample.ClosestWeights. The constructor keeps the caller's arrays by
 * reference, and the token is checked during construction and at every read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace KerbinHighways;

// An immutable bounding-volume hierarchy over one mesh's vertex-colour snapshot, used to find the
// colour of the nearest point on the mesh without testing every triangle.
internal sealed class TerrainColourIndex {
    /// <summary>
    /// Shared comparers indexed by axis, 0 for x, 1 for y and 2 for z, reused by every Build call.
    /// </summary>
    private static readonly AxisComparer[] axes = { new(0), new(1), new(2) };
    private readonly Vector3[] vertices;
    private readonly int[] triangles;
    private readonly Color[] colours;
    private readonly Face[] faces;
    private readonly Node root;
    private readonly CancellationToken cancel;
    /// <summary>
    /// Leaves have both children null. Inner nodes always have both children and cover the union of
    /// their ranges.
    /// </summary>
    private sealed class Node { internal Vector3 Min, Max; internal int Start, Count; internal Node Left, Right; }
    private sealed class AxisComparer(int axis) : IComparer<Face> {
        public int Compare(Face a, Face b) {
            int result = At(a.Centre, axis).CompareTo(At(b.Centre, axis));
            // Faces with equal centres fall back to their triangle offset, so the order is total
            // and the same on every run.
            return result != 0 ? result : a.Offset.CompareTo(b.Offset);
        }
    }
    private struct Face { internal int Offset; internal Vector3 Min, Max, Centre; }
    private static float At(Vector3 v, int axis) => axis switch { 0 => v.x, 1 => v.y, _ => v.z };
    private static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    private static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    internal TerrainColourIndex(Vector3[] vertices, int[] triangles, Color[] colours, CancellationToken cancel = default) {
        // One colour per vertex and whole index triples are required. Index values themselves are
        // not range-checked here.
        if (vertices.Length != colours.Length || triangles.Length % 3 != 0) throw new ArgumentException("Invalid terrain colour snapshot.");
        this.vertices = vertices;
        this.triangles = triangles;
        this.colours = colours;
        this.cancel = cancel;
        var list = new List<Face>(triangles.Length / 3);
        for (int offset = 0; offset < triangles.Length; offset += 3) {
            // Offsets step by 3, so this fires at offsets 0, 768, 1536 and so on, which is once
            // every 256 triangles.
            if ((offset & 255) == 0) cancel.ThrowIfCancellationRequested();
            Vector3 a = vertices[triangles[offset]], b = vertices[triangles[offset + 1]], c = vertices[triangles[offset + 2]];
            // Near-zero-area triangles get no Face. If every triangle is dropped, Read falls back
            // to the nearest vertex.
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12f) continue;
            Vector3 lo = Min(a, Min(b, c)), hi = Max(a, Max(b, c));
            Vector3 extremes = Max(new(Math.Abs(lo.x), Math.Abs(lo.y), Math.Abs(lo.z)), new(Math.Abs(hi.x), Math.Abs(hi.y), Math.Abs(hi.z)));
            // The padding grows with coordinate size: at an extreme of 1000 it is 1000 × 1e-5 +
            // 1e-3 = 0.011 per side. Float rounding then cannot place a box farther than its
            // triangle, which would wrongly prune that triangle.
            Vector3 pad = extremes * 1e-5f + new Vector3(1e-3f, 1e-3f, 1e-3f);
            list.Add(new() { Offset = offset, Min = lo - pad, Max = hi + pad, Centre = lo * 0.5f + hi * 0.5f });
        }
        faces = list.ToArray();
        // With no faces, root stays null, and Search returns at once.
        if (faces.Length != 0) root = Build(0, faces.Length);
    }
    private Node Build(int start, int count) {
        cancel.ThrowIfCancellationRequested();
        Vector3 min = faces[start].Min, max = faces[start].Max;
        for (int i = start + 1; i < start + count; i++) { min = Min(min, faces[i].Min); max = Max(max, faces[i].Max); }
        var node = new Node { Min = min, Max = max, Start = start, Count = count };
        // Ranges of 12 faces or fewer become leaves and are scanned directly by Search.
        if (count <= 12) return node;
        Vector3 extent = max - min;
        // The widest extent picks the axis, with ties going to x, then y.
        int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 : extent.y >= extent.z ? 1 : 2;
        // 25 faces split 12 and 13, and the 13 split again into 6 and 7.
        int left = count / 2;
        Partition(start, count, start + left, axes[axis]);
        node.Left = Build(start, left);
        node.Right = Build(start + left, count - left);
        return node;
    }
    /// <summary>
    /// Quickselect: it narrows [low, high] to the side that holds middle, so every face before
    /// middle sorts no later than every face after it. After 33 rounds it sorts the remaining range
    /// outright.
    /// </summary>
    private void Partition(int start, int count, int middle, AxisComparer comparer) {
        int low = start, high = start + count - 1, guard = 0;
        while (low < high) {
            cancel.ThrowIfCancellationRequested();
            if (guard++ > 32) { Array.Sort(faces, low, high - low + 1, comparer); return; }
            Face pivot = faces[low + (high - low) / 2];
            int i = low, j = high;
            while (i <= j) {
                while (comparer.Compare(faces[i], pivot) < 0) i++;
                while (comparer.Compare(faces[j], pivot) > 0) j--;
                if (i <= j) { (faces[i], faces[j]) = (faces[j], faces[i]); i++; j--; }
            }
            // Once j < middle < i, middle sits between the two partitions and is already in place,
            // so the loop stops.
            if (middle <= j) high = j;
            else if (middle >= i) low = i;
            else return;
        }
    }
    /// <summary>
    /// Squared distance from the point to the node's box, which is zero inside the box. For a box
    /// spanning x in [0, 2] and a point at x = 5, dx is 3.
    /// </summary>
    private static float LowerBound(Node node, Vector3 point) {
        float dx = Math.Max(node.Min.x - point.x, Math.Max(0, point.x - node.Max.x));
        float dy = Math.Max(node.Min.y - point.y, Math.Max(0, point.y - node.Max.y));
        float dz = Math.Max(node.Min.z - point.z, Math.Max(0, point.z - node.Max.z));
        return dx * dx + dy * dy + dz * dz;
    }
    private void Search(Node node, Vector3 point, ref float best, ref int bestFace, ref Color result) {
        // The strict comparison still visits boxes at exactly the best distance, so the
        // lower-offset tie rule below can apply.
        if (node == null || LowerBound(node, point) > best) return;
        if (node.Left != null) {
            Node first = node.Left, second = node.Right;
            // Searching the nearer child first shrinks best sooner, so more of the other child is
            // pruned.
            if (LowerBound(first, point) > LowerBound(second, point)) (first, second) = (second, first);
            Search(first, point, ref best, ref bestFace, ref result);
            Search(second, point, ref best, ref bestFace, ref result);
            return;
        }
        for (int index = node.Start; index < node.Start + node.Count; index++) {
            int offset = faces[index].Offset;
            int a = triangles[offset], b = triangles[offset + 1], c = triangles[offset + 2];
            Vector3 va = vertices[a], vb = vertices[b], vc = vertices[c];
            Vector3 weights = TerrainColourSample.ClosestWeights(point, va, vb, vc);
            float d = (va * weights.x + vb * weights.y + vc * weights.z - point).sqrMagnitude;
            // Tree order differs from triangle order, so an equal distance keeps the lower offset.
            // This makes the answer match a plain scan in offset order.
            if (d > best || (d == best && offset >= bestFace)) continue;
            best = d; bestFace = offset;
            result = colours[a] * weights.x + colours[b] * weights.y + colours[c] * weights.z;
        }
    }
    // The nearest-face tie is deterministic because equal distances retain the lower original offset.
    internal Color Read(Vector3 point, out float distance) {
        cancel.ThrowIfCancellationRequested();
        float best = float.PositiveInfinity; int bestFace = int.MaxValue; Color result = Color.clear;
        Search(root, point, ref best, ref bestFace, ref result);
        // Reached when the search found nothing, as when no face survived construction.
        if (float.IsPositiveInfinity(best))
            for (int i = 0; i < vertices.Length; i++) { float d = (vertices[i] - point).sqrMagnitude; if (d < best) { best = d; result = colours[i]; } }
        distance = (float)Math.Sqrt(best);
        // Interpolated alpha is discarded, so every returned colour is opaque.
        result.a = 1;
        return result;
    }
}

/*
 * Replaces embankment colliders with lighter meshes and hides distant embankments. Bind finds the
 * Highways embankment component and its TopFaces and Mesh fields. Published sets a flag, and the
 * next Step snapshots every such component into a work queue and a culling list. Each Step culls
 * renderers every half second, then drains the queue until its millisecond budget is spent,
 * passing each component to Swap. Swap builds the cut mesh with Trim and installs it on the
 * MeshCollider. The Trimmed, Kept and Hidden counters are exposed for reporting, and OwnedMesh
 * frees each substitute mesh along with its GameObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace KerbinHighwaysConnected;

/// <summary>Lighter colliders for embankment meshes. Each recognised section keeps its top face and the upper part of
/// its two sides, cut to <see cref="SlopeKeep"/>; any layout that does not verify keeps the mesh it was built with.
/// Embankments far from the camera are also hidden.</summary>
internal static class EmbankmentCollider
{
    /// <summary>Longest length kept along each cut side edge.</summary>
    internal const float SlopeKeep = 80f;
    /// <summary>
    /// Null until Bind succeeds. Step does nothing while it is null.
    /// </summary>
    private static Type embankmentType;
    private static FieldInfo topFacesField, meshField;
    /// <summary>
    /// reported limits the trim warning to the first failure. pending holds the re-scan request
    /// from Published.
    /// </summary>
    private static bool reported, pending;
    private static float nextCull;
    /// <summary>
    /// queue holds the components still to be trimmed. fills holds every component found, for
    /// culling, until it is destroyed.
    /// </summary>
    private static readonly Queue<Component> queue = new();
    private static readonly List<Component> fills = new();
    /// <summary>The components already counted in Kept, so a re-scan does not count them again.</summary>
    private static readonly HashSet<Component> kept = new();
    internal static int Trimmed, Kept, Hidden;
    /// <summary>
    /// The value of Trimmed at the last log line. A drained queue logs only when something new has
    /// been trimmed since then.
    /// </summary>
    private static int logged;

    /// <summary>Every section is 24 vertices, starting at the matching entry of <paramref name="topFaces"/>.
    /// Returns <c>false</c> for any layout this does not recognise, which keeps the original solid.</summary>
    internal static bool Trim(Vector3[] source, int[] topFaces, out Vector3[] vertices, out int[] triangles)
    {
        vertices = null;
        triangles = null;
        // Null or empty top faces, or null vertices, mean there is no recognised layout.
        var topCount = topFaces?.Length ?? 0;
        if (source is null || topCount == 0) return false;
        // Returns the point on the edge from top toward bottom that lies at most SlopeKeep from
        // top. An edge of length 200 ends 80 from top, while an edge of 50 keeps its bottom.
        Vector3 Cut(Vector3 top, Vector3 bottom)
        {
            var offset = bottom - top;
            var length = offset.magnitude;
            return length <= SlopeKeep ? bottom : top + offset * (SlopeKeep / length);
        }
        // Either the sections alone, or the sections between a six-vertex group at each end.
        var prefixLength = source.Length - 24 * topCount;
        if (prefixLength != 0 && prefixLength != 12) return false;
        var start = prefixLength == 0 ? 0 : 6;
        List<Vector3> output;
        // Emits triangles a-b-c and a-c-d, each with its own vertices, in the order given. No
        // vertex is shared, so the index list can simply count up.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        { output.Add(a); output.Add(b); output.Add(c); output.Add(a); output.Add(c); output.Add(d); }
        // Each section yields three quads of 6 vertices (18 in all) and each end group one quad,
        // hence at most 18n + 12.
        output = new List<Vector3>(18 * topCount + 12);
        // The first end group keeps its edge 0-1 and cuts its sides 1-2 and 0-5.
        if (prefixLength == 12) Quad(source[0], source[1], Cut(source[1], source[2]), Cut(source[0], source[5]));
        for (var section = 0; section < topCount; section++)
        {
            var block = topFaces[section];
            // Sections must follow one another in order at 24-vertex steps from start. Any gap,
            // reordering or overlap rejects the mesh.
            if (block != start + 24 * section) return false;
            var nearLeft = source[block]; var farLeft = source[block + 1];
            var farRight = source[block + 2]; var nearRight = source[block + 5];
            var nearLeftBase = source[block + 6]; var nearRightBase = source[block + 7];
            var farRightBase = source[block + 8]; var farLeftBase = source[block + 11];
            // Vertices 12 to 23 must repeat the named corners from 0 to 11 at these positions.
            // This confirms the section has the expected shape before its vertices are used.
            if (source[block + 12] != nearLeft || source[block + 13] != nearLeftBase || source[block + 14] != farLeftBase
                || source[block + 17] != farLeft || source[block + 18] != nearRight || source[block + 19] != farRight
                || source[block + 20] != farRightBase || source[block + 23] != nearRightBase) return false;
            // The top quad is kept whole. The two side quads keep their top edge and shorten each
            // slope edge with Cut.
            Quad(nearLeft, farLeft, farRight, nearRight);
            Quad(nearLeft, Cut(nearLeft, nearLeftBase), Cut(farLeft, farLeftBase), farLeft);
            Quad(nearRight, farRight, Cut(farRight, farRightBase), Cut(nearRight, nearRightBase));
        }
        if (prefixLength == 12)
        {
            // The last six vertices form the closing group, which is cut the same way as the
            // first.
            var last = source.Length;
            Quad(source[last - 6], Cut(source[last - 6], source[last - 5]),
                Cut(source[last - 1], source[last - 4]), source[last - 1]);
        }
        vertices = output.ToArray();
        // Indices run from 0 to n-1, one per emitted vertex.
        triangles = new int[vertices.Length];
        for (var i = 0; i < triangles.Length; i++) triangles[i] = i;
        return true;
    }

    internal static void Bind(Assembly highways)
    {
        embankmentType = highways.GetType("KerbinHighways.EmbankmentMesh", true);
        topFacesField = embankmentType.GetField("TopFaces", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("EmbankmentMesh.TopFaces");
        meshField = embankmentType.GetField("Mesh", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("EmbankmentMesh.Mesh");
    }

    /// <summary>Requests a re-scan; its existing fills keep their colliders until each is reached.</summary>
    public static void Published() => pending = true;

    /// <summary>
    /// milliseconds is the time allowed for trimming in this call. The check runs before each Swap,
    /// so one slow Swap can overrun the budget, and a budget of zero or less trims nothing.
    /// </summary>
    internal static void Step(double milliseconds)
    {
        if (embankmentType is null) return;
        if (pending)
        {
            // Snapshot the scene once per request instead of searching it on every step.
            pending = false;
            queue.Clear();
            fills.Clear();
            // Each found component is both queued for a single trim and kept for culling. Clearing
            // first drops any queue left over from an earlier request.
            foreach (var component in UnityEngine.Object.FindObjectsOfType(embankmentType))
            {
                queue.Enqueue((Component)component);
                fills.Add((Component)component);
            }
        }
        if (Time.unscaledTime >= nextCull)
        {
            // Culling runs every half second of unscaled time, whether or not trimming is pending.
            nextCull = Time.unscaledTime + 0.5f;
            Cull();
        }
        if (queue.Count == 0) return;
        var watch = Stopwatch.StartNew();
        while (queue.Count > 0 && watch.Elapsed.TotalMilliseconds < milliseconds) Swap(queue.Dequeue());
        if (queue.Count == 0 && Trimmed != logged)
        {
            logged = Trimmed;
            UnityEngine.Debug.Log($"[KerbinHighwaysConnected] Embankment colliders trimmed: {Trimmed} total, {Kept} left as built.");
        }
    }

    /// <summary>Shows only the embankments whose world bounds, covering the mesh in every pose, are near.</summary>
    private static void Cull()
    {
        var hidden = 0;
        // Walks backwards so RemoveAt does not skip the next entry. Destroyed components compare
        // equal to null under Unity's == and are dropped.
        for (var i = fills.Count - 1; i >= 0; i--)
        {
            var owner = fills[i];
            if (owner == null) { fills.RemoveAt(i); continue; }
            var renderer = owner.GetComponent<MeshRenderer>();
            var mesh = meshField.GetValue(owner) as Mesh;
            if (renderer == null || mesh == null) continue;
            var bounds = mesh.bounds;
            var t = owner.transform;
            // extents.magnitude is the radius of a sphere around the local bounds. Scaling it by
            // the largest axis scale covers the mesh in any rotation. For example, extents (3, 4,
            // 0) at scale 2 give a reach of 10 and a cube 20 wide.
            var reach = bounds.extents.magnitude * Mathf.Max(t.lossyScale.x, Mathf.Max(t.lossyScale.y, t.lossyScale.z));
            var near = DistanceGate.Near(new Bounds(t.TransformPoint(bounds.center), Vector3.one * (2f * reach)));
            // Writes only when the state changes.
            if (renderer.enabled != near) renderer.enabled = near;
            if (!near) hidden++;
        }
        Hidden = hidden;
    }

    private static void Swap(Component owner)
    {
        if (owner == null) return;
        var collider = owner.GetComponent<MeshCollider>();
        var mesh = meshField.GetValue(owner) as Mesh;
        // A collider already holding a different mesh, such as an earlier trim, is left alone and
        // not counted, so a re-scan never trims twice.
        if (collider == null || mesh == null || collider.sharedMesh != mesh) return;
        try
        {
            if (topFacesField.GetValue(owner) is int[] starts
                && Trim(mesh.vertices, starts, out var cut, out var indices))
            {
                var colliderMesh = new Mesh { name = mesh.name + " collision" };
                colliderMesh.vertices = cut;
                colliderMesh.triangles = indices;
                colliderMesh.RecalculateBounds();
                // One OwnedMesh per GameObject holds the current substitute. The mesh it replaces
                // is destroyed first, so trimmed meshes do not pile up.
                var owned = owner.GetComponent<OwnedMesh>() ?? owner.gameObject.AddComponent<OwnedMesh>();
                if (owned.Value != null) UnityEngine.Object.Destroy(owned.Value);
                owned.Value = colliderMesh;
                collider.sharedMesh = colliderMesh;
                Trimmed++;
                return;
            }
        }
        catch (Exception error)
        {
            // Only the first failure is logged. The mesh is then counted as kept.
            if (!reported) UnityEngine.Debug.LogWarning($"[KerbinHighwaysConnected] Embankment collider trim skipped: {error}");
            reported = true;
        }
        // Reached when the layout is not recognised, when the top faces are not an int array, or
        // when Trim threw. Each component is counted once.
        if (kept.Add(owner)) Kept++;
    }
}

/// <summary>Destroys the substitute collider mesh with its owner.</summary>
public sealed class OwnedMesh : MonoBehaviour
{
    internal Mesh Value;
    /// <summary>
    /// Runs when the component or its GameObject is destroyed, freeing the mesh the collider was
    /// using.
    /// </summary>
    public void OnDestroy()
    {
        if (Value != null) UnityEngine.Object.Destroy(Value);
        Value = null;
    }
}

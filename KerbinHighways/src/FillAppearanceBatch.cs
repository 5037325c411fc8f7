/*
 * Samples ground colour from loaded terrain meshes for many points at once. On the main thread,
 * Capture finds the terrain quad under each anchor and copies that quad's mesh data and transform
 * into a Snapshot shared by all queries on the same quad. It then records a Query holding the
 * point in quad-local space. Prepare samples every captured query on a worker task, and Release
 * drops the copied arrays afterwards. Current on Snapshot and Query tells callers whether the live
 * quad has changed since it was copied.
 */
namespace KerbinHighways
{    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using UnityEngine;
    internal sealed class TerrainCandidateSnapshot<T>
    {        private object owner; private long revision; private T[] values;
        /// <summary>
        /// Recaptures when nothing is cached, when the body differs or when the revision has moved;
        /// otherwise it returns the same array. Clear keeps the revision, but nulling values forces
        /// the next call to recapture.
        /// </summary>
        internal T[] Get(object body, long current, Func<T[]> capture)
        {
            if (values == null || body != owner || revision != current) { var refreshed = capture(); owner = body; revision = current; values = refreshed; }
            return values;
        }
        internal void Clear() { owner = null; values = null; }
    }
    internal sealed class FillAppearanceBatch
    {
        internal const int MaximumQueries = 32, MinimumIndexedQueries = 16;
        internal const long MaximumSnapshotBytes = 32 * 1024L * 1024L; internal long SnapshotBytes;
        internal long SearchMilliseconds; internal int TerrainScans;
        /// <summary>
        /// Callers stop adding once 32 queries are held or the copied mesh data reaches 32 MiB,
        /// whichever comes first.
        /// </summary>
        internal bool Full { get { return Queries.Count >= MaximumQueries || SnapshotBytes >= MaximumSnapshotBytes; } }
        internal Query Capture(CelestialBody body, Vector3d anchor)
        {
            // Candidate quads are rescanned only when the body or the sampler revision changes,
            // and TerrainScans counts those rescans.
            var quads = candidates.Get(body, TerrainMaterialSampler.Revision, () => { TerrainScans++; return TerrainMaterialSampler.LoadedQuads(body).ToArray(); });
            var world = body.transform.TransformPoint((Vector3)anchor); var quad = TerrainMaterialSampler.Find(body, world, quads);
            if (quad == null) throw new InvalidOperationException("Local terrain is not loaded yet. Enter flight near the road, then retry earthworks.");
            var texture = StaticGroundMaterial.TextureFor(quad);
            // A quad is copied once per batch. The copy is reused for later queries while the live
            // mesh, material, visibility and transform still match it.
            if (!snapshots.TryGetValue(quad, out var snapshot) || !snapshot.Current)
            {
                var mesh = quad.mesh; var transform = quad.transform;
                snapshot = new Snapshot { Quad = quad, Mesh = mesh, Edge = (int)quad.edgeState, Parent = transform.parent, Position = transform.localPosition, Rotation = transform.localRotation, Scale = transform.localScale, Bounds = mesh.bounds, Vertices = mesh.vertices, Triangles = mesh.triangles, Colours = mesh.colors };
                // Sampling needs one colour per vertex and at least one triangle.
                if (snapshot.Colours.Length != snapshot.Vertices.Length || snapshot.Triangles.Length < 3) throw new InvalidOperationException("Loaded terrain has no readable vertex colours. Move near the road and retry earthworks.");
                // The estimate uses 12 bytes per Vector3, 4 per index and 16 per Color. For
                // example, 1,000 vertices with 6,000 indices count as 52,000 bytes.
                SnapshotBytes += snapshot.Vertices.Length * 12L + snapshot.Triangles.Length * 4L + snapshot.Colours.Length * 16L;
                snapshots[quad] = snapshot; allSnapshots.Add(snapshot);
            }
            // The point is stored in the quad's local space so that it matches the copied
            // vertices.
            var query = new Query { Texture = texture, Point = quad.transform.InverseTransformPoint(world), Source = snapshot };
            snapshot.Queries.Add(query); Queries.Add(query); return query;
        }
        internal Task Prepare(CancellationToken cancel)
        {
            // Only queries captured before this call are sampled. The lists are copied, so later
            // Capture calls cannot change the running work.
            var work = allSnapshots.ToArray(); var queries = Queries.ToArray();
            // SearchMilliseconds covers index building and sampling, and it is set only when the
            // task runs to the end without cancellation.
            return Task.Run(() => { var timer = Stopwatch.StartNew(); SampleCaptured(work, queries, cancel); SearchMilliseconds = timer.ElapsedMilliseconds; }, cancel);
        }
        internal static void SampleCaptured(Snapshot[] work, Query[] queries, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var options = new ParallelOptions { MaxDegreeOfParallelism = TerrainWorkBudget.Workers, CancellationToken = cancel };
            // Indexes are built in a first pass because the second pass reads Index. Only
            // snapshots with at least 16 queries get one; those with fewer queries interpolate
            // directly.
            Parallel.ForEach(work, options, snapshot => snapshot.Index = snapshot.Queries.Count >= MinimumIndexedQueries ? new TerrainColourIndex(snapshot.Vertices, snapshot.Triangles, snapshot.Colours, cancel) : null);
            // Each query writes only its own fields, so queries can run in parallel. Valid marks
            // that Ground has been filled.
            Parallel.ForEach(queries, options, query => { cancel.ThrowIfCancellationRequested(); var snapshot = query.Source; query.Ground = snapshot.Index == null ? TerrainColourSample.Interpolate(snapshot.Vertices, snapshot.Triangles, snapshot.Colours, query.Point, out var ignored) : snapshot.Index.Read(query.Point, out ignored); query.Valid = true; });
        }
        internal void Release()
        {
            // This clears the arrays the worker reads, so it must run only after the Prepare task
            // has finished.
            foreach (var snapshot in allSnapshots) { snapshot.Vertices = null; snapshot.Triangles = null; snapshot.Colours = null; snapshot.Index = null; snapshot.Queries.Clear(); }
            foreach (var query in Queries) { query.Source = null; query.Texture = null; }
            allSnapshots.Clear(); snapshots.Clear(); Queries.Clear(); candidates.Clear();
        }
        private readonly Dictionary<PQ, Snapshot> snapshots = new Dictionary<PQ, Snapshot>();
        private readonly TerrainCandidateSnapshot<PQ> candidates = new TerrainCandidateSnapshot<PQ>();
        internal readonly List<Query> Queries = new List<Query>(); private readonly List<Snapshot> allSnapshots = new List<Snapshot>();
        internal sealed class Snapshot { internal PQ Quad; internal Mesh Mesh; internal int Edge; internal Transform Parent; internal Vector3 Position, Scale; internal Quaternion Rotation; internal Bounds Bounds; internal Vector3[] Vertices; internal int[] Triangles; internal Color[] Colours; internal TerrainColourIndex Index; internal readonly List<Query> Queries = new List<Query>();
            /// <summary>
            /// The copy is compared by reference and by value against the live quad. Any change in
            /// mesh, renderer material, visibility, edge state, bounds or local transform makes it
            /// stale.
            /// </summary>
            internal bool Current { get { return Quad != null && Quad.mesh == Mesh && Mesh != null && Quad.meshRenderer != null && Quad.meshRenderer.sharedMaterial != null && Quad.isVisible && (int)Quad.edgeState == Edge && Mesh.bounds == Bounds && Quad.transform.parent == Parent && Quad.transform.localPosition == Position && Quad.transform.localRotation == Rotation && Quad.transform.localScale == Scale; } } }
        internal sealed class Query { internal Texture Texture; internal Color Ground; internal Vector3 Point; internal bool Valid;
            /// <summary>
            /// A query is also stale when the quad's texture differs from the one seen at capture.
            /// </summary>
            internal bool Current { get { return Source.Current && StaticGroundMaterial.TextureFor(Source.Quad) == Texture; } }
            internal Snapshot Source; }
    }
}

/*
 * Rebuilds roadside earthworks over several frames as a Unity component. Begin compares the
 * requested roads with the committed set, then Pump drives either a Build or a ResetOnly iterator.
 * Pump yields to the next frame whenever a step yields int.MinValue or 8 ms of work have passed.
 * Build waits for any pending hard cache reset, computes fill geometry on a worker task, and
 * creates meshes, materials and colliders on the main thread under a staging root. Only then does
 * it move the new per-road roots under the long-lived applied root, publish cuttings, spot-check
 * colliders and cutting clearance near the vessel, and rebuild piers. The fill cache and the
 * pending reset task are static, so every instance shares them.
 */
using KerbalKonstructs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbinHighways
{
    public sealed class EarthMeshRunner : MonoBehaviour
    {
        /// <summary>
        /// Long-lived root parented to the body that holds one child root per committed road. It
        /// stays null until the first Build commits, and its local position is the anchor that
        /// every mesh offset is measured from.
        /// </summary>
        private GameObject applied;
        /// <summary>
        /// Root of the Build in progress. Cancel disposes it, and Build's finally block disposes it
        /// only while it is still the current staging root.
        /// </summary>
        private GameObject staging;
        /// <summary>
        /// Cancels the worker tasks of the running Build. Cancel cancels it, disposes it and sets
        /// it to null.
        /// </summary>
        private CancellationTokenSource geometryCancel;
        private static FillGeometryCache fillCache;
        /// <summary>
        /// Latest hard-reset disk-clearing task. Each new reset chains after the previous one, and
        /// AwaitCacheReset clears this field only if it still holds the task it waited for.
        /// </summary>
        private static Task<int> cacheResetWork;
        internal string Status = "";
        internal string Error = "";
        /// <summary>
        /// True from the moment Begin starts a coroutine until Pump finishes, or until Cancel stops
        /// the work.
        /// </summary>
        internal bool IsBuilding;
        internal bool HighlightFill;
        /// <summary>
        /// Road sources of the last committed build, keyed by identifier. EarthworkUpdate.Plan
        /// compares against them, and they are replaced by update.Sources only at commit.
        /// </summary>
        private Dictionary<string, EarthSegment[]> committed = new Dictionary<string, EarthSegment[]>();
        /// <summary>
        /// Maps each committed road identifier to its root under applied, so a changed or removed
        /// road's meshes can be disposed without touching the other roads.
        /// </summary>
        private readonly Dictionary<string, GameObject> roadRoots = new Dictionary<string, GameObject>();

        /// <summary>
        /// Returns GameData/KerbinHighways/PluginData/&lt;name&gt; under the application root. The
        /// names used here are "FillCache" (.khf files) and "TerrainCache" (.khc files).
        /// </summary>
        private static string CacheDirectory(string name)
        {
            return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", name);
        }

        public void Awake()
        {
            // Because fillCache is static, only the first instance creates it; later instances
            // reuse the same cache and its hit counters.
            if (fillCache == null) fillCache = new FillGeometryCache(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData", "FillCache"));
        }

        internal bool HasCommittedSurfaces
        {
            // Counts only meshes already committed under an active applied root. Meshes still
            // under staging during a build are not included.
            get { return applied != null && applied.activeSelf; }
        }
        internal void SetHighlight(bool enabled)
        {
            // Stores the flag so that fills created by later builds are highlighted at commit as
            // well. It also applies the flag now to every owner under applied; staging meshes are
            // not touched.
            HighlightFill = enabled;
            if (applied != null) foreach (var owner in applied.GetComponentsInChildren<EmbankmentMesh>()) owner.Highlight(enabled);
        }
        internal void Cancel()
        {
            // Cancels and disposes the token first, so worker tasks stop. StopAllCoroutines then
            // halts Pump before it can reset IsBuilding, which is why that flag is cleared here.
            if (geometryCancel != null) { geometryCancel.Cancel(); geometryCancel.Dispose(); geometryCancel = null; }
            StopAllCoroutines(); Dispose(staging); staging = null; IsBuilding = false;
        }
        internal void Clear()
        {
            // Leaves the committed set empty, so the next Plan has nothing to reuse.
            Cancel(); Dispose(applied); applied = null; committed.Clear(); roadRoots.Clear();
        }
        public void OnDestroy() { Clear(); }
        internal static void Dispose(GameObject root)
        {
            // Deactivates first so the meshes vanish at once, since Unity's Destroy only takes
            // effect at the end of the frame. Owners on inactive children are released too,
            // because true is passed.
            if (root == null) return; root.SetActive(false);
            foreach (var owner in root.GetComponentsInChildren<EmbankmentMesh>(true)) owner.Release();
            UnityEngine.Object.Destroy(root);
        }
        internal void Begin(CelestialBody body, Dictionary<string, EarthSegment[]> roads, bool force = false, bool hardReset = false)
        {
            // Any running build is cancelled before planning, so at most one Build ever owns
            // staging and geometryCancel.
            Cancel(); Error = "";
            // A hard reset drops the scene objects and in-memory sampling and cutting state
            // synchronously. Deleting cache files is left to a background task that later builds
            // wait for.
            if (hardReset)
            {
                Clear();
                NativeCuttings.Clear(); StaticGroundMaterial.ClearSamplingCache();
                if (fillCache != null) fillCache.Retire();
                CuttingGeometryCache cuts = CuttingMeshService.RetireSharedCache();
                // The previous reset task is captured so the new task waits for it before flushing
                // and deleting, so resets never clear the same directories at once.
                Task<int> previous = cacheResetWork;
                string fillDirectory = CacheDirectory("FillCache");
                string cutDirectory = CacheDirectory("TerrainCache");
                cacheResetWork = Task.Run(delegate
                {
                    // Failures of the earlier reset are ignored here; only the ordering matters.
                    if (previous != null) { try { previous.GetAwaiter().GetResult(); } catch (Exception) { } }
                    if (cuts != null) cuts.Flush();
                    // Returns the two Clear results added together, which AwaitCacheReset logs as
                    // the number of cleared disk entries.
                    return TerrainCacheFiles.Clear(fillDirectory, ".khf") + TerrainCacheFiles.Clear(cutDirectory, ".khc");
                });
                // Reading Exception on a faulted task marks it observed, so .NET does not raise it
                // as an unobserved task exception. The same pattern follows every Task.Run below.
                cacheResetWork.ContinueWith(delegate(Task<int> t) { AggregateException ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            EarthworkUpdate update = EarthworkUpdate.Plan(committed, roads, force || hardReset);
            // With nothing changed and no hard reset, Begin only reports the reuse count and
            // returns. No coroutine starts and IsBuilding stays false.
            if (update.Empty && !hardReset) { Status = "Earthworks unchanged; reused " + update.Reused + " road pieces."; return; }
            // With every road removed there is nothing to build, so the removed roads' surfaces,
            // colliders and cuttings go now, as a hard reset drops them.
            if (update.Sources.Count == 0 && !hardReset) { Clear(); NativeCuttings.Clear(); }
            IsBuilding = true;
            Status = "Updating " + update.Changed.Count + " road pieces; reusing " + update.Reused + " unchanged pieces…";
            // ResetOnly is chosen when there are no sources, because Build reads the first source
            // and all[0] to place its anchor.
            StartCoroutine(Pump((update.Sources.Count == 0 ? ResetOnly() : Build(body, update)).GetEnumerator()));
        }

        /// <summary>
        /// Polls the reset task and yields int.MinValue each time, so Pump gives up the frame on
        /// every poll instead of spinning.
        /// </summary>
        private IEnumerable<int> AwaitCacheReset()
        {
            Task<int> reset = cacheResetWork;
            if (reset == null) yield break;
            Status = "Removing all generated terrain and clearing fill/cutting caches…";
            while (!reset.IsCompleted) yield return int.MinValue;
            // If another hard reset replaced cacheResetWork while this one was awaited, the cache
            // is not recreated yet. That newer task chains on this one and will be awaited by its
            // own build. A failed reset is dropped too, so the next build does not await it again.
            bool current = ReferenceEquals(cacheResetWork, reset);
            if (current) { fillCache = new FillGeometryCache(CacheDirectory("FillCache")); cacheResetWork = null; }
            // GetResult rethrows a failed reset, and Advance then reports it once as the build error.
            int removed = reset.GetAwaiter().GetResult();
            if (current)
            {
                Debug.Log("[KerbinHighways] Hard terrain reset: removed generated meshes/controller; cleared " + removed + " disk cache entries; rebuilding from fresh sources.");
            }
        }
        private IEnumerable<int> ResetOnly()
        {
            foreach (int step in AwaitCacheReset()) yield return step;
            Status = "Cleared all generated terrain; no terrain-capable pieces to rebuild.";
        }

        /// <summary>
        /// Wraps MoveNext so an exception from the iterator ends the run with Error and Status set
        /// and the exception logged, instead of escaping into the coroutine. Returns false on
        /// failure.
        /// </summary>
        private bool Advance(IEnumerator<int> work, out bool more)
        {
            try { more = work.MoveNext(); return true; }
            catch (Exception e)
            {
                more = false; Error = e.GetBaseException().Message; Status = "Earthworks failed: " + Error;
                Debug.LogError("[KerbinHighways] " + e); return false;
            }
        }
        /// <summary>
        /// Runs as many iterator steps per frame as fit. It breaks to the next frame when a step
        /// yields int.MinValue, which marks a wait, or once 8 ms have passed. For example, 200
        /// steps of 0.05 ms each fit in about one frame, while a waiting loop costs one frame per
        /// poll. Other yielded values, such as meshCount or 1, never force a frame on their own.
        /// </summary>
        private IEnumerator Pump(IEnumerator<int> work)
        {
            // Disposing the iterator runs Build's finally block when the work ends or fails.
            using (work)
            {
                var budget = Stopwatch.StartNew();
                while (true)
                {
                    bool more; if (!Advance(work, out more) || !more) break;
                    if (work.Current == int.MinValue || budget.ElapsedMilliseconds >= 8)
                    {
                        yield return null; budget.Restart();
                    }
                }
            }
            // Reached after completion or failure, but not after Cancel, which stops this
            // coroutine first.
            IsBuilding = false;
        }

        private IEnumerable<int> Build(CelestialBody body, EarthworkUpdate update)
        {
            foreach (int step in AwaitCacheReset()) yield return step;
            // The vessel position is read once here to order the work. Later checks re-read the
            // active vessel because it may change over many frames.
            Vessel vesselAtStart = FlightGlobals.ActiveVessel;
            // Projects the vessel onto a sphere of body radius when it is on this body; otherwise
            // it falls back to the first point of the first source.
            Vector3d surface = vesselAtStart != null && vesselAtStart.mainBody == body ? body.GetRelSurfacePosition(vesselAtStart.GetWorldPos3D()).normalized * body.Radius : update.Sources.Values.First()[0].A;
            // Changed roads are ordered nearest-first. identifiers, snapshot and roads share this
            // order, so roadIndex also indexes prepared.Roads.
            string[] identifiers = update.Changed.OrderBy(id => TerrainPriority.Distance(EarthworkRegion.Road(update.Sources[id]), surface)).ToArray();
            EarthSegment[][] snapshot = identifiers.Select(id => update.Sources[id]).ToArray();
            List<EarthSegment[]> roads = snapshot.ToList();
            // Includes the unchanged roads too, so the field and the neighbouring geometry see
            // every road, not only the rebuilt ones.
            EarthSegment[] all = update.Sources.Values.SelectMany(r => r).ToArray();
            Dictionary<string, GameObject> freshRoots = new Dictionary<string, GameObject>();
            List<EmbankmentMesh> updatedOwners = new List<EmbankmentMesh>();
            GameObject root = new GameObject("KHAppliedEarthworkMeshes");
            // Starts hidden as staging. Cancel or the finally block discards it if the build does
            // not reach commit.
            root.transform.SetParent(body.transform, false); root.SetActive(false); staging = root;
            // Reuses applied's position when it exists. The road roots keep a zero local offset
            // when they move under applied, so mesh offsets measured from rootAnchor stay correct.
            root.transform.localPosition = applied != null ? applied.transform.localPosition : (Vector3)(all[0].A.normalized * all[0].HeightA);
            Vector3d rootAnchor = root.transform.localPosition;
            int meshCount = 0;
            try
            {
                geometryCancel = new CancellationTokenSource();
                CancellationToken token = geometryCancel.Token;
                bool initialBuild = applied == null;
                // On the first build the staging root is visible at once, so fills appear as they
                // are created. Later builds stay hidden until commit, and the old meshes stay in
                // view meanwhile.
                if (initialBuild) root.SetActive(true);
                EarthworkField initialField = null;
                // The first build publishes the cutting field with an empty tile list before any
                // fill exists. It then waits for terrain collision under the vessel, so the vessel
                // is not left over an unfinished cut.
                if (initialBuild)
                {
                    Status = "Preparing cutting field before fills…";
                    Task<EarthworkField> fieldWork = Task.Run(() => new EarthworkField(all), token);
                    fieldWork.ContinueWith(delegate(Task<EarthworkField> t) { AggregateException ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    while (!fieldWork.IsCompleted) yield return int.MinValue;
                    initialField = fieldWork.GetAwaiter().GetResult();
                    NativeCuttings.Update(body, new List<CuttingTile>(), initialField, update);
                    Debug.Log("[KerbinHighways] Initial cutting field published before fill restoration.");
                    yield return int.MinValue;
                    Vessel vessel = FlightGlobals.ActiveVessel;
                    if (vessel != null && vessel.mainBody == body)
                    {
                        Vector3d point = body.GetRelSurfacePosition(vessel.GetWorldPos3D());
                        Vector3 world = body.transform.TransformPoint(point);
                        // Waits at most 30 s of real time for a terrain quad under the vessel.
                        double deadline = Time.realtimeSinceStartup + 30f;
                        Status = "Preparing nearby cutting collision before fills…";
                        while (TerrainMaterialSampler.Find(body, world, null) == null && Time.realtimeSinceStartup < deadline) yield return int.MinValue;
                        double natural = NativeCuttings.Natural(body, point.normalized);
                        // A cut is assumed at the vessel when natural terrain lies more than 5 cm
                        // above the field height there. In that case it waits up to 10 s for
                        // cutting collision within 24 units.
                        if (natural - initialField.Height(point.normalized * body.Radius, natural, 0) > .05)
                        {
                            world = body.transform.TransformPoint(point.normalized * natural);
                            deadline = Time.realtimeSinceStartup + 10f;
                            while (!NativeCuttings.ReadyNear(body, world, 24f) && Time.realtimeSinceStartup < deadline) yield return int.MinValue;
                            Debug.Log("[KerbinHighways] Nearby initial cutting collision ready=" + NativeCuttings.ReadyNear(body, world, 24f) + "; starting fill workers.");
                        }
                    }
                }
                Status = "Loading cached terrain; generating only missing or changed pieces (" + update.Changed.Count + " requested, " + update.Reused + " already loaded)…";
                // initialField is null on later builds. update.Force and the shared cache are
                // passed so the worker can load unchanged geometry instead of regenerating it.
                Task<EarthworkJobs> work = Task.Run(() => EarthworkJobs.Build(snapshot, all, rootAnchor, token, fillCache, update.Force, initialField), token);
                work.ContinueWith(delegate(Task<EarthworkJobs> t) { AggregateException ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                while (!work.IsCompleted) yield return int.MinValue;
                // Rethrows any worker failure, including cancellation, into Advance.
                EarthworkJobs prepared = work.GetAwaiter().GetResult();
                EarthworkField field = prepared.Field;
                Debug.Log("[KerbinHighways] Worker earthwork geometry: " + prepared.Milliseconds + " ms; " + snapshot.Sum(r => r.Length) + " changed sections; " + update.Reused + " pieces reused, geometry workers=" + TerrainWorkBudget.Workers + "; fill cache hits=" + fillCache.Hits + ", disk hits=" + fillCache.DiskHits + ", misses=" + fillCache.Misses + ".");
                Stopwatch restoreTimer = Stopwatch.StartNew();
                Stopwatch phaseTimer = new Stopwatch();
                double captureMs = 0, materialMs = 0, meshMs = 0, colliderMs = 0; long colourMs = 0;
                int staleSamples = 0, terrainScans = 0;
                var items = new List<RestoreItem>();
                // One zero-filled uv2 array per vertex count, shared by every mesh of that size in
                // this build.
                Dictionary<int, Vector2[]> emptyUV = new Dictionary<int, Vector2[]>();
                for (int roadIndex = 0; roadIndex < roads.Count; roadIndex++)
                {
                    // Each changed road gets its own root, registered in freshRoots, so at commit
                    // it can replace that road's old root.
                    GameObject roadRoot = new GameObject("KHEarthwork_" + identifiers[roadIndex]);
                    roadRoot.transform.SetParent(root.transform, false);
                    freshRoots.Add(identifiers[roadIndex], roadRoot);
                    foreach (PreparedFill fill in prepared.Roads[roadIndex]) items.Add(new RestoreItem { Fill = fill, Root = roadRoot });
                    yield return meshCount;
                }
                var identity = new RoadFrame(Vector3d.forward, Vector3d.up);
                // Fills from all roads are sorted by the distance of their bounds from the vessel,
                // so nearby fills get materials and meshes first.
                Dictionary<RestoreItem, double> priorities = new Dictionary<RestoreItem, double>();
                foreach (RestoreItem item in items) priorities.Add(item, TerrainPriority.Distance(TerrainPriority.Bounds(item.Fill.Bounds, rootAnchor, identity, body.Radius), surface));
                items.Sort(delegate(RestoreItem a, RestoreItem b) { return priorities[a].CompareTo(priorities[b]); });
                // Works in batches of at most 32 fills, or fewer once batch.Full reports true.
                // Each batch is captured, searched on a worker, then built.
                for (int first = 0; first < items.Count;)
                {
                    var batch = new FillAppearanceBatch();
                    int last = first;
                    while (last < items.Count && last - first < 32 && !batch.Full)
                    {
                        RestoreItem item = items[last++];
                        EmbankmentGeometry geometry = item.Fill.Geometry;
                        // Concrete fills need no ground sample because they get FoundationMaterial
                        // later.
                        if (!geometry.Concrete)
                        {
                            phaseTimer.Restart();
                            // The capture point is the same anchor used as materialAnchor below:
                            // the mesh origin plus the vertex picked by the first TopFaces entry.
                            item.Appearance = batch.Capture(body, geometry.Origin + (Vector3d)geometry.Vertices[geometry.TopFaces[0]]);
                            captureMs += phaseTimer.Elapsed.TotalMilliseconds;
                        }
                        yield return meshCount;
                    }
                    if (batch.Queries.Count > 0)
                    {
                        // The colour search for the whole batch runs off the main thread. Its
                        // result lands in each captured Appearance.
                        Task appearanceWork = batch.Prepare(token);
                        appearanceWork.ContinueWith(delegate(Task t) { AggregateException ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        while (!appearanceWork.IsCompleted) yield return int.MinValue;
                        appearanceWork.GetAwaiter().GetResult();
                        colourMs += batch.SearchMilliseconds;
                    }
                    for (int index = first; index < last; index++)
                    {
                        Status = "Restoring fill meshes " + (index + 1) + " / " + items.Count + "; geometry loaded from cache where available";
                        RestoreItem item = items[index];
                        PreparedFill fill = item.Fill;
                        EmbankmentGeometry geometry = fill.Geometry;
                        Vector3d meshOrigin = geometry.Origin;
                        Vector3d localOrigin = meshOrigin - rootAnchor;
                        Vector3d materialAnchor = meshOrigin + (Vector3d)geometry.Vertices[geometry.TopFaces[0]];
                        phaseTimer.Restart();
                        GameObject go = new GameObject("KHEmbankment_" + meshCount++);
                        // Created inactive so the renderer and collider can be attached before
                        // anything is shown or simulated.
                        go.SetActive(false); go.layer = 15;
                        go.transform.SetParent(item.Root.transform, false);
                        go.transform.localPosition = localOrigin;
                        go.transform.localRotation = Quaternion.identity;
                        go.transform.localScale = Vector3.one;
                        EmbankmentMesh owner = go.AddComponent<EmbankmentMesh>();
                        updatedOwners.Add(owner);
                        meshMs += phaseTimer.Elapsed.TotalMilliseconds;
                        phaseTimer.Restart();
                        // Material choice: concrete fills get the foundation material. A valid and
                        // current sample builds ground material from its texture. Otherwise the
                        // ground is resampled here synchronously, which throws if no terrain quad
                        // is loaded and ends the build through Advance.
                        if (geometry.Concrete)
                            owner.Material = FoundationMaterial.Create();
                        else if (item.Appearance.Valid && item.Appearance.Current)
                            owner.Material = StaticGroundMaterial.Create(item.Appearance.Texture, item.Appearance.Ground);
                        else
                        {
                            staleSamples++; PQ quad = TerrainMaterialSampler.Find(body, body.transform.TransformPoint(materialAnchor), null);
                            if (quad == null) throw new InvalidOperationException("Local terrain is not loaded yet. Enter flight near the road, then retry earthworks.");
                            owner.Material = StaticGroundMaterial.Create(body, materialAnchor, quad);
                        }
                        // Drops the query so the batch can be released once the loop ends.
                        item.Appearance = null;
                        materialMs += phaseTimer.Elapsed.TotalMilliseconds;
                        phaseTimer.Restart(); owner.Mesh = new Mesh { name = go.name };
                        Vector2[] zeros;
                        if (!emptyUV.TryGetValue(fill.Vertices.Length, out zeros)) emptyUV.Add(fill.Vertices.Length, zeros = new Vector2[fill.Vertices.Length]);
                        Mesh mesh = owner.Mesh; mesh.vertices = fill.Vertices; mesh.uv = fill.UV; mesh.uv2 = zeros;
                        // calculateBounds is false because the bounds come from fill.Bounds on the
                        // next line.
                        mesh.SetTriangles(geometry.Triangles, 0, false); mesh.normals = fill.Normals;
                        mesh.tangents = fill.Tangents; mesh.bounds = fill.Bounds; owner.TopFaces = geometry.TopFaces.ToArray();
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = owner.Material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        renderer.receiveShadows = true;
                        meshMs += phaseTimer.Elapsed.TotalMilliseconds;
                        phaseTimer.Restart();
                        MeshCollider collider = go.AddComponent<MeshCollider>();
                        // A non-convex collider matches the rendered surface exactly.
                        collider.convex = false;
                        collider.sharedMesh = mesh;
                        colliderMs += phaseTimer.Elapsed.TotalMilliseconds;
                        go.SetActive(true);
                        yield return meshCount;
                    }
                    terrainScans += batch.TerrainScans;
                    batch.Release();
                    first = last;
                }

                List<CuttingTile> tiles = new List<CuttingTile>();
                phaseTimer.Restart();
                // The first build already published its cuttings before the fills; later builds
                // publish the worker's field now.
                if (!initialBuild) NativeCuttings.Update(body, tiles, field, update);
                double publishMs = phaseTimer.Elapsed.TotalMilliseconds;
                if (applied == null)
                {
                    // The first commit creates applied at the staging root's position, so the
                    // rootAnchor-relative mesh offsets stay valid.
                    applied = new GameObject("KHAppliedEarthworkCache");
                    applied.transform.SetParent(body.transform, false);
                    applied.transform.localPosition = root.transform.localPosition;
                }
                phaseTimer.Restart();
                // Old roots of removed and changed roads go first, because roadRoots.Add below
                // throws on an identifier that is still present.
                foreach (string id in update.Removed.Concat(update.Changed))
                {
                    GameObject old;
                    if (roadRoots.TryGetValue(id, out old)) { roadRoots.Remove(id); Dispose(old); }
                }
                foreach (var item in freshRoots) { item.Value.transform.SetParent(applied.transform, false); roadRoots.Add(item.Key, item.Value); }
                // staging is cleared before the root is disposed, so the finally block does not
                // dispose it again. By now its road roots have moved under applied.
                committed = update.Sources; staging = null; Dispose(root);
                applied.SetActive(true);
                foreach (EarthworkRegion region in update.Regions) RoadCollision.TerrainChanged(region);
                if (HighlightFill) foreach (EmbankmentMesh owner in updatedOwners) owner.Highlight(true);
                double commitMs = phaseTimer.Elapsed.TotalMilliseconds;
                Debug.Log("[KerbinHighways] Fill restoration: " + meshCount + " meshes; elapsed=" + restoreTimer.Elapsed.TotalSeconds.ToString("F3") + " s; main-thread capture=" + captureMs.ToString("F1") + " ms; colour workers=" + colourMs + " ms; materials=" + materialMs.ToString("F1") + " ms; mesh upload=" + meshMs.ToString("F1") + " ms; collider assignment=" + colliderMs.ToString("F1") + " ms; PQS publication=" + publishMs.ToString("F1") + " ms; commit=" + commitMs.ToString("F1") + " ms; terrain list captures=" + terrainScans + "; refreshed colour samples=" + staleSamples + ".");
                Status = "Updated " + meshCount + " embankment meshes; reused " + update.Reused + " road pieces; refining nearby terrain only…";
                Debug.Log("[KerbinHighways] " + Status);
                yield return int.MinValue;
                // The first build waits 5 s longer before checking. Every build then waits up to
                // 60 s for pending cuttings.
                double until = Time.realtimeSinceStartup + (initialBuild ? 5 : 0);
                while (Time.realtimeSinceStartup < until) yield return int.MinValue;
                until = Time.realtimeSinceStartup + 60f;
                while (NativeCuttings.Pending > 0 && Time.realtimeSinceStartup < until) yield return int.MinValue;
                // Syncs transforms so the raycasts below see colliders created or moved this
                // frame.
                Physics.SyncTransforms();
                int fillHits = 0, fillProbes = 0;
                // Takes up to 16 evenly spaced owners. With 40 owners the stride is ceil(40/16) =
                // 3, giving indices 0, 3 … 39, which is 14 owners.
                foreach (EmbankmentMesh owner in updatedOwners.Where((owner, index) => index % Math.Max(1, (int)Math.Ceiling(updatedOwners.Count / (double)TerrainWorkBudget.ValidationMeshes)) == 0).Take(TerrainWorkBudget.ValidationMeshes))
                {
                    MeshRenderer renderer = owner.GetComponent<MeshRenderer>();
                    MeshCollider collider = owner.GetComponent<MeshCollider>();
                    Vector3[] vertices = owner.Mesh.vertices; int[] indices = owner.Mesh.triangles; int hits = 0, probes = 0;
                    // About 24 samples per owner: 100 top faces give a stride of 4 and so 25
                    // probes.
                    for (int sample = 0; sample < owner.TopFaces.Length; sample += Math.Max(1, owner.TopFaces.Length / 24))
                    {
                        int i = owner.TopFaces[sample];
                        // Here a TopFaces entry is read as an offset into the triangle index
                        // array. The probe point is that triangle's centroid.
                        Vector3 p = (vertices[indices[i]] + vertices[indices[i + 1]] + vertices[indices[i + 2]]) / 3f;
                        Vector3 world = owner.transform.TransformPoint(p); Vector3 up = (world - body.transform.position).normalized;
                        // The ray starts 2 units above the centroid along the body radial and runs
                        // 4 units down, so it hits only a collider within 2 units of the surface.
                        probes++; if (collider.Raycast(new Ray(world + up * 2f, -up), out RaycastHit _, 4f)) hits++;
                    }
                    fillHits += hits; fillProbes += probes;
                    UnityEngine.Debug.Log("[KerbinHighways] Fill check " + owner.name + ": collider=" + hits + "/" + probes +
                        ", active=" + owner.gameObject.activeInHierarchy + ", renderer=" + renderer.enabled +
                        ", shader=" + owner.Material.shader.name + ", supported=" + owner.Material.shader.isSupported +
                        ", bounds=" + renderer.bounds + ", vertices=" + vertices.Length + ", visible=" + renderer.isVisible +
                        ", textures=" + string.Join(",", owner.Material.GetTexturePropertyNames()) +
                        ", vessel distance=" + (FlightGlobals.ActiveVessel == null ? -1f : Vector3.Distance(renderer.bounds.center, FlightGlobals.ActiveVessel.transform.position)));
                    yield return 1;
                }
                Debug.Log("[KerbinHighways] Native cutting callbacks: " + NativeCuttings.ReadReport());
                int roadCutExpected = 0, roadCutHits = 0, roadCutClear = 0, reportedFailures = 0;
                double maximumCover = 0;
                Vector3d focus = FlightGlobals.ActiveVessel == null ? rootAnchor.normalized * body.Radius : body.GetRelSurfacePosition(FlightGlobals.ActiveVessel.transform.position).normalized * body.Radius;
                // Keeps only segments of changed roads whose midpoints lie within 2500 units of
                // the focus. Comparing squared lengths avoids a square root.
                EarthSegment[][] localRoads = roads.Select(r => r.Where(segment => ((segment.A + segment.B) * .5 - focus).sqrMagnitude < 2500.0 * 2500.0).ToArray()).Where(r => r.Length > 0).ToArray();
                int validationSample = 0;
                foreach (EarthSegment segment in TerrainWorkBudget.Samples(localRoads, TerrainWorkBudget.ValidationSections))
                {
                    validationSample++;
                    Vector3d centre = (segment.A + segment.B) * .5; Vector3d up = centre.normalized;
                    Vector3d tangent = (segment.B - segment.A).normalized; Vector3d side = Vector3d.Cross(up, tangent).normalized;
                    // Probes the centre line and points at ±0.8 of WidthAt(.5) to each side.
                    foreach (double across in new[] { -.8, 0, .8 })
                    {
                        Vector3d direction = (centre + side * (segment.WidthAt(.5) * across)).normalized;
                        double natural = NativeCuttings.Natural(body, direction); double expected = field.Height(direction * body.Radius, natural, 0);
                        // Probes only where natural terrain stands more than 5 cm above the
                        // required height, that is, where a cut is expected.
                        if (natural - expected <= .05) continue;
                        roadCutExpected++;
                        Vector3 world = body.transform.TransformPoint(direction * (natural + 150)); Ray ray = new Ray(world, -body.transform.TransformDirection(direction));
                        PQ quad;
                        // The ray starts 150 units above natural terrain. Its length is at least
                        // 400, or the cut depth plus 152, so it reaches below the formation.
                        if (TerrainMaterialSampler.Raycast(body, ray, (float)Math.Max(400, natural - expected + 152), out quad, out RaycastHit hit))
                        {
                            roadCutHits++;
                            // The hit radius is natural + 150 − hit.distance. With natural 1000,
                            // expected 995 and a hit at 154.9, cover is 0.1, which passes the 0.15
                            // limit.
                            double cover = natural + 150 - hit.distance - expected; maximumCover = Math.Max(maximumCover, cover);
                            if (cover <= .15) roadCutClear++;
                            else if (reportedFailures++ < 24)
                                Debug.LogWarning("[KerbinHighways] Buried cutting probe: sample=" + validationSample + ", across=" + across + ", latitude=" + (Math.Asin(direction.y) * 180 / Math.PI).ToString("R", Numbers.Culture) + ", longitude=" + (Math.Atan2(direction.z, direction.x) * 180 / Math.PI).ToString("R", Numbers.Culture) + ", required radius=" + expected.ToString("R", Numbers.Culture) + ", cover=" + cover.ToString("F3", Numbers.Culture) + " m, clearance-only=" + segment.CutOnly + ", terrain subdivision=" + quad.subdivision);
                        }
                        yield return 1;
                    }
                }
                Debug.Log("[KerbinHighways] Road cutting clearance: " + roadCutClear + " / " + roadCutHits + " clear; " + roadCutExpected + " expected probes; largest terrain height above formation=" + maximumCover.ToString("F3") + " m");
                Status = "Earthworks updated; local spot-check (" + update.Changed.Count + " changed, " + update.Removed.Count + " removed, " + update.Reused + " reused): fill collider checks " + fillHits + " / " + fillProbes + "; road cutting clearance " + roadCutClear + " / " + roadCutHits + " (" + roadCutExpected + " expected locally).";
                // && binds tighter than ||. A run fails if any fill probe missed, or if cuttings
                // have settled and some hit probe still shows cover.
                if (fillProbes > 0 && fillHits != fillProbes || NativeCuttings.Pending == 0 && roadCutClear < roadCutHits)
                {
                    Error = "The generated surfaces did not pass the runtime checks. Details are in KSP.log.";
                    Status += " " + Error;
                    Debug.LogWarning("[KerbinHighways] " + Status);
                }
                else
                {
                    // A passing run can still be incomplete when cuttings are pending or some
                    // expected probes found no collider.
                    if (NativeCuttings.Pending > 0 || roadCutHits < roadCutExpected) Status += " Cutting validation is incomplete while terrain is refining or colliders are unavailable.";
                    Debug.Log("[KerbinHighways] " + Status + " Visual appearance still requires inspection.");
                }
                var changedRoads = new HashSet<string>(update.Changed);
                // Piers are rebuilt for active, elevated road statics that either changed or that
                // RoadEditor reports as affected by this update.
                if (HighwaysSave.Current != null)
                    foreach (RoadState state in HighwaysSave.Current.Roads.Values)
                    {
                        var instance = KerbalKonstructs.API.getStaticInstanceByUUID(state.Uuid);
                        RoadDefinition definition;
                        if (instance != null && instance.gameObject != null && instance.gameObject.activeInHierarchy && Catalogue.ById.TryGetValue(state.Definition, out definition) && definition.Elevated && (changedRoads.Contains(state.Uuid) || RoadEditor.PiersAffected(instance, definition, update))) RoadEditor.BuildPiers(instance, definition);
                        yield return 1;
                    }
            }
            finally { if (ReferenceEquals(staging, root)) { staging = null; Dispose(root); } }
        }
        /// <summary>
        /// Pairs a prepared fill with its road root and its appearance query. The query is nulled
        /// as soon as the material has been chosen.
        /// </summary>
        private sealed class RestoreItem { internal PreparedFill Fill; internal GameObject Root; internal FillAppearanceBatch.Query Appearance; }
    }
}

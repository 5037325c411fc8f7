/*
 * Replaces the ground meshes of planet surface patches with reshaped meshes built on background
 * tasks. Patches are tracked per quad in a State record. Each LateUpdate first restores render and
 * collider meshes that the game reset, then collects finished tasks, uploads them nearest-first
 * within a per-frame time budget, and reports changed regions to road collision. It then rebuilds
 * the sorted ready list when the scheduling gate is due and submits new snapshots to workers. All
 * State fields and meshes are touched only on the main thread; workers get copied inputs and
 * report their stage through a volatile string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

using Math = System.Math;

namespace KerbinHighways
{
    /// <summary>
    /// Owns a State per tracked patch. Uploaded meshes are given back to the patch's original mesh
    /// on Drop, on OnDestroy, and when a result comes back with no mesh.
    /// </summary>
    public sealed class CuttingMeshService : MonoBehaviour
    {
        /// <summary>
        /// Written by the worker task and read by QueueReport on the main thread, so the field is
        /// volatile.
        /// </summary>
        private sealed class JobProgress
        {
            internal volatile string Stage = "queued on worker";
        }

        /// <summary>
        /// Per-patch record. Original is the mesh the patch showed when tracked, Owned is the
        /// render mesh this service created, and Collision is a separate collider mesh used only
        /// when the result has concrete faces.
        /// </summary>
        private sealed class State
        {
            public PQ Quad;
            public Mesh Original;
            public Mesh Owned;
            public Mesh Collision;
            public Mesh ConcreteMesh;
            public GameObject ConcreteVisual;
            public Material ConcreteMaterial;
            /// <summary>
            /// Patch edge state at submit time; a mismatch with the quad's current edgeState
            /// discards or invalidates the build.
            /// </summary>
            public int EdgeState;
            /// <summary>
            /// Earliest frame at which the patch may be captured.
            /// </summary>
            public int ReadyFrame;
            public bool Captured;
            public bool HasRegion;
            public bool Force;
            public bool ReadyGeometry;
            public bool NeedsDetail;
            /// <summary>
            /// Squared distance to the focus point, as returned by Distance; smaller sorts earlier
            /// among equal detail flags.
            /// </summary>
            public float Priority;
            /// <summary>
            /// Squared diagonal of the patch region, used as a tie-breaker in Compare.
            /// </summary>
            public double Footprint;
            public EarthworkRegion Region;
            /// <summary>
            /// Snapshot kept after an initial, non-final pass so the detail pass can reuse it
            /// without recapturing.
            /// </summary>
            public CuttingRefinement.Input Input;
            public Task<CuttingUpload> Work;
            public CuttingUpload Completed;
            /// <summary>
            /// Cache key from the initial pass; the detail pass reuses it and skips hashing.
            /// </summary>
            public string InputKey;
            public float PendingSince;
            public float SubmittedAt;
            public JobProgress Progress;
            public int EdgeRestarts;
            public bool HasFootprint;
            /// <summary>
            /// Region estimated from the original mesh bounds, used for priority until a worker
            /// supplies Region.
            /// </summary>
            public EarthworkRegion FootprintRegion;
            public bool HasNativePose;
            /// <summary>
            /// Pose and bounds from the last capture; ReconcileLoadedQuads retracks the patch when
            /// either changes.
            /// </summary>
            public TerrainPatchFrame.Pose NativePose;
            public Bounds NativeBounds;
            /// <summary>
            /// Replaced rather than reset after cancelling, because a cancelled source stays
            /// cancelled.
            /// </summary>
            public CancellationTokenSource Cancel = new CancellationTokenSource();
            public readonly CuttingRetry Retry = new CuttingRetry();
        }

        /// <summary>
        /// States keyed by quad; ready holds sorted candidates, jobs holds running tasks, completed
        /// holds results waiting for upload.
        /// </summary>
        private readonly Dictionary<PQ, State> states = new Dictionary<PQ, State>();
        private readonly List<State> ready = new List<State>();
        private readonly List<State> jobs = new List<State>();
        private readonly List<State> completed = new List<State>();
        /// <summary>
        /// Regions uploaded during the current LateUpdate, passed to RoadCollision in one batch.
        /// </summary>
        private readonly List<EarthworkRegion> terrainChanges =
            new List<EarthworkRegion>();
        private readonly Stopwatch uploadTimer = new Stopwatch();
        private readonly Stopwatch captureTimer = new Stopwatch();
        private readonly RefreshGate scheduling = new RefreshGate();
        /// <summary>
        /// Sum of Bytes over the completed list, kept in step by ForgetCompleted and used to cap
        /// the backlog.
        /// </summary>
        private long completedBytes;
        private float lastProgress;
        private float nextDiagnostic;
        /// <summary>
        /// Moving average of milliseconds per mesh upload, fed to the upload budget check.
        /// </summary>
        private double uploadEstimate = .25;
        private bool busy;
        private float busySince;
        /// <summary>
        /// Added to by worker tasks through Interlocked, read only for the drain log.
        /// </summary>
        private long workerMilliseconds;
        /// <summary>
        /// Shared by all instances created while it is set; each instance keeps its own reference
        /// in cache.
        /// </summary>
        private static CuttingGeometryCache sharedCache;
        private CuttingGeometryCache cache;
        internal EarthworkField Field;
        internal CelestialBody Body;
        internal long Lowered, Uploaded;
        internal string Error
        {
            get
            {
                // Returns the first non-empty retry error in dictionary order, or an empty string.
                foreach (var state in states.Values)
                    if (!string.IsNullOrEmpty(state.Retry.Error)) return state.Retry.Error;
                return "";
            }
        }

        internal static CuttingGeometryCache RetireSharedCache()
        {
            // Keep per-manager state in place: its old worker may still commit
            // and dispose. Replacing the disk generation prevents ownership.
            var previous = sharedCache;
            // Instances that copied this cache into their own field keep using it; only instances
            // created afterwards get a new one.
            previous?.Retire();
            sharedCache = null;
            return previous;
        }

        public void Awake()
        {
            // The first instance creates the shared cache under GameData; later instances reuse
            // it.
            if (sharedCache == null)
                sharedCache = new CuttingGeometryCache(Path.Combine(
                    KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways",
                    "PluginData", "TerrainCache"));
            cache = sharedCache;
        }

        internal string CacheReport => cache == null ? ""
            : $"; cache hits={cache.Hits}, disk hits={cache.DiskHits}, misses={cache.Misses}, forced={cache.Forced}, cache failures={cache.Invalid}";

        /// <summary>
        /// A patch needs geometry when active and either rendered or colliding, e.g. active with a
        /// hidden renderer but an enabled collider is true.
        /// </summary>
        internal static bool NeedsGeometry(bool active, bool visible, bool collider)
            => active && (visible || collider);
        /// <summary>
        /// Eligible only while the patch still shows the mesh captured as Original; after the game
        /// swaps in a new mesh the state stays ineligible until ReconcileLoadedQuads tracks it
        /// again.
        /// </summary>
        private static bool Eligible(State s)
            => s.Quad != null && s.Original != null && s.Quad.mesh == s.Original &&
               NeedsGeometry(s.Quad.gameObject.activeInHierarchy,
                   s.Quad.isVisible && s.Quad.meshRenderer != null &&
                   s.Quad.meshRenderer.enabled,
                   s.Quad.meshCollider != null && s.Quad.meshCollider.enabled &&
                   s.Quad.meshCollider.gameObject.activeInHierarchy);
        internal int Pending
        {
            get
            {
                int count = 0;
                // Counts eligible patches not yet captured, running, waiting upload, or still
                // owing a detail pass.
                foreach (var s in states.Values)
                    if (Eligible(s) && (!s.Captured || s.Work != null ||
                        s.Completed != null || s.NeedsDetail)) count++;
                return count;
            }
        }

        internal int UpdateField(EarthworkField field, EarthworkUpdate update)
        {
            // Called when the earthwork field changes; returns how many patches were restarted.
            Field = field;
            int changed = 0;
            scheduling.Request();
            foreach (var state in states.Values)
            {
                // States without a region and no outstanding result have nothing to discard; only
                // their retry delay is cleared so they are scheduled promptly.
                if (!state.HasRegion && state.Work == null && state.Completed == null)
                {
                    state.Retry.Reset();
                    continue;
                }
                // A state with a region is restarted only if the update touches that region; a
                // running job with no region yet is always restarted.
                if (state.HasRegion && !update.Touches(state.Region)) continue;
                state.Cancel.Cancel();
                if (state.Work != null)
                    state.Work.ContinueWith(t => { var ignored = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                state.Cancel.Dispose();
                state.Cancel = new CancellationTokenSource();
                // Clearing Work detaches the old task; LateUpdate will never collect its result.
                state.Work = null;
                jobs.Remove(state);
                Invalidate(state);
                state.Retry.Reset();
                // Force accumulates, so a forced update is not lost if a later update arrives
                // before the rebuild.
                state.Force |= update.Force;
                state.ReadyFrame = Time.frameCount + 1;
                changed++;
            }
            return changed;
        }

        internal void Track(PQ quad)
        {
            // Dropping first makes re-tracking a known quad release its old meshes and task before
            // replacing the state.
            Drop(quad);
            states.Add(quad, new State { Quad = quad, Original = quad.mesh,
                NativeBounds = quad.mesh == null ? new Bounds() : quad.mesh.bounds,
                ReadyFrame = Time.frameCount + 2,
                PendingSince = Time.realtimeSinceStartup });
            scheduling.Request();
        }

        internal void Drop(PQ quad)
        {
            if (!states.TryGetValue(quad, out var state)) return;
            states.Remove(quad);
            ready.Remove(state);
            jobs.Remove(state);
            // Removes any pending result so completedBytes stays in step.
            ForgetCompleted(state);
            Release(state);
            scheduling.Request();
        }

        private static void Release(State s)
        {
            s.Cancel.Cancel();
            if (s.Work != null)
                s.Work.ContinueWith(t => { var ignored = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
            if (s.Quad != null)
            {
                // Each slot is restored only if it still holds this service's mesh; the collider
                // is compared against Collision when one exists, otherwise against Owned.
                if (s.Quad.meshFilter != null && s.Quad.meshFilter.sharedMesh == s.Owned)
                    s.Quad.meshFilter.sharedMesh = s.Original;
                if (s.Quad.meshCollider != null &&
                    s.Quad.meshCollider.sharedMesh == (s.Collision ?? s.Owned))
                    s.Quad.meshCollider.sharedMesh = s.Original;
            }
            ReleaseConcrete(s);
            // Destroyed here, unlike in ReleaseConcrete, so repeated uploads reuse one material
            // per patch.
            if (s.ConcreteMaterial != null) UnityEngine.Object.Destroy(s.ConcreteMaterial);
            if (s.Owned != null) UnityEngine.Object.Destroy(s.Owned);
            s.Cancel.Dispose();
        }

        private static void ReleaseConcrete(State s)
        {
            if (s.ConcreteVisual != null)
            {
                // Destroy is deferred to the end of the frame, so the object is deactivated first
                // to stop it rendering this frame.
                s.ConcreteVisual.SetActive(false);
                UnityEngine.Object.Destroy(s.ConcreteVisual);
                s.ConcreteVisual = null;
            }
            if (s.ConcreteMesh != null)
            {
                UnityEngine.Object.Destroy(s.ConcreteMesh);
                s.ConcreteMesh = null;
            }
            if (s.Collision != null)
            {
                UnityEngine.Object.Destroy(s.Collision);
                s.Collision = null;
            }
        }

        private CuttingRefinement.Input Capture(State s)
        {
            // Main-thread snapshot of the patch mesh and its pose relative to the body, handed to
            // the worker as plain arrays.
            var quad = s.Quad;
            var pose = TerrainPatchFrame.Between(quad.quadTransform, Body.transform);
            var frame = pose.Basis;
            s.NativePose = pose;
            s.HasNativePose = true;
            // Recording pose and bounds here lets ReconcileLoadedQuads detect a patch that moved
            // or changed shape after capture.
            s.NativeBounds = quad.mesh.bounds;
            var mesh = quad.mesh;
            return new CuttingRefinement.Input {
                Vertices = mesh.vertices, Normals = mesh.normals,
                Tangents = mesh.tangents, Colours = mesh.colors,
                UV = new[] { mesh.uv, mesh.uv2, mesh.uv3, mesh.uv4 },
                Triangles = mesh.triangles, Radius = Body.Radius,
                Origin = pose.Origin, X = frame.X, Y = frame.Y, Z = frame.Z
            };
        }

        private void Upload(State s, CuttingUpload result)
        {
            // A null mesh means the patch needs no change; any earlier upload is reverted to the
            // original mesh and its region is still reported.
            var output = result.Prepared.Mesh;
            if (output == null)
            {
                if (s.Owned != null)
                {
                    if (s.Quad.meshFilter.sharedMesh == s.Owned)
                        s.Quad.meshFilter.sharedMesh = s.Original;
                    if (s.Quad.meshCollider != null &&
                        s.Quad.meshCollider.sharedMesh == (s.Collision ?? s.Owned))
                        s.Quad.meshCollider.sharedMesh = s.Original;
                    ReleaseConcrete(s);
                    UnityEngine.Object.Destroy(s.Owned);
                    s.Owned = null;
                    if (s.HasRegion) terrainChanges.Add(s.Region);
                }
                return;
            }
            // Vertex counts over 65535 need 32-bit indices, e.g. 70000 vertices selects UInt32.
            var mesh = new Mesh { name = "KHRefinedCutting",
                indexFormat = output.Vertices.Length > 65535
                    ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            var old = s.Owned;
            var oldCollision = s.Collision;
            Mesh collider = null; Mesh facade = null; GameObject concrete = null;
            try
            {
                mesh.vertices = output.Vertices;
                mesh.normals = output.Normals; mesh.tangents = output.Tangents;
                mesh.colors = output.Colours;
                mesh.uv = output.UV[0]; mesh.uv2 = output.UV[1];
                mesh.uv3 = output.UV[2]; mesh.uv4 = output.UV[3];
                // With concrete faces, the render mesh draws only natural triangles, the collider
                // gets the full triangle set, and the concrete faces render as a child object with
                // their own material.
                if (output.ConcreteTriangles.Length > 0)
                {
                    mesh.SetTriangles(output.NaturalTriangles, 0, false);
                    collider = new Mesh { name = "KHConcreteCuttingCollider",
                        indexFormat = mesh.indexFormat };
                    collider.vertices = output.Vertices;
                    collider.SetTriangles(output.Triangles, 0, false);
                    // Bounds come from the prepared result rather than being recalculated on the
                    // main thread.
                    collider.bounds = result.Bounds;
                    facade = new Mesh { name = "KHConcreteCuttingFaces",
                        indexFormat = mesh.indexFormat };
                    facade.vertices = output.Vertices;
                    facade.normals = output.Normals;
                    facade.SetTriangles(output.ConcreteTriangles, 0, false);
                    facade.bounds = result.Bounds;
                    if (s.ConcreteMaterial == null)
                        s.ConcreteMaterial = FoundationMaterial.Create();
                    concrete = new GameObject("KHConcreteCuttingFaces");
                    concrete.layer = s.Quad.gameObject.layer;
                    concrete.transform.SetParent(s.Quad.quadTransform, false);
                    concrete.AddComponent<MeshFilter>().sharedMesh = facade;
                    concrete.AddComponent<MeshRenderer>().sharedMaterial =
                        s.ConcreteMaterial;
                    // The last argument is true because the new render mesh is assigned to the
                    // patch a few lines below.
                    concrete.SetActive(ConcreteVisible(
                        s.Quad.gameObject.activeInHierarchy, s.Quad.isVisible,
                        s.Quad.meshRenderer.enabled, true));
                }
                else mesh.SetTriangles(output.Triangles, 0, false);
                mesh.bounds = result.Bounds;
                // The new meshes are assigned before the old concrete and owned meshes are
                // destroyed, so the patch never points at a destroyed mesh.
                s.Quad.meshFilter.sharedMesh = mesh;
                if (s.Quad.meshCollider != null)
                    s.Quad.meshCollider.sharedMesh = collider ?? mesh;
                // Clears the previous concrete object, facade and collider before the new ones are
                // stored in their place.
                ReleaseConcrete(s);
                s.Collision = collider;
                s.ConcreteMesh = facade;
                s.ConcreteVisual = concrete;
                s.Owned = mesh;
                if (old != null) UnityEngine.Object.Destroy(old);
                Lowered += output.Lowered; Uploaded++;
                // Queued for one RoadCollision notification after all uploads of this frame.
                if (s.HasRegion) terrainChanges.Add(s.Region);
            }
            catch
            {
                // Preserve the visible/collider pair if uploading the renderable
                // mesh succeeds but the separate collider upload fails.
                if (s.Quad.meshFilter.sharedMesh == mesh)
                    s.Quad.meshFilter.sharedMesh = old != null ? old : s.Original;
                if (s.Quad.meshCollider != null &&
                    s.Quad.meshCollider.sharedMesh == (collider ?? mesh))
                    s.Quad.meshCollider.sharedMesh = oldCollision ?? old ?? s.Original;
                if (concrete != null)
                {
                    concrete.SetActive(false);
                    UnityEngine.Object.Destroy(concrete);
                }
                if (facade != null) UnityEngine.Object.Destroy(facade);
                if (collider != null) UnityEngine.Object.Destroy(collider);
                // All meshes created by this attempt are destroyed and the exception goes on to
                // the caller, which records a retry.
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
        }

        /// <summary>
        /// Concrete faces show only while the patch is active, visible, rendering, and showing this
        /// service's render mesh.
        /// </summary>
        internal static bool ConcreteVisible(bool active, bool visible,
            bool renderer, bool ownsRenderMesh) => active && visible && renderer &&
            ownsRenderMesh;

        /// <summary>
        /// True when the patch was captured, has no running job, and was built for its current edge
        /// state.
        /// </summary>
        internal static bool RestoreRender(bool captured, bool working,
            int builtEdge, int currentEdge) => captured && !working && builtEdge == currentEdge;
        /// <summary>
        /// Uploaded geometry counts as current only when it was built for the patch's present edge
        /// state.
        /// </summary>
        internal static bool CurrentGeometry(bool captured, bool ready,
            int builtEdge, int currentEdge) => captured && ready && builtEdge == currentEdge;

        internal int ReconcileLoadedQuads()
        {
            int changed = 0;
            foreach (var quad in TerrainMaterialSampler.LoadedQuads(Body))
            {
                // Unreadable meshes are skipped because Capture must read their vertex arrays.
                if (quad == null || quad.mesh == null || !quad.mesh.isReadable ||
                    !NeedsGeometry(quad.gameObject.activeInHierarchy,
                        quad.isVisible && quad.meshRenderer != null &&
                        quad.meshRenderer.enabled,
                        quad.meshCollider != null && quad.meshCollider.enabled &&
                        quad.meshCollider.gameObject.activeInHierarchy)) continue;
                // A known state is kept only if the same mesh object is shown with unchanged
                // bounds and the patch has not moved since capture; anything else is tracked again
                // from scratch.
                if (states.TryGetValue(quad, out var known) &&
                    known.Original == quad.mesh && known.NativeBounds == quad.mesh.bounds &&
                    (!known.HasNativePose || !CuttingRecoveryPolicy.Moved(known.NativePose,
                        TerrainPatchFrame.Between(quad.quadTransform, Body.transform)))) continue;
                Track(quad);
                changed++;
            }
            return changed;
        }

        internal bool ReadyNear(Vector3 point, float radius)
        {
            // Projects the point onto a sphere of body radius in body space, matching the frame of
            // patch regions.
            var local = (Vector3d)Body.transform.InverseTransformPoint(point);
            var center = local.normalized * Body.Radius;
            bool rendered = false;
            foreach (var state in states.Values)
            {
                // Distance returns a squared value, hence the comparison with radius squared.
                if (!Eligible(state) || state.Quad.meshCollider == null ||
                    Distance(state, center) > radius * radius) continue;
                rendered = true;
                if (!CurrentGeometry(state.Captured, state.ReadyGeometry,
                    state.EdgeState, (int)state.Quad.edgeState)) return false;
                // A patch with owned geometry is not ready until its collider holds the matching
                // mesh.
                if (state.Owned != null && state.Quad.meshCollider.sharedMesh !=
                    (state.Collision ?? state.Owned)) return false;
            }
            // False when no eligible patch with a collider is near, so an empty area never reports
            // ready.
            return rendered;
        }

        // A patch's collider changes in LateUpdate when its tier changes. Repair
        // only retained owned meshes here; never rebuild unless geometry changes.
        private void LateUpdate()
        {
            // Each frame, meshes the game reset to the original are reassigned to this service's
            // geometry, but only while that geometry still matches the patch's edge state.
            if (Field == null || Body == null) return;
            foreach (var s in states.Values)
            {
                if (s.Owned != null && s.Quad != null && s.Quad.mesh == s.Original &&
                    CurrentGeometry(s.Captured, s.ReadyGeometry, s.EdgeState,
                        (int)s.Quad.edgeState) && s.Quad.meshFilter != null &&
                    s.Quad.meshFilter.sharedMesh == s.Original)
                    s.Quad.meshFilter.sharedMesh = s.Owned;
                // Concrete visibility follows the patch, and it is hidden whenever the render mesh
                // is not this service's.
                if (s.ConcreteVisual != null && s.Quad != null)
                    s.ConcreteVisual.SetActive(ConcreteVisible(
                        s.Quad.gameObject.activeInHierarchy, s.Quad.isVisible,
                        s.Quad.meshRenderer != null && s.Quad.meshRenderer.enabled,
                        s.Quad.meshFilter != null && s.Quad.meshFilter.sharedMesh == s.Owned));
                if (s.Owned != null && s.Quad != null && s.Quad.mesh == s.Original &&
                    s.Quad.meshCollider != null &&
                    s.Quad.meshCollider.enabled && CurrentGeometry(
                    s.Captured, s.ReadyGeometry, s.EdgeState, (int)s.Quad.edgeState) &&
                    s.Quad.meshCollider.sharedMesh != (s.Collision ?? s.Owned))
                    s.Quad.meshCollider.sharedMesh = s.Collision ?? s.Owned;
            }

            // Priorities are measured from the vessel's surface projection, or from the body
            // origin when there is no active vessel.
            var vessel = FlightGlobals.ActiveVessel;
            var focus = vessel == null ? Vector3d.zero
                : Body.GetRelSurfacePosition(vessel.GetWorldPos3D()).normalized * Body.Radius;
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                var s = jobs[i];
                if (!s.Work.IsCompleted) continue;
                var task = s.Work;
                s.Work = null;
                jobs.RemoveAt(i);
                scheduling.Request();
                try
                {
                    // Rethrows task faults and cancellation, handled by the catch clauses below.
                    var output = task.GetAwaiter().GetResult();
                    // A patch whose edge state changed while the worker ran gets a stale result,
                    // so the result is discarded and the patch recaptured.
                    if (s.Quad == null || s.EdgeState != (int)s.Quad.edgeState)
                    {
                        s.EdgeRestarts++;
                        Invalidate(s);
                        continue;
                    }
                    // The worker's region replaces the footprint estimate for priority and
                    // field-update tests.
                    s.Region = output.Region; s.HasRegion = true; s.InputKey = output.Key;
                    s.Completed = output; completed.Add(s);
                    completedBytes += output.Bytes;
                }
                catch (OperationCanceledException) { Invalidate(s); }
                catch (Exception e) { Failed(s, e, "Local cutting refinement"); }
            }

            foreach (var state in completed) state.Priority = Distance(state, focus);
            // Sorting puts the nearest uploads first so the budget is spent on them.
            completed.Sort(Compare);
            // A visible initial mesh unblocks gameplay. It must not wait behind a
            // queue of background detail refinements that can exceed a second;
            // initial uploads still have a small per-frame work cap.
            bool initialWaiting = completed.Any(s => !s.ReadyGeometry &&
                s.Priority < 65536f && Eligible(s));
            double uploadBudget = CuttingThroughput.UploadBudget(
                Time.unscaledDeltaTime * 1000f, initialWaiting);
            int uploads = 0;
            uploadTimer.Restart();
            terrainChanges.Clear();
            // The index advances only on skip; ForgetCompleted and Invalidate remove the current
            // entry from completed.
            for (int i = 0; i < completed.Count;)
            {
                var state = completed[i];
                if (!Eligible(state)) { i++; continue; }
                if (state.EdgeState != (int)state.Quad.edgeState)
                {
                    state.EdgeRestarts++;
                    Invalidate(state);
                    scheduling.Request();
                    continue;
                }
                var output = state.Completed;
                // Results with no mesh only revert geometry and bypass the upload budget; the loop
                // stops at the first mesh the budget cannot take.
                if (output.Prepared.Mesh != null &&
                    !CuttingThroughput.CanUpload(uploads,
                    uploadTimer.Elapsed.TotalMilliseconds, uploadBudget, uploadEstimate))
                    break;
                ForgetCompleted(state);
                try
                {
                    double start = uploadTimer.Elapsed.TotalMilliseconds;
                    Upload(state, output);
                    state.Retry.Reset();
                    state.ReadyGeometry = true;
                    // A non-final result leaves NeedsDetail set so the stored input is resubmitted
                    // for the detail pass.
                    state.NeedsDetail = !output.Prepared.Final;
                    if (output.Prepared.Final)
                    {
                        state.Input = null;
                        state.InputKey = null;
                        state.PendingSince = Time.realtimeSinceStartup;
                    }
                    if (output.Prepared.Mesh != null)
                    {
                        uploads++;
                        double elapsed = uploadTimer.Elapsed.TotalMilliseconds - start;
                        // Blends the new time in at one quarter with a 0.05 ms floor, e.g. 0.25 ms
                        // estimate and a 1 ms upload give 0.4375 ms.
                        uploadEstimate = uploadEstimate * .75 +
                            Math.Max(.05, elapsed) * .25;
                    }
                    lastProgress = Time.realtimeSinceStartup;
                    scheduling.Request();
                }
                catch (Exception e) { Failed(state, e, "Cutting upload"); }
            }
            // A worker's build and collider bake can overlap active craft.
            // Reassert ownership only after the complete main-thread batch; never
            // wake either of them from inside FixedUpdate.
            if (terrainChanges.Count > 0)
                RoadCollision.TerrainChanged(terrainChanges);

            // The candidate list is rebuilt only when the scheduling gate is due; between rebuilds
            // the existing sorted list is consumed.
            if (scheduling.Due(Time.unscaledTime))
            {
                ready.Clear();
                foreach (var state in states.Values)
                {
                    if (!Eligible(state)) continue;
                    // An idle captured patch whose edge state moved since its build is invalidated
                    // so it is captured again.
                    if (state.Captured && state.Work == null && state.Completed == null &&
                        state.EdgeState != (int)state.Quad.edgeState)
                    {
                        state.EdgeRestarts++;
                        Invalidate(state);
                    }
                    if (!CuttingThroughput.NeedsWork(state.Captured, state.NeedsDetail,
                        state.Work != null, state.Completed != null) ||
                        !state.Retry.Ready(Time.unscaledTime)) continue;
                    state.Priority = Distance(state, focus);
                    ready.Add(state);
                }
                ready.Sort(Compare);
            }
            // Drops ineligible results when the backlog exceeds its limit, before deciding whether
            // new work may start.
            TrimCompleted();
            // Count of detail jobs already running, passed to CanStartCutting and incremented as
            // detail jobs start.
            int jobBudget = TerrainWorkBudget.CuttingWorkers;
            int detailJobs = jobs.Count(s => s.NeedsDetail);
            captureTimer.Restart();
            int captures = 0;
            // Starts work while a worker slot is free and the completed backlog allows more,
            // capped at about 1.5 ms of capture time after the first capture.
            for (int i = 0; i < ready.Count && jobs.Count < jobBudget &&
                CuttingThroughput.CanPrepare(completed.Count, completedBytes); i++)
            {
                if (captures > 0 && captureTimer.Elapsed.TotalMilliseconds >= 1.5)
                    break;
                var state = ready[i];
                if (!Eligible(state) || !CuttingThroughput.NeedsWork(state.Captured,
                    state.NeedsDetail, state.Work != null, state.Completed != null))
                {
                    ready.RemoveAt(i);
                    i--;
                    continue;
                }
                // Left in the list so it is tried again on a later frame.
                if (Time.frameCount < state.ReadyFrame) continue;
                bool detail = state.NeedsDetail;
                // A detail pass reuses its old snapshot, which is stale if the edge state changed,
                // so the patch is recaptured instead.
                if (detail && state.EdgeState != (int)state.Quad.edgeState)
                {
                    state.EdgeRestarts++;
                    Invalidate(state);
                    ready.RemoveAt(i);
                    i--;
                    scheduling.Request();
                    continue;
                }
                if (!TerrainWorkBudget.CanStartCutting(detail, jobs.Count,
                    detailJobs, jobBudget)) continue;
                // Removed from the list before capture, so a failed capture is retried only after
                // a later rebuild of the list.
                ready.RemoveAt(i);
                i--;
                captures++;
                try
                {
                    // Initial passes snapshot the mesh now; detail passes reuse the stored input
                    // and key.
                    var input = detail ? state.Input : Capture(state);
                    var token = state.Cancel.Token;
                    // Copied into locals so the worker closure never reads State fields that the
                    // main thread may change.
                    var field = Field;
                    bool force = state.Force;
                    var region = state.Region;
                    string knownKey = detail ? state.InputKey : null;
                    state.Input = input;
                    // Recorded before the worker runs so its result can be checked against the
                    // patch's edge state on return.
                    state.EdgeState = (int)state.Quad.edgeState;
                    state.Captured = true;
                    state.SubmittedAt = Time.realtimeSinceStartup;
                    var progress = new JobProgress();
                    state.Progress = progress;
                    state.Work = Task.Run(() =>
                    {
                        var workerTimer = Stopwatch.StartNew();
                        progress.Stage = "hashing input";
                        var regionForKey = region;
                        // Hashing runs on the worker; the key call can also yield the region used
                        // for the upload.
                        var key = knownKey ?? CuttingGeometryCache.Key(input, field,
                            out regionForKey);
                        Action<string> stage = phase => progress.Stage = phase;
                        // A detail pass builds the full mesh and is always final; an initial pass
                        // may return a quicker mesh that is not final.
                        var prepared = detail
                            ? new CuttingRefinement.Prepared
                            {
                                Mesh = cache.Build(input, field, token, force, key,
                                    stage),
                                Final = true
                            }
                            : cache.Prepare(input, field, token, force, key, stage);
                        progress.Stage = "preparing upload bounds";
                        var upload = CuttingUpload.Prepare(prepared, regionForKey,
                            key, token);
                        Interlocked.Add(ref workerMilliseconds,
                            workerTimer.ElapsedMilliseconds);
                        return upload;
                    }, token);
                    jobs.Add(state);
                    if (detail) detailJobs++;
                }
                catch (Exception e) { Failed(state, e, "Cutting snapshot"); }
            }

            int active = Pending;
            // Tracks the start of a busy period so the drain log can report how long the visible
            // queue took.
            if (active > 0 && !busy)
            {
                busy = true;
                lastProgress = busySince = Time.realtimeSinceStartup;
            }
            else if (active == 0 && busy)
            {
                busy = false;
                Debug.Log("[KerbinHighways] Visible cutting queue drained: " +
                    $"{Time.realtimeSinceStartup - busySince:F2} s; " +
                    "cumulative worker time=" + workerMilliseconds +
                    " ms; workers=" + TerrainWorkBudget.CuttingWorkers +
                    CacheReport);
            }
            // Warns when work is pending but nothing has been collected or uploaded for 15 s, at
            // most once every 30 s.
            if (active > 0 && Time.realtimeSinceStartup - lastProgress >= 15 &&
                Time.realtimeSinceStartup >= nextDiagnostic)
            {
                nextDiagnostic = Time.realtimeSinceStartup + 30;
                Debug.LogWarning("[KerbinHighways] Cutting progress slow: " +
                    QueueReport(focus));
            }
        }

        private void ForgetCompleted(State s)
        {
            if (s.Completed == null) return;
            // Subtracting here keeps completedBytes equal to the bytes of results still waiting.
            completedBytes -= s.Completed.Bytes;
            completed.Remove(s);
            s.Completed = null;
        }

        private void TrimCompleted()
        {
            if (CuttingThroughput.CanPrepare(completed.Count, completedBytes)) return;
            // Walks from the tail of the sorted list and invalidates only ineligible entries;
            // eligible results stay even if the backlog stays over its limit.
            for (int i = completed.Count - 1; i >= 0 &&
                !CuttingThroughput.CanPrepare(completed.Count, completedBytes); i--)
            {
                var state = completed[i];
                if (!Eligible(state)) Invalidate(state);
            }
        }

        internal string QueueReport(Vector3d focus)
        {
            int initial = 0, detail = 0;
            var samples = new List<string>();
            foreach (var state in states.Values)
            {
                // Patches with finished geometry are excluded; those with uploaded geometry count
                // as detail, the rest as initial.
                if (!Eligible(state) || (state.Captured && state.Work == null &&
                    state.Completed == null && !state.NeedsDetail)) continue;
                if (state.ReadyGeometry) detail++; else initial++;
                // At most four sample lines, each with its stage, age, distance, and edge states.
                if (samples.Count < 4)
                {
                    string step = state.Work != null
                        ? state.Work.Status + " / " + state.Progress?.Stage + " / job " +
                          (Time.realtimeSinceStartup - state.SubmittedAt).ToString("F1") + "s"
                        : state.Completed != null ? "waiting upload"
                        : !state.Retry.Ready(Time.unscaledTime)
                        ? "retry " + state.Retry.Error : "queued";
                    samples.Add(state.Quad.name +
                        (state.ReadyGeometry ? " detail " : " initial ") + step +
                        ", age=" + (Time.realtimeSinceStartup - state.PendingSince).ToString("F1") +
                        "s, distance=" + Math.Sqrt(Distance(state, focus)).ToString("F0") +
                        "m, edge=" + state.EdgeState + "/" + (int)state.Quad.edgeState +
                        ", edge restarts=" + state.EdgeRestarts);
                }
            }
            return "initial=" + initial + ", detail=" + detail +
                ", running=" + jobs.Count + ", completed=" + completed.Count +
                ", completed MiB=" + (completedBytes / 1048576d).ToString("F1") +
                ", driver active=" + isActiveAndEnabled +
                "; " + string.Join(" | ", samples);
        }

        private static void Failed(State s, Exception ex, string stage)
        {
            // A patch with no uploaded geometry must be captured again; one that already has
            // geometry keeps its snapshot for the detail retry.
            if (!s.ReadyGeometry) s.Captured = false;
            // Logs only when the retry tracker asks for it.
            if (s.Retry.Failed(Time.unscaledTime, ex.GetBaseException().Message))
                Debug.LogError("[KerbinHighways] " + stage +
                    "; retrying after a delay: " + ex);
        }
        private void Invalidate(State s)
        {
            // Clears scheduling state only; a running task and the uploaded meshes are left alone,
            // so the patch keeps showing old geometry until a rebuild replaces it.
            ForgetCompleted(s);
            s.Captured = false; s.ReadyGeometry = false; s.NeedsDetail = false;
            s.Input = null; s.InputKey = null;
            // Forces the footprint estimate to be recomputed from the current pose.
            s.HasFootprint = false;
            s.ReadyFrame = Time.frameCount + 1;
        }
        private static int Compare(State a, State b)
        {
            // Ordering of detail flag and distance is left to CompareCuttings; ties go to the
            // smaller footprint first.
            int result = TerrainWorkBudget.CompareCuttings(a.NeedsDetail, a.Priority,
                b.NeedsDetail, b.Priority);
            return result != 0 ? result : a.Footprint.CompareTo(b.Footprint);
        }
        private float Distance(State s, Vector3d focus)
        {
            var region = s.Region;
            // Before a worker returns a region, the footprint is estimated once from the original
            // mesh bounds and cached until Invalidate.
            if (!s.HasRegion)
            {
                if (!s.HasFootprint)
                {
                    var cuttingPose = TerrainPatchFrame.Between(s.Quad.quadTransform, Body.transform);
                    s.FootprintRegion = TerrainPriority.Bounds(
                        s.Original.bounds, cuttingPose.Origin, cuttingPose.Basis,
                        Body.Radius);
                    s.HasFootprint = true;
                }
                region = s.FootprintRegion;
            }
            // Side effect: Footprint is refreshed on every call, so sort keys stay in step with
            // Priority.
            s.Footprint = (region.Max - region.Min).sqrMagnitude;
            return (float)TerrainPriority.Distance(region, focus);
        }

        public void OnDestroy()
        {
            // Gives each patch back its original meshes and cancels outstanding tasks before the
            // lists are cleared.
            foreach (var state in states.Values) Release(state);
            states.Clear(); ready.Clear(); jobs.Clear(); completed.Clear();
            completedBytes = 0;
        }

    }
}

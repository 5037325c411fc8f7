/*
 * Shows distant grey road ribbons for roads on Kerbin during flight, outside map view. LateUpdate
 * drives everything in order. It resets on a new save, load generation or body, creates the root
 * under scaled space, refreshes the road ids once a second, does one build or upload step, then
 * visits up to 64 roads round-robin within a time budget. Geometry is built off the main thread,
 * one build at a time, against a byte budget shared by all caches. A pre-cull hook re-aligns the
 * root with the body before each camera that draws its layer.
 */
using KerbalKonstructs.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinHighways
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class DistantRoads : MonoBehaviour
    {
        /// <summary>
        /// Holds the geometry for one cache key. Pending holds the background build until Upload
        /// collects it. Meshes then fills one entry per chunk in Data, at most one per frame.
        /// Failed stops all further work on the entry.
        /// </summary>
        private sealed class Cache
        {
            internal Task<DistantRoadData[]> Pending;
            internal DistantRoadData[] Data;
            internal bool Failed;
            /// <summary>
            /// These are the bytes charged against the shared budget when the build result was
            /// accepted.
            /// </summary>
            internal long Bytes;
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            internal bool Ready { get { return Data != null && Meshes.Count == Data.Length; } }
        }

        /// <summary>
        /// Holds the display state for one road instance, keyed by its id. Position, Rotation and
        /// Scale record the transform last used to place Root, so a move is cheap to spot.
        /// Renderers matches Geometry.Data index for index.
        /// </summary>
        private sealed class Piece
        {
            internal string Id;
            internal string Definition;
            internal GameObject Root;
            internal Cache Geometry;
            internal Vector3d Origin;
            internal RoadFrame Frame;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
            internal bool Positioned;
            internal readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        }

        /// <summary>
        /// Cameras are captured once per frame for coverage tests, so all roads in that frame are
        /// tested against the same values.
        /// </summary>
        private readonly List<LocalCamera> localCameras = new List<LocalCamera>(4);

        private struct LocalCamera
        {
            internal Vector3 Position;
            internal Vector3 Forward;
            internal float Near;
            internal float Far;
            internal int Mask;
        }

        private GameObject root;
        private Material material;
        private CelestialBody body;
        /// <summary>
        /// This is the load generation of the observed save, or -1 with no save, and a change
        /// forces a reset.
        /// </summary>
        private int generation = -1;
        private HighwaysSave observed;
        private readonly Dictionary<string, Cache> cache = new Dictionary<string, Cache>();
        private readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>();
        private readonly List<string> ids = new List<string>();
        private readonly List<string> removed = new List<string>();
        /// <summary>
        /// The round-robin position in ids carries over between frames, so every road is visited in
        /// turn.
        /// </summary>
        private int cursor;
        private float nextScan;
        private float nextError;
        /// <summary>
        /// This is the sum of accepted cache Bytes. It is checked against MaxBytes before a build
        /// starts and again when its result arrives.
        /// </summary>
        private long bytes;
        private readonly Stopwatch budget = new Stopwatch();
        private const long MaxBytes = 33554432L;

        /// <summary>
        /// Subscribes the pre-cull hook. OnDisable removes it and hides the root.
        /// </summary>
        public void OnEnable()
        {
            Camera.onPreCull += BeforeCamera;
        }

        public void OnDisable()
        {
            Camera.onPreCull -= BeforeCamera;
            if (root != null)
                root.SetActive(false);
        }

        /// <summary>
        /// Places the root at the body's scaled-space position and rotation and shrinks it by the
        /// inverse scale factor, so children can use body-local, full-scale coordinates.
        /// </summary>
        private void SyncFrame()
        {
            root.transform.SetPositionAndRotation(ScaledSpace.LocalToScaledSpace(body.position), body.transform.rotation);
            root.transform.localScale = Vector3.one * ScaledSpace.InverseScaleFactor;
        }

        /// <summary>
        /// Re-applies SyncFrame just before culling, but only while the root is shown, outside map
        /// view, and for cameras whose mask includes the root's layer.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            if (root != null && root.activeSelf && body != null && ScaledSpace.Instance != null && !MapView.MapIsEnabled
                && (camera.cullingMask & (1 << root.layer)) != 0)
                SyncFrame();
        }

        private bool enabledSetting = true;

        /// <summary>
        /// Reads the last KH_DISTANT_ROADS node. Only an enabled value of false, in any letter
        /// case, turns the preview off, and a missing node or value leaves it on.
        /// </summary>
        public void Start()
        {
            ConfigNode[] nodes = GameDatabase.Instance?.GetConfigNodes("KH_DISTANT_ROADS");
            if (nodes != null && nodes.Length > 0)
                enabledSetting = !string.Equals(nodes[nodes.Length - 1].GetValue("enabled"), "false",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops all meshes, the material and every piece, and resets counters so the next active
        /// frame rebuilds from scratch. Piece roots are children of root, so destroying root
        /// removes them too.
        /// </summary>
        private void Clear()
        {
            if (root != null)
            {
                // Destroy takes effect at the end of the frame, so the root is hidden at once
                // first.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            foreach (Cache c in cache.Values)
                foreach (Mesh m in c.Meshes)
                    if (m != null)
                        UnityEngine.Object.Destroy(m);
            if (material != null)
                UnityEngine.Object.Destroy(material);
            material = null;
            cache.Clear();
            pieces.Clear();
            ids.Clear();
            removed.Clear();
            cursor = 0;
            bytes = 0L;
            nextScan = 0.0f;
        }

        /// <summary>
        /// Creates the material and the inactive root once. It returns false while the scaled body
        /// or scaled space is missing, and LateUpdate retries next frame. A missing shader throws,
        /// which LateUpdate logs and retries on later frames.
        /// </summary>
        private bool Initialise(CelestialBody target)
        {
            if (root != null)
                return true;
            if (target.scaledBody == null || ScaledSpace.Instance == null)
                return false;
            Shader shader = Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported)
                throw new NotSupportedException("The distant road colour shader is unavailable.");
            material = new Material(shader)
            {
                name = "KH distant grey road",
                color = new Color(0.50f, 0.49f, 0.46f, 1.0f),
                mainTexture = Texture2D.whiteTexture
            };
            root = new GameObject("KH_DistantRoads_VisualOnly");
            root.SetActive(false);
            // The root uses the scaled body's layer, so cameras that draw scaled space also draw
            // the roads.
            root.layer = target.scaledBody.layer;
            return true;
        }

        /// <summary>
        /// Returns the cache entry for this instance's geometry and starts a background build on
        /// first use. It returns null while any build is pending, which keeps one build running at
        /// a time, or once the budget is spent; the caller retries on a later visit. An existing
        /// entry is returned even if it failed.
        /// </summary>
        private Cache Geometry(StaticInstance instance, RoadDefinition definition)
        {
            string key = DistantRoadPolicy.Key(definition.Id, definition.Shape, instance.UUID,
                instance.RelativePosition, instance.Orientation);
            Cache value;
            if (cache.TryGetValue(key, out value))
                return value;
            foreach (Cache c in cache.Values)
                if (c.Pending != null)
                    return null;
            if (bytes >= MaxBytes)
                return null;
            // Sources runs here on the main thread, and only Build runs in the task.
            List<EarthGuide> sources = DistantRoadGeometry.Sources(definition);
            value = new Cache { Pending = Task.Run(() => DistantRoadGeometry.Build(sources)) };
            cache.Add(key, value);
            return value;
        }

        /// <summary>
        /// Does one step per call in dictionary order: it collects one finished build or uploads
        /// one chunk mesh, then returns. A running build stops the pass, so later caches wait too.
        /// Example: a three-chunk cache becomes Ready on the third call after its build completes.
        /// </summary>
        private void Upload()
        {
            foreach (Cache c in cache.Values)
            {
                if (c.Failed)
                    continue;
                if (c.Pending != null)
                {
                    if (!c.Pending.IsCompleted)
                        return;
                    Task<DistantRoadData[]> finished = c.Pending;
                    c.Pending = null;
                    if (finished.IsFaulted)
                    {
                        c.Failed = true;
                        // The cache is marked failed before the rethrow, so it is skipped
                        // afterwards and the error reaches LateUpdate's log.
                        throw finished.Exception.GetBaseException();
                    }
                    c.Data = finished.Result;
                    long added = 0L;
                    foreach (DistantRoadData d in c.Data)
                        added += d.Bytes * 2L;
                    if (bytes + added > MaxBytes)
                    {
                        c.Data = null;
                        c.Failed = true;
                        return;
                    }
                    bytes += added;
                    c.Bytes = added;
                }
                if (c.Data == null || c.Ready)
                    continue;
                DistantRoadData data = c.Data[c.Meshes.Count];
                Mesh mesh = new Mesh { name = "KH distant road ribbon" };
                try
                {
                    mesh.vertices = data.Vertices;
                    mesh.triangles = data.Triangles;
                    mesh.RecalculateBounds();
                    // Sends the mesh to the GPU, and true frees the CPU copy, leaving the mesh
                    // unreadable.
                    mesh.UploadMeshData(true);
                    c.Meshes.Add(mesh);
                }
                catch
                {
                    // A partly built mesh is destroyed rather than left unowned, and the failure
                    // is rethrown for logging.
                    UnityEngine.Object.Destroy(mesh);
                    c.Failed = true;
                    throw;
                }
                return;
            }
        }

        /// <summary>
        /// Runs at most once per second of unscaled time. It destroys pieces whose road has left
        /// the save and rebuilds the id list, while cache entries are kept.
        /// </summary>
        private void Scan(HighwaysSave save)
        {
            if (Time.unscaledTime < nextScan)
                return;
            nextScan = Time.unscaledTime + 1.0f;
            removed.Clear();
            foreach (string id in pieces.Keys)
                if (!save.Roads.ContainsKey(id))
                    removed.Add(id);
            foreach (string id in removed)
            {
                if (pieces[id].Root != null)
                    UnityEngine.Object.Destroy(pieces[id].Root);
                pieces.Remove(id);
            }
            ids.Clear();
            ids.AddRange(save.Roads.Keys);
            // Keeps the cursor inside the list when the list shrank.
            if (cursor >= ids.Count)
                cursor = 0;
        }

        /// <summary>
        /// Snapshots the active flight cameras plus the main camera. A camera listed twice only
        /// repeats a test in Covered.
        /// </summary>
        private void CaptureCameras(Camera primary)
        {
            localCameras.Clear();
            FlightCamera flight = FlightCamera.fetch;
            if (flight != null && flight.cameras != null)
            {
                foreach (Camera candidate in flight.cameras)
                    CaptureCamera(candidate);
            }
            CaptureCamera(primary);
        }

        private void CaptureCamera(Camera camera)
        {
            if (camera == null || !camera.isActiveAndEnabled)
                return;
            localCameras.Add(new LocalCamera
            {
                Position = camera.transform.position,
                Forward = camera.transform.forward,
                Near = camera.nearClipPlane,
                Far = camera.farClipPlane,
                Mask = camera.cullingMask
            });
        }

        /// <summary>
        /// Returns true when any captured camera that renders the road's mask reports the chunk as
        /// covered. Depth is the chunk centre's distance along that camera's view axis, and
        /// previewVisible passes whether the chunk shows now.
        /// </summary>
        private bool Covered(Vector3 point, double radius, int mask, bool previewVisible)
        {
            foreach (LocalCamera local in localCameras)
            {
                if ((local.Mask & mask) == 0)
                    continue;
                float depth = Vector3.Dot(point - local.Position, local.Forward);
                if (DistantRoadPolicy.Covered(depth, radius, local.Near, local.Far, previewVisible))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Updates one road's preview. It hides the piece when the instance is gone, on another
        /// body or ineligible. It rebuilds when the piece is new, the definition changed, or a
        /// KinkFixer or Connector moved. It waits for Ready, builds the renderer tree, re-places
        /// the root on a transform change, then tests each chunk.
        /// </summary>
        private void Tick(string id, Camera camera, Vector3d focus)
        {
            StaticInstance instance = KerbalKonstructs.API.getStaticInstanceByUUID(id);
            Piece piece;
            pieces.TryGetValue(id, out piece);
            if (instance == null || instance.gameObject == null || instance.CelestialBody != body)
            {
                if (piece?.Root != null)
                    piece.Root.SetActive(false);
                return;
            }
            RoadDefinition definition = Catalogue.Find(instance);
            if (!DistantRoadPolicy.Eligible(definition))
            {
                if (piece?.Root != null)
                    piece.Root.SetActive(false);
                return;
            }
            Transform t = instance.gameObject.transform;
            // The comparisons are exact, so any change in position, rotation or lossy scale
            // triggers re-placement.
            bool refresh = piece == null || !piece.Positioned || piece.Position != t.position
                || piece.Rotation != t.rotation || piece.Scale != t.lossyScale;
            bool rebuild = piece == null || piece.Definition != definition.Id
                || ((definition.Shape == "KinkFixer" || definition.Shape == "Connector") && refresh);
            if (rebuild)
            {
                Cache candidate = Geometry(instance, definition);
                // When the cache is busy, over budget or failed, the old piece stays unchanged and
                // the road is retried on a later visit.
                if (candidate == null || candidate.Failed)
                    return;
                if (piece?.Root != null)
                    UnityEngine.Object.Destroy(piece.Root);
                piece = new Piece { Id = id, Definition = definition.Id, Geometry = candidate };
                pieces[id] = piece;
                refresh = true;
            }
            if (!piece.Geometry.Ready)
                return;
            if (piece.Root == null)
            {
                piece.Root = new GameObject("KH_DistantRoad_" + id);
                piece.Root.SetActive(false);
                piece.Root.layer = root.layer;
                piece.Root.transform.SetParent(root.transform, false);
                // Creates one child per chunk at the chunk origin in the road's frame. Renderers
                // start disabled until the test below.
                for (int index = 0; index < piece.Geometry.Data.Length; index++)
                {
                    GameObject g = new GameObject("Grey pavement");
                    g.layer = root.layer;
                    g.transform.SetParent(piece.Root.transform, false);
                    g.transform.localPosition = piece.Geometry.Data[index].Origin;
                    g.AddComponent<MeshFilter>().sharedMesh = piece.Geometry.Meshes[index];
                    MeshRenderer renderer = g.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.enabled = false;
                    piece.Renderers.Add(renderer);
                }
                refresh = true;
            }
            if (refresh)
            {
                // Origin and Frame place the road relative to the body, and root already follows
                // the body in scaled space.
                Earthworks.BodyFrame(t, body.transform, out piece.Origin, out piece.Frame);
                piece.Root.transform.localPosition = piece.Origin;
                piece.Root.transform.localRotation = Quaternion.LookRotation(piece.Frame.Z, piece.Frame.Y);
                piece.Root.transform.localScale = new Vector3((float)piece.Frame.X.magnitude,
                    (float)piece.Frame.Y.magnitude, (float)piece.Frame.Z.magnitude);
                piece.Position = t.position;
                piece.Rotation = t.rotation;
                piece.Scale = t.lossyScale;
                piece.Positioned = true;
            }
            bool modelReady = RoadVisibility.ModelReady(instance);
            bool anyRenderer = false;
            RoadPresentation presentation = instance.gameObject.GetComponent<RoadPresentation>();
            // Coverage uses the presentation's mask when it is set, otherwise the bit of the
            // instance's layer.
            int renderMask = presentation != null && presentation.RenderMask != 0
                ? presentation.RenderMask : (1 << instance.gameObject.layer);
            // The largest axis scale is used, so radii and widths are not underestimated under
            // uneven scaling.
            double scale = Math.Max(piece.Frame.X.magnitude, Math.Max(piece.Frame.Y.magnitude, piece.Frame.Z.magnitude));
            for (int index = 0; index < piece.Renderers.Count; index++)
            {
                DistantRoadData data = piece.Geometry.Data[index];
                Vector3d chunkOrigin = piece.Origin + piece.Frame.Rotate(data.Origin);
                double distance = (chunkOrigin - focus).magnitude;
                double chunkRadius = data.Radius * scale;
                // A chunk draws only if three tests pass: the detailed model is not ready or no
                // camera covers the chunk; its half-width spans enough pixels at the near edge of
                // its bounding sphere, with distance clamped at 0; and it clears the horizon as
                // seen from focus.
                bool visible = (!modelReady || !Covered(t.TransformPoint(data.Origin), chunkRadius, renderMask,
                        piece.Renderers[index].enabled))
                    && DistantRoadPolicy.Pixels(data.HalfWidth * scale, Math.Max(0.0, distance - chunkRadius),
                            camera.fieldOfView, camera.pixelHeight, 0.1)
                    && DistantRoadPolicy.AboveHorizon(chunkOrigin, chunkRadius, focus, body.Radius);
                piece.Renderers[index].enabled = visible;
                anyRenderer |= visible;
            }
            // The piece root stays active only while at least one chunk draws.
            piece.Root.SetActive(anyRenderer);
        }

        public void LateUpdate()
        {
            HighwaysSave save = HighwaysSave.Current;
            CelestialBody currentBody = FlightGlobals.currentMainBody;
            // A different save, a reload of the same save or a change of main body discards
            // everything built so far.
            if (observed != save || (save != null && generation != save.LoadGeneration) || body != currentBody)
            {
                Clear();
                observed = save;
                generation = save != null ? save.LoadGeneration : -1;
                body = currentBody;
            }
            Camera camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            // When any of these fails, the root is hidden and nothing else runs, while the ids and
            // caches are kept.
            bool active = enabledSetting && HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled && save != null
                && !save.IsRestoring && body != null && body.bodyName == "Kerbin" && camera != null;
            if (!active)
            {
                if (root != null)
                    root.SetActive(false);
                return;
            }
            try
            {
                if (!Initialise(body))
                    return;
                // Cameras and the root's frame are updated before any Tick, so tests use this
                // frame's values.
                CaptureCameras(camera);
                SyncFrame();
                root.SetActive(true);
                Scan(save);
                Upload();
                if (ids.Count == 0)
                    return;
                Vector3d focus = body.GetRelSurfacePosition(camera.transform.position);
                budget.Restart();
                // Visits at most 64 roads per frame, fewer if the 1.5 ms budget runs out. The
                // budget is checked after each Tick, so at least one road is visited. Example: 200
                // roads are all visited within four frames when the budget allows.
                int count = Math.Min(ids.Count, 64);
                for (int index = 0; index < count; index++)
                {
                    if (cursor >= ids.Count)
                        cursor = 0;
                    Tick(ids[cursor++], camera, focus);
                    if (budget.Elapsed.TotalMilliseconds >= 1.5)
                        break;
                }
            }
            catch (Exception exception)
            {
                // Logs at most one warning every 30 seconds, and exceptions in between are
                // dropped.
                if (Time.unscaledTime >= nextError)
                {
                    nextError = Time.unscaledTime + 30.0f;
                    UnityEngine.Debug.LogWarning("[KerbinHighways] Distant road preview: " + exception.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Unity calls OnDisable before OnDestroy, so the pre-cull hook is already removed here.
        /// </summary>
        public void OnDestroy()
        {
            Clear();
        }
    }
}

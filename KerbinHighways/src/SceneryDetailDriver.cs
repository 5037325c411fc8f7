/*
 * Runs in the flight scene and drives every registered SceneryDetail from LateUpdate, ticking at
 * most 32 per frame in turn. It also owns the shared state the components depend on: a 128 MiB
 * pool that merged meshes reserve through Reserve and return through Release, and a cache of
 * reduced meshes with its own 32 MiB limit. MeshFor returns one cached result for each source
 * mesh, and OnDestroy restores all components and destroys the reduced meshes it created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class SceneryDetailDriver : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every component; Register ignores duplicates and LateUpdate
        /// removes destroyed entries.
        /// </summary>
        private static readonly List<SceneryDetail> instances = new List<SceneryDetail>();
        /// <summary>
        /// Source mesh to the mesh used in its place; an entry mapping a mesh to itself records
        /// that it stays unreduced and is never tried again.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> meshes = new Dictionary<Mesh, Mesh>();
        private static long batchBytes;
        private static long reducedBytes;
        private int cursor;

        internal static bool Reserve(long bytes)
        {
            // Refuses any reservation that would push the total above 128 MiB (134,217,728 bytes);
            // nothing is changed when it refuses.
            if (batchBytes + bytes > 128L << 20) return false;
            batchBytes += bytes; return true;
        }
        internal static void Release(long bytes) { batchBytes = Math.Max(0, batchBytes - bytes); }
        internal static void Register(SceneryDetail detail) { if (!instances.Contains(detail)) instances.Add(detail); }
        internal static void Unregister(SceneryDetail detail) { instances.Remove(detail); }
        internal static Mesh MeshFor(Mesh source, string name)
        {
            Mesh reduced;
            if (meshes.TryGetValue(source, out reduced)) return reduced;
            // Meshes under 40 vertices are kept as they are.
            if (source.vertexCount < 40) { meshes.Add(source, source); return source; }
            MeshDetail.Data data = new MeshDetail.Data
            {
                Vertices = source.vertices, Normals = source.normals, UV = source.uv,
                Tangents = source.tangents, Colours = source.colors, Triangles = source.triangles
            };
            MeshDetail.Data result = MeshDetail.Reduce(name, data);
            // Reduce returning its input unchanged means it did not reduce the mesh.
            if (ReferenceEquals(data, result)) { meshes.Add(source, source); return source; }
            // Estimate of 64 bytes per vertex plus 4 per index; once the 32 MiB limit would be
            // exceeded, sources are cached as unreduced.
            long bytes = result.Vertices.Length * 64L + result.Triangles.Length * 4L;
            if (reducedBytes + bytes > 32L << 20) { meshes.Add(source, source); return source; }
            Mesh destination = new Mesh { name = "KH reduced " + source.name };
            destination.vertices = result.Vertices; destination.normals = result.Normals; destination.uv = result.UV;
            destination.tangents = result.Tangents; destination.colors = result.Colours; destination.triangles = result.Triangles;
            destination.RecalculateBounds();
            meshes.Add(source, destination);
            reducedBytes += bytes;
            return destination;
        }
        public void LateUpdate()
        {
            // No ticking while the map view is open.
            if (MapView.MapIsEnabled || instances.Count == 0) return;
            Camera camera = FlightCamera.fetch == null ? Camera.main : FlightCamera.fetch.mainCamera;
            if (camera == null) return;
            bool built = false;
            Vector3 origin = camera.transform.position;
            // At most 32 components per frame, resuming from cursor, so a large scene is covered
            // over several frames.
            int checks = Math.Min(32, instances.Count);
            for (int n = 0; n < checks && instances.Count > 0; ++n)
            {
                if (cursor >= instances.Count) cursor = 0;
                SceneryDetail detail = instances[cursor++];
                // A destroyed component is removed and cursor steps back so the entry that slides
                // into its slot is not skipped.
                if (detail == null) { instances.RemoveAt(--cursor); continue; }
                if (!detail.isActiveAndEnabled) continue;
                // While construction is open every group is forced near.
                detail.Tick(origin, StaticClickRouting.ConstructionOpen, ref built);
            }
        }
        public void OnDestroy()
        {
            foreach (SceneryDetail detail in instances) if (detail != null) detail.Restore();
            foreach (KeyValuePair<Mesh, Mesh> mesh in meshes)
                if (mesh.Value != null && mesh.Value != mesh.Key) Destroy(mesh.Value);
            meshes.Clear(); reducedBytes = 0;
        }
    }
}

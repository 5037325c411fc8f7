/*
 * Swaps groups of cosmetic meshes on a placed construct for one merged mesh per group while the
 * camera is far away, and restores the original renderers when it comes back. Ensure attaches the
 * component and Capture sorts eligible child meshes into groups by 250-unit cell and material.
 * SceneryDetailDriver then calls Tick on each registered component, one group per call. Tick
 * decides near or far, builds the merged mesh lazily through Build and frees it through Release.
 * The vertex and byte budgets are shared with the driver, so every Build must be matched by a
 * Release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    // Presentation-only: farther constructs use a few source meshes, while
    // colliders, triggers, audio, lighting, surfaces, lamps, gates, and anything
    // animated or interactive remain untouched.
    public sealed class SceneryDetail : MonoBehaviour
    {
        /// <summary>
        /// Group list in capture order; Tick walks it round-robin with cursor, and Clear restores
        /// and frees every entry before it is emptied.
        /// </summary>
        private readonly List<Group> groups = new List<Group>();
        private int cursor;
        internal static void Ensure(KerbalKonstructs.Core.StaticInstance instance, RoadDefinition definition)
        {
            // Connectors, rails, editable signs, furniture, elevator pieces and any shape starting
            // with "Toll" keep full detail and get no component.
            if (definition.Shape == "Connector" ||
                (definition.IsRail || definition.HasEditableSign || definition.Family == "Furniture" ||
                 definition.Shape == "ElevatorPole" || definition.Shape == "ElevatorStation" || definition.Shape.StartsWith("Toll", StringComparison.Ordinal)))
                return;
            // Only a GameObject returned for "_mesh" is handled; any other result, or none, ends
            // here.
            GameObject mesh = KKAdapter.Member(instance, "_mesh") as GameObject;
            if (mesh == null) return;
            // Reuses an existing component, so calling Ensure again re-captures instead of
            // stacking components.
            SceneryDetail detail = mesh.GetComponent<SceneryDetail>() ?? mesh.AddComponent<SceneryDetail>();
            // Capture starts with Clear, so groups built from an earlier capture are restored and
            // their memory returned first.
            detail.Capture();
        }

        public void OnEnable() { SceneryDetailDriver.Register(this); }
        internal void Restore() { foreach (var group in groups) group.Near(); }
        /// <summary>
        /// Restoring before unregistering leaves the original renderers visible while the driver no
        /// longer ticks this component.
        /// </summary>
        public void OnDisable() { Restore(); SceneryDetailDriver.Unregister(this); }

        private void Clear()
        {
            // Near re-enables the source renderers before Release destroys the merged visual, so
            // nothing is left invisible.
            foreach (var group in groups) { group.Near(); Release(group); }
            groups.Clear();
            cursor = 0;
        }

        internal void Capture()
        {
            Clear();
            var byKey = new Dictionary<Tuple<int, int, int, Material>, Group>();
            // Searches inactive children too, so parts hidden now are still grouped.
            foreach (var filter in GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Mesh source = filter.sharedMesh;
                // Runs for every renderer, including ones rejected just below.
                if (renderer != null) DeckPresentation.Ensure(renderer, filter.name);
                // Only readable, single-submesh meshes qualify, because Build reads their data and
                // merges them into a single submesh with one material.
                if (renderer == null || !renderer.enabled || source == null || !source.isReadable || source.subMeshCount != 1)
                    continue;
                Material material = renderer.sharedMaterial;
                if (material == null || !DetailPolicy.Cosmetic(material.name, filter.name) || source.vertexCount > 20_000 ||
                    filter.GetComponent<Animation>() != null)
                    continue;
                Bounds bounds = source.bounds;
                Vector3 local = transform.InverseTransformPoint(filter.transform.TransformPoint(bounds.center));
                // Cell of the mesh centre in this construct's local space, per axis; for example a
                // local centre of (260, -10, 499) gives cell (1, -1, 1). Only meshes sharing both
                // cell and material are merged.
                var key = Tuple.Create((int)Math.Floor(local.x / 250f), (int)Math.Floor(local.y / 250f), (int)Math.Floor(local.z / 250f), material);
                Group group;
                // A cell that would pass 20,000 vertices starts a new group and replaces the
                // dictionary entry, so later meshes join the new group while the full one stays in
                // groups.
                if (!byKey.TryGetValue(key, out group) || group.Vertices + source.vertexCount > 20_000)
                {
                    group = new Group { Material = material };
                    byKey[key] = group;
                    groups.Add(group);
                }
                for (int corner = 0; corner < 8; ++corner)
                {
                    // Bits 0, 1 and 2 of corner choose the minus or plus extent on x, y and z,
                    // giving the eight corners of the mesh's local box.
                    Vector3 world = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    world = transform.InverseTransformPoint(filter.transform.TransformPoint(world));
                    // The first corner of the group's first part seeds the box; every other corner
                    // grows it, so Bounds covers all parts in construct space.
                    if (group.Parts.Count == 0 && corner == 0) group.Bounds = new Bounds(world, Vector3.zero);
                    else group.Bounds.Encapsulate(world);
                }
                group.Vertices += source.vertexCount;
                group.Parts.Add(new Part { Filter = filter, Renderer = renderer, Source = source });
            }
        }

        internal sealed class Part { internal MeshFilter Filter; internal MeshRenderer Renderer; internal Mesh Source; }
        internal sealed class Group
        {
            internal readonly List<Part> Parts = new List<Part>();
            internal Material Material; internal GameObject Visual; internal Mesh Owned; internal Bounds Bounds;
            internal bool Far, Unavailable; internal int Vertices; internal long Bytes; internal float LastFar;
            /// <summary>
            /// Shows the original renderers again; they are only touched if the group was far, so
            /// renderers disabled elsewhere stay as they are while the group was near.
            /// </summary>
            internal void Near()
            {
                if (Visual != null) Visual.SetActive(false);
                if (Far) foreach (Part part in Parts) if (part.Renderer != null) part.Renderer.enabled = true;
                Far = false;
            }
        }

        internal void Tick(Vector3 camera, bool forceNear, ref bool built)
        {
            if (groups.Count == 0) return;
            for (int budget = 0; budget < 1; ++budget)
            {
                // One group per call, chosen round-robin, which keeps the per-frame cost fixed
                // however many groups exist.
                Group group = groups[cursor++ % groups.Count];
                Part first = group.Parts[0];
                // Only the first part is checked: if it was destroyed, its mesh was swapped or it
                // is inactive, the group is treated as near.
                bool intact = first.Filter != null && first.Renderer != null && first.Filter.sharedMesh == first.Source && first.Renderer.gameObject.activeInHierarchy;
                Vector3 localCamera = transform.InverseTransformPoint(camera);
                // Squared world distance from the camera to the nearest point of the group's box,
                // found in local space and mapped back; DetailPolicy.Far also receives the current
                // state.
                float distance = (camera - transform.TransformPoint(group.Bounds.ClosestPoint(localCamera))).sqrMagnitude;
                bool far = intact && !forceNear && DetailPolicy.Far(group.Far, distance);
                if (!far)
                {
                    group.Near();
                    // A merged mesh kept for more than 15 unscaled seconds after it was last shown
                    // far is freed, returning its bytes to the driver's pool.
                    if (group.Visual != null && Time.unscaledTime - group.LastFar > 15f) Release(group);
                    continue;
                }
                // Groups marked Unavailable keep their original renderers until the next Capture.
                if (group.Unavailable) continue;
                if (group.Visual == null)
                {
                    // built is shared by every component in one driver frame, so at most one Build
                    // runs per frame.
                    if (built) continue;
                    built = true;
                    try { Build(group); }
                    catch (Exception ex) { group.Near(); Release(group); group.Unavailable = true; Debug.LogWarning("[KerbinHighways] Distant scenery retains original detail: " + ex.Message); }
                }
                // Visual is still null when Build could not reserve memory; the group stays near
                // and is tried again on a later pass.
                if (group.Visual == null) continue;
                group.Visual.SetActive(true);
                foreach (Part part in group.Parts) part.Renderer.enabled = false;
                group.Far = true; group.LastFar = Time.unscaledTime;
            }
        }

        private void Build(Group group)
        {
            // Memory estimate of 96 bytes per source vertex; a full 20,000-vertex group reserves
            // 1,920,000 bytes from the driver's shared pool.
            long bytes = group.Vertices * 96L;
            if (!SceneryDetailDriver.Reserve(bytes)) return;
            group.Bytes = bytes;
            List<CombineInstance> combine = new List<CombineInstance>();
            bool reducedMesh = false;
            foreach (Part part in group.Parts)
            {
                // Thrown when a part changed since Capture; Tick catches it and marks the group
                // Unavailable.
                if (part.Filter == null || part.Renderer == null || part.Filter.sharedMesh != part.Source)
                    throw new InvalidOperationException("Source variant changed during detail preparation.");
                Mesh mesh = SceneryDetailDriver.MeshFor(part.Source, part.Filter.name);
                reducedMesh |= mesh != part.Source;
                // Maps each part from its own space into this construct's space, which matches the
                // visual, parented here with an identity local transform.
                combine.Add(new CombineInstance { mesh = mesh, subMeshIndex = 0, transform = transform.worldToLocalMatrix * part.Filter.transform.localToWorldMatrix });
            }
            // A one-source group has reached its floor. Material-only detail is
            // less valuable than avoiding an unnecessary display-mesh duplicate.
            if (!reducedMesh && combine.Count < 2) { group.Unavailable = true; Release(group); return; }
            Mesh merged = new Mesh { name = "KH distant scenery batch" };
            // Set before CombineMeshes so a failure still lets Release destroy the new mesh.
            group.Owned = merged;
            merged.CombineMeshes(combine.ToArray(), true, true);
            merged.RecalculateBounds();
            GameObject visual = new GameObject("KH_DistantDetail");
            group.Visual = visual;
            visual.layer = gameObject.layer;
            visual.transform.SetParent(transform, false);
            visual.SetActive(false);
            visual.AddComponent<MeshFilter>().sharedMesh = merged;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = group.Material;
            // Shadow settings come from the first part only.
            renderer.shadowCastingMode = group.Parts[0].Renderer.shadowCastingMode;
            renderer.receiveShadows = group.Parts[0].Renderer.receiveShadows;
            visual.SetActive(false);
        }

        private void Release(Group group)
        {
            if (group.Visual != null) Destroy(group.Visual);
            if (group.Owned != null) Destroy(group.Owned);
            group.Visual = null; group.Owned = null;
            // Returns the reserved bytes; Bytes is zeroed so a second Release gives nothing back.
            SceneryDetailDriver.Release(group.Bytes);
            group.Bytes = 0;
        }
        public void OnDestroy() { SceneryDetailDriver.Unregister(this); Clear(); }
    }

}

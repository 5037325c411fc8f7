/*
 * Finds a celestial body's loaded terrain quads and picks among them, either by a ray against
 * their colliders or by how close their renderer bounds are. LoadedQuads gathers the quads under
 * the sphere and under its local-space storage and keeps only those rooted at that sphere. It
 * caches the array for the current frame and body, and Raycast and Find both read from it.
 * Invalidate drops the cache and bumps a revision counter, and Clear also forgets the body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace KerbinHighways;

// Locates a body's loaded terrain quads; the quad list is cached for the current frame.
internal static class TerrainMaterialSampler {
    private static long revision;
    private static int cachedFrame = -1;
    private static CelestialBody cachedBody;
    private static PQ[] cachedQuads;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even where long reads are not.
    /// </summary>
    internal static long Revision => Interlocked.Read(ref revision);

    internal static void Invalidate() {
        cachedFrame = -1;
        cachedQuads = null;
        Interlocked.Increment(ref revision);
    }

    internal static void Clear() {
        cachedBody = null;
        Invalidate();
    }

    internal static IEnumerable<PQ> LoadedQuads(CelestialBody body) {
        // A cache hit needs the same body in the same frame. A new frame or body rebuilds the
        // list.
        if (cachedBody == body && cachedFrame == Time.frameCount && cachedQuads != null) return cachedQuads;
        PQS sphere = body.pqsController;
        // Inactive children are included, and callers filter by activity or visibility themselves.
        IEnumerable<PQ> candidates = sphere.GetComponentsInChildren<PQ>(true).AsEnumerable();
        GameObject local = sphere.LocalSpacePQStorage;
        if (local != null) candidates = candidates.Concat(local.GetComponentsInChildren<PQ>(true));
        cachedBody = body;
        cachedFrame = Time.frameCount;
        // Distinct removes any quad found by both searches.
        cachedQuads = candidates.Where(q => q != null && q.sphereRoot == sphere).Distinct().ToArray();
        return cachedQuads;
    }

    internal static bool Raycast(CelestialBody body, Ray ray, float distance, out PQ quad, out RaycastHit hit) {
        quad = null;
        hit = default;
        // The search limit shrinks to each hit, so a later collider counts only if it is closer.
        // The result is the nearest hit overall.
        float nearest = distance;
        foreach (PQ candidate in LoadedQuads(body)) {
            if (candidate.sphereRoot != body.pqsController || candidate.meshCollider == null || !candidate.meshCollider.enabled ||
                !candidate.gameObject.activeInHierarchy) continue;
            if (candidate.meshCollider.Raycast(ray, out RaycastHit candidateHit, nearest)) {
                nearest = candidateHit.distance;
                hit = candidateHit;
                quad = candidate;
            }
        }
        return quad != null;
    }

    // The visible, readable quad whose renderer bounds are nearest; a finer subdivision breaks a tie.
    internal static PQ Find(CelestialBody body, Vector3 world, IEnumerable<PQ> candidates = null) {
        PQ nearest = null;
        float nearestDistance = float.PositiveInfinity;
        foreach (PQ q in candidates ?? LoadedQuads(body)) {
            if (q == null || q.sphereRoot != body.pqsController || !q.isVisible || q.mesh == null ||
                !q.mesh.isReadable || q.meshRenderer == null || q.meshRenderer.sharedMaterial == null) continue;
            // SqrDistance is zero inside the bounds, so overlapping quads tie at zero, and the
            // finer subdivision wins.
            float candidateDistance = q.meshRenderer.bounds.SqrDistance(world);
            if (candidateDistance < nearestDistance || (candidateDistance == nearestDistance &&
                (nearest == null || q.subdivision > nearest.subdivision))) {
                nearest = q;
                nearestDistance = candidateDistance;
            }
        }
        return nearest;
    }
}

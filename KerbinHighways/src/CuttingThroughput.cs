/*
 * Limits per-frame cutting work with an upload time budget derived from frame time and a cap on
 * uploads per frame. It also caps how many finished results, and how many estimated bytes, may
 * wait for upload. CuttingUpload bundles a prepared mesh with its region, key, bounds and byte
 * estimate, and can be built off the main thread with cancellation.
 */
using System;
using System.Threading;

namespace KerbinHighways
{
    internal static class CuttingThroughput
    {
        internal const int MaxUploads = 16;
        internal const int MaxCompleted = 32;
        internal const long CompletedBytes = 64L << 20;

        internal static double UploadBudget(double frameMilliseconds, bool nearbyInitial)
        {
            // The budget is 8% of frame time (12% with a nearby initial cut), clamped to 1..4 ms
            // (1..6 ms). A 16.7 ms frame gives about 1.34 ms, and a 60 ms frame gives 4.8, capped
            // to 4.
            return Math.Max(1d, Math.Min(nearbyInitial ? 6d : 4d,
                frameMilliseconds * (nearbyInitial ? 0.12d : 0.08d)));
        }
        internal static bool CanUpload(int uploaded, double elapsed, double budget,
            double estimate)
        {
            // The first upload in a frame is always allowed, so work never stalls. Later uploads
            // need fewer than 16 done and the estimate, floored at 0.05 ms, to fit the remaining
            // budget.
            return uploaded == 0 || uploaded < MaxUploads &&
                elapsed + Math.Max(0.05d, estimate) <= budget;
        }
        internal static bool CanPrepare(int queued, long bytes)
        {
            return queued < MaxCompleted && bytes < CompletedBytes;
        }
        internal static bool NeedsWork(bool captured, bool detail, bool running,
            bool completed)
        {
            // New work starts only when nothing is running or waiting, and the region is either
            // uncaptured or still needs detail.
            return !running && !completed && (!captured || detail);
        }
    }

    internal sealed class CuttingUpload
    {
        internal static CuttingUpload Prepare(CuttingRefinement.Prepared prepared,
            EarthworkRegion region, string key, CancellationToken cancel)
        {
            var upload = new CuttingUpload {
                Prepared = prepared, Region = region, Key = key
            };
            var mesh = prepared.Mesh;
            // A null mesh gives an upload with default bounds and zero bytes.
            if (mesh == null) return upload;
            var min = new UnityEngine.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                if ((i & 1023) == 0) cancel.ThrowIfCancellationRequested();
                var v = mesh.Vertices[i];
                min = new UnityEngine.Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new UnityEngine.Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            upload.Bounds = new UnityEngine.Bounds((min + max) * 0.5f, max - min);
            // The estimate is 512 plus 88 per vertex plus 4 per index. Natural triangles count
            // only when they are a separate array from Triangles.
            upload.Bytes = 512L + mesh.Vertices.Length * 88L +
                4L * (mesh.Triangles.Length + mesh.ConcreteTriangles.Length +
                    (mesh.Triangles == mesh.NaturalTriangles ? 0L : mesh.NaturalTriangles.Length));
            cancel.ThrowIfCancellationRequested();
            return upload;
        }
        internal CuttingRefinement.Prepared Prepared;
        internal EarthworkRegion Region;
        internal UnityEngine.Bounds Bounds;
        internal string Key;
        internal long Bytes;
    }
}

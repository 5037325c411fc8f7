/*
 * Fixed limits and helpers for scheduling earthwork: worker counts from the processor count, caps
 * on validation work, an admission test for new cutting jobs, and an even sampler across many
 * roads' sections.
 */
using System;
using System.Collections.Generic;

namespace KerbinHighways;

// Pure admission policy: detail cuttings may use all workers but one, so one stays free for the road itself.
internal static class TerrainWorkBudget {
    /// <summary>
    /// With 8 processors this gives Workers 4 and CuttingWorkers 6. With 2 or fewer, both are 1.
    /// </summary>
    internal static readonly int Workers = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 2));
    internal static readonly int CuttingWorkers = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 2));
    internal const int ValidationSections = 32;
    internal const int ValidationMeshes = 16;

    /// <summary>
    /// With 4 workers, detail jobs are admitted only while fewer than 3 run. With 1 worker,
    /// Math.Max lets one detail job take it.
    /// </summary>
    internal static bool CanStartCutting(bool detail, int jobs, int detailJobs, int workers) =>
        jobs < workers && (!detail || detailJobs < Math.Max(1, workers - 1));

    internal static int CompareCuttings(bool detailA, float distanceA, bool detailB, float distanceB) => TerrainPriority.Compare(detailA, distanceA, detailB, distanceB);

    // N evenly spaced samples across all roads, without concatenating the roads' sections.
    internal static IEnumerable<EarthSegment> Samples(IList<EarthSegment[]> roads, int maximum = ValidationSections) {
        int total = 0;
        foreach (EarthSegment[] road in roads) total += road.Length;
        int count = Math.Min(Math.Max(0, maximum), total);
        int roadIndex = 0, offset = 0;
        for (int i = 0; i < count; i++) {
            // Indices spread evenly from the first section to the last: with total 100 and count
            // 32, i=1 gives 3 and i=31 gives 99.
            int wanted = count == 1 ? 0 : (int)((long)i * (total - 1) / (count - 1));
            // wanted only grows, so the road cursor only moves forward, passing over empty roads
            // along the way.
            for (; roadIndex < roads.Count && wanted >= offset + roads[roadIndex].Length; roadIndex++) offset += roads[roadIndex].Length;
            yield return roads[roadIndex][wanted - offset];
        }
    }
}

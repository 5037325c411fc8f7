/*
 * Finds the first place where a road's centre line returns within a clearance of an earlier
 * stretch of itself. The line is resampled to evenly spaced points with their distance along it.
 * Each point goes into a spatial hash and is compared only with earlier points in neighbouring
 * cells.
 */
using System.Collections.Generic;
using System.Linq;

namespace KerbinHighwaysConnected
{
    // Whether a road's centre line comes back close to itself: two samples
    // that lie far apart along the line but closer than the clearance to each
    // other, measured across the local up direction.
    internal static class SelfCrossing
    {
        internal const double Step = 6.0;

        // Distance along the line below which two samples are not compared.
        internal const double MinSeparation = 300.0;

        // The point midway between the first pair of samples found that close,
        // or null where there is none. `line` is the centre line from one end
        // of the road to the other; `clearance` is how close two samples may
        // come before it counts as a crossing.
        internal static Vector3d? Find(IList<Vector3d> line, double clearance)
        {
            if (line == null || line.Count < 3)
                return null;

            // Resampled to one point every Step metres or less.
            var pts = new List<Vector3d>();
            var dist = new List<double>();
            double total = 0;
            pts.Add(line[0]);
            dist.Add(0);
            for (int i = 1; i < line.Count; i++)
            {
                var from = line[i - 1];
                var to = line[i];
                double length = (to - from).magnitude;
                // Pieces this short add no point, so repeated input points create no duplicates.
                if (length < 1e-6)
                    continue;
                // Example: a 20 m piece becomes ceil(20 / 6) = 4 parts, adding points 5, 10, 15
                // and 20 m past its start.
                int count = System.Math.Max(1, (int)System.Math.Ceiling(length / Step));
                for (int k = 1; k <= count; k++)
                {
                    pts.Add(from + (to - from) * ((double)k / count));
                    dist.Add(total + length * k / count);
                }
                total += length;
            }

            // Samples are kept in cells twice the clearance wide, by their direction from the
            // centre taken at the first sample's radius, so a height difference alone never puts
            // two samples in cells that are not neighbours.
            double cell = System.Math.Max(clearance, Step) * 2.0;
            double radius = pts[0].magnitude;
            (long, long, long) Key(Vector3d v)
            {
                var onSphere = v.normalized * (radius / cell);
                return ((long)System.Math.Floor(onSphere.x),
                    (long)System.Math.Floor(onSphere.y),
                    (long)System.Math.Floor(onSphere.z));
            }

            var grid = new Dictionary<(long, long, long), List<int>>();

            // Each sample is compared with the earlier ones in the cells
            // around its own.
            for (int i = 0; i < pts.Count; i++)
            {
                var point = pts[i];
                var key = Key(point);
                // The local up is the direction from the origin to the sample.
                var unit = point.normalized;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var others))
                                continue;
                            foreach (var j in others)
                            {
                                // Example: samples 100 and 350 along the line are 250 apart and
                                // skipped.
                                if (dist[i] - dist[j] < MinSeparation)
                                    continue;
                                var d = pts[j] - point;
                                // Removing d's part along up leaves the sideways offset, so a
                                // height difference alone does not prevent a match.
                                if ((d - unit * Vector3d.Dot(d, unit)).magnitude >= clearance)
                                    continue;

                                return (point + pts[j]) * 0.5;
                            }
                        }
                // The sample joins the grid only after its own checks, so it is never compared
                // with itself.
                if (!grid.TryGetValue(key, out var list))
                    grid[key] = list = new List<int>();
                list.Add(i);
            }

            return null;
        }
    }
}

/*
 * Distance measures and an ordering for scheduling earthwork nearest-first. RoadDistance and
 * Distance return squared distances from a point to road sections or to an axis-aligned region.
 * Bounds projects a mesh-local box onto a sphere of the given radius to build such a region, and
 * Compare orders jobs by those squared distances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways;

internal static class TerrainPriority {
    internal static double RoadDistance(IEnumerable<EarthSegment> sections, Vector3d point) {
        double best = double.PositiveInfinity;
        foreach (EarthSegment section in sections) {
            Vector3d d = section.B - section.A;
            // t is the point's projection clamped to the section. The 0.01 floor keeps a
            // zero-length section from dividing by zero, and t then comes out 0.
            double t = Math.Max(0, Math.Min(1, Vector3d.Dot(point - section.A, d) / Math.Max(0.01, d.sqrMagnitude)));
            // Distance past the width at t, zero inside it. With A=(0,0,0), B=(10,0,0), point
            // (5,3,0) and width 2: t=0.5, giving 3−2=1, squared 1.
            double distance = Math.Max(0, (point - section.A - d * t).magnitude - section.WidthAt(t));
            best = Math.Min(best, distance * distance);
        }
        // Empty input returns positive infinity.
        return best;
    }

    internal static double Distance(EarthworkRegion region, Vector3d surface) {
        double dx = Math.Max(0, Math.Max(region.Min.x - surface.x, surface.x - region.Max.x));
        double dy = Math.Max(0, Math.Max(region.Min.y - surface.y, surface.y - region.Max.y));
        double dz = Math.Max(0, Math.Max(region.Min.z - surface.z, surface.z - region.Max.z));
        return dx * dx + dy * dy + dz * dz;
    }

    internal static EarthworkRegion Bounds(Bounds bounds, Vector3d origin, RoadFrame basis, double radius) {
        var region = new EarthworkRegion {
            Min = new(double.MaxValue, double.MaxValue, double.MaxValue),
            Max = new(double.MinValue, double.MinValue, double.MinValue),
        };
        // 27 samples cover the corners, edge midpoints, face centres and centre, since projection
        // onto the sphere curves the box and extremes may fall between corners.
        for (int sample = 0; sample < 27; sample++) {
            Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                new(sample % 3 - 1, sample / 3 % 3 - 1, sample / 9 - 1));
            Vector3d world = (origin + basis.Rotate(local)).normalized * radius;
            region.Min = new(Math.Min(region.Min.x, world.x), Math.Min(region.Min.y, world.y), Math.Min(region.Min.z, world.z));
            region.Max = new(Math.Max(region.Max.x, world.x), Math.Max(region.Max.y, world.y), Math.Max(region.Max.z, world.z));
        }
        // Pad the projected box by two units on every axis.
        region.Min -= Vector3d.one * 2;
        region.Max += Vector3d.one * 2;
        return region;
    }

    // Bucket squared distances by 256 units of distance, then prefer non-detail work, then the exact distance.
    internal static int Compare(bool detailA, double a, bool detailB, double b) {
        // Squared 40000 is distance 200, bucket 0, and squared 250000 is 500, bucket 1, so 200
        // wins whatever the detail flags are. Within a bucket, false sorts before true, so
        // non-detail work comes first.
        long distanceA = (long)(Math.Sqrt(Math.Max(0, a)) / 256), distanceB = (long)(Math.Sqrt(Math.Max(0, b)) / 256);
        int result = distanceA.CompareTo(distanceB);
        if (result != 0) return result;
        result = detailA.CompareTo(detailB);
        return result != 0 ? result : a.CompareTo(b);
    }
}

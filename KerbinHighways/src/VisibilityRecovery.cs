/*
 * Helpers decide when hidden road models may be restored and bring them back. Flag and
 * squared-distance checks gate the work, the anchor is placed on a sphere of given radius, then a
 * model is rebuilt or re-marked and its activation layers are forced into agreement.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class VisibilityRecovery
    {
        /// <summary>
        /// True only when flight, loaded, sphereAlive, sphereActive and target hold and restoring,
        /// map and editing are false.
        /// </summary>
        internal static bool Ready(bool flight, bool restoring, bool map, bool loaded,
            bool packed, bool sphereAlive, bool sphereActive, bool target, bool editing)
        {
            return flight && !restoring && !map && loaded && sphereAlive && sphereActive && target && !editing;
        }

        internal static bool Usable(double distanceSquared, double range)
        {
            // Rejects negative or infinite distance and non-positive or infinite range; NaN fails
            // these comparisons too.
            return distanceSquared >= 0d && !double.IsInfinity(distanceSquared) &&
                range > 0d && !double.IsInfinity(range);
        }

        internal static bool InRange(double distanceSquared, double range)
        {
            // Comparing squares avoids a square root: range 100 gives limit 10000, so 9999 is in
            // range and 10000 is not.
            return Usable(distanceSquared, range) && distanceSquared < range * range;
        }

        internal static bool AnchorNeedsMove(double distanceSquared)
        {
            // 1000000 is 1000 squared, so this is true only beyond 1000 units.
            return Usable(distanceSquared, 1000d) &&
                distanceSquared > 1000000d;
        }

        internal static Vector3d AnchorRadial(Vector3d road, double radius)
        {
            // Keeps the road's direction at length radius: (0,0,700000) with radius 600000 gives
            // (0,0,600000).
            return road.normalized * radius;
        }

        internal static double AnchorAltitude(Vector3d road, double radius)
        {
            // That example gives 700000 - 600000 - 1 = 99999.
            return road.magnitude - radius - 1d;
        }

        internal static bool EnsureModel(Func<bool> exists, Func<bool> spawned,
            Action<bool> setSpawned, Action resetScale, Action build)
        {
            // An existing model is only re-marked spawned; a stale spawned flag without a model is
            // cleared and rescaled before build, which must yield a model.
            if (exists()) { if (spawned()) return false; setSpawned(true); return true; }
            if (spawned()) { resetScale(); setSpawned(false); }
            build();
            if (!exists()) throw new InvalidOperationException("KK activation completed without a road model.");
            return true;
        }

        internal struct State { internal bool Group, Instance, Object; }
        internal static bool Repair(bool wanted, Func<State> read, Action<bool> group,
            Action activate, Action deactivate, Action<bool> root)
        {
            // Layers are set in group, instance, object order, re-reading after each change since
            // an earlier step can alter later ones.
            bool changed = false;
            State now = read();
            if (now.Group != wanted)
            {
                group(wanted);
                changed = true;
                now = read();
            }
            if (now.Instance != wanted)
            {
                if (wanted) activate(); else deactivate();
                changed = true;
                now = read();
            }
            if (now.Object != wanted)
            {
                root(wanted);
                changed = true;
            }
            return changed;
        }
    }
}
namespace KerbinHighways
{
    internal struct RoadCrossPoint
    {
        internal double U;
        internal Vector3d Point;
        internal Vector3d Tangent;
    }

    internal enum TollPayment { Free, Paid, Insufficient, Unavailable }
}

/*
 * Holds the cut and fill limits and the slope shapes for earthworks: side slopes run 1.75 m out
 * per metre of fill and 2 m per metre of cut. Each slope is blended into natural ground over its
 * last 2 m.
 */
using System;

namespace KerbinHighways
{
    internal static class EarthProfile
    {
        internal const double FillSpread = 1.75;
        internal const double CutSpread = 2.0;
        internal const double MaximumCut = 500.0;
        internal const double MaximumFill = 100.0;
        internal const double MaximumInfluence = 1002;

        internal static bool WithinLimits(double natural, double formation)
        {
            return formation - natural <= MaximumFill &&
                   natural - formation <= MaximumCut;
        }

        /// <summary>
        /// Gives the distance from a point to a segment's formation, where unclamped is the point's
        /// position along the segment from 0 to 1. At a square end, length 100, unclamped 1.1,
        /// nearest 20 and halfWidth 5 give axial 10, perpendicular 17.32 and a result of 5 +
        /// √(12.32² + 10²) ≈ 20.87.
        /// </summary>
        internal static double SectionDistance(double unclamped, double nearestDistance,
            double length, double halfWidth, bool roundStart = false, bool roundEnd = false)
        {
            if ((unclamped < 0.0 && roundStart) || (unclamped > 1.0 && roundEnd))
                return nearestDistance;
            double clamped = Math.Max(0.0, Math.Min(1.0, unclamped));
            double axial = Math.Abs(unclamped - clamped) * length;
            if (axial < 1e-8) return nearestDistance;
            double perpendicular = Math.Sqrt(Math.Max(
                0.0, nearestDistance * nearestDistance - axial * axial));
            double across = Math.Max(0.0, perpendicular - halfWidth);
            return halfWidth + Math.Sqrt(across * across + axial * axial);
        }

        /// <summary>
        /// Natural 100 and formation 110 give fill: 7 m out gives 106; 17 m out, the slope is
        /// 100.29 with blend smoothstep(0.25) = 0.156, giving 100.045.
        /// </summary>
        internal static double Height(double natural, double formation, double distance,
            double halfWidth)
        {
            double delta = formation - natural;
            if (!WithinLimits(natural, formation)) return natural;
            double spread = delta >= 0.0 ? FillSpread : CutSpread;
            double across = Math.Max(0.0, distance - halfWidth);
            if (across > Math.Abs(delta) * spread + 2.0)
                return natural;
            if (across == 0.0) return formation;
            double sloped = delta >= 0.0 ?
                Math.Max(natural, formation - across / spread) :
                Math.Min(natural, formation + across / spread);
            double blend = Math.Max(0.0, Math.Min(1.0, (Math.Abs(delta) * spread - across) / 2.0));
            blend = blend * blend * (3.0 - 2.0 * blend);
            return natural + (sloped - natural) * blend;
        }
    }
}

/*
 * Shapes a road's vertical profile. Shape(List) turns a chain of points into heights above the
 * body radius, span lengths and ground-based bounds, then passes them to the array Shape. That
 * Shape alternates curvature smoothing with LimitGrade's grade clamping until nothing moves, and
 * the new radii are written back along each point's direction. Tangents takes a grade for each
 * point from the neighbouring chord slopes, eases grades whose curve between two ends peaks above
 * PeakLimit, and rebuilds each direction with WithGrade. GradeOf and WithGrade convert between a
 * direction and its rise over run in opposite ways.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    // Two shapers for the gradeline: the radii of a chain of points and the directions leaving them.
    // All quantities in metres, grades as rise over run, WorldSpace.
    internal static class Profile
    {
        internal const double ChordGrade = 0.068;
        internal const double GradeChange = 0.025;
        internal const double PeakLimit = 0.072;
        internal const double Cut = 7.0;
        internal const double Fill = 5.5;
        internal const double LongChord = 320.0;
        /// <summary>
        /// Road is added to the ground value before Cut and Fill are applied, so both bounds are
        /// measured from a level 0.2 m above it.
        /// </summary>
        const double Road = 0.2;

        // Steepest grade reached anywhere between two ends running at steady rates, sampled
        // along the cubic heading of the centreline.
        internal static double PeakGrade(double m0, double m1, double g)
        {
            // a, b and c define the height curve h(t) = m0·t + a·t³ + b·t⁴ + c·t⁵ over the unit
            // span: it rises g in total, has slope m0 at t=0 and m1 at t=1, and has zero curvature
            // at both ends.
            double a = 10 * g - 6 * m0 - 4 * m1, b = -15 * g + 8 * m0 + 7 * m1, c = 6 * g - 3 * m0 - 3 * m1;
            double peak = Math.Max(Math.Abs(m0), Math.Abs(m1));
            for (int s = 1; s < 128; s++)
            {
                double t = s / 128.0;
                // This is h'(t) in nested form. For example, m0 = m1 = 0 and g = 0.05 give a =
                // 0.5, b = -0.75 and c = 0.3, with a peak of 0.09375 (1.875·g) at t = 0.5.
                peak = Math.Max(peak, Math.Abs(m0 + t * t * (3 * a + t * (4 * b + 5 * c * t))));
            }
            return peak;
        }

        static double Clamp(double value, double low, double high)
        {
            return Math.Max(low, Math.Min(high, value));
        }

        // A span belongs to the gradeline only when its chord is at least half a metre and
        // no longer than LongChord.
        static bool Free(double[] d, int k)
        {
            return d[k] >= 0.5 && d[k] <= LongChord;
        }

        // Shapes the radii of a chain of points so the gradeline slopes at most ChordGrade and
        // no grade change along it is sharper than GradeChange. 
        // lo[i] bounds how deep a point may be planted, hi[i] how high it may lift.
        internal static void Shape(double[] h, double[] d, double[] lo, double[] hi, bool[] locked)
        {
            int n = h.Length;
            if (n < 3)
            {
                return;
            }

            // There are at most 60 passes, and each one smooths every interior point once and then
            // clamps grades. The loop ends early once neither step moves any point by more than
            // 0.1 mm.
            for (int pass = 0; pass < 60; pass++)
            {
                bool moved = false;
                for (int k = 1; k < n - 1; k++)
                {
                    if (locked[k] || !Free(d, k) || !Free(d, k + 1))
                    {
                        continue;
                    }

                    // change is the outgoing grade minus the incoming grade at k.
                    double change = (h[k + 1] - h[k]) / d[k + 1] - (h[k] - h[k - 1]) / d[k];
                    double over = Math.Abs(change) - GradeChange;
                    if (over <= 1e-6)
                    {
                        continue;
                    }

                    // Raising h[k] by δ lowers change by δ(1/d[k] + 1/d[k+1]), so the full step
                    // would bring |change| exactly to GradeChange. Only 60% is applied, which
                    // leaves the rest to later passes. Example: spans of 100 and 100 with change
                    // 0.045 give over 0.02, step 1 m and a move of 0.6 m.
                    double step = Math.Sign(change) * over / (1.0 / d[k] + 1.0 / d[k + 1]);
                    // The bounds can cancel part of the step, and a point held at a bound stops
                    // counting as moved.
                    double target = Clamp(h[k] + step * 0.6, lo[k], hi[k]);
                    if (Math.Abs(target - h[k]) > 0.0001)
                    {
                        moved = true;
                    }

                    h[k] = target;
                }

                moved |= LimitGrade(h, d, lo, hi, locked);
                if (!moved)
                {
                    break;
                }
            }
        }

        // Pulls each free point to within ChordGrade of its free neighbours (forward then back), so every free span runs at or under the limit.
        // Returns whether any radius moved.
        static bool LimitGrade(double[] h, double[] d, double[] lo, double[] hi, bool[] locked)
        {
            bool changed = false;
            // pull clamps h[k] to within ChordGrade·run of h[from] and then to lo/hi, so the
            // bounds win where the two conflict. For example, a run of 100 m allows 6.8 m of rise.
            System.Action<int, int, double> pull = (k, from, run) =>
            {
                if (locked[k])
                {
                    return;
                }

                double reach = ChordGrade * run;
                double target = Clamp(Clamp(h[k], h[from] - reach, h[from] + reach), lo[k], hi[k]);
                if (Math.Abs(target - h[k]) > 0.0001)
                {
                    changed = true;
                }

                h[k] = target;
            };
            // The forward sweep compares each point with its predecessor, and the backward sweep
            // compares it with its successor. A tight point at either end therefore spreads its
            // limit along the whole chain in one call.
            for (int k = 1; k < h.Length; k++)
            {
                if (Free(d, k))
                {
                    pull(k, k - 1, d[k]);
                }
            }

            for (int k = h.Length - 2; k >= 0; k--)
            {
                if (Free(d, k + 1))
                {
                    pull(k, k + 1, d[k + 1]);
                }
            }

            return changed;
        }

        // Radius profile for the nodes between two planted arrival points, ground-relative
        // bounds around the current medium radii.
        internal static void Shape(List<Vector3d> points, int first, int last, double radius, double[] ground)
        {
            int n = last - first + 1;
            if (n < 3)
            {
                return;
            }

            // h holds heights above radius, and d[i] is the arc length of the span ending at i, so
            // d[0] stays 0.
            double[] h = new double[n], d = new double[n], lo = new double[n], hi = new double[n];
            bool[] locked = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Vector3d p = points[first + i];
                h[i] = p.magnitude - radius;
                if (i > 0)
                {
                    d[i] = Routes.Distance(points[first + i - 1].normalized, p.normalized, radius);
                }

                double g = ground[first + i];
                // The two ends are fixed. So is any point whose ground value is below 0.1 or NaN,
                // because the negated comparison also catches NaN.
                locked[i] = i == 0 || i == n - 1 || !(g >= 0.1);
                if (locked[i])
                {
                    lo[i] = hi[i] = h[i];
                    continue;
                }

                // Both bounds always contain the current height, so the clamps never push a point
                // on their own. Example: ground 10 and height 8 give lo = 3.2 and hi = 15.7. lo
                // never drops below 0.3.
                lo[i] = Math.Min(h[i], Math.Max(0.3, g + Road - Cut));
                hi[i] = Math.Max(h[i], g + Road + Fill);
            }

            for (int i = 1; i < n; i++)
            {
                if (!Free(d, i))
                {
                    // A span that is too short or too long locks both its ends, so the solver
                    // leaves them where they are.
                    locked[i - 1] = locked[i] = true;
                }
            }

            Shape(h, d, lo, hi, locked);
            for (int i = 0; i < n; i++)
            {
                if (!locked[i])
                {
                    // Only the magnitude changes, so each point keeps its direction from the
                    // centre.
                    points[first + i] = points[first + i].normalized * (radius + h[i]);
                }
            }
        }

        // Directions that leave and arrive a chain of planted points at grades chosen together.
        // Each direction keeps the heading the polygon gave it: only its component along the
        // outward normal changes.
        internal static Vector3d[] Tangents(List<Vector3d> points, double radius)
        {
            int n = points.Count;
            Vector3d[] result = new Vector3d[n];
            // With fewer than two points there is no chord, and the result is all zero vectors.
            if (n < 2)
            {
                return result;
            }

            double[] d = new double[n], m = new double[n];
            for (int i = 1; i < n; i++)
            {
                d[i] = Routes.Distance(points[i - 1].normalized, points[i].normalized, radius);
                // The chord grade is the radial rise over the arc length, and spans under 0.5 m
                // count as flat.
                m[i] = d[i] < 0.5 ? 0 : (points[i].magnitude - points[i - 1].magnitude) / d[i];
            }

            double[] g = new double[n];
            for (int i = 0; i < n; i++)
            {
                bool from = i > 0 && d[i] >= 0.5, to = i < n - 1 && d[i + 1] >= 0.5;
                // Each slope is weighted by the other span's length, so the shorter span
                // dominates. Example: m 0.02 over 100 m and 0.06 over 300 m give (0.02·300 +
                // 0.06·100)/400 = 0.03.
                g[i] = from && to ? (m[i] * d[i + 1] + m[i + 1] * d[i]) / (d[i] + d[i + 1])
                    : from ? m[i] : to ? m[i + 1] : 0;
            }

            // The peak slope can never be below the chord grade itself. A span whose chord grade
            // exceeds PeakLimit therefore keeps failing, and the loop stops after 40 passes.
            for (int pass = 0; pass < 40; pass++)
            {
                bool ok = true;
                for (int i = 1; i < n; i++)
                {
                    if (!Free(d, i) || PeakGrade(g[i - 1], g[i], m[i]) <= PeakLimit)
                    {
                        continue;
                    }

                    ok = false;
                    // Both end grades move halfway toward the chord grade. A point shared by two
                    // failing spans is eased by each of them in the same pass.
                    g[i - 1] += (m[i] - g[i - 1]) * 0.5;
                    g[i] += (m[i] - g[i]) * 0.5;
                }

                if (ok)
                {
                    break;
                }
            }

            for (int i = 0; i < n; i++)
            {
                Vector3d point = points[i];
                // Interior points take the bisector of the unit chords in and out, while the ends
                // use their single chord.
                Vector3d heading = i == 0 ? points[1] - point
                    : i == n - 1 ? point - points[n - 2]
                    : (point - points[i - 1]).normalized + (points[i + 1] - point).normalized;
                if (heading.sqrMagnitude < 1e-12)
                {
                    // If the chord directions cancel, as on a reversal, the heading falls back to
                    // the chord to the point two steps away.
                    heading = i < n - 1 ? points[Math.Min(n - 1, i + 2)] - point : point - points[Math.Max(0, i - 2)];
                }

                result[i] = WithGrade(heading, point, g[i]);
            }

            return result;
        }

        // Grade of a direction relative to the horizontal at the point it leaves.
        internal static double GradeOf(Vector3d direction, Vector3d at)
        {
            double along = Vector3d.Dot(direction.normalized, at.normalized);
            // along is the sine of the elevation, and the result is its tangent. For example, 0.6
            // gives 0.6/0.8 = 0.75. The floor avoids dividing by zero for a vertical direction.
            return along / Math.Sqrt(Math.Max(1e-12, 1 - along * along));
        }

        // The same horizontal heading with this component along the outward normal.
        internal static Vector3d WithGrade(Vector3d direction, Vector3d at, double grade)
        {
            Vector3d n = at.normalized;
            Vector3d horizontal = direction - n * Vector3d.Dot(direction, n);
            // Unit horizontal plus grade times the unit normal has a rise over run equal to grade,
            // so GradeOf returns grade for the normalised result.
            horizontal = horizontal.normalized + n * grade;
            return horizontal.normalized;
        }
    }
}

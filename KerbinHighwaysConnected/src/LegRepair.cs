/*
 * Fits a leg with the alignment agent and, when the attempt fails with a FitFailure, a sharp
 * surveyed vertex or a self-crossing, routes a detour around the failure point, splices it into
 * the points list and tries again. Fit runs as a coroutine. It forwards the yields of the agent
 * and of the route search. It catches the agent's InvalidOperationException to decide whether a
 * repair is possible, and rethrows anything it cannot repair. The blocked regions last for one
 * call and feed the Blocked terrain view that the detour search uses, so repeated failures near
 * one spot widen the area avoided. The caller's points list is edited in place, and the net number
 * of vertices added is reported along with the fit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace KerbinHighwaysConnected
{
    /// <summary>Turns a leg the road agent cannot place into a solved detour around the material it reached.</summary>
    internal static class LegRepair
    {
        /// <summary>
        /// Counts every detour, whether it was caused by a sharp vertex or by a fit failure; once
        /// it is reached, the next failure is rethrown.
        /// </summary>
        internal const int MaxRepairs = 8;
        /// <summary>
        /// Both limits are in degrees, which is what Turn returns; this one is tested at every
        /// interior surveyed vertex.
        /// </summary>
        internal const double MaxVertexTurn = 75;
        /// <summary>
        /// This tighter limit applies only where a detour meets the untouched leg at its two ends.
        /// </summary>
        internal const double MaxJoinTurn = 45;
        /// <summary>
        /// The starting radius of a blocked region, and also how close a later failure must land to
        /// an existing centre for that region to be widened instead of a new one added.
        /// </summary>
        private const double BlockRadius = 90;
        /// <summary>
        /// Added to the ground height inside a blocked region, so the detour search sees that
        /// ground as far costlier.
        /// </summary>
        private const double Impassable = 1000;
        /// <summary>
        /// Distances from the failure point, tried in order, that set how much of the leg a detour
        /// replaces.
        /// </summary>
        private static readonly double[] Spans = { 2500, 6000, 15000 };
        /// <summary>
        /// Half-width and spacing values handed to Routes.LegWithDiagnostics, tried in order for each
        /// span until one yields a usable detour.
        /// </summary>
        private static readonly (int HalfWidth, double Spacing)[] Passes = { (12, 60), (20, 60), (42, 155) };

        /// <summary>
        /// Stands in for the agent when a sharp vertex was found, so the same forwarding loop runs
        /// and simply finds no work.
        /// </summary>
        private static IEnumerator EmptyWork()
        {
            yield break;
        }

        /// <summary>
        /// Projects the incoming and outgoing segments onto the plane tangent at `at` and returns
        /// the angle between them in degrees: a straight run gives 0, a right-angle corner 90, a
        /// full reversal 180.
        /// </summary>
        internal static double Turn(Vector3d before, Vector3d at, Vector3d after, double radius)
        {
            var up = at.normalized;
            Vector3d Flat(Vector3d v) => v - up * Vector3d.Dot(v, up);
            var incoming = Flat(at - before);
            var outgoing = Flat(after - at);
            // A segment shorter than one unit once flattened has no reliable direction, so it
            // counts as no turn.
            if (incoming.magnitude < 1 || outgoing.magnitude < 1)
            {
                return 0;
            }
            // The clamp keeps rounding error from pushing the dot product outside the domain of
            // Acos.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(incoming.normalized, outgoing.normalized)))) * 180 / Math.PI;
        }

        /// <summary>A vertex a gentle road cannot round, between the given indices exclusive: first such from the start.</summary>
        internal static int SharpVertex(List<Vector3d> points, int first, int stop, double radius)
        {
            // Reads points[i + 1] up to index stop, so stop must be a valid index.
            for (var i = first + 1; i < stop; i++)
            {
                if (Turn(points[i - 1], points[i], points[i + 1], radius) > MaxVertexTurn)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Fits a leg, and where the alignment reports FitFailure, routes around the region the agent reached and
        /// splices the detour into the points before trying again. Gives up after MaxRepairs detours.
        /// </summary>
        internal static IEnumerator Fit(Alignment alignment, List<Vector3d> points, int first, int stop,
            Alignment.Survey prior, double radius, Func<Vector3d, double> terrain, StaticClearance clearance,
            bool bridges, Func<List<Vector3d>, Vector3d[]> tangents, Action<int, int, int> progress,
            Action<string> note, Action<Alignment.FittedLeg, int> result)
        {
            var blocked = new List<(Vector3d Centre, double BlockTo)> ();

            // Terrain as the detour search sees it: ground inside a blocked region costs the impassable surcharge.
            double Blocked(Vector3d direction)
            {
                var ground = terrain(direction);
                foreach (var region in blocked)
                {
                    // Any point closer to a region's centre than that region's BlockTo distance
                    // takes the surcharge.
                    if (Routes.Distance(region.Centre, direction, radius) < region.BlockTo)
                    {
                        // NaN ground is treated as zero before the surcharge is added, so blocked
                        // ground always has a finite cost.
                        return (double.IsNaN(ground) ? 0 : ground) + Impassable;
                    }
                }
                return ground;
            }

            var ungradable = false;
            var added = 0;
            var repairs = 0;
            while (true)
            {
                Alignment.FittedLeg fit = null;
                // Sharp vertices are checked only while repairs remain, and no longer after a
                // sharp-vertex detour has failed to route.
                var sharp = repairs < MaxRepairs && !ungradable ? SharpVertex(points, first, stop, radius) : -1;
                Exception failure = sharp < 0
                    ? null
                    : new FitFailure("The surveyed path doubles back near " + Alignment.Coordinates(points[sharp]) + ".", points[sharp]);
                var agent = sharp >= 0
                    ? EmptyWork()
                    : alignment.FitLeg(points, tangents(points), first, stop, prior, progress, x => fit = x);
                try
                {
                    while (true)
                    {
                        // C# forbids yield return inside a try block that has a catch clause, so
                        // only MoveNext is guarded and Current is yielded outside it.
                        try
                        {
                            if (!agent.MoveNext())
                            {
                                break;
                            }
                        }
                        catch (InvalidOperationException reported)
                        {
                            // An exception from the agent ends this attempt; below, only a
                            // FitFailure is repaired and any other exception is rethrown.
                            failure = reported;
                            break;
                        }
                        yield return agent.Current;
                    }
                }
                finally
                {
                    (agent as IDisposable)?.Dispose();
                }

                if (fit != null)
                {
                    var crossing = SelfCrossing.Find(fit.Line, alignment.CrossingClearance);
                    if (!crossing.HasValue)
                    {
                        // added is the net count of vertices spliced in over all repairs, which
                        // lets the caller shift its own indices past the leg.
                        result(fit, added);
                        yield break;
                    }
                    failure = new FitFailure("The road would cross itself near " + Alignment.Coordinates(crossing.Value) + ".", crossing.Value);
                }
                if (!(failure is FitFailure) || repairs >= MaxRepairs)
                {
                    // ExceptionDispatchInfo keeps the original stack trace; the generic message
                    // covers an agent that finished without a fit and without an exception.
                    ExceptionDispatchInfo.Capture(failure ?? new InvalidOperationException("No road pieces fit the surveyed leg.")).Throw();
                }
                var failed = (FitFailure)failure;

                var centre = failed.Point.normalized;
                // Only agent failures block ground; a sharp vertex is routed around without making
                // its area costlier.
                if (sharp < 0)
                {
                    // A failure near an earlier block widens that block instead of adding another.
                    var repeat = blocked.FindIndex(b => Routes.Distance(b.Centre, centre, radius) < BlockRadius);
                    if (repeat >= 0)
                    {
                        // Repeated failures double the reach: 90, then 180, then 360.
                        blocked[repeat] = (blocked[repeat].Centre, blocked[repeat].BlockTo * 2);
                    }
                    else
                    {
                        blocked.Add((centre, BlockRadius));
                    }
                }

                // The point of the leg nearest the failure.
                var reached = first;
                // The largest dot product with the failure direction marks the smallest angle,
                // which makes it the nearest surveyed point on the sphere.
                var bestDot = double.NegativeInfinity;
                for (var i = first; i <= stop; i++)
                {
                    var dot = Vector3d.Dot(points[i].normalized, centre);
                    if (dot > bestDot)
                    {
                        bestDot = dot;
                        reached = i;
                    }
                }

                // Widens the stretch around the failure span by span until a detour is found that joins the leg smoothly.
                List<Vector3d> section = null;
                var start = reached;
                var finish = reached;
                foreach (var span in Spans)
                {
                    start = reached;
                    finish = reached;
                    // Walks outward from the nearest point while points stay within the span,
                    // never moving past first or stop.
                    while (start > first && Routes.Distance(points[start].normalized, centre, radius) < span)
                    {
                        start--;
                    }
                    while (finish < stop && Routes.Distance(points[finish].normalized, centre, radius) < span)
                    {
                        finish++;
                    }
                    // A stretch needs at least one interior point to replace, and ends at least 50
                    // apart, or it is skipped for a wider span.
                    if (finish - start < 2)
                    {
                        continue;
                    }
                    if (Routes.Distance(points[start].normalized, points[finish].normalized, radius) < 50)
                    {
                        continue;
                    }

                    foreach (var pass in Passes)
                    {
                        var search = Routes.LegWithDiagnostics(points[start].normalized, points[finish].normalized, radius,
                            Blocked, pass.HalfWidth, x => section = x, clearance, pass.Spacing, bridges, null, EarthworkLimits.SurveyGrade);
                        try
                        {
                            while (search.MoveNext())
                            {
                                yield return search.Current;
                            }
                        }
                        finally
                        {
                            (search as IDisposable)?.Dispose();
                        }
                        if (section != null && section.Count >= 2)
                        {
                            // A detour that turns more than MaxJoinTurn where it meets the kept
                            // points is thrown away; a join at first or stop has no outside
                            // neighbour and is not tested.
                            var knotted = start > first && Turn(points[start - 1], points[start], section[1], radius) > MaxJoinTurn ||
                                finish < stop && Turn(section[section.Count - 2], points[finish], points[finish + 1], radius) > MaxJoinTurn;
                            if (knotted)
                            {
                                section = null;
                            }
                        }
                        if (section != null)
                        {
                            break;
                        }
                    }
                    if (section != null)
                    {
                        break;
                    }
                }
                if (section == null || section.Count < 2)
                {
                    if (sharp >= 0)
                    {
                        // A sharp vertex that cannot be routed around is left in place, and the
                        // next round hands the leg to the agent as it is.
                        ungradable = true;
                        repairs++;
                        continue;
                    }
                    if (section == null || section.Count < 2)
                    {
                        ExceptionDispatchInfo.Capture(failure).Throw();
                    }
                }

                // Only interior vertices are replaced.
                var removed = finish - start - 1;
                var inserted = section.Count - 2;
                // Example: start 10, finish 15, a 7-point section: 4 points are removed, 5
                // inserted, so stop and added each grow by 1.
                points.RemoveRange(start + 1, removed);
                points.InsertRange(start + 1, section.GetRange(1, inserted));
                stop += inserted - removed;
                added += inserted - removed;

                note?.Invoke("Rerouted " + (Routes.Distance(points[start].normalized, points[start + inserted + 1].normalized, radius) / 1000.0).ToString("F1") + " km around " +
                    Alignment.Coordinates(failed.Point) + " (" + failed.Message + ")");

                // The array is indexed by absolute point index; entries before first stay zero.
                // Sampling yields whenever the frame budget is spent.
                var heights = new double[stop + 1];
                var watch = Stopwatch.StartNew();
                for (var i = first; i <= stop; i++)
                {
                    heights[i] = terrain(points[i].normalized);
                    if (watch.ElapsedMilliseconds >= FrameBudget.Milliseconds)
                    {
                        yield return null;
                        watch.Restart();
                    }
                }
                // The spliced leg is passed to Profile.Shape with fresh heights before the next
                // attempt.
                Profile.Shape(points, first, stop, radius, heights);
                repairs++;
            }
        }
    }
}

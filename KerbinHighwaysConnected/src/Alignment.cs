/*
 * Fits a highway onto a surveyed leg of path points and headings by trying, at each point, an
 * exact prefabricated transition, a prefab straight with a closing connector or one long
 * connector, and a chain of rigid prefab pieces, then falling back to a single connector, a bridge
 * or a regraded connector. Every candidate goes through Connector, which rejects loops and
 * unbuildable bends, and then Assess, which samples grade, earthworks and clearance and threads a
 * cumulative Survey from piece to piece. FitLeg runs the leg twice as a frame-budgeted coroutine
 * and keeps the plan with the fewest pieces. A failed candidate is signalled by an exception, and
 * the Try methods catch it and move on to the next option.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace KerbinHighwaysConnected
{
    internal sealed class Alignment
    {
        /// <summary>
        /// Limits for Loops, in degrees: the total turn between the two end headings, and how far
        /// either heading may point away from the chord between the ends.
        /// </summary>
        internal const double MaxTurn = 100, MaxHeadingOffChord = 70;
        /// <summary>
        /// Running maxima of cut, fill and grade plus the deep-cut run length, copied forward by
        /// Assess, so the values describe everything fitted so far on the leg and not just the last
        /// piece.
        /// </summary>
        internal sealed class Survey
        {
            internal double MaxCut, MaxFill, DeepRun, MaxGrade;
            internal readonly List<Vector3d> Line = new List<Vector3d>();
        }
        /// <summary>
        /// One candidate plan for a leg: its pieces in order, the concatenated sample line of all
        /// pieces, and the Survey after the last piece.
        /// </summary>
        internal sealed class FittedLeg
        {
            internal Survey Survey;
            internal readonly List<Highways.Segment> Pieces = new List<Highways.Segment>();
            internal readonly List<Vector3d> Line = new List<Vector3d>();
        }

        readonly Highways highways;
        readonly double radius;
        readonly Func<Vector3d, double> terrain;
        internal StaticClearance Clearance { get; set; }

        internal Alignment(Highways highways, double radius, Func<Vector3d, double> terrain)
        { this.highways = highways; this.radius = radius; this.terrain = terrain; }

        /// <summary>
        /// Builds a free-form connector between two positioned headings. The loop test runs first
        /// so a looping shape is reported at the chord midpoint, and any failure from Prepare is
        /// rethrown as InvalidOperationException carrying the innermost message.
        /// </summary>
        internal Highways.Segment Connector(Vector3d start, Vector3d end, Vector3d forward, Vector3d endForward)
        {
            var piece = new Highways.Segment { Start = start, End = end, Forward = forward, EndForward = endForward };
            if (Loops(start, end, forward, endForward))
                throw new FitFailure("The road would loop back on itself near " + Coordinates((start + end) * 0.5) + ".", (start + end) * 0.5);
            try { highways.Prepare(piece); } catch (Exception e)
            { throw new InvalidOperationException("The road cannot follow the bend or grade near " + Coordinates(start) + ". " + e.GetBaseException().Message); }
            return piece;
        }

        /// <summary>
        /// Full road width plus 2 m on each side.
        /// </summary>
        internal double CrossingClearance => highways.HalfWidth * 2 + 4;

        /// <summary>
        /// Compares headings after projecting them onto the horizontal plane at the chord midpoint.
        /// For example, headings 90° apart, each 45° off the chord, are not a loop (90 &lt; 100 and
        /// 45 &lt; 70). Chords under 0.5 m and vertical headings always pass.
        /// </summary>
        internal static bool Loops(Vector3d start, Vector3d end, Vector3d forward, Vector3d endForward)
        {
            double Angle(Vector3d a, Vector3d f) => Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(a.normalized, f.normalized)))) * 180 / Math.PI;
            var up = ((start + end) * 0.5).normalized;
            Vector3d Flat(Vector3d v) => v - up * Vector3d.Dot(v, up);
            var chord = Flat(end - start);
            if (chord.magnitude < 0.5) return false;
            var flatForward = Flat(forward);
            var flatEnd = Flat(endForward);
            if (flatForward.magnitude < 1e-9 || flatEnd.magnitude < 1e-9) return false;
            return Angle(flatForward, flatEnd) > MaxTurn || Angle(flatForward, chord) > MaxHeadingOffChord || Angle(flatEnd, chord) > MaxHeadingOffChord;
        }

        /// <summary>
        /// Checks a placed piece and returns the updated Survey, throwing at the first violation.
        /// Roundabout junctions get a radial sweep, and every other piece is sampled along its
        /// length.
        /// </summary>
        internal Survey Assess(Highways.Segment piece, Survey previous)
        {
            var survey = new Survey { MaxCut = previous.MaxCut, MaxFill = previous.MaxFill, DeepRun = previous.DeepRun, MaxGrade = previous.MaxGrade };
            if (piece.Junction != null)
            {
                // Sixteen spokes 22.5° apart, each 52 m long, are checked for structures, and
                // terrain is checked every 4 m along each spoke against the pivot's own height.
                var side = Vector3d.Cross(piece.Pivot.normalized, piece.PivotForward);
                for (var spoke = 0; spoke < 16; spoke++)
                {
                    var angle = spoke * Math.PI / 8;
                    var direction = side * Math.Cos(angle) + piece.PivotForward * Math.Sin(angle);
                    var stub = piece.Pivot + direction * 52;
                    var hit = Clearance?.Hit(piece.Pivot, stub);
                    if (hit != null) throw new InvalidOperationException("Roundabout would overlap " + hit + ".");
                    for (var d = 0; d <= 52; d += 4)
                    {
                        var point = (piece.Pivot + direction * d).normalized;
                        var height = terrain(point);
                        if (!EarthworkLimits.Allows(height, piece.Pivot.magnitude - radius - height))
                            throw new InvalidOperationException("The roundabout needs flatter land near " + Coordinates(piece.Pivot) + ".");
                    }
                }
                // A roundabout is level ground, so it breaks any deep-cut run, and its line is
                // just the start, pivot and end.
                survey.DeepRun = 0;
                survey.Line.Add(piece.Start); survey.Line.Add(piece.Pivot); survey.Line.Add(piece.End);
                return survey;
            }
            // Samples at most about 6 m apart and never fewer than 5 points; connectors without a
            // prefab length use the chord. A 100 m straight gives ceil(16.67) = 17 steps, 18
            // samples 5.88 m apart.
            var length = piece.Straight?.Length ?? (piece.End - piece.Start).magnitude;
            var steps = Math.Max(4, (int)Math.Ceiling(length / 6));
            var before = piece.Start;
            for (var i = 0; i <= steps; i++)
            {
                var centre = highways.Sample(piece, i / (double)steps, out var tangent, out var grade);
                // Clearance is tested on the segment from the previous sample, so the gaps between
                // samples are covered too. The first test runs from the piece start to sample 0.
                var clearanceHit = Clearance?.Hit(before, centre);
                if (clearanceHit != null) throw new FitFailure("Road or earthworks would overlap " + clearanceHit + " near " + Coordinates(centre) + ".", centre);
                before = centre;
                // The small excess over 0.075 keeps a grade of exactly 7.5% from being rejected by
                // rounding.
                if (grade > 0.075000001)
                    throw new FitFailure("Road grade exceeds 7.5% near " + Coordinates(centre) + ".", centre);
                survey.MaxGrade = Math.Max(survey.MaxGrade, grade);
                var runCut = 0.0;
                // Three stations across the cutting decide maximum cut and fill (Left, Centre, Right).
                for (var station = -1; station <= 1; station++)
                {
                    var point = centre + tangent * (station * (highways.HalfWidth + 2));
                    var height = terrain(point.normalized);
                    var overTerrain = point.magnitude - radius - height;
                    if (piece.Straight?.Bridge == true)
                    {
                        // A bridge follows its deck, so cut and fill are not separate rejections; its
                        // deck must stay clear of the terrain and water.
                        if (double.IsNaN(height) || point.magnitude - radius < 0.05 || overTerrain < -0.02)
                            throw new FitFailure("Bridge deck intersects the terrain or water near " + Coordinates(point) + ".", point);
                    }
                    else
                    {
                        if (!EarthworkLimits.Allows(height, overTerrain))
                            throw new FitFailure("Water or excessive cut or fill near " + Coordinates(point) + ".", point);
                        // The deepest cut across the three stations at this sample, kept as a
                        // positive depth.
                        runCut = Math.Max(runCut, -overTerrain);
                        survey.MaxFill = Math.Max(survey.MaxFill, overTerrain);
                    }
                }
                survey.MaxCut = Math.Max(survey.MaxCut, runCut);
                // Passes the distance since the previous sample, zero for the first, so
                // EarthworkLimits.DeepRun can grow or reset the length of sustained deep cutting.
                // Bridges leave runCut at 0 here.
                survey.DeepRun = EarthworkLimits.DeepRun(survey.DeepRun, runCut, i == 0 ? 0 : length / steps);
                if (survey.DeepRun > EarthworkLimits.DeepCutLength)
                    throw new FitFailure("The route would need a sustained deep cutting near " + Coordinates(centre) + ".", centre);
                // Keeps every fourth sample and always the last for the drawn line.
                if (i % 4 == 0 || i == steps) survey.Line.Add(centre);
            }
            return survey;
        }

        /// <summary>
        /// Tries to cross water between two path points with a chain of prefab bridge decks, joined
        /// to the ends by one connector on each side. It returns false without throwing when no
        /// chain fits.
        /// </summary>
        internal bool TryBridge(Vector3d start, Vector3d end, Vector3d forward, Vector3d endForward,
            Survey prior, out List<Highways.Segment> segments, out Survey last, out List<Vector3d> line)
        {
            segments = null; line = null; last = prior;
            if (highways.Bridges == null || highways.Bridges.Length == 0) return false;
            // The leg must be 40 m or more and under 1000 m, which is the size of the deck
            // composition table below.
            var length = Routes.Distance(start.normalized, end.normalized, radius);
            if (length < 40 || length >= 1000) return false;
            var up = start.normalized;
            var along = (end - up * Vector3d.Dot(end, up)).normalized;
            var side = Vector3d.Cross(up, along);
            var height = start.magnitude - radius;
            var rise = end.magnitude - start.magnitude;
            // An average slope over 3.8% is not attempted.
            if (Math.Abs(rise / length) > 0.038) return false;
            // Moves the given number of metres over the sphere from the start along the leg's
            // heading and returns a unit direction.
            Vector3d Along(double metres) => up * Math.Cos(metres / radius) + along * Math.Sin(metres / radius);
            var firstWet = double.PositiveInfinity;
            var lastWet = 0.0;
            // Samples roughly every 2 m at the centre and both road edges. firstWet becomes the
            // first wet distance and lastWet the last, so water spans firstWet..lastWet.
            var stations = (int)Math.Ceiling(length / 2);
            for (var section = 0; section <= stations; section++)
            {
                var metres = section * length / stations;
                var point = Along(metres) * radius;
                for (var lane = -1; lane <= 1; lane++)
                {
                    var raw = terrain((point + side * (lane * (highways.HalfWidth + 2)))
                        .normalized);
                    // No terrain model yet: give up rather than treat the samples as water.
                    if (double.IsNaN(raw)) return false;
                    if (raw < 0.1)
                    {
                        firstWet = Math.Min(firstWet, metres);
                        lastWet = metres;
                    }
                }
            }
            if (double.IsInfinity(firstWet)) return false;
            // longDecks[m] holds a deck whose whole-metre length n fits m, with m equal to n or m
            // − n itself composable, so following the table always reaches exactly zero. With
            // decks of 20 m and 30 m: [20] = 20, [30] = 30, [40] = 20 (then 20), [50] = 20 (then
            // 30).
            var longDecks = new Highways.Straight[1000];
            for (var metres = 1; metres < longDecks.Length; metres++)
                foreach (var deck in highways.Bridges)
                {
                    var wholeMetres = (int)Math.Round(deck.Length);
                    if (wholeMetres >= 1 && Math.Abs(deck.Length - wholeMetres) <= 0.001 && metres >= wholeMetres
                        && (metres == wholeMetres || longDecks[metres - wholeMetres] != null)) { longDecks[metres] = deck; break; }
                }
            // The span must be at least 8 m longer than the water and leave 8 m for a connector at
            // each end. deckStart is where the deck starts: at least 8 m in, at least 4 m before the
            // first water, and ending at least 4 m past the last water. With a 100 m leg and water
            // from 30 to 60: span 38, lowest = max(8, 26) = 26, highest = min(26, 54) = 26, so the
            // deck runs 26..64.
            for (var span = (int)Math.Ceiling(lastWet - firstWet + 8); span < length - 16; span++)
            {
                if (longDecks[span] == null) continue;
                var lowest = Math.Max(8, lastWet + 4 - span);
                var highest = Math.Min(firstWet - 4, length - span - 8);
                if (lowest > highest) continue;
                var deckStart = (lowest + highest) / 2;
                var deckUp = Along(deckStart);
                // A horizontal heading at the deck start, tilted by the leg's average slope, so
                // the deck climbs evenly between the end heights.
                var heading = Vector3d.Cross(side, deckUp);
                heading = heading.normalized + deckUp * (rise / length);
                var jointForward = heading.normalized;
                // The deck start height is interpolated linearly from the start height to the end
                // height.
                var joint = deckUp * (radius + height + rise * deckStart / length);
                // The Survey is threaded through a local copy, so a failed attempt leaves prior
                // untouched.
                var attempt = new List<Highways.Segment>(); var trace = new List<Vector3d>(); var survey = prior;
                void Connect(Highways.Segment piece)
                {
                    survey = Assess(piece, survey); trace.AddRange(survey.Line); attempt.Add(piece);
                }
                try
                {
                    Connect(Connector(start, joint, forward, jointForward));
                    for (var remaining = span; remaining > 0;)
                    {
                        var deck = longDecks[remaining];
                        var part = highways.StraightFrom(deck, joint, jointForward);
                        Connect(part);
                        joint = part.End;
                        jointForward = part.EndForward;
                        // Subtracting the rounded length always lands on zero or on another filled
                        // table entry.
                        remaining -= (int)Math.Round(deck.Length);
                    }
                    Connect(Connector(joint, end, jointForward, endForward));
                    segments = attempt; last = survey; line = trace;
                    return true;
                }
                catch (InvalidOperationException)
                { }
            }
            return false;
        }

        /// <summary>
        /// Lays one prefab straight from the start heading and, where needed, a connector back onto
        /// the path. join stays null when the straight ends exactly on the last point of the leg.
        /// </summary>
        internal bool TryStraight(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            out Highways.Segment straight, out Highways.Segment join, out int next, out Survey straightSurvey, out Survey joinSurvey)
        {
            straight = null; join = null; straightSurvey = null; joinSurvey = null; next = start;
            var origin = path[start];
            var heading = tangent[start];
            // The straight must begin toward the next point.
            if (Vector3d.Dot(heading, path[start + 1] - origin) <= 0) return false;
            var side = Vector3d.Cross(origin.normalized, heading).normalized;
            // Scan intermediate points up to the join cap, with a 240 m connector floor.
            var connectorLimit = Math.Max(240.0, highways.MaxConnectorLength - 1);
            var maxStraight = (highways.Straights.FirstOrDefault()?.Length ?? 0) + connectorLimit + 60;
            var scan = new List<int>();
            for (var i = start + 1; i <= stop; i++)
            {
                var point = path[i] - origin;
                // Collects points within 16 m of the heading line, moving steadily forward, and
                // stops once a point lies beyond the longest possible straight plus connector (the
                // first point is always kept).
                if (Math.Abs(Vector3d.Dot(point, side)) > 16 || point.magnitude > maxStraight && scan.Count > 0 ||
                    scan.Count > 0 && Vector3d.Dot(path[i] - path[i - 1], heading) <= 0) break;
                scan.Add(i);
            }
            foreach (var part in highways.Straights)
            {
                // Straights are tried in list order. A straight is skipped when the farthest
                // collected point is still short of its length.
                if (scan.Count == 0 || (path[scan[scan.Count - 1]] - origin).magnitude < part.Length - 0.01) continue;
                var piece = highways.StraightFrom(part, origin, heading);
                Survey pieceSurvey = null;
                if (stop == path.Count - 1 && scan.Contains(stop) && (piece.End - path[stop]).magnitude < 0.01)
                {
                    try { straightSurvey = Assess(piece, prior); joinSurvey = straightSurvey; straight = piece; next = stop; return true; }
                    catch (InvalidOperationException) { continue; }
                }
                // Joins from the farthest candidate point backwards, so the straight plus
                // connector covers as much path as possible. The join target must lie at least 12
                // m ahead of the straight's end.
                for (var scanned = scan.Count - 1; scanned >= 0; scanned--)
                {
                    var i = scan[scanned];
                    var chord = path[i] - piece.End;
                    if (Vector3d.Dot(chord, piece.EndForward) < 12 || chord.magnitude > connectorLimit) continue;
                    try
                    {
                        var candidate = Connector(piece.End, path[i], piece.EndForward, tangent[i]);
                        if (pieceSurvey == null)
                        {
                            // The straight is assessed only once, and only after the connector
                            // shape succeeds. If the straight itself fails, no join for it can
                            // succeed, so the next straight is tried.
                            try { pieceSurvey = Assess(piece, prior); }
                            catch (InvalidOperationException) { break; }
                        }
                        var candidateSurvey = Assess(candidate, pieceSurvey);
                        straight = piece; join = candidate; next = i;
                        straightSurvey = pieceSurvey; joinSurvey = candidateSurvey;
                        return true;
                    }
                    catch (InvalidOperationException) { continue; }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses between the straight-plus-join result and one long connector, comparing metres
        /// covered per piece.
        /// </summary>
        internal bool TryPack(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            out Highways.Segment first, out Highways.Segment second, out int next, out Survey firstSurvey, out Survey lastSurvey)
        {
            // Keep a prefabricated straight when it covers a full connector length.
            var found = TryStraight(path, tangent, start, stop, prior,
                out first, out second, out next, out firstSurvey, out lastSurvey);
            // Metres per piece: 300 m covered by a straight and a join counts as 150 m.
            var metresPerPiece = found ? (path[next] - path[start]).magnitude / (second == null ? 1 : 2) : 0.0;
            var limit = highways.MaxConnectorLength - 1;
            if (metresPerPiece >= limit) return found;
            var span = 0.0;
            // reach is the farthest point whose path length from start stays within the connector
            // limit.
            var reach = start;
            for (var end = start + 1; end <= stop; end++)
            {
                span += (path[end] - path[end - 1]).magnitude;
                if (span > limit) break;
                reach = end;
            }
            for (var to = reach; to > start + 1; to--)
            {
                // A single connector is taken only if its chord beats the per-piece coverage by
                // more than 1 m. Adjacent points are left to the fallback in FitLeg.
                if ((path[to] - path[start]).magnitude <= metresPerPiece + 1) continue;
                try
                {
                    var candidate = Connector(path[start], path[to], tangent[start], tangent[to]);
                    var surveyed = Assess(candidate, prior);
                    first = candidate; second = null; next = to; firstSurvey = lastSurvey = surveyed;
                    return true;
                }
                catch (InvalidOperationException) { continue; }
            }
            return found;
        }

        internal bool TryFit(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            out List<Highways.Segment> pieces, out int next, out Survey last, out List<Vector3d> line)
            => TryFitCore(path, tangent, start, stop, prior, false, out pieces, out next, out last, out line);

        /// <summary>
        /// On the second pass (countFirst) an exact transition is tried only when one step remains.
        /// The rigid run must beat 1.03 times the packed coverage per piece, rather than 0.9 times,
        /// before it is preferred.
        /// </summary>
        bool TryFitCore(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            bool countFirst, out List<Highways.Segment> pieces, out int next, out Survey last, out List<Vector3d> line)
        {
            if ((!countFirst || stop == start + 1) && TryExactPrefab(path, tangent, start, stop, prior, out var exact, out next, out last))
            {
                pieces = new List<Highways.Segment> { exact }; line = last.Line;
                return true;
            }
            var packed = TryPack(path, tangent, start, stop, prior, out var first, out var second, out next, out var firstSurvey, out last);
            var metresPerPiece = packed ? (path[next] - path[start]).magnitude / (second == null ? 1 : 2) : 0.0;
            if (TryRigidRun(path, tangent, start, stop, prior, metresPerPiece * (countFirst ? 1.03 : 0.9), out pieces, out var rigidNext, out var rigidSurvey, out line))
            {
                next = rigidNext;
                last = rigidSurvey;
                return true;
            }
            if (!packed) return false;
            pieces = new List<Highways.Segment> { first }; line = firstSurvey.Line;
            if (second != null)
            {
                pieces.Add(second);
                line = new List<Vector3d>(line); line.AddRange(last.Line);
            }
            return true;
        }

        /// <summary>
        /// Coroutine that yields null whenever the frame budget runs out, reports progress as
        /// (attempt, point, total) and hands the winner to result. If no plan survives, it throws
        /// the last fitting failure from MoveNext.
        /// </summary>
        internal IEnumerator FitLeg(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            Action<int, int, int> progress, Action<FittedLeg> result)
        {
            FittedLeg best = null;
            InvalidOperationException failure = null;
            var bestGenerated = int.MaxValue;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                // Each attempt works on copies of the leg, because TryRigidRun and TryRegraded
                // rewrite points and headings they use.
                var points = path.GetRange(start, stop - start + 1);
                var headings = new Vector3d[points.Count];
                Array.Copy(tangent, start, headings, 0, headings.Length);
                var plan = new FittedLeg { Survey = prior };
                var end = points.Count - 1;
                var valid = true;
                for (var i = 0; i < end;)
                {
                    progress(attempt, i + 1, end);
                    if (TryFitCore(points, headings, i, end, plan.Survey, attempt == 2,
                        out var pieces, out var next, out var survey, out var line))
                    {
                        plan.Pieces.AddRange(pieces); plan.Line.AddRange(line); plan.Survey = survey;
                        i = next;
                    }
                    else
                    {
                        // Fallback at a point nothing else could fit: a plain connector to the
                        // next point, then a bridge, then a regraded connector, which may advance
                        // next further.
                        next = i + 1;
                        try
                        {
                            var connector = Connector(points[i], points[i + 1], headings[i], headings[i + 1]);
                            plan.Survey = Assess(connector, plan.Survey);
                            plan.Pieces.Add(connector);
                            plan.Line.AddRange(plan.Survey.Line);
                        }
                        catch (InvalidOperationException exception)
                        {
                            if (!TryBridge(points[i], points[i + 1], headings[i], headings[i + 1],
                                plan.Survey, out pieces, out survey, out line) &&
                                !TryRegraded(points, headings, i, end, plan.Survey,
                                out pieces, out next, out survey, out line))
                            {
                                failure = exception;
                                valid = false;
                                break;
                            }
                            plan.Pieces.AddRange(pieces); plan.Line.AddRange(line); plan.Survey = survey;
                        }
                        i = next;
                    }
                    // A plan that already has more pieces than the best one cannot win, so it is
                    // abandoned.
                    if (best != null && plan.Pieces.Count > best.Pieces.Count) { valid = false; break; }
                    // Give each frame a bounded slice of work.
                    if (clock.ElapsedMilliseconds >= FrameBudget.Milliseconds)
                    {
                        yield return null;
                        clock.Restart();
                    }
                }
                if (valid)
                {
                    // Fewest pieces wins, then fewest generated connectors.
                    var generated = plan.Pieces.Count(piece => piece.Straight == null);
                    if (best == null || plan.Pieces.Count < best.Pieces.Count ||
                    plan.Pieces.Count == best.Pieces.Count && generated < bestGenerated)
                    { best = plan; bestGenerated = generated; }
                    // A single-piece plan cannot be beaten, so the second attempt is skipped.
                    if (best.Pieces.Count <= 1) break;
                }
            }
            if (best == null) throw failure ?? new InvalidOperationException("No road pieces fit the surveyed leg.");
            result(best);
        }

        /// <summary>
        /// Retries a connector from start to one of the next four points, changing the heading it
        /// arrives with, and writes the accepted heading into tangent so the following fit starts
        /// from it.
        /// </summary>
        internal bool TryRegraded(List<Vector3d> path, Vector3d[] tangent, int start, int stop,
            Survey prior, out List<Highways.Segment> pieces, out int next, out Survey last, out List<Vector3d> line)
        {
            pieces = null; line = null; last = prior; next = start;
            var current = Profile.GradeOf(tangent[start], path[start]);
            for (var to = start + 1; to <= Math.Min(stop, start + 4); to++)
            {
                var length = Routes.Distance(path[start].normalized, path[to].normalized, radius);
                if (length < 1 || length > highways.MaxConnectorLength - 1) continue;
                // rise is the chord's average grade. The unmodified heading is retried only for
                // points beyond the adjacent one or at the leg's end, since FitLeg has just failed
                // with it for the adjacent point.
                var rise = (path[to].magnitude - path[start].magnitude) / length;
                var headings = new List<Vector3d>();
                if (to > start + 1 || to == stop) headings.Add(tangent[to]);
                if (to < stop)
                {
                    var outgoing = Profile.GradeOf(tangent[to], path[to]);
                    // Target grades: the chord grade, its mean with the grade leaving the point,
                    // and a mirror of the starting grade so both ends average to the chord grade.
                    // Anything over 7.3% is dropped; with a current grade of 0.02 and rise of
                    // 0.05, the mirror gives 0.08 and is skipped.
                    foreach (var target in new[] { rise, (rise + outgoing) / 2, rise * 2 - current })
                        if (Math.Abs(target) <= 0.073) headings.Add(Profile.WithGrade(tangent[to], path[to], target));
                }
                foreach (var heading in headings)
                {
                    try
                    {
                        var adjusted = Connector(path[start], path[to], tangent[start], heading);
                        last = Assess(adjusted, prior); tangent[to] = heading;
                        pieces = new List<Highways.Segment> { adjusted }; line = last.Line; next = to;
                        return true;
                    }
                    catch (InvalidOperationException) { }
                }
            }
            last = prior;
            return false;
        }

        /// <summary>
        /// Accepts a prefab transition only when it lands on a path point within 1 mm with its
        /// heading matching within 1e-4, checked nearest point first.
        /// </summary>
        bool TryExactPrefab(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            out Highways.Segment piece, out int next, out Survey last)
        {
            piece = null; next = start; last = prior;
            if (highways.Transitions == null || highways.Transitions.Length == 0) return false;
            var origin = path[start];
            var heading = tangent[start];
            for (var to = start + 1; to <= stop; to++)
            {
                var chord = path[to] - origin;
                // Transitions[0]'s length serves as the search bound, so points farther away than
                // it are never tried.
                if (chord.magnitude > highways.Transitions[0].Length + 0.01) break;
                foreach (var part in highways.Transitions)
                {
                    if (Math.Abs(chord.magnitude - part.End.magnitude) > 0.002) continue;
                    var candidate = highways.StraightFrom(part, origin, heading);
                    if ((candidate.End - path[to]).magnitude > 0.001 || (candidate.EndForward - tangent[to]).magnitude > 0.0001) continue;
                    try { last = Assess(candidate, prior); piece = candidate; next = to; return true; }
                    catch (InvalidOperationException) { continue; }
                }
            }
            return false;
        }
        /// <summary>
        /// Finds the prefab transition whose end lies nearest the path within the next twelve
        /// points and whose end heading matches the path better than going straight on, and returns
        /// it with its Survey or null.
        /// </summary>
        Highways.Segment FindPrefabTurn(List<Vector3d> path, Vector3d[] tangent, int ahead, int stop,
            Vector3d origin, Vector3d forward, Survey prior, out int nextAhead, out Survey last)
        {
            nextAhead = ahead;
            last = prior;
            if (highways.Transitions == null || highways.Transitions.Length == 0) return null;
            var candidates = new List<(double Score, int Ahead, Highways.Segment Piece)>();
            var end = Math.Min(stop, ahead + 12);
            var normal = origin.normalized;
            foreach (var part in highways.Transitions)
            {
                var candidate = highways.StraightFrom(part, origin, forward);
                var best = double.PositiveInfinity;
                var match = -1;
                var before = origin;
                for (var i = ahead; i <= end; i++)
                {
                    var chord = path[i] - before;
                    // Projects the transition's end onto each path segment and measures only the
                    // horizontal gap; segments where the end falls outside (0, 1] are ignored.
                    var t = Vector3d.Dot(candidate.End - before, chord) / chord.sqrMagnitude;
                    if (t > 0 && t <= 1)
                    {
                        var gap = candidate.End - (before + chord * t);
                        gap -= normal * Vector3d.Dot(gap, normal);
                        if (gap.sqrMagnitude < best) { best = gap.sqrMagnitude; match = i; }
                    }
                    before = path[i];
                }
                // A gap over 20 m (400 m² squared) rules the transition out.
                if (match < 0 || best > 400) continue;
                var pathForward = tangent[match];
                var mismatch = (candidate.EndForward - pathForward).sqrMagnitude;
                // The turn must improve the heading match by more than a small margin and end
                // within about 26° of the path heading.
                if (mismatch + 0.00004 >= (forward - pathForward).sqrMagnitude || Vector3d.Dot(candidate.EndForward, pathForward) < 0.9) continue;
                // Lower is better: the heading mismatch weighs most, then the gap, with a small
                // bonus for length. A mismatch of 0.001, a 10 m gap and a 40 m part score 0.15 +
                // 0.5 + 0.5 = 1.15.
                candidates.Add((mismatch * 150 + best / 200 + 30 / (part.Length + 20), match, candidate));
            }
            foreach (var candidate in candidates.OrderBy(o => o.Score))
                try { last = Assess(candidate.Piece, prior); nextAhead = candidate.Ahead; return candidate.Piece; }
                catch (InvalidOperationException) { }
            return null;
        }
        /// <summary>
        /// Chains up to nine rigid prefab pieces along the path, then trims the chain back until
        /// its end can be closed exactly or by one connector, at a coverage of at least
        /// metresPerPiece.
        /// </summary>
        bool TryRigidRun(List<Vector3d> path, Vector3d[] tangent, int start, int stop, Survey prior,
            double metresPerPiece, out List<Highways.Segment> pieces, out int next, out Survey last, out List<Vector3d> line)
        {
            pieces = null; next = start; last = prior; line = null;
            if (stop - start < 2) return false;
            var committed = new List<(Highways.Segment Piece, Survey Evidence, int AheadEnd)>();
            var origin = path[start];
            var forward = tangent[start];
            var runSurvey = prior;
            var ahead = start + 1;
            while (committed.Count <= 8 && ahead <= stop)
            {
                Highways.Segment candidate = null;
                var candidateAhead = ahead;
                var side = Vector3d.Cross(origin.normalized, forward).normalized;
                foreach (var part in highways.Straights)
                {
                    // The first piece must be a straight of at least 1000 m. The scan stops at the
                    // first shorter one, so only straights listed before it qualify.
                    if (part.Length < 1000 && committed.Count == 0) break;
                    var straight = highways.StraightFrom(part, origin, forward);
                    var travel = Vector3d.Dot(straight.End - origin, forward);
                    var maximum = ahead;
                    var scannedTravel = 0.0;
                    // Walks forward over points that keep advancing along the heading, stay within
                    // 45 m sideways and lie short of the straight's end, so maximum is the first
                    // point at or past the end.
                    for (; maximum <= stop; maximum++)
                    {
                        var offset = path[maximum] - origin;
                        var along = Vector3d.Dot(offset, forward);
                        if (along <= scannedTravel || Math.Abs(Vector3d.Dot(offset, side)) > 45 || along >= travel) break;
                        scannedTravel = along;
                    }
                    if (maximum > stop) continue;
                    var creep = path[maximum] - origin;
                    if (Vector3d.Dot(creep, forward) < travel || Math.Abs(Vector3d.Dot(creep, side)) > 45) continue;
                    // runSurvey changes only when Assess succeeds, because the assignment happens
                    // after the call returns.
                    try { runSurvey = Assess(straight, runSurvey); candidate = straight; candidateAhead = maximum; }
                    catch (InvalidOperationException) { continue; }
                    break;
                }
                if (candidate == null)
                {
                    candidate = FindPrefabTurn(path, tangent, ahead, stop, origin, forward, runSurvey, out candidateAhead, out var turnSurvey);
                    if (candidate == null) break;
                    runSurvey = turnSurvey;
                }
                committed.Add((candidate, runSurvey, candidateAhead));
                origin = candidate.End;
                forward = candidate.EndForward;
                ahead = candidateAhead;
                // When the piece ends exactly on the matched point, the next search starts from
                // the point after it.
                if ((path[ahead] - origin).magnitude < 0.001) ahead++;
            }
            // Shorten the run until its remainder closes cleanly or with a single connector.
            var connectorLimit = Math.Max(240.0, highways.MaxConnectorLength - 1);
            // A single committed piece is never returned on its own.
            for (var trim = committed.Count; trim >= 2; trim--)
            {
                var (tail, tailSurvey, tailAhead) = committed[trim - 1];
                var tailEnd = tail.End;
                var tailForward = tail.EndForward;
                var stretch = tailAhead;
                while (stretch < stop && (path[stretch + 1] - tailEnd).magnitude <= connectorLimit) stretch++;
                for (var end = stretch; end >= tailAhead; end--)
                {
                    var chord = path[end] - tailEnd;
                    var clean = chord.magnitude <= 0.001 && (tangent[end] - tailForward).magnitude < 0.0001;
                    var pieceCount = clean ? trim : trim + 1;
                    // The connector, when needed, counts as a piece. Ten pieces over 2000 m need a
                    // rate of 200 m each.
                    if ((path[end] - path[start]).magnitude / pieceCount < metresPerPiece) continue;
                    Highways.Segment closing = null;
                    var closingSurvey = tailSurvey;
                    if (!clean)
                    {
                        if (Vector3d.Dot(chord, tailForward) < 12 || chord.magnitude > connectorLimit) continue;
                        try { closing = Connector(tailEnd, path[end], tailForward, tangent[end]); closingSurvey = Assess(closing, tailSurvey); }
                        catch (InvalidOperationException) { continue; }
                    }
                    // With nine commitments, the ninth and any closing connector are dropped. The
                    // path point just before the eighth piece's match is overwritten with that
                    // piece's end and heading, so the next fit starts exactly where the run
                    // stopped.
                    if (trim > 8)
                    {
                        // Only eight commitments are returned; the run resumes from the end of the eighth.
                        var eighth = committed[7];
                        next = eighth.AheadEnd - 1;
                        path[next] = eighth.Piece.End;
                        tangent[next] = eighth.Piece.EndForward;
                        pieces = committed.Take(8).Select(item => item.Piece).ToList();
                        line = committed.Take(8).SelectMany(item => item.Evidence.Line).ToList();
                        last = eighth.Evidence;
                        return true;
                    }
                    pieces = new List<Highways.Segment>(pieceCount);
                    line = new List<Vector3d>();
                    for (var i = 0; i < trim; i++)
                    {
                        pieces.Add(committed[i].Piece);
                        line.AddRange(committed[i].Evidence.Line);
                    }
                    if (closing != null)
                    {
                        pieces.Add(closing);
                        line.AddRange(closingSurvey.Line);
                    }
                    last = closingSurvey;
                    next = end;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Latitude and longitude in degrees to three decimals, treating y as the polar axis.
        /// </summary>
        internal static string Coordinates(Vector3d point)
        {
            var unit = point.normalized;
            return $"{Math.Asin(unit.y) * 180 / Math.PI:F3}°, {Math.Atan2(unit.z, unit.x) * 180 / Math.PI:F3}°";
        }
    }
}

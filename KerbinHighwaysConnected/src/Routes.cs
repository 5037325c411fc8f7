/*
 * Plans road legs over a spherical planet. Access points are picked around a site. Each leg
 * between two points is sampled as a grid of heights across a great-circle corridor, and a
 * dynamic-programming pass chooses one row per column within grade, water and clearance limits.
 * The chosen rows become 3D vertices raised by the earthwork cut or fill. Positions are unit
 * vectors from the planet centre until the final scaling, and metres always come from angle times
 * radius. The long routines are iterators that yield null once a frame's time budget is spent, so
 * callers must run them to the end and take output from the result callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using KerbinHighways;
using UnityEngine;

namespace KerbinHighwaysConnected;

internal static class Routes
{
    /// <summary>
    /// Reasons a grid move was rejected. They are ORed across a column so one failure message can
    /// list every kind of obstacle met there.
    /// </summary>
    [Flags]
    private enum Barrier
    {
        None = 0,
        Water = 1,
        MissingTerrain = 2,
        Grade = 4,
        KK = 8,
        Bend = 16,
    }


    /// <summary>
    /// The atan2 of the cross length and the dot product gives the angle between the vectors
    /// whatever their lengths, and stays accurate near 0 and π. For example, perpendicular vectors
    /// on radius 600000 give π/2·600000 ≈ 942478 m.
    /// </summary>
    internal static double Distance(Vector3d start, Vector3d end, double radius) =>
        Math.Atan2(Vector3d.Cross(start, end).magnitude, Vector3d.Dot(start, end)) * radius;

    /// <summary>
    /// Scans rings of growing distance around the site for up to four spaced points that are on
    /// land, free of placed objects and have a flat run leading away. If fewer are proven, up to
    /// three unproven candidates are appended after them, so proven points always come first.
    /// </summary>
    internal static List<Vector3d> AccessPoints(Vector3d site, Vector3d side, Vector3d toward,
        double radius, double minimum, bool shore, Func<Vector3d, double> elevation, StaticClearance clearance)
    {
        // The target direction projected onto the tangent plane at site, which is treated as a
        // unit vector. It is zero when toward is parallel to site.
        Vector3d towardTarget = (toward - site * Vector3d.Dot(toward, site)).normalized;
        // Fallback chain for side: the given side, then the target direction, then crosses with
        // two fixed axes. A zero vector fails the .5 test because normalized vectors have squared
        // length 1.
        if (side.sqrMagnitude < .5)
            side = towardTarget;
        if (side.sqrMagnitude < .5)
            side = Vector3d.Cross(site, Vector3d.up).normalized;
        if (side.sqrMagnitude < .5)
            side = Vector3d.Cross(site, Vector3d.right).normalized;
        // Flips side so the search fan opens toward the target rather than away from it.
        if (Vector3d.Dot(side, towardTarget) < 0.0)
            side = -side;
        // Completes a tangent basis with side, so each offset angle below picks a heading around
        // the site.
        Vector3d bitangent = Vector3d.Cross(site, side);
        List<Vector3d> points = new List<Vector3d>(), unproven = new List<Vector3d>();
        // Minimum spacing in metres between returned points. Shore sites also get a longer and
        // coarser search range.
        double separation = shore ? 400.0 : 175.0;
        // Offsets in radians from side. Straight ahead is tried first, then the fan widens out to
        // the opposite heading at π.
        double[] offsets = { 0, .5, -.5, 1, -1, 1.57, -1.57, 2.1, -2.1, Math.PI };
        // Exit headings tried from each candidate, measured from the direction toward the target.
        double[] bearings = { 0, .65, -.65, 1.25, -1.25, Math.PI };
        // Walks along a great circle by metres/radius radians toward the tangent v. For example,
        // 180 m on radius 600000 is 0.0003 rad.
        Vector3d At(Vector3d p, Vector3d v, double metres) =>
            (p * Math.Cos(metres / radius) + v * Math.Sin(metres / radius)).normalized;
        // A point is proven when some exit heading is clear for 180 m and every 45 m sample is on
        // land. Each sample must also be within 3.825 m of the one before, which is an 8.5% grade
        // per step.
        bool Proven(Vector3d point)
        {
            Vector3d sideTangent = (toward - point * Vector3d.Dot(toward, point)).normalized;
            // At or directly under the target the projected direction vanishes, so the side vector
            // is projected instead.
            if (sideTangent.sqrMagnitude < .5)
                sideTangent = (side - point * Vector3d.Dot(side, point)).normalized;
            Vector3d across = Vector3d.Cross(point, sideTangent);
            foreach (double bearing in bearings)
            {
                Vector3d exit = sideTangent * Math.Cos(bearing) + across * Math.Sin(bearing);
                // A heading counts only when placed objects leave its whole 180 m clear. With no
                // clearance object, every heading passes this test.
                if (clearance?.Hit(point, At(point, exit, 180)) != null)
                    continue;
                double previous = elevation(point);
                bool flat = true;
                for (int metres = 45; metres <= 180; metres += 45)
                {
                    double height = elevation(At(point, exit, metres));
                    // Negated comparison, so NaN heights fail here as well as heights under 0.1.
                    if (!(height >= 0.1) || Math.Abs(height - previous) > 3.825)
                    {
                        flat = false;
                        break;
                    }
                    previous = height;
                }
                if (flat)
                    return true;
            }
            return false;
        }
        // Distance runs from minimum to 7.5 km in 125 m steps for shores, or to 2 km in 50 m steps
        // inland, but always reaches at least 900 m past minimum. For example, minimum 1500 inland
        // scans 1500 to 2400.
        for (double distance = minimum; distance <= Math.Max(shore ? 7500 : 2000, minimum + 900); distance += shore ? 125 : 50)
        foreach (double offset in offsets)
        {
            Vector3d point = At(site, side * Math.Cos(offset) + bitangent * Math.Sin(offset), distance);
            // Skips spots that are blocked themselves, not on land, or too close to an accepted
            // point. Spacing uses the chord between unit vectors times radius.
            if (clearance?.Hit(point, point) != null || !(elevation(point) >= 0.1) ||
                points.Exists(other => (other - point).magnitude * radius < separation))
                continue;
            if (Proven(point))
            {
                points.Add(point);
                // Returns as soon as four proven points exist, and pending unproven points are then
                // dropped.
                if (points.Count == 4) return points;
            }
            else if (unproven.Count < 3 && !unproven.Exists(other => (other - point).magnitude * radius < separation))
                unproven.Add(point);
        }

        // Unproven fallbacks are limited to three and spaced like the proven points.
        points.AddRange(unproven);
        return points;
    }

    /// <summary>
    /// Sampling frame for the ocean check: columns along the great circle from start, and
    /// cross-track rows spaced by step around axis.
    /// </summary>
    private struct Board
    {
        public double angle;
        public int columns;
        public Vector3d start, tangent;
        public int halfWidth;
        public double step, radius;
        public Func<Vector3d, double> elevation;
        public Vector3d axis;
    }

    /// <summary>
    /// Survey grid for one leg. Columns run along the route and rows run across it, with row
    /// halfWidth on the centre line. After the search, rows holds the chosen row for each column,
    /// or -1 for columns spanned by a bridge.
    /// </summary>
    private sealed class Corridor
    {
        public double angle;
        public int count;
        public int halfWidth;
        public double step, radius;
        public Vector3d start, tangent, cross;
        public StaticClearance clearance;
        public int[] rows;

        internal Vector3d CorridorPoint(int column, double row)
        {
            // Turns along the route by the column's share of angle, then across by the row offset
            // in metres over radius. A fractional row lands between grid lines.
            double along = angle * column / count;
            double across = (row - halfWidth) * step / radius;
            return (start * Math.Cos(along) + tangent * Math.Sin(along)) * Math.Cos(across) + cross * Math.Sin(across);
        }

        /// <summary>
        /// Tests the straight segment between two columns on one row against placed objects. Used
        /// as the bridge test, so a bridge counts only when nothing is hit.
        /// </summary>
        internal bool Clear(int from, int to, int row) =>
            clearance?.Hit(CorridorPoint(from, row), CorridorPoint(to, row)) == null;

        internal void SetRows(int[] path) => rows = path;

        internal double SmoothedRow(int column)
        {
            // Weighted 1-2-1 average with the neighbouring rows; for example, rows 3, 5, 4 give
            // 4.25. End columns and columns beside a bridge gap (-1) keep their grid row.
            if (column != 0 && column != count && rows[column - 1] >= 0 && rows[column + 1] >= 0)
                return (rows[column - 1] + 2.0 * rows[column] + rows[column + 1]) / 4.0;
            return rows[column];
        }
    }

    /// <summary>
    /// Runs LegWithDiagnostics with no failure callback and the default survey grade.
    /// </summary>
    internal static IEnumerator Leg(Vector3d start, Vector3d end, double radius,
        Func<Vector3d, double> elevation, int halfWidth, Action<List<Vector3d>> result,
        StaticClearance clearance, double spacing, bool allowBridges)
    {
        return LegWithDiagnostics(start, end, radius, elevation,
            halfWidth, result, clearance, spacing, allowBridges, null);
    }

    internal static System.Collections.IEnumerable FindRows(double[,] heights, double step,
        int middle, bool[,,] blocked, Action<int[]> result, Func<int, int, int, bool> crossing)
    {
        return FindRowsWithDiagnostics(heights, step, middle, blocked, result, crossing, null);
    }

    /// <summary>
    /// Builds a readable failure message from the combined flags and converts the stalled column to
    /// kilometres. With no flags it reports that no link was usable.
    /// </summary>
    private static string Explain(Barrier barrier, int column, double step, double surveyGrade)
    {
        List<string> reasons = new List<string>();
        if ((barrier & Barrier.Water) != 0)
            reasons.Add("water or a crossing without a usable short bridge");
        if ((barrier & Barrier.MissingTerrain) != 0)
            reasons.Add("missing terrain");
        if ((barrier & Barrier.Grade) != 0)
            reasons.Add($"grade over the {surveyGrade:0.0%} survey limit");
        if ((barrier & Barrier.KK) != 0)
            reasons.Add("KK asset clearance");
        if ((barrier & Barrier.Bend) != 0)
            reasons.Add("a turn too sharp for the survey grid");
        return reasons.Count == 0
            ? "no usable link to the selected approach"
            : $"reachable options hit {string.Join(", ", reasons)} near {column * step / 1000:F2} km";
    }

    /// <summary>
    /// True only when every cross row at this column is below 0.1, so the full width is water. A
    /// NaN height makes the negated test return false.
    /// </summary>
    private static bool IsWaterColumn(int column, ref Board board)
    {
        double angle = board.angle * column / board.columns;
        Vector3d center = board.start * Math.Cos(angle) + board.tangent * Math.Sin(angle);
        for (int row = -board.halfWidth; row <= board.halfWidth; row++)
        {
            double metres = row * board.step;
            if (!(board.elevation(center * Math.Cos(metres / board.radius) + board.axis * Math.Sin(metres / board.radius)) < .1))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Probes the centre line every 25 km, or every clearance length if that is larger. Where the
    /// centre is below -10, it checks that the next clearance columns, at least 1 km, are water
    /// across the full width. It reports the metres to the first such column, or NaN if none is
    /// found.
    /// </summary>
    internal static IEnumerator FindOceanBarrier(Vector3d start, Vector3d end, double radius,
        Func<Vector3d, double> elevation, int halfWidth, double spacing, Action<double> result)
    {
        Board board = new Board
        {
            start = start,
            halfWidth = halfWidth,
            radius = radius,
            elevation = elevation
        };
        double distance = Distance(board.start, end, board.radius);
        // There are at least two columns, and step is the exact column length. For example, 10 km
        // with spacing 300 gives 34 columns of about 294 m.
        board.columns = Math.Max(2, (int)Math.Ceiling(distance / spacing));
        board.step = distance / board.columns;
        // axis is normal to the route plane and tangent is the travel direction at start, so
        // start·cos + tangent·sin walks the great circle.
        board.axis = Vector3d.Cross(board.start, end).normalized;
        board.tangent = Vector3d.Cross(board.axis, board.start);
        board.angle = distance / board.radius;
        Stopwatch elapsed = Stopwatch.StartNew();
        // Columns that cover 1 km, plus one. For example, step 294 m gives 5 columns and an
        // interval of 85.
        int clearance = (int)Math.Ceiling(1000 / board.step) + 1;
        int interval = Math.Max(clearance, (int)Math.Round(25000 / board.step));
        int column = interval;
        // Stops while a full clearance run still fits before the last column, so water right at
        // the destination is not reported.
        while (column + clearance <= board.columns)
        {
            double angle = board.angle * column / board.columns;
            Vector3d center = board.start * Math.Cos(angle) + board.tangent * Math.Sin(angle);
            if (board.elevation(center) < -10)
            {
                int clear = column;
                while (clear < column + clearance && IsWaterColumn(clear, ref board)) clear++;
                if (clear == column + clearance)
                {
                    result(column * board.step);
                    yield break;
                }
            }
            // Once the frame budget is used it yields, and the restart gives the next frame a
            // fresh budget.
            if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
            {
                yield return null;
                elapsed.Restart();
            }
            column += interval;
        }
        result(double.NaN);
    }

    /// <summary>
    /// Dynamic programming over the height grid. The state is a row plus the arriving direction,
    /// and the path starts and ends on middle. Per-column totals and parent links let the cheapest
    /// route be traced back from the end. With a crossing callback, short water gaps can be jumped
    /// as bridges. Enumerating the sequence runs the search, and result gets the row per column or
    /// null.
    /// </summary>
    internal static System.Collections.IEnumerable FindRowsWithDiagnostics(double[,] heights, double step,
        int middle, bool[,,] blocked, Action<int[]> result, Func<int, int, int, bool> crossing,
        Action<string> failed, double surveyGrade = EarthworkLimits.SurveyGrade)
    {
        int columnCount = heights.GetLength(0), rowCount = heights.GetLength(1);
        Stopwatch elapsed = Stopwatch.StartNew();
        // Formation heights for every cell are computed up front, with the work spread across
        // frames.
        double[,] formations = new double[columnCount, rowCount];
        for (int column = 0; column < columnCount; column++)
        {
            for (int row = 0; row < rowCount; row++)
                formations[column, row] = EarthworkLimits.Formation(heights, column, row);
            if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
            {
                yield return null;
                elapsed.Restart();
            }
        }
        // Best previous direction for each cell and direction, or -1 when unreachable.
        sbyte[,,] parents = new sbyte[columnCount, rowCount, 3];
        // Only two cost columns are kept: totals for the previous column and scratch for the
        // current one, swapped after each column.
        double[,] totals = new double[rowCount, 3], scratch = new double[rowCount, 3];
        // Last land column on each row, or -1. shoreTotals keeps that column's costs so a later
        // bridge can start from it.
        int[] landing = new int[rowCount];
        double[,] shoreTotals = new double[rowCount, 3];
        byte[,] spans = crossing == null ? null : new byte[columnCount, rowCount];
        for (int row = 0; row < rowCount; row++)
        {
            // Only the middle row is reachable at column 0; every other cost starts infinite.
            landing[row] = heights[0, row] >= .1 ? 0 : -1;
            for (int index = 0; index < 3; index++)
                shoreTotals[row, index] = totals[row, index] = row == middle ? 0.0 : double.PositiveInfinity;
        }
        // failedColumn is the last column that gained any cost. blockedReason records why the next
        // column failed, and lastReason why the final middle cell failed.
        int failedColumn = 0;
        Barrier blockedReason = Barrier.None, lastReason = Barrier.None;
        for (int column = 1; column < columnCount; column++)
        {
            bool improved = false;
            Barrier failure = Barrier.None;
            for (int row = 0; row < rowCount; row++)
            for (int direction = 0; direction < 3; direction++)
            {
                scratch[row, direction] = double.PositiveInfinity;
                parents[column, row, direction] = -1;
                // Direction 0 arrives from row+1, direction 1 from the same row, and direction 2
                // from row-1.
                int shift = direction - 1;
                int source = row - shift;
                if (source < 0 || source >= rowCount)
                    continue;
                double previousHeight = heights[column - 1, source];
                double currentHeight = heights[column, row];
                // For a diagonal move the other two corners of the cell square are checked too, so
                // the route cannot slip between water cells.
                double previousStartHeight = shift == 0 ? currentHeight : heights[column - 1, row];
                double currentEndHeight = shift == 0 ? currentHeight : heights[column, source];
                Barrier local = Barrier.None;
                if (blocked != null && blocked[column, row, direction])
                    local |= Barrier.KK;
                // Any corner below 0.1 blocks the move. NaN is reported as missing terrain and
                // anything else as water.
                if (!(currentHeight >= .1) || !(previousHeight >= .1) || !(previousStartHeight >= .1) || !(currentEndHeight >= .1))
                    local |= (double.IsNaN(currentHeight) || double.IsNaN(previousHeight) ||
                        double.IsNaN(previousStartHeight) || double.IsNaN(currentEndHeight))
                        ? Barrier.MissingTerrain : Barrier.Water;
                // Diagonal moves are √2 times longer; for example, step 20 gives 28.3 m, which
                // lowers their grade.
                double length = step * Math.Sqrt(1 + shift * shift);
                double grade = Math.Abs(formations[column, row] - formations[column - 1, source]) / length;
                // Grade is judged only for otherwise clear moves. At the default 0.067, a 20 m
                // straight step allows 1.34 m of formation change.
                if (local == Barrier.None && grade > surveyGrade)
                    local |= Barrier.Grade;
                if (local != Barrier.None)
                {
                    // Failures are recorded only when the source row was reachable, so messages
                    // name obstacles the search actually met.
                    if (failed != null && (!double.IsInfinity(totals[source, 0]) ||
                        !double.IsInfinity(totals[source, 1]) || !double.IsInfinity(totals[source, 2])))
                    {
                        failure |= local;
                        if (row == middle && column == columnCount - 1)
                            lastReason |= local;
                    }
                    continue;
                }
                // Mean earthwork cost of the cut or fill at both ends of the move.
                double penalty = (EarthworkLimits.Cost(formations[column, row] - currentHeight) +
                    EarthworkLimits.Cost(formations[column - 1, source] - previousHeight)) / 2;
                // Cross slope is the height difference between neighbouring rows. Edge rows get
                // none, and a NaN neighbour costs a full step.
                double lateralStep = 0;
                if (row > 0 && row + 1 < rowCount)
                    lateralStep = Math.Abs(heights[column, row - 1] - heights[column, row + 1]);
                if (double.IsNaN(lateralStep))
                    lateralStep = step;
                for (int previousAxis = 0; previousAxis < 3; previousAxis++)
                {
                    // Jumping from direction 0 to 2 in one column is rejected, and a single-step
                    // change pays a turn penalty.
                    int simultaneousAxisTurn = Math.Abs(direction - previousAxis);
                    if (simultaneousAxisTurn > 1)
                    {
                        if (failed != null && !double.IsInfinity(totals[source, previousAxis]))
                            failure |= Barrier.Bend;
                        continue;
                    }
                    // Adds length weighted by grade and earthwork, plus cross slope, turning and a
                    // small pull toward the centre line. For example, a row 10 away from middle
                    // adds 0.07 step per column.
                    double candidate = totals[source, previousAxis] + length * (1 + EarthworkLimits.GradeCost(grade) + penalty) +
                        lateralStep * .55 + simultaneousAxisTurn * step * .24 + Math.Abs(row - middle) * step * .007;
                    if (candidate < scratch[row, direction])
                    {
                        improved = true;
                        scratch[row, direction] = candidate;
                        parents[column, row, direction] = (sbyte)previousAxis;
                    }
                }
            }
            // Bridge pass: a row now on land may jump straight from its last land column when the
            // gap is over one column and under 1 km, the end heights differ by at most 3.8% of the
            // span, and crossing approves. For example, a 500 m gap allows 19 m of difference.
            if (crossing != null)
            for (int row = 0; row < rowCount; row++)
            {
                double height = heights[column, row];
                if (height >= .1)
                {
                    int previousLand = landing[row];
                    int span = column - previousLand;
                    double distance = span * step;
                    if (previousLand >= 0 && span > 1 && distance < 1000 &&
                        Math.Abs(heights[previousLand, row] - height) <= 0.038 * distance &&
                        crossing(previousLand, column, row))
                    {
                    for (int index = 0; index < 3; index++)
                    {
                            // A bridge costs 1.9 per metre plus 100, and it always arrives in the
                            // straight direction.
                            double candidate = shoreTotals[row, index] + distance * 1.9 + 100;
                        if (candidate < scratch[row, 1])
                        {
                            scratch[row, 1] = candidate;
                            parents[column, row, 1] = (sbyte)index;
                            // Stores the span so the trace-back knows how many columns to skip.
                            spans[column, row] = (byte)span;
                            improved = true;
                        }
                    }
                    }
                    // Each land cell becomes the row's new landing, and its costs seed later
                    // bridges. NaN resets the row so no bridge starts before missing terrain.
                    landing[row] = column;
                    for (int index = 0; index < 3; index++)
                        shoreTotals[row, index] = scratch[row, index];
                }
                else if (double.IsNaN(height))
                    landing[row] = -1;
            }
            // The reason is captured only on the first column that made no progress.
            if (improved)
                failedColumn = column;
            else if (column == failedColumn + 1)
                blockedReason = failure;
            // Without bridges, a column with no reachable cell ends the search. With bridges, the
            // search continues because a later bridge may still jump the gap.
            if (!improved && crossing == null)
            {
                failed?.Invoke(Explain(blockedReason, failedColumn + 1, step, surveyGrade));
                result(null);
                yield break;
            }
            double[,] swap = totals;
            totals = scratch;
            scratch = swap;
            if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
            {
                yield return null;
                elapsed.Restart();
            }
        }
        // Chooses the cheapest arriving direction on the middle row at the last column.
        int axis = 0;
        for (int index = 1; index < 3; index++)
            if (totals[middle, index] < totals[middle, axis])
                axis = index;
        if (double.IsInfinity(totals[middle, axis]))
        {
            // If progress reached the last column, the reason comes from the final middle cell;
            // otherwise it comes from the first stalled column.
            failed?.Invoke(failedColumn == columnCount - 1
                ? Explain(lastReason, columnCount - 1, step, surveyGrade)
                : Explain(blockedReason, failedColumn + 1, step, surveyGrade));
            result(null);
            yield break;
        }

        int[] path = new int[columnCount];
        int line = middle;
        // Traces back from the end. A straight arrival with a stored span jumps over the bridge and
        // marks the skipped columns -1; otherwise the move is undone by the direction's row shift.
        for (int column = columnCount - 1; column > 0;)
        {
            path[column] = line;
            int previousAxis = parents[column, line, axis];
            int span = axis == 1 && spans != null ? spans[column, line] : 0;
            if (span > 0)
            {
                for (int skipped = 1; skipped < span; skipped++)
                    path[column - skipped] = -1;
                column -= span;
            }
            else
            {
                // Recovers the source row: source = row - (axis - 1).
                line -= axis - 1;
                column--;
            }
            axis = previousAxis;
        }
        // Column 0 is the middle row, the search's only starting state.
        path[0] = middle;
        result(path);
    }

    /// <summary>
    /// Samples heights and clearance conflicts across the corridor, runs the row search, and turns
    /// the rows into vertices. The smoothed rows are used when their segments stay clear. result
    /// gets null on any failure.
    /// </summary>
    internal static IEnumerator LegWithDiagnostics(Vector3d start, Vector3d end, double radius, Func<Vector3d, double> elevation,
        int halfWidth, Action<List<Vector3d>> result, StaticClearance clearance, double spacing,
        bool allowBridges, Action<string> failed, double surveyGrade = EarthworkLimits.SurveyGrade)
    {
        Corridor corridor = new Corridor
        {
            halfWidth = halfWidth,
            radius = radius,
            start = start,
            clearance = clearance
        };
        double distance = Distance(corridor.start, end, corridor.radius);
        corridor.angle = distance / corridor.radius;
        // Very short legs and nearly antipodal endpoints are rejected because the cross product
        // that defines the corridor plane degenerates.
        if (distance < 5 || Math.PI - corridor.angle < .0000001)
            throw new ArgumentException("The access points cannot define a survey corridor.");
        // count is the number of column intervals, so there are count+1 sampled columns.
        corridor.count = Math.Max(2, (int)Math.Ceiling(distance / spacing));
        int width = corridor.halfWidth * 2 + 1;
        corridor.step = distance / corridor.count;
        corridor.cross = Vector3d.Cross(corridor.start, end).normalized;
        corridor.tangent = Vector3d.Cross(corridor.cross, corridor.start);

        double[,] heights = new double[corridor.count + 1, width];
        bool[,,] blocked = null;
        // One flag per band of 16 rows. It is set when placed objects may lie near that band in
        // the current 16-column block, so detailed hit tests run only there.
        bool[] nearObjects = new bool[(width + 16 - 1) / 16];
        Stopwatch elapsed = Stopwatch.StartNew();
        // Cross offsets are the same in every column, so their sine and cosine are computed once.
        double[] cosines = new double[width], sines = new double[width];
        for (int row = 0; row < width; row++)
        {
            double across = (row - corridor.halfWidth) * corridor.step / corridor.radius;
            cosines[row] = Math.Cos(across);
            sines[row] = Math.Sin(across);
        }
        Vector3d previousCenter = corridor.start;
        for (int column = 0; column <= corridor.count; column++)
        {
            double angle = corridor.angle * column / corridor.count;
            Vector3d center = corridor.start * Math.Cos(angle) + corridor.tangent * Math.Sin(angle);
            // Every 16 columns a coarse area query around the block centre refreshes the band
            // flags for the next 16 columns.
            if (corridor.clearance != null && column % 16 == 0)
            {
                int lastColumn = Math.Min(corridor.count, column + 16 - 1);
                int middleColumn = (column + lastColumn) / 2;
                for (int chunk = 0; chunk < nearObjects.Length; chunk++)
                {
                    int firstRow = chunk * 16;
                    int lastRow = Math.Min(width - 1, firstRow + 16 - 1);
                    double middleRow = (firstRow + lastRow) * .5;
                    double half = (Math.Max(lastColumn - middleColumn, middleColumn - column + 1) + lastRow - middleRow + 1) * corridor.step + 2;
                    nearObjects[chunk] = corridor.clearance.MayHitArea(
                        corridor.CorridorPoint(middleColumn, middleRow).normalized * corridor.radius, half);
                }
            }
            for (int row = 0; row < width; row++)
            {
                Vector3d point = center * cosines[row] + corridor.cross * sines[row];
                heights[column, row] = elevation(point);
                // Tests each move into this cell from the three source rows of the previous
                // column. The index previous lines up with the search's direction, because row + 1
                // - previous is that direction's source.
                if (nearObjects[row / 16] && column > 0)
                {
                    Vector3d to = point.normalized * corridor.radius;
                    for (int previous = 0; previous < 3; previous++)
                    {
                        int previousRow = row + 1 - previous;
                        if (previousRow < 0 || previousRow >= width) continue;
                        Vector3d before = previousCenter * cosines[previousRow] + corridor.cross * sines[previousRow];
                        Vector3d from = before.normalized * corridor.radius;
                        if (corridor.clearance.HitSurface(from, to) == null) continue;
                        // Allocated only on the first hit, so a leg with no conflicts passes null
                        // to the search.
                        if (blocked == null)
                            blocked = new bool[corridor.count + 1, width, 3];
                        blocked[column, row, previous] = true;
                    }
                }
                // The budget check sits inside the row loop because each sample calls elevation
                // and may run hit tests.
                if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
                {
                    yield return null;
                    elapsed.Restart();
                }
            }
            previousCenter = center;
        }

        corridor.rows = null;
        // Forwards the search's yields. It reports through SetRows, so rows stays null on failure.
        // Bridges are allowed only by passing Clear as the crossing test.
        foreach (object step in FindRowsWithDiagnostics(heights, corridor.step, corridor.halfWidth, blocked,
            corridor.SetRows, allowBridges ? corridor.Clear : (Func<int, int, int, bool>)null, failed, surveyGrade))
            yield return step;
        elapsed.Restart();
        if (corridor.rows == null)
        {
            result(null);
            yield break;
        }
        List<Vector3d> vertices = new List<Vector3d>(corridor.count + 1);
        bool precisePath = true;
        // Checks the smoothed alignment segment by segment, skipping bridged columns. A single hit
        // makes the whole leg use raw grid rows.
        if (corridor.clearance != null)
        for (int column = 1; column <= corridor.count; column++)
        {
            if (corridor.rows[column] >= 0 && corridor.rows[column - 1] >= 0 &&
                corridor.clearance.Hit(corridor.CorridorPoint(column - 1, corridor.SmoothedRow(column - 1)),
                corridor.CorridorPoint(column, corridor.SmoothedRow(column))) != null)
            {
                precisePath = false;
                break;
            }
            if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
            {
                yield return null;
                elapsed.Restart();
            }
        }
        for (int column = 0; column <= corridor.count; column++)
        {
            // Columns inside a bridge get no vertex, so the leg runs straight across.
            if (corridor.rows[column] < 0) continue;
            double row = precisePath ? corridor.SmoothedRow(column) : corridor.rows[column];
            Vector3d point = corridor.CorridorPoint(column, row);
            double height = elevation(point);
            // Smoothing can move a point off the sampled cells, so its ground is checked again.
            if (height < .1 || double.IsNaN(height))
            {
                failed?.Invoke($"the refined alignment crosses water or missing terrain at {column * corridor.step / 1000:F2} km");
                result(null);
                yield break;
            }
            // The vertex sits at the sampled ground plus the cell's cut or fill, at least 0.1,
            // then 0.2 higher, scaled out from the planet centre.
            double formation = EarthworkLimits.Formation(heights, column, corridor.rows[column]);
            double cut = formation - heights[column, corridor.rows[column]];
            vertices.Add(point * (corridor.radius + Math.Max(.1, height + cut) + .2));
            if (elapsed.ElapsedMilliseconds >= FrameBudget.Milliseconds)
            {
                yield return null;
                elapsed.Restart();
            }
        }
        result(vertices);
    }

    /// <summary>
    /// For each run of consecutive null legs, asks repair for one path between the run's outer
    /// endpoint indices. If that fails, it widens once by one leg on each side. The new path
    /// replaces the whole run. At the end, all legs are joined, dropping each later leg's first
    /// vertex because it repeats the previous leg's last vertex.
    /// </summary>
    internal static IEnumerator RepairLocally(IReadOnlyList<List<Vector3d>> legs,
        Func<int, int, Action<List<Vector3d>>, IEnumerator> repair, Action<List<Vector3d>> result)
    {
        // Each node keeps the endpoint indices it covers, so merged nodes still map back to the
        // original points.
        List<(int First, int Last, List<Vector3d> Path)> nodes =
            new List<(int First, int Last, List<Vector3d> Path)>(legs.Count);
        for (int leg = 0; leg < legs.Count; leg++)
            nodes.Add((leg, leg + 1, legs[leg]));
        for (int leg = 0; leg < nodes.Count; leg++)
        {
            Replacement replacement = new Replacement();
            if (nodes[leg].Path != null) continue;
            int first = leg, last = leg;
            while (last + 1 < nodes.Count && nodes[last + 1].Path == null) last++;
            for (int widen = 0; widen < 2; widen++)
            {
                replacement.Path = null;
                // Runs the nested repair iterator here and forwards its frames. The finally block
                // disposes it even if this iterator is stopped early.
                IEnumerator attempt = repair(nodes[first].First, nodes[last].Last, replacement.SetPath);
                try
                {
                    while (attempt.MoveNext())
                        yield return attempt.Current;
                }
                finally
                {
                    (attempt as IDisposable)?.Dispose();
                }
                if (replacement.Path != null) break;
                int nextFirst = Math.Max(0, first - 1), nextLast = Math.Min(nodes.Count - 1, last + 1);
                // Only one widening is tried, and none when the run already covers every leg.
                if (widen != 0 || (nextFirst == first && nextLast == last)) break;
                first = nextFirst;
                last = nextLast;
            }
            if (replacement.Path == null)
            {
                result(null);
                yield break;
            }
            (int, int, List<Vector3d>) combined =
                (nodes[first].First, nodes[last].Last, replacement.Path);
            nodes.RemoveRange(first, last - first + 1);
            nodes.Insert(first, combined);
            // Moves back to the merged node so the loop continues just after it.
            leg = first;
        }
        List<Vector3d> complete = new List<Vector3d>();
        foreach ((int _, int _, List<Vector3d> path) in nodes)
            for (int index = complete.Count == 0 ? 0 : 1; index < path.Count; index++)
                complete.Add(path[index]);
        result(complete);
    }
    /// <summary>
    /// Holds the repair callback's output so the iterator can read it after the nested attempt
    /// finishes.
    /// </summary>
    private sealed class Replacement
    {
        public List<Vector3d> Path;

        internal void SetPath(List<Vector3d> path) => Path = path;
    }
}

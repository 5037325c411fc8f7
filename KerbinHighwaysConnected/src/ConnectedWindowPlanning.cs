/*
 * Plans the road between the selected sites as a single coroutine, driven by RunPlan, that yields
 * nested survey enumerators between steps. It finds access points for every site and fits a
 * roundabout with a spur at each middle stop. It then surveys each leg into ground waypoints and
 * smooths their heights leg by leg. Finally it fits road pieces per leg, shifting stop and
 * junction indices as waypoints are inserted, rejects routes that cross themselves, and publishes
 * the preview only if the save is unchanged. The survey helpers try the cheapest search first and
 * then widen buffers and reach, reporting through callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbinHighwaysConnected;

sealed partial class ConnectedWindow {
    IEnumerator Plan() {
        // A fresh Highways for every survey. Its IsCurrent check later detects a save change
        // before the preview is published.
        highways = new();
        var clearance = StaticClearance.Capture(kerbin, highways);
        alignment = new(highways, kerbin.Radius, Terrain) { Clearance = clearance };
        var ordered = new List<Site>(selected);
        // Each site's approaches face the next site, and the last one faces the previous. For
        // sites A, B, C that means A toward B, B toward C, and C toward B.
        var starts = ordered.Select((site, i) => Approaches(site,
            ordered[i == ordered.Count - 1 ? i - 1 : i + 1].Position, clearance)).ToList();
        var accessPoints = starts.Select(points => points[0]).ToList();
        var waypoints = new List<Vector3d>();
        var stops = new List<int>();
        var junctions = new Dictionary<int, Highways.Segment>();
        // Indexed by site, so the first and last entries stay null. Spurs are appended after all
        // other pieces, which means Build always places each roundabout before the spur it feeds.
        var roundabouts = new Highways.Segment[ordered.Count];
        var spurs = new List<Highways.Segment>();
        for (int i = 1; i < ordered.Count - 1; i++) {
            roundabouts[i] = SiteRoundabout(ordered[i], accessPoints[i], accessPoints[i - 1],
                accessPoints[i + 1], out var spur);
            spurs.Add(spur);
        }
        for (int leg = 1; leg < ordered.Count; leg++) {
            string names = $"{ordered[leg - 1].Name} to {ordered[leg].Name}";
            // A leg runs from the previous roundabout's exit, or from the access point, to the
            // next roundabout's entry, or to the access point.
            var legStart = roundabouts[leg - 1]?.End.normalized ?? accessPoints[leg - 1];
            var legEnd = roundabouts[leg]?.Start.normalized ?? accessPoints[leg];
            var separation = Routes.Distance(legStart, legEnd, kerbin.Radius);
            if (separation < 5) throw new InvalidOperationException(
                $"{names} share an access point ({separation:F1} m apart). Select just one.");
            // Nearly antipodal ends, within 1e-7 radians of pi, are refused.
            if (Math.PI - separation / kerbin.Radius < 1e-7) throw new InvalidOperationException(
                names + " are on opposite sides of Kerbin. Add a launch site between them.");
            string label = $"{names} ({separation / 1000:F1} km)";
            status = "Sampling terrain from " + label;
            List<Vector3d> legPath = null;
            // Legs shorter than 60 km first try every approach candidate. If that finds nothing,
            // SurveyLeg skips the 34 m direct search the approach search has already tried.
            bool expensiveDirectLeg = separation < 60000;
            if (expensiveDirectLeg) {
                // Where a roundabout exists, its endpoint is the only candidate at that end.
                List<Vector3d> startCandidates = roundabouts[leg - 1] == null ? starts[leg - 1]
                    : new List<Vector3d> { legStart };
                List<Vector3d> endCandidates = roundabouts[leg] == null ? starts[leg]
                    : new List<Vector3d> { legEnd };
                yield return SurveyApproaches(startCandidates, endCandidates, clearance, label,
                    p => legPath = p);
            }
            if (legPath == null) yield return SurveyLeg(legStart, legEnd, clearance, label,
                route => legPath = route, expensiveDirectLeg);
            if (legPath == null) throw new InvalidOperationException(
                $"No route meeting grade, bridge and KK clearance limits from {label} in the surveyed corridors.");
            // The surveyed ends are replaced with the roundabout's exact endpoints so the road
            // meets them precisely.
            if (roundabouts[leg - 1] != null) legPath[0] = roundabouts[leg - 1].End;
            if (roundabouts[leg] != null) legPath[legPath.Count - 1] = roundabouts[leg].Start;
            waypoints.AddRange(legPath);
            // stops records the last waypoint of each leg, and a roundabout is keyed by that same
            // index.
            stops.Add(waypoints.Count - 1);
            if (roundabouts[leg] != null) junctions.Add(waypoints.Count - 1, roundabouts[leg]);
        }
        status = "Smoothing the road's vertical profile.";
        var groundHeights = new double[waypoints.Count];
        var clock = Stopwatch.StartNew();
        // Heights are sampled until the frame budget is spent, then the coroutine yields a frame
        // before continuing.
        for (int i = 0; i < waypoints.Count; i++) {
            groundHeights[i] = Terrain(waypoints[i].normalized);
            if (clock.ElapsedMilliseconds >= FrameBudget.Milliseconds) {
                yield return null;
                clock.Restart();
            }
        }
        // Each leg's vertical profile is shaped separately, from the waypoint after the previous
        // stop up to and including its own stop.
        for (int leg = 0, first = 0; leg < stops.Count; first = stops[leg] + 1, leg++)
            Profile.Shape(waypoints, first, stops[leg], kerbin.Radius, groundHeights);
        yield return null;

        var pieces = new List<Highways.Segment>();
        var line = new List<Vector3d>();
        double total = 0;
        var survey = new Alignment.Survey();
        int firstRoadWaypoint = 0;
        for (int leg = 0; leg < stops.Count; leg++) {
            int stop = stops[leg];
            Alignment.FittedLeg fit = null;
            int added = 0, before = waypoints.Count;
            int legNumber = leg + 1;
            // Each fitted leg continues the running survey. Tangents at a junction index and at
            // the index after it are forced to the roundabout's entry and exit headings, so the
            // road joins it in line; a junction at or after this stop moves by the waypoints
            // inserted so far. The final callback reports the fitted pieces and how many
            // waypoints were inserted.
            yield return LegRepair.Fit(alignment, waypoints, firstRoadWaypoint, stop, survey,
                kerbin.Radius, Terrain, clearance, highways.Bridges.Length > 0,
                path => {
                    var tangents = Profile.Tangents(path, kerbin.Radius);
                    foreach (var joint in junctions) {
                        int key = joint.Key < stop ? joint.Key : joint.Key + path.Count - before;
                        tangents[key] = joint.Value.Forward;
                        tangents[key + 1] = joint.Value.EndForward;
                    }
                    return tangents;
                },
                (pass, at, count) => status =
                    $"Fitting leg {legNumber}/{stops.Count}, pass {pass}/2 ({at}/{count}).",
                reason => { status = reason; Debug.Log("[KerbinHighwaysConnected] " + reason); },
                (result, shift) => { fit = result; added = shift; });
            // Inserted waypoints shift this stop and all later ones. A junction keyed at or after
            // the stop moves too: with stop 40 and 3 inserted, key 40 becomes 43, while key 12
            // stays.
            for (int later = leg; later < stops.Count; later++)
                stops[later] += added;
            var shiftedJunctions = junctions.ToList();
            junctions.Clear();
            foreach (var joint in shiftedJunctions)
                junctions.Add(joint.Key < stop ? joint.Key : joint.Key + added,
                    joint.Value);
            stop += added;
            pieces.AddRange(fit.Pieces);
            line.AddRange(fit.Line);
            survey = fit.Survey;
            // Length counts a straight's own length, or the chord for other pieces.
            total += fit.Pieces.Sum(x => x.Straight?.Length ?? (x.End - x.Start).magnitude);
            // A roundabout ending this leg is placed and assessed right after the leg's pieces,
            // carrying the survey chain through it.
            if (junctions.TryGetValue(stop, out var roundabout)) {
                pieces.Add(roundabout);
                survey = alignment.Assess(roundabout, survey);
                line.AddRange(survey.Line);
                total += (roundabout.End - roundabout.Start).magnitude;
            }
            firstRoadWaypoint = stop + 1;
            yield return null;
        }
        line.Add(pieces.Last().End);
        // The closing end is added before the self-crossing check so the last piece is covered.
        var crossing = SelfCrossing.Find(line, alignment.CrossingClearance);
        if (crossing != null) throw new InvalidOperationException(
            "The planned road would cross itself near " + Alignment.Coordinates(crossing.Value) +
            ". Try a different site order.");
        pieces.AddRange(spurs);
        // Nothing is published if the save changed during the survey.
        if (!highways.IsCurrent)
            throw new InvalidOperationException("The save changed while surveying.");
        preview = pieces; previewLine = line;
        status = $"{total / 1000:F1} km across {ordered.Count} sites, {pieces.Count} S2 pieces. " +
            $"{pieces.Count(x => x.Straight?.Shape == "Straight")} straights, " +
            $"{pieces.Count(x => x.Straight?.Shape == "Curve")} curves, " +
            $"{pieces.Count(x => x.Straight?.Shape == "Grade")} grade transitions, " +
            $"{junctions.Count} roundabouts. {pieces.Count(x => x.Straight?.Bridge ?? false)} bridge sections, " +
            $"{pieces.Count(x => x.Straight == null && x.Junction == null)} connectors. " +
            $"Sampled grade {survey.MaxGrade:P1}, cut {survey.MaxCut:F1} m, fill {survey.MaxFill:F1} m.";
    }
    IEnumerator RepairDetour(List<Vector3d> waypoints, int first, int last,
        StaticClearance clearance, Action<List<Vector3d>> result) {
        var rejection = "";
        string detour = $"Detour section {first + 1}" + (last == first + 1 ? "" : $"–{last}");
        status = $"Repairing {detour.ToLowerInvariant()} of {waypoints.Count - 1}.";
        foreach (int buffer in new[] { 42, 74 }) {
            List<Vector3d> route = null;
            yield return Routes.LegWithDiagnostics(waypoints[first], waypoints[last], kerbin.Radius,
                Terrain, buffer, p => route = p, clearance, 155,
                highways.Bridges.Length > 0, reason => rejection = reason,
                surveyGrade: 0.0725);
            if (route != null) { result(route); yield break; }
        }
        RecordRejection(detour + " repair", rejection);
        result(null);
    }
    /// <summary>
    /// Tries the primary entrance pair at a 34 m buffer and 60 m reach when the two are at least 5
    /// m apart. It then tries the local approach search, and then up to eight pairs of candidate
    /// indices with two buffer and reach settings each. The pair (0,0) at buffer 34 is skipped
    /// because it was the first attempt. A null result means every option failed.
    /// </summary>
    IEnumerator SurveyApproaches(List<Vector3d> starts, List<Vector3d> ends,
        StaticClearance clearance, string description, Action<List<Vector3d>> result) {
        List<Vector3d> groundRoute = null;
        if (Routes.Distance(starts[0], ends[0], kerbin.Radius) >= 5)
            yield return Routes.LegWithDiagnostics(starts[0], ends[0], kerbin.Radius, Terrain, 34,
                p => groundRoute = p, clearance, 60, highways.Bridges.Length > 0,
                reason => lastRejection = reason,
                surveyGrade: 0.0725);
        if (groundRoute != null) { result(groundRoute); yield break; }
        status = "Finding a clear ground route between entrances for " + description + ".";
        yield return LocalApproachSearch.Find(starts, ends, kerbin.Radius, Terrain, clearance,
            p => groundRoute = p);
        if (groundRoute != null) { result(groundRoute); yield break; }
        // Pairs are ordered so the primary entrances and their nearest alternates are tried before
        // deeper combinations.
        var pairs = new[] { (0, 0), (0, 1), (1, 0), (0, 2), (2, 0), (1, 1), (0, 3), (3, 0) };
        foreach ((int startIndex, int endIndex) in pairs) {
            if (startIndex >= starts.Count || endIndex >= ends.Count ||
                Routes.Distance(starts[startIndex], ends[endIndex], kerbin.Radius) < 5) continue;
            status = $"Checking approach {startIndex + 1}/{starts.Count} to {endIndex + 1}/{ends.Count} for {description}.";
            foreach ((int buffer, double reach) in new[] { (34, 60.0), (42, 155.0) }) {
                List<Vector3d> leg = null;
                if (startIndex != 0 || endIndex != 0 || buffer != 34)
                    yield return Routes.LegWithDiagnostics(starts[startIndex], ends[endIndex],
                        kerbin.Radius, Terrain, buffer, p => leg = p, clearance, reach,
                        highways.Bridges.Length > 0, reason => lastRejection = reason,
                        surveyGrade: 0.0725);
                if (leg != null) { result(leg); yield break; }
            }
            RecordRejection($"Approach {startIndex + 1} to {endIndex + 1}", lastRejection);
        }
        result(null);
    }
    /// <summary>
    /// Searches one leg: a direct 34 m buffer search unless skipped or the ends are under 5 m
    /// apart, then a local search around danger ranges, then a list of buffer and reach settings.
    /// Ends closer than 5 m get the short list only. With skipDirect, every 34 m attempt is left
    /// out.
    /// </summary>
    IEnumerator SurveyLeg(Vector3d start, Vector3d end, StaticClearance clearance, string description,
        Action<List<Vector3d>> result, bool skipDirect = false) {
        var close = Routes.Distance(start, end, kerbin.Radius) < 5;
        List<Vector3d> groundRoute = null;
        if (!skipDirect) {
            if (!close) yield return Routes.LegWithDiagnostics(start, end, kerbin.Radius, Terrain, 34,
                p => groundRoute = p, clearance, 60, highways.Bridges.Length > 0, reason => lastRejection = reason, surveyGrade: 0.0725);
            if (groundRoute != null) { result(groundRoute); yield break; }
        }
        status = "Finding a clear ground route around danger ranges for " + description + ".";
        yield return LocalApproachSearch.FindDirect(start, end, kerbin.Radius, Terrain, clearance,
            p => groundRoute = p);
        if (groundRoute != null) { result(groundRoute); yield break; }
        foreach ((int buffer, double reach) in (close ? new[] { (34, 60.0), (42, 155.0) }
            : new[] { (34, 60.0), (55, 60.0), (30, 60.0), (42, 155.0), (50, 155.0), (74, 155.0) })) {
            List<Vector3d> leg = null;
            if (!skipDirect || buffer != 34) yield return Routes.LegWithDiagnostics(start, end,
                kerbin.Radius, Terrain, buffer, p => leg = p, clearance, reach,
                highways.Bridges.Length > 0, reason => lastRejection = reason,
                surveyGrade: 0.0725);
            if (leg != null) { result(leg); yield break; }
        }
        result(null);
    }
}

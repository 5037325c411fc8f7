/*
 * Lists Kerbin launch sites in a space-center window, runs a route survey as a frame-budgeted
 * coroutine, draws a plan-view preview and places the surveyed road pieces. The toolbar button
 * opens the window and refreshes the site list. Picking two or more sites enables a survey, whose
 * result lands in preview and previewLine. The build button only sets a flag, so Build runs in the
 * next Update rather than inside OnGUI. Placed instances collect in staging so a failed or
 * interrupted build can be rolled back, and exceptions from callbacks, the survey and the build
 * pass through Safe into the status text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using KerbalKonstructs.Core;
using KSP.UI.Screens;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbinHighwaysConnected;

[KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
public sealed partial class ConnectedWindow : MonoBehaviour {
    const int WindowId = 20713019;
    const string InputLock = "KerbinHighwaysConnected";
    Rect window = new(35, 65, 520, 560);
    Vector2 scroll;
    /// <summary>
    /// sites holds every listed site sorted by name, while selected keeps click order, which
    /// becomes the route order.
    /// </summary>
    readonly List<Site> sites = [];
    readonly List<Site> selected = [];
    /// <summary>
    /// A null preview means there is no usable survey, and every change to the selection clears it
    /// so Build cannot place a route for other sites.
    /// </summary>
    List<Highways.Segment> preview;
    List<Vector3d> previewLine;
    ApplicationLauncherButton button;
    Highways highways;
    Alignment alignment;
    /// <summary>
    /// Instances placed by the current build. The list is emptied after a successful build and
    /// rolled back on failure or when the object is destroyed.
    /// </summary>
    readonly List<StaticInstance> staging = [];
    CelestialBody kerbin;
    string status = "Select at least two launch sites.";
    string lastRejection = "";
    string terrainMessage = string.Empty;
    /// <summary>
    /// busy covers the running survey, buildQueued defers Build to the next Update, and
    /// cancelSurvey makes RunPlan stop before its next step.
    /// </summary>
    bool open, busy, buildQueued, cancelSurvey, multiSite;
    string search = "";
    /// <summary>
    /// Set after a build on Kerbin and polled every quarter second by Update until its terrain work
    /// ends.
    /// </summary>
    Highways terrainJob;
    float terrainNextCheck;
    /// <summary>
    /// Created lazily by Terrain and cleared at both the start and the end of each survey.
    /// </summary>
    TerrainCache terrainCache;

    public void Start() {
        GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
        GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
        // Called directly as well, because the launcher may already be ready before the event is
        // subscribed.
        AddButton();
    }
    void AddButton() {
        // The guard stops a second button being added when the ready event fires again.
        if (button != null || !ApplicationLauncher.Ready) return;
        var icon = GameDatabase.Instance.GetTexture("KerbinHighways/Assets/ToolbarIcon", false)
            ?? Texture2D.whiteTexture;
        // While a survey runs the refresh is skipped, because RefreshSites clears the selection
        // and the preview.
        button = ApplicationLauncher.Instance.AddModApplication(
            () => { open = true; if (!busy) Safe(RefreshSites); }, 
            () => { open = false; InputLockManager.RemoveControlLock(InputLock); },
            null, null, null, null,
            ApplicationLauncher.AppScenes.SPACECENTER, icon);
    }
    void RemoveButton() {
        if (button != null && ApplicationLauncher.Instance != null)
            ApplicationLauncher.Instance.RemoveModApplication(button);
        button = null;
    }
    void OnDisable() => InputLockManager.RemoveControlLock(InputLock);
    /// <summary>
    /// Releases the input lock, unsubscribes, and rolls back any instances left by an unfinished
    /// build.
    /// </summary>
    void OnDestroy() {
        OnDisable();
        GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
        GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
        RemoveButton();
        if (staging.Count > 0) Safe(() => highways.Rollback(staging));
    }
    /// <summary>
    /// Catches every exception, shows its innermost message as status and logs the full exception.
    /// </summary>
    void Safe(Action work) {
        try { work(); }
        catch (Exception e) { status = e.GetBaseException().Message; Debug.LogError("[KerbinHighwaysConnected] " + e); }
    }

    /// <summary>
    /// Gathers sites from three sources in order: Kerbal Konstructs launch sites, stock launch
    /// sites, then space-center facilities. It throws while Kerbin terrain is unavailable, and Safe
    /// turns that into status text.
    /// </summary>
    void RefreshSites() {
        kerbin = FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == "Kerbin");
        if (kerbin == null || kerbin.pqsController == null)
            throw new InvalidOperationException("Kerbin terrain is still loading.");
        sites.Clear(); selected.Clear(); ClearPreview();
        foreach (var site in LaunchSiteManager.allLaunchSites ?? [])
            if (site != null && site.body == kerbin && !site.LaunchSiteIsHidden
                && !string.IsNullOrWhiteSpace(site.LaunchSiteName)) {
                var instance = site.staticInstance;
                var orientation = instance?.gameObject != null ? instance.gameObject.transform : null;
                // The static's own radial position is preferred when it is clearly non-zero;
                // otherwise the site's reference latitude and longitude are used.
                var direction = instance != null && instance.RadialPosition.sqrMagnitude > 1
                    ? ((Vector3d)instance.RadialPosition).normalized
                    : kerbin.GetRelSurfaceNVector(site.refLat, site.refLon);
                // Terrain height above the body radius. Below 0.1 m the site is treated as a shore
                // site, as are sites whose category is Waterlaunch.
                var height = kerbin.pqsController.GetSurfaceHeight(direction) - kerbin.Radius;
                // Clearance is half the site width plus 45 m, but at least 120 m. For example, a
                // width of 300 gives 195 m, and a width of 100 gives 95, raised to 120.
                AddSite(site.LaunchSiteName + " (KK)", direction, orientation,
                    Math.Max(120, site.LaunchSiteWidth / 2 + 45),
                    string.Equals(site.Category, "Waterlaunch", StringComparison.OrdinalIgnoreCase)
                    || height < .1);
            }
        foreach (var site in PSystemSetup.Instance?.StockLaunchSites ?? [])
            if (site != null && site.Body == kerbin) {
                var spawn = site.spawnPoints?.FirstOrDefault();
                if (spawn == null) continue;
                var orientation = spawn.GetSpawnPointTransform();
                // A spawn point with neither a latitude, longitude and altitude set nor a
                // transform has no usable position.
                if (!spawn.latlonaltSet && orientation == null) continue;
                var name = site.GetName();
                if (string.IsNullOrWhiteSpace(name)) continue;
                double lat = 0, lon = 0, alt = 0;
                spawn.GetSpawnPointLatLonAlt(ref lat, ref lon, ref alt);
                var direction = spawn.latlonaltSet
                    ? kerbin.GetRelSurfaceNVector(lat, lon)
                    : kerbin.GetRelSurfacePosition(orientation.position).normalized;
                AddSite(name + " (stock)", direction, orientation, 140, false);
            }
        // Facility sites always get a 140 m clearance and are never shore sites.
        foreach (var facility in PSystemSetup.Instance?.SpaceCenterFacilityLaunchSites
            ?? new List<PSystemSetup.SpaceCenterFacility>()) {
            if (facility.facilityTransform == null) continue;
            var name = string.IsNullOrWhiteSpace(facility.facilityDisplayName)
                ? facility.facilityName : facility.facilityDisplayName;
            if (string.IsNullOrWhiteSpace(name)) continue;
            AddSite(name + " (stock)",
                kerbin.GetRelSurfacePosition(facility.facilityTransform.position).normalized,
                facility.facilityTransform, 140);
        }
        sites.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        status = sites.Count == 0
            ? "No launch sites loaded. Refresh once KK has finished loading."
            : "Select at least two launch sites.";
    }
    /// <summary>
    /// Rejects a degenerate or NaN direction, and rejects a duplicate: a site with the same base
    /// name within 12 m of ground distance. For example, "Pad (KK)" and "Pad (stock)" 5 m apart
    /// keep only the first added, so Kerbal Konstructs entries win.
    /// </summary>
    void AddSite(string name, Vector3d radial, Transform orientation, double clearance,
        bool shore = false) {
        if (radial.sqrMagnitude < .5 || double.IsNaN(radial.sqrMagnitude)
            || sites.Any(s => (s.Position - radial).magnitude * kerbin.Radius < 12
            && SiteName(s.Name) == SiteName(name))) return;
        // The orientation's right axis is taken into the body's local frame and then projected
        // onto the surface tangent plane, so Side is horizontal. Without a transform it starts
        // from zero.
        var forward = orientation == null ? Vector3d.zero
            : (Vector3d)kerbin.transform.InverseTransformDirection(orientation.right);
        forward -= radial * Vector3d.Dot(forward, radial);
        sites.Add(new() { Name = name, Position = radial, Side = forward.normalized, Clearance = clearance, Shore = shore });
    }
    /// <summary>
    /// Returns the text before the first '(', trimmed and upper-cased, so source suffixes and
    /// letter case are ignored.
    /// </summary>
    static string SiteName(string value) => value.Split('(')[0].Trim().ToUpperInvariant();
    double Terrain(Vector3d direction) => (terrainCache ??= new TerrainCache(SampleTerrain)).Height(direction);
    /// <summary>
    /// Returns elevation above the body radius and maps infinities to NaN, so callers only need to
    /// test for NaN.
    /// </summary>
    double SampleTerrain(Vector3d direction) {
        double elevation = highways.NaturalHeight(kerbin, direction) - kerbin.Radius;
        return double.IsNaN(elevation) || double.IsInfinity(elevation) ? double.NaN : elevation;
    }
    /// <summary>
    /// Returns the candidate access points around a site. Plan treats the first one as the primary
    /// entrance, and an empty result aborts the survey.
    /// </summary>
    List<Vector3d> Approaches(Site site, Vector3d toward, StaticClearance clearance) {
        var accesses = Routes.AccessPoints(site.Position, site.Side, toward,
            kerbin.Radius, site.Clearance, site.Shore, Terrain, clearance);
        if (accesses.Count == 0) throw new InvalidOperationException(
            "No dry access point clear of KK statics near " + site.Name + ".");
        return accesses;
    }
    void RecordRejection(string section, string reason) {
        lastRejection = section + ": " + reason;
        Debug.Log("[KerbinHighwaysConnected] " + lastRejection);
    }
    /// <summary>
    /// For a middle stop, steps outward from the access point, away from the site centre, in 40 m
    /// steps from 120 m to 600 m, which gives 13 tries. At each try it builds a roundabout and a
    /// connector spur back up to the access point, and the first pair that passes assessment is
    /// returned. Any InvalidOperationException moves the search to the next distance.
    /// </summary>
    Highways.Segment SiteRoundabout(Site site, Vector3d access, Vector3d previous, Vector3d next,
        out Highways.Segment branch) {
        var side = (access - site.Position * Vector3d.Dot(access, site.Position)).normalized;
        for (int arc = 120; arc <= 600; arc += 40) {
            // Dividing the arc by the radius turns metres into an angle, so the point moves along
            // the great circle from access toward side.
            var point = access * Math.Cos(arc / kerbin.Radius) + side * Math.Sin(arc / kerbin.Radius);
            point = point.normalized;
            var forward = Vector3d.Cross(point, side).normalized;
            // Orients the roundabout's through direction to agree with travel from the previous
            // stop toward the next.
            if (Vector3d.Dot(forward, next - previous) < 0) forward = -forward;
            var roundabout = highways.RoundaboutFrom(point * (kerbin.Radius + Terrain(point) + .2),
                forward, access);
            try {
                alignment.Assess(roundabout, new Alignment.Survey());
                var spurEnd = access * (kerbin.Radius + Terrain(access) + .2);
                // Horizontal direction from the roundabout toward the access point, made tangent
                // at the access point, used as the spur's end heading.
                var outward = (access - point * Vector3d.Dot(access, point)).normalized;
                outward = (outward - access * Vector3d.Dot(outward, access)).normalized;
                var spur = alignment.Connector(roundabout.Branch, spurEnd, roundabout.BranchForward,
                    outward);
                alignment.Assess(spur, new Alignment.Survey());
                // FeedFrom and FeedPort let Build link this spur to the roundabout's branch port
                // instead of to the piece before it.
                spur.FeedFrom = roundabout;
                spur.FeedPort = roundabout.BranchPort;
                branch = spur;
                return roundabout;
            } catch (InvalidOperationException) { continue; }
        }
        throw new InvalidOperationException("Could not fit an S2 roundabout and access spur near " + site.Name + ".");
    }
    void ClearPreview() { preview = null; previewLine = null; }
    void StartPlan() {
        ClearPreview(); busy = true; lastRejection = ""; cancelSurvey = false;
        terrainCache?.Clear();
        StartCoroutine(RunPlan(Plan()));
    }
    /// <summary>
    /// Steps the plan by hand so that every MoveNext runs inside Safe. Nested survey enumerators
    /// are stepped the same way, so their exceptions also end the loop. Other yielded values are
    /// passed to Unity unchanged, and cancellation is checked only between steps. When the loop
    /// ends, the enumerators still stepped are disposed, innermost first, so their finally blocks run.
    /// </summary>
    IEnumerator RunPlan(IEnumerator plan) {
        var clock = Stopwatch.StartNew();
        var steps = new Stack<IEnumerator>(new[] { plan });
        while (!cancelSurvey && steps.Count > 0) {
            object next = null;
            bool more = false, failed = true;
            Safe(() => { more = steps.Peek().MoveNext(); if (more) next = steps.Peek().Current; failed = false; });
            if (failed) break;
            if (!more) steps.Pop();
            else if (next is IEnumerator nested) steps.Push(nested);
            else yield return next;
        }
        while (steps.Count > 0) (steps.Pop() as IDisposable)?.Dispose();
        if (cancelSurvey) status = "Survey cancelled.";
        if (terrainCache is { } cache) {
            long lookups = cache.Hits + cache.Misses;
            // Example: 900 cache hits out of 1000 lookups logs as 90%.
            Debug.Log($"[KerbinHighwaysConnected] Survey took {clock.Elapsed.TotalSeconds:F1} s " +
                $"at {FrameBudget.Milliseconds} ms per frame. Terrain lookups {lookups:N0}, " +
                $"cached {cache.Hits:N0} ({(lookups == 0 ? 0 : 100.0 * cache.Hits / lookups):F0}%).");
            cache.Clear();
        }
        busy = false;
    }
    void Update() {
        if (terrainJob != null && Time.unscaledTime >= terrainNextCheck) {
            terrainNextCheck = Time.unscaledTime + .25f;
            Safe(CheckTerrain);
        }
        if (!buildQueued) return;
        buildQueued = false;
        Safe(Build);
    }
    void CheckTerrain() {
        // A job that is no longer current is dropped silently, and its message is cleared.
        if (!terrainJob.IsCurrent) { terrainJob = null; terrainMessage = ""; return; }
        if (terrainJob.TerrainBuilding) { terrainMessage = terrainJob.TerrainStatus; return; }
        var error = terrainJob.TerrainError;
        terrainMessage = string.IsNullOrEmpty(error) ? "Terrain update finished."
            : "Terrain update reported an error: " + error;
        terrainJob = null;
    }
    /// <summary>
    /// Places the previewed pieces in order and links each one to its predecessor, or to its
    /// feeding roundabout. On any failure it removes everything placed so far and rethrows.
    /// </summary>
    void Build() {
        if (preview == null || !highways.IsCurrent)
            throw new InvalidOperationException("Survey the current save before building.");
        // Clearance is captured again because statics may have changed since the survey.
        alignment.Clearance = StaticClearance.Capture(kerbin, highways);
        var camera = Camera.main;
        var cameraDirection = camera == null ? (Vector3d?)null
            : kerbin.GetRelSurfacePosition(camera.transform.position);
        try {
            Debug.Log($"[KerbinHighwaysConnected] Placing {preview.Count} roads in {HighLogic.SaveFolder}.");
            StaticInstance previous = null;
            Highways.Segment previousSegment = null;
            var placed = new Dictionary<Highways.Segment, StaticInstance>();
            var pending = new Alignment.Survey();
            foreach (var requested in preview) {
                // When the previous piece was a straight or a junction, a plain connector is
                // rebuilt from where that piece actually ended, so the join matches what was
                // placed rather than what was planned.
                var piece = previousSegment != null &&
                    (previousSegment.Straight != null || previousSegment.Junction != null)
                    && requested.FeedFrom == null && requested.Straight == null && requested.Junction == null
                    ? alignment.Connector(previousSegment.PlacedEnd, requested.End,
                        previousSegment.PlacedEndForward, requested.EndForward)
                    : requested;
                // A spur fed from a roundabout starts a fresh survey chain instead of continuing
                // the previous piece's.
                if (requested.FeedFrom != null) pending = new Alignment.Survey();
                pending = alignment.Assess(piece, pending);
                var instance = highways.Place(piece, kerbin, staging, cameraDirection);
                // Keyed by the requested segment because FeedFrom refers to preview segments, not
                // to rebuilt connectors.
                placed.Add(requested, instance);
                if (requested.FeedFrom != null)
                    highways.Link(placed[requested.FeedFrom], requested.FeedPort, instance, requested.Entry);
                else if (previous != null) {
                    Highways.VerifyRigidJoin(previousSegment, piece);
                    highways.Link(previous, previousSegment.Exit, instance, requested.Entry);
                }
                previous = instance;
                previousSegment = piece;
            }
            highways.Refresh();
            int count = staging.Count;
            Debug.Log($"[KerbinHighwaysConnected] Built {count} roads in {HighLogic.SaveFolder}. " +
                $"First={staging[0].UUID}, last={staging[count - 1].UUID}.");
            // Emptying staging after success keeps a later rollback from removing the finished
            // road.
            staging.Clear(); ClearPreview();
            status = $"Built {count} connected S2 pieces in this save.";
            // Terrain changes can only be watched while Kerbin is the current main body; otherwise
            // they wait for a later Kerbin flight.
            if (FlightGlobals.currentMainBody == kerbin) {
                terrainJob = highways;
                terrainMessage = "Generating cuttings and embankments.";
            } else terrainMessage = "Cuttings and embankments are queued for the next Kerbin flight.";
        } catch {
            highways.Rollback(staging); staging.Clear(); throw;
        }
    }

    void OnGUI() {
        if (!open) return;
        GUI.skin = HighLogic.Skin;
        window = GUILayout.Window(WindowId, window, Draw, "Kerbin Highways Connected");
        var mouse = Event.current.mousePosition;
        // The lock is held only while the pointer is over the window, so clicks there do not reach
        // the space-center scene.
        if (open && window.Contains(mouse)) InputLockManager.SetControlLock(ControlTypes.KSC_UI, InputLock);
        else InputLockManager.RemoveControlLock(InputLock);
    }
    void Draw(int id) {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Launch sites");
        if (GUILayout.Button("Close", GUILayout.Width(70))) {
            button?.SetFalse(true);
            open = false;
            InputLockManager.RemoveControlLock(InputLock);
        }
        GUILayout.EndHorizontal();
        // Site and mode controls stay locked during a survey or a pending build, because both rely
        // on the current selection.
        GUI.enabled = !busy && !buildQueued;
        GUILayout.BeginHorizontal();
        search = GUILayout.TextField(search);
        if (GUILayout.Button("Refresh", GUILayout.Width(85))) Safe(RefreshSites);
        GUILayout.EndHorizontal();
        bool extended = GUILayout.Toggle(multiSite, "Multiple sites in selection order");
        if (extended != multiSite) {
            multiSite = extended;
            // Leaving multi-site mode keeps only the first two picks.
            if (!multiSite && selected.Count > 2) selected.RemoveRange(2, selected.Count - 2);
            ClearPreview();
        }
        GUI.enabled = true;
        // 40 ms per frame when ticked, otherwise 8 ms. The toggle stays enabled during a survey,
        // so the budget can change mid-run.
        FrameBudget.Milliseconds = GUILayout.Toggle(FrameBudget.Milliseconds == FrameBudget.Fast,
            "Fast survey (choppy frame rate while surveying)") ? FrameBudget.Fast : FrameBudget.Smooth;
        GUI.enabled = !busy && !buildQueued;
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(205));
        foreach (var site in sites.Where(s => s.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)) {
            bool picked = selected.Contains(site);
            var label = multiSite && picked ? $"{selected.IndexOf(site) + 1}. {site.Name}" : site.Name;
            // With multi-site mode off, a third pick is refused with a status message.
            if (picked != GUILayout.Toggle(picked, label)) {
                if (picked) selected.Remove(site);
                else if (multiSite || selected.Count < 2) selected.Add(site);
                else status = "Enable multiple sites to add another stop.";
                ClearPreview();
            }
        }
        GUILayout.EndScrollView();
        if (selected.Count > 0) GUILayout.Label("Route starts at " + selected[0].Name);
        if (previewLine != null) DrawPreview(GUILayoutUtility.GetRect(440, 140));
        GUILayout.Label(status);
        // The last rejection is shown only while surveying or when no preview exists.
        if (!string.IsNullOrEmpty(lastRejection) && (busy || preview == null)) GUILayout.Label("Last rejected · " + lastRejection);
        if (!string.IsNullOrEmpty(terrainMessage)) GUILayout.Label(terrainMessage);
        if (busy) {
            GUI.enabled = true;
            if (GUILayout.Button("Cancel survey")) cancelSurvey = true;
        }
        GUILayout.BeginHorizontal();
        GUI.enabled = !busy && !buildQueued && selected.Count >= 2;
        if (GUILayout.Button("Survey route")) StartPlan();
        GUI.enabled = !busy && !buildQueued && preview != null;
        if (GUILayout.Button("Build S2 network")) { buildQueued = true; status = "Placing the surveyed S2 roads."; }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        GUI.DragWindow(new Rect(0, 0, 10000, 22));
    }
    /// <summary>
    /// Draws the route on the tangent plane at its middle point, with east from the world up axis
    /// and a fallback when the middle lies near that axis. The stride keeps roughly 230 segments:
    /// 1000 points give a stride of 4 and 251 drawn points, the last point included. The scale fits
    /// the bounding box with 10 px margins, y is flipped for GUI coordinates, and each segment is a
    /// rotated 2 px texture with the matrix restored after it.
    /// </summary>
    void DrawPreview(Rect area) {
        if (Event.current.type != EventType.Repaint) return;
        GUI.Box(area, GUIContent.none);
        var mid = previewLine[previewLine.Count / 2].normalized;
        var east = Vector3d.Cross(Vector3d.up, mid).normalized;
        if (east.sqrMagnitude < .5) east = Vector3d.right;
        var north = Vector3d.Cross(mid, east);
        int stride = Math.Max(1, previewLine.Count / 230);
        var points = previewLine.Where((p, i) => i % stride == 0 || i == previewLine.Count - 1)
            .Select(p => new Vector2((float)Vector3d.Dot(p, east), (float)Vector3d.Dot(p, north))).ToArray();
        float minX = points.Min(p => p.x), maxX = points.Max(p => p.x);
        float minY = points.Min(p => p.y), maxY = points.Max(p => p.y);
        float scale = Math.Min((area.width - 20) / Math.Max(1, maxX - minX), (area.height - 20) / Math.Max(1, maxY - minY));
        Vector2 Map(Vector2 p) => area.center + new Vector2(p.x - (minX + maxX) / 2, (minY + maxY) / 2 - p.y) * scale;
        var color = GUI.color;
        var matrix = GUI.matrix;
        GUI.color = new Color(.2f, .85f, .75f);
        for (int i = 1; i < points.Length; i++) {
            var a = Map(points[i - 1]);
            var delta = Map(points[i]) - a;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y, delta.magnitude, 2), Texture2D.whiteTexture);
            GUI.matrix = matrix;
        }
        GUI.color = color;
    }

    /// <summary>
    /// Position is a unit radial vector in Kerbin's local frame, Side a horizontal heading from the
    /// site's orientation, and Clearance a distance in metres.
    /// </summary>
    sealed class Site {
        internal string Name;
        internal Vector3d Position;
        internal Vector3d Side;
        internal double Clearance;
        internal bool Shore;
    }
}

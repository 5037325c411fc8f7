/*
 * Turns placed road pieces into terrain earthwork segments and drives their rebuild on Kerbin.
 * Each piece's definition yields local guides, which are given, service-specific, or sampled along
 * a curved, graded centreline, and then cut into parts of at most 5 units. PlaceGuide moves them
 * through the piece's transform chain into body coordinates, projected to the body radius, with
 * heights and banks attached. Rebuild collects every road's applied segments and hands them to one
 * lazily created runner object parented to the body, which Clear destroys. EarthworkUpdate.Plan
 * compares the previous and next segment sets per road and records which roads changed or vanished
 * and the bounding regions they touch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KerbinHighways
{
    internal static class Earthworks
    {
        internal const double PavementClearance = 0.15, ConcreteClearance = 0.075, BridgeCutClearance = 0.3;
        /// <summary>
        /// Shifts the stored heights of segments saved under older schemas onto the current
        /// clearance. Heights were stored as distance minus a clearance, so adding the old
        /// clearance and subtracting the new one re-bases them. A schema 4 pavement segment was cut
        /// with 0.3, so both of its heights rise by 0.3 − 0.15 = 0.15. Cut-only segments, and
        /// anything at schema 6 or later, are left unchanged.
        /// </summary>
        internal static void MigrateClearance(EarthSegment segment, int schema)
        {
            if (segment.CutOnly || schema >= 6) return;
            double from = schema < 5 ? BridgeCutClearance : ConcreteClearance;
            double to = segment.Concrete ? ConcreteClearance : PavementClearance;
            segment.HeightA += from - to;
            segment.HeightB += from - to;
        }
        /// <summary>
        /// Single runner shared by every static member; it is null until Rebuild first needs it,
        /// and null again after Clear.
        /// </summary>
        private static EarthMeshRunner runner;
        /// <summary>
        /// Save folder that the runner's state belongs to, so that a different save is cleared
        /// before the runner is reused.
        /// </summary>
        private static string saveIdentity;
        internal static bool IsBuilding { get { return runner != null && runner.IsBuilding; } }
        internal static bool HasCommittedSurfaces { get { return runner != null && runner.HasCommittedSurfaces; } }
        internal static string Status
        {
            // Appends the count of pending native cutting patches only when there are any.
            get { return runner == null ? "" : runner.Status + (NativeCuttings.Pending > 0 ? " · cutting patches pending: " + NativeCuttings.Pending : ""); }
        }
        /// <summary>
        /// A runner error takes precedence; otherwise the native cuttings error is reported.
        /// </summary>
        internal static string Error { get { return runner != null && !string.IsNullOrEmpty(runner.Error) ? runner.Error : NativeCuttings.Error; } }
        /// <summary>
        /// Total number of applied segments across all roads, set by Rebuild and reset to 0 by
        /// Clear.
        /// </summary>
        internal static int AppliedCount;
        internal static bool HighlightFill { get { return runner != null && runner.HighlightFill; } }
        internal static void SetHighlight(bool enabled) { if (runner != null) runner.SetHighlight(enabled); }
        /// <summary>
        /// Tears down the runner and its object first, then the native cutting patches and the
        /// ground sampling cache, and forgets the save identity so the next Rebuild starts fresh.
        /// </summary>
        internal static void Clear()
        {
            if (runner != null)
            {
                runner.Clear();
                Object.Destroy(runner.gameObject); runner = null;
            }
            NativeCuttings.Clear();
            StaticGroundMaterial.ClearSamplingCache();
            AppliedCount = 0; saveIdentity = null;
        }
        /// <summary>
        /// Does nothing unless a save is loaded and the current body is Kerbin. force and hardReset
        /// are passed on to the runner; hardReset also stops an empty road set from simply clearing
        /// everything, so the runner still gets its reset.
        /// </summary>
        internal static void Rebuild(bool force = false, bool hardReset = false)
        {
            if (HighwaysSave.Current == null || FlightGlobals.currentMainBody == null ||
                FlightGlobals.currentMainBody.bodyName != "Kerbin") return;
            var body = FlightGlobals.currentMainBody;
            // Snapshots each road's applied list into an array keyed by road, skipping roads with
            // nothing applied.
            var sets = HighwaysSave.Current.Roads.Where(s => s.Value.Applied.Count > 0)
                .ToDictionary(s => s.Key, s => s.Value.Applied.ToArray());
            if (sets.Count == 0 && !hardReset) { Clear(); return; }
            string folder = HighLogic.SaveFolder;
            // Switching to another save wipes the previous save's surfaces and caches before the
            // runner is reused.
            if (saveIdentity != null && saveIdentity != folder) Clear();
            saveIdentity = folder;
            if (runner == null)
            {
                var host = new GameObject("KerbinHighwaysEarthworks");
                // Parented to the body with its local pose kept, so it moves with the planet.
                host.transform.SetParent(body.transform, false);
                runner = host.AddComponent<EarthMeshRunner>();
            }
            AppliedCount = sets.Sum(r => r.Value.Length);
            runner.Begin(body, sets, force, hardReset);
        }
        /// <summary>
        /// Builds the segments a piece would get without applying them. Rails, bridges, gantries,
        /// signs and furniture get an empty list, matching CanApply.
        /// </summary>
        internal static List<EarthSegment> Preview(StaticInstance instance, RoadDefinition def)
        {
            var output = new List<EarthSegment>();
            if (def.IsRail || def.Shape == "Bridge" || def.Shape == "Gantry" || def.Family == "Sign" || def.Family == "Furniture") return output;
            var body = instance.CelestialBody;
            Vector3d origin; RoadFrame frame;
            BodyFrame(instance.gameObject.transform, body.transform, out origin, out frame);
            // KinkFixer and Connector pieces take the guide banks as absolute angles, instead of
            // adding them to the bank the piece already has where it is placed.
            foreach (var guide in FormationGuides(def)) output.Add(PlaceGuide(origin, frame, guide, body.Radius, def.Shape == "KinkFixer" || def.Shape == "Connector"));
            return output;
        }

        /// <summary>
        /// Composes the transform chain from tr up to the body into one origin and a frame whose
        /// axes carry each level's rotation and scale. Each step maps the accumulated values into
        /// the parent's space: scale, then rotate, then add the local position. After the loop,
        /// origin and frame are in the body's local space. Throws if the parent walk reaches null
        /// before it reaches the body.
        /// </summary>
        internal static void BodyFrame(Transform tr, Transform body, out Vector3d origin, out RoadFrame frame)
        {
            origin = Vector3d.zero; frame = new RoadFrame(Vector3d.forward, Vector3d.up);
            for (Transform walk = tr; walk != body; walk = KKAdapter.SurfaceParent(walk))
            {
                if (walk == null) throw new InvalidOperationException("Road is outside the celestial body's transform hierarchy.");
                var local = RoadFrame.From(walk.localRotation);
                var localScale = walk.localScale;
                Func<Vector3d, Vector3d> localPoint = p => local.Rotate(new Vector3d(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z));
                origin = (Vector3d)walk.localPosition + localPoint(origin);
                frame = new RoadFrame { X = localPoint(frame.X), Y = localPoint(frame.Y), Z = localPoint(frame.Z) };
            }
        }

        /// <summary>
        /// Returns, in radians, how far right is rolled about the tangent away from level.
        /// reference is horizontal and perpendicular to the tangent, and forward is perpendicular
        /// to both. A right vector along reference therefore gives 0, and one along forward gives
        /// π/2.
        /// </summary>
        internal static double PlacedBank(Vector3d point, Vector3d tangent, Vector3d right)
        {
            var reference = Vector3d.Cross(point.normalized, tangent).normalized;
            var forward = Vector3d.Cross(tangent.normalized, reference).normalized;
            return Math.Atan2(Vector3d.Dot(right, forward), Vector3d.Dot(right, reference));
        }
        internal static EarthSegment PlaceGuide(Vector3d origin, RoadFrame frame, EarthGuide guide, double radius, bool absoluteBank = false)
        {
            var a = origin + frame.Rotate((Vector3d)guide.A);
            var b = origin + frame.Rotate((Vector3d)guide.B);
            var localTangent = (Vector3d)guide.B - (Vector3d)guide.A;
            // Lateral direction at a guide point, taken perpendicular to the tangent and to the up
            // direction of a sphere of radius 600000 centred below the piece. It is then passed
            // through the frame, so its length picks up the frame's scale.
            Func<UnityEngine.Vector3, Vector3d> rightAt = local => frame.Rotate(Vector3d.Cross((Vector3d)local + Vector3d.up * 600000.0, localTangent).normalized);
            var rightA = rightAt(guide.A); var rightB = rightAt(guide.B);
            // Heights are the body-frame distance minus a clearance chosen by surface type, while
            // A and B themselves are pushed onto the body radius.
            double clearance = guide.CutOnly ? BridgeCutClearance : guide.Concrete ? ConcreteClearance : PavementClearance;
            // Widths are multiplied by the lateral vector's length, so a scaled piece widens its
            // earthworks by the same factor.
            return new EarthSegment
            {
                A = a.normalized * radius, B = b.normalized * radius,
                HeightA = a.magnitude - clearance, HeightB = b.magnitude - clearance,
                Width = guide.WidthA * rightA.magnitude, WidthB = guide.WidthB * rightB.magnitude,
                BankA = absoluteBank ? guide.BankA : PlacedBank(a, b - a, rightA) + guide.BankA,
                BankB = absoluteBank ? guide.BankB : PlacedBank(b, b - a, rightB) + guide.BankB,
                RoundStart = guide.RoundStart, RoundEnd = guide.RoundEnd, CutOnly = guide.CutOnly,
                Concrete = guide.Concrete,
            };
        }

        /// <summary>
        /// Recomputes every road's applied segments from its current placement and starts a forced
        /// full reset. Throws while loading, while a rebuild is running, or when not on Kerbin. The
        /// definition lookup returns null for ids missing from the catalogue. The preview callback
        /// returns null for pieces whose static instance is gone, and prefers the instance's own
        /// catalogue entry over the stored definition.
        /// </summary>
        internal static string RedoAll()
        {
            var save = HighwaysSave.Current;
            if (save == null || save.IsRestoring || IsBuilding) throw new InvalidOperationException("Wait until roads and terrain have finished loading.");
            if (FlightGlobals.currentMainBody == null || FlightGlobals.currentMainBody.bodyName != "Kerbin") throw new InvalidOperationException("Redo all terrain requires flight on Kerbin.");

            var planned = TerrainRedoPlan.Build(save.Roads.Values, road =>
            {
                RoadDefinition catalogued;
                return Catalogue.ById.TryGetValue(road.Definition, out catalogued) ? catalogued : null;
            }, (road, definition) =>
            {
                var instance = KerbalKonstructs.API.getStaticInstanceByUUID(road.Uuid);
                return instance == null || instance.gameObject == null ? null : Preview(instance, Catalogue.Find(instance) ?? definition);
            });
            // Every road is emptied and marked clean before the planned results are added back, so
            // any road the plan leaves out ends with nothing applied.
            foreach (var road in save.Roads.Values) { road.Applied.Clear(); road.Dirty = false; }
            foreach (var solved in planned) solved.Key.Applied.AddRange(solved.Value);

            Rebuild(force: true, hardReset: true);
            return "Redoing all terrain from scratch for " + planned.Count + " pieces, including previously unapplied pieces. All generated surfaces and caches are being cleared. Save when the rebuild finishes.";
        }

        /// <summary>
        /// Same exclusions as Preview, plus at least one guide; Any stops the lazy FormationGuides
        /// after its first item.
        /// </summary>
        internal static bool CanApply(RoadDefinition def)
        { return !def.IsRail && def.Shape != "Bridge" && def.Shape != "Gantry" && def.Family != "Sign" && def.Family != "Furniture" && FormationGuides(def).Any(); }

        /// <summary>
        /// Lazily yields a definition's local guide segments; elevator pieces yield none. Explicit
        /// guides come first, services with none fall back to ServiceEarthworks, and otherwise the
        /// centreline is sampled. Each guide is then split into parts of at most 5 units, except
        /// for service tiles, which stay whole.
        /// </summary>
        internal static IEnumerable<EarthGuide> FormationGuides(RoadDefinition def)
        {
            if (def.Shape == "ElevatorPole" || def.Shape == "ElevatorStation") yield break;
            var guides = new List<EarthGuide>(def.EarthGuides);
            if (guides.Count == 0 && def.Family == "Services") guides.AddRange(ServiceEarthworks.Guides(def));
            if (guides.Count == 0 && def.Length > 0)
            {
                // The sampling step is the curve radius over 100, clamped to 0.5–5, or 5 for
                // straights. A radius of 200 gives a step of 2, so a 30-long piece gets 15 guides,
                // each 2 units wider per side than the road's half width.
                double step = def.Radius > 0 ? Math.Min(5.0, Math.Max(0.5, def.Radius / 100.0)) : 5.0;
                int count = Math.Max(1, (int)Math.Ceiling(def.Length / step));
                // Interior joints are rounded on both sides, while the piece's two outer ends are
                // not.
                for (int i = 0; i < count; i++) guides.Add(new EarthGuide
                {
                    A = Centre(def, def.Length * i / count),
                    B = Centre(def, def.Length * (i + 1) / count),
                    WidthA = def.HalfWidth + 2, WidthB = def.HalfWidth + 2,
                    RoundStart = i > 0, RoundEnd = i < count - 1,
                });
            }
            foreach (var source in guides)
            {
                // A 12-long guide gets 3 parts, starting at fractions 0, 1/3 and 2/3. Width and
                // bank are interpolated linearly over the same fractions, and every new interior
                // joint is rounded.
                int subdivisions = ServiceEarthworks.IsTile(def) ? 1 : Math.Max(1, (int)Math.Ceiling((source.B - source.A).magnitude / 5));
                for (int part = 0; part < subdivisions; part++)
                {
                    double f0 = (double)part / subdivisions, f1 = (double)(part + 1) / subdivisions;
                    // Services pieces always count as concrete.
                    yield return new EarthGuide
                    {
                        A = Vector3.Lerp(source.A, source.B, (float)f0), B = Vector3.Lerp(source.A, source.B, (float)f1),
                        WidthA = source.WidthA + (source.WidthB - source.WidthA) * f0,
                        WidthB = source.WidthA + (source.WidthB - source.WidthA) * f1,
                        BankA = source.BankA + (source.BankB - source.BankA) * f0,
                        BankB = source.BankA + (source.BankB - source.BankA) * f1,
                        RoundStart = part > 0 || source.RoundStart, RoundEnd = part < subdivisions - 1 || source.RoundEnd,
                        CutOnly = source.CutOnly,
                        Concrete = source.Concrete || def.Family == "Services",
                    };
                }
            }
        }
        /// <summary>
        /// Gives the point on the piece's centreline at arc length s, in its local frame. A joint's
        /// own curve is used if present. Otherwise it is a circular arc of def.Radius that turns by
        /// the sign of def.Angle, or a straight line when Radius is 0, with z forward and x
        /// sideways.
        /// </summary>
        internal static Vector3 Centre(RoadDefinition def, double s)
        {
            if (def.Joint != null) return def.Joint.Vertex(s, 0, 0);

            double sign = def.Angle < 0 ? -1 : 1;
            double angle = def.Radius > 0 ? s / def.Radius * sign : 0;
            double x = def.Radius > 0 ? sign * def.Radius * (1 - Math.Cos(angle)) : 0;
            double z = def.Radius > 0 ? sign * def.Radius * Math.Sin(angle) : s;
            // Height rises linearly with Grade, except for ids containing "transition", which use
            // Length·Grade·(t³ − t⁴/2). That curve's slope, Grade·(3t² − 2t³), is 0 at the start
            // and Grade at the end. At t = 1 the rise is half of Grade·Length.
            double height = def.Grade * s;
            if (def.Id.Contains("transition"))
            {
                double t = s / def.Length;
                height = def.Grade * def.Length * (t * t * t - 0.5 * t * t * t * t);
            }
            // Wraps the flat offset onto a sphere of radius 600000. The horizontal distance
            // shrinks by sin(arc)/arc, and the point drops by 600000·(1 − cos arc), about 0.83 for
            // a point 1000 away. At s = 0 the arc is 0, so the ratio is taken as 1 to avoid 0/0.
            double distance = Math.Sqrt(x * x + z * z), arc = distance / 600000.0;
            double sinc = arc == 0 ? 1 : Math.Sin(arc) / arc;
            return new Vector3((float)(x * sinc), (float)(height + 600000.0 * (Math.Cos(arc) - 1)), (float)(z * sinc));
        }
    }
    /// <summary>
    /// On reaching the main menu, drops all terrain state and the loaded save, so the next game
    /// starts with neither.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class ResetTerrainOnMainMenu : MonoBehaviour
    {
        public void Start()
        {
            Earthworks.Clear();
            HighwaysSave.Current = null;
        }
    }
    /// <summary>
    /// Axis-aligned box in body coordinates that decides which terrain a change affects; Intersects
    /// counts touching faces as overlap.
    /// </summary>
    internal struct EarthworkRegion
    {
        internal Vector3d Min, Max;
        internal bool Intersects(EarthworkRegion other)
        { return Min.x <= other.Max.x && Max.x >= other.Min.x && Min.y <= other.Max.y && Max.y >= other.Min.y && Min.z <= other.Max.z && Max.z >= other.Min.z; }
        /// <summary>
        /// Returns the bounds of the points, grown by margin on every side. With no points Min
        /// stays above Max, so the box intersects nothing.
        /// </summary>
        internal static EarthworkRegion Points(IEnumerable<Vector3d> points, double margin = 0)
        {
            var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var point in points)
            {
                min = new Vector3d(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
                max = new Vector3d(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            }
            var pad = new Vector3d(margin, margin, margin);
            return new EarthworkRegion { Min = min - pad, Max = max + pad };
        }
        internal static EarthworkRegion Road(EarthSegment[] road)
        {
            // Longitudinal ends plus the widest lateral radius.
            return Points(road.SelectMany(s => new[] { s.A, s.B }), road.Max(s => Math.Max(s.Width, s.EndWidth)) + EarthProfile.MaximumInfluence + 4);
        }
        /// <summary>
        /// Bounds of a mesh input: each vertex is placed using the input's origin and axes,
        /// projected onto the input radius, and padded by 4.
        /// </summary>
        internal static EarthworkRegion Mesh(CuttingRefinement.Input input)
        { return Points(input.Vertices.Select(v => (input.Origin + input.X * v.x + input.Y * v.y + input.Z * v.z).normalized * input.Radius), 4); }
    }
    /// <summary>
    /// Result of comparing two sets of road segments: the segments to use for each road, which
    /// roads changed or were removed, and the regions those changes cover.
    /// </summary>
    internal sealed class EarthworkUpdate
    {
        internal readonly Dictionary<string, EarthSegment[]> Sources = new Dictionary<string, EarthSegment[]>();
        internal readonly List<string> Changed = new List<string>();
        internal readonly List<string> Removed = new List<string>();
        internal readonly List<EarthworkRegion> Regions = new List<EarthworkRegion>();
        /// <summary>
        /// Number of roads whose previous segment array was kept as it was.
        /// </summary>
        internal int Reused;
        internal bool Force;
        internal bool Empty { get { return Changed.Count == 0 && Removed.Count == 0; } }
        internal bool Touches(EarthworkRegion region) { return Regions.Any(region.Intersects); }

        /// <summary>
        /// Exact field-by-field equality with no tolerance, so any float drift counts as a change.
        /// </summary>
        internal static bool Same(EarthSegment a, EarthSegment b)
        { return a.A.x == b.A.x && a.A.y == b.A.y && a.A.z == b.A.z && a.B.x == b.B.x && a.B.y == b.B.y && a.B.z == b.B.z &&
                a.HeightA == b.HeightA && a.HeightB == b.HeightB && a.Width == b.Width && a.EndWidth == b.EndWidth && a.RoundStart == b.RoundStart && a.RoundEnd == b.RoundEnd && a.CutOnly == b.CutOnly && a.BankA == b.BankA && a.BankB == b.BankB && a.Concrete == b.Concrete; }
        /// <summary>
        /// The arrays must match in length and pairwise, in order.
        /// </summary>
        internal static bool Same(EarthSegment[] a, EarthSegment[] b)
        { return a.Length == b.Length && !a.Where((segment, i) => !Same(segment, b[i])).Any(); }

        /// <summary>
        /// Walks next in ordinal key order, so results do not depend on dictionary order. Empty
        /// roads are skipped, so a road that became empty is reported as removed. An unchanged road
        /// reuses its previous array unless force is set. Otherwise a copy is stored, the road is
        /// listed as changed, and both its new and old bounds are added so the vacated terrain is
        /// redone too.
        /// </summary>
        internal static EarthworkUpdate Plan(IDictionary<string, EarthSegment[]> previous, IDictionary<string, EarthSegment[]> next, bool force = false)
        {
            var output = new EarthworkUpdate { Force = force };
            EarthSegment[] before;
            foreach (var entry in next.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (entry.Value.Length == 0) continue;
                if (!force && previous.TryGetValue(entry.Key, out before) && Same(before, entry.Value))
                {
                    output.Sources.Add(entry.Key, before);
                    output.Reused++;
                    continue;
                }
                var copy = entry.Value.Select(Copy).ToArray();
                output.Sources.Add(entry.Key, copy);
                output.Changed.Add(entry.Key);
                output.Regions.Add(EarthworkRegion.Road(copy));
                if (previous.TryGetValue(entry.Key, out before)) output.Regions.Add(EarthworkRegion.Road(before));
            }
            // Any road present before but absent from Sources is marked removed, and its old
            // bounds are added.
            foreach (var old in previous) if (!output.Sources.ContainsKey(old.Key)) { output.Removed.Add(old.Key); output.Regions.Add(EarthworkRegion.Road(old.Value)); }
            return output;
        }
        /// <summary>
        /// Builds a new segment from the fields of s.
        /// </summary>
        internal static EarthSegment Copy(EarthSegment s)
        { return new EarthSegment { A = s.A, B = s.B, HeightA = s.HeightA, HeightB = s.HeightB, Width = s.Width, WidthB = s.EndWidth, RoundStart = s.RoundStart, RoundEnd = s.RoundEnd, CutOnly = s.CutOnly, BankA = s.BankA, BankB = s.BankB, Concrete = s.Concrete }; }
    }
}

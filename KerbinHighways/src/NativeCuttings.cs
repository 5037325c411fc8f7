/*
 * Lowers terrain under roads by registering one Kerbal Konstructs map decal whose heightmap and
 * PQS modifier come from this code, then rebuilding the planet's terrain. NativeCuttings owns the
 * decal, wrapper and map as one set and swaps whole sets. RoadCuttingDecal lowers standalone
 * height queries to the EarthworkField and hands built quads to a CuttingMeshService.
 * CuttingHeightMap serves bilinear samples from a CuttingTile that NativeCuttings.Sample fills
 * step by step. The thread-static Suppress flag lets natural-height queries pass through both the
 * map and the modifier unchanged, and CuttingGrid and NearbyIndex are coarse spatial buckets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules;
namespace KerbinHighways
{
/// <summary>
/// A 137 by 137 height and mask grid on the body surface around Centre, spanning 136 m either side
/// of it at 2 m steps.
/// </summary>
internal sealed class CuttingTile
{
    internal const int Resolution = 137;
    internal const double Radius = Resolution - 1.0;
    internal Vector3d Centre, XAxis, ZAxis;
    internal double BodyRadius;
    internal bool HasCut;
    internal Vector3d ProbeDirection;
    internal double ProbeNatural, ProbeTarget, MaxDepth;
    /// <summary>
    /// Row-major, index y * Resolution + x; heights are stored relative to BodyRadius, so the
    /// floats hold small offsets rather than full radii.
    /// </summary>
    internal readonly float[] Heights = new float[Resolution * Resolution];
    internal readonly float[] Alpha = new float[Resolution * Resolution];

    /// <summary>
    /// Maps a grid point to a unit direction from the body centre: the tangent offset is -136 + 2x
    /// metres along XAxis (x=0 gives -136, x=68 gives 0, x=136 gives 136), divided by BodyRadius,
    /// and the normal component gives unit length when the axes are orthonormal.
    /// </summary>
    internal Vector3d Direction(int x, int y)
    {
        double a = (-1 + 2 * x / Radius) * Radius / BodyRadius;
        double b = (-1 + 2 * y / Radius) * Radius / BodyRadius;
        // Math.Max keeps the square root real if the offsets ever reach the radius.
        return (XAxis * a + Centre.normalized * Math.Sqrt(Math.Max(0, 1 - a * a - b * b)) + ZAxis * b).normalized;
    }
    /// <summary>
    /// Bilinear lookup with u and v clamped to 0..1; u=0.5 lands exactly on column 68, and u=1
    /// gives x=x1=136, so the last row and column never read past the array.
    /// </summary>
    internal MapSO.HeightAlpha Sample(double u, double v)
    {
        u = Math.Max(0, Math.Min(1, u)) * Radius;
        v = Math.Max(0, Math.Min(1, v)) * Radius;
        int x = (int)u, y = (int)v, x1 = Math.Min(x + 1, Resolution - 1), y1 = Math.Min(y + 1, Resolution - 1);
        double tx = u - x, ty = v - y;
        Func<float[], float> bilinear = values => (float)(
            (values[y * Resolution + x] * (1 - tx) + values[y * Resolution + x1] * tx) * (1 - ty) +
            (values[y1 * Resolution + x] * (1 - tx) + values[y1 * Resolution + x1] * tx) * ty);
        return new MapSO.HeightAlpha(bilinear(Heights), bilinear(Alpha));
    }
}

/// <summary>
/// MapSO that Kerbal Konstructs reads as the decal heightmap; every overload ends in the tile's
/// bilinear sample.
/// </summary>
public sealed class CuttingHeightMap : MapSO
{
    internal CuttingTile Tile;
    internal long TerrainReads, MaskedReads;
    private MapSO.HeightAlpha Read(double u, double v)
    {
        // While Suppress is set, the map reports zero height and zero alpha, and the read is not
        // counted.
        if (NativeCuttings.Suppress) return new MapSO.HeightAlpha(0, 0);
        TerrainReads++;
        var value = Tile.Sample(u, v);
        // MaskedReads counts only samples inside the cut mask, where alpha is above zero.
        if (value.alpha > 0) MaskedReads++;
        return value;
    }
    public override MapSO.HeightAlpha GetPixelHeightAlpha(float u, float v) => Read(u, v);
    public override MapSO.HeightAlpha GetPixelHeightAlpha(double u, double v) => Read(u, v);
    /// <summary>
    /// Pixel indices are divided by Radius, so pixel 136 maps to 1, the last grid column.
    /// </summary>
    public override MapSO.HeightAlpha GetPixelHeightAlpha(int x, int y) => GetPixelHeightAlpha(x / CuttingTile.Radius, y / CuttingTile.Radius);
}

/// <summary>
/// Stands in for the decal's native modifier: it lowers standalone height queries directly and
/// passes built quads to a CuttingMeshService.
/// </summary>
public sealed class RoadCuttingDecal : PQSMod_MapDecal
{
    internal EarthworkField Field;
    internal CelestialBody Body;
    internal CuttingMeshService Meshes;
    internal double BodyRadius;
    internal long VertexReads, QueryReads, ChangedQueries;
    public override void OnVertexBuildHeight(PQS.VertexBuildData data)
    {
        if (NativeCuttings.Suppress || Field == null) return;
        // A null buildQuad marks a height query rather than a quad vertex; quad vertices are only
        // counted here and keep the height the PQS gave them.
        bool isVertex = data.buildQuad != null;
        // Math.Min keeps the field from ever raising terrain; a query counts as changed only when
        // it is lowered by more than 1 mm.
        if (isVertex) VertexReads++; else { double natural = data.vertHeight; data.vertHeight = Math.Min(natural, Field.Height(data.directionFromCenter * BodyRadius, natural, 0)); QueryReads++; if (natural - data.vertHeight > 0.001) ChangedQueries++; }
    }
    public override void OnVertexBuild(PQS.VertexBuildData data) { }
    /// <summary>
    /// The mesh service is created on the first built quad, on this modifier's GameObject, and
    /// needs both Field and Body; the material sampler is invalidated on every build, including
    /// ones that return early.
    /// </summary>
    public override void OnQuadBuilt(PQ quad) { TerrainMaterialSampler.Invalidate(); if (Field == null || Body == null) return; if (Meshes == null) { Meshes = gameObject.AddComponent<CuttingMeshService>(); Meshes.Field = Field; Meshes.Body = Body; } Meshes.Track(quad); }
    /// <summary>
    /// Drop is skipped while no mesh service exists.
    /// </summary>
    public override void OnQuadDestroy(PQ quad) { TerrainMaterialSampler.Invalidate(); if (Meshes != null) Meshes.Drop(quad); }
}

/// <summary>
/// Collects 256 m cells, on a tangent plane at origin, that lie near road segments or cut
/// triangles; cells are integer pairs, so repeats collapse in the set.
/// </summary>
internal sealed class CuttingGrid
{
    private readonly Vector3d origin, xAxis, zAxis;
    private readonly double radius;
    internal readonly HashSet<Tuple<int, int>> Cells = new HashSet<Tuple<int, int>>();
    internal CuttingGrid(double radius, Vector3d point, Vector3d xAxis, Vector3d zAxis)
    { this.radius = radius; origin = point.normalized * radius; this.xAxis = xAxis; this.zAxis = zAxis; }
    /// <summary>
    /// Runs the triangle pass to completion in a single call.
    /// </summary>
    internal void Include(EarthPreviewBuilder builder) { foreach (int _ in IncludeSteps(builder)) { } }
    internal IEnumerable<int> IncludeSteps(EarthSegment[] segments)
    {
        for (int i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            Vector3d a = segment.A - origin, b = segment.B - origin;
            double ax = Vector3d.Dot(a, xAxis), az = Vector3d.Dot(a, zAxis), bx = Vector3d.Dot(b, xAxis), bz = Vector3d.Dot(b, zAxis);
            // Each segment's bounding box grows by its wider width plus 1002 m; for endpoints at
            // x=0 and x=100 with width 10, the margin is 1012 and x cells run from
            // floor(-1012/256)=-4 to floor(1112/256)=4.
            double margin = Math.Max(segment.Width, segment.EndWidth) + EarthProfile.MaximumInfluence;
            for (int x = (int)Math.Floor((Math.Min(ax, bx) - margin) / 256.0); x <= (int)Math.Floor((Math.Max(ax, bx) + margin) / 256.0); x++)
                for (int z = (int)Math.Floor((Math.Min(az, bz) - margin) / 256.0); z <= (int)Math.Floor((Math.Max(az, bz) + margin) / 256.0); z++) Cells.Add(Tuple.Create(x, z));
            // Yields once per segment, so a caller can spread the work across frames.
            yield return i;
        }
    }
    internal IEnumerable<int> IncludeSteps(EarthPreviewBuilder builder)
    {
        var triangles = builder.CutTriangles;
        // Only the first three indices of every six are read, and the triangle's bounding box gets
        // no margin.
        for (int i = 0; i < triangles.Count; i += 6)
        {
            double minX = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxZ = double.MinValue;
            for (int j = 0; j < 3; j++)
            {
                Vector3d p = builder.Origin + builder.SurfaceVertices[triangles[i + j]] - origin;
                double x = Vector3d.Dot(p, xAxis), z = Vector3d.Dot(p, zAxis);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
            for (int x = (int)Math.Floor(minX / 256.0); x <= (int)Math.Floor(maxX / 256.0); x++)
                for (int z = (int)Math.Floor(minZ / 256.0); z <= (int)Math.Floor(maxZ / 256.0); z++) Cells.Add(Tuple.Create(x, z));
            // Yields once every 1536 indices, which is every 256 groups of six.
            if (i % 1536 == 0) yield return i;
        }
    }
    /// <summary>
    /// Moves half a cell in from the cell's corner to its midpoint, then pushes that point back out
    /// to the sphere radius.
    /// </summary>
    internal Vector3d Centre(Tuple<int, int> cell) =>
        (origin + xAxis * ((cell.Item1 + 0.5) * 256.0) + zAxis * ((cell.Item2 + 0.5) * 256.0)).normalized * radius;
}

// Owns every independent tile and every KK reference that belongs with it.
internal static class NativeCuttings
{
    /// <summary>
    /// Thread-static, so natural-height queries on one thread do not turn off cutting on another.
    /// </summary>
    [ThreadStatic] internal static bool Suppress;
    /// <summary>
    /// One registered decal and every object created for it; Remove tears them down together.
    /// </summary>
    private sealed class Owned
    {
        internal KerbalKonstructs.Core.MapDecalInstance Instance;
        internal KerbalKonstructs.Core.MapDecalsMap Wrapper;
        internal CuttingHeightMap Map;
        internal RoadCuttingDecal Modifier;
    }
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Looked up once with public and non-public flags; the constructor and both database methods
    /// are invoked with a null target.
    /// </summary>
    private static readonly ConstructorInfo Create = typeof(MapDecalInstance).GetConstructor(Flags, null, Type.EmptyTypes, null);
    private static readonly MethodInfo Register = typeof(DecalsDatabase).GetMethod("RegisterMap", Flags);
    private static readonly MethodInfo RemoveInstance = typeof(DecalsDatabase).GetMethod("DeleteMapDecalInstance", Flags);
    /// <summary>
    /// Replaced as a whole rather than edited, so readers see either the old set or the new one.
    /// </summary>
    private static List<Owned> active = new List<Owned>();
    internal static int Count => active.Count;

    /// <summary>
    /// Returns the field of the first entry on the body, or null.
    /// </summary>
    internal static EarthworkField CurrentField(CelestialBody body)
    { foreach (var owned in active) if (owned.Instance.CelestialBody == body) return owned.Modifier.Field; return null; }
    /// <summary>
    /// Only the first entry on the body that has a mesh service is consulted.
    /// </summary>
    internal static bool ReadyNear(CelestialBody body, Vector3 point, float radius)
    { foreach (var owned in active) if (owned.Instance.CelestialBody == body && owned.Modifier.Meshes != null) return owned.Modifier.Meshes.ReadyNear(point, radius); return false; }
    /// <summary>
    /// Empty string when no mesh service reports an error.
    /// </summary>
    internal static string Error { get { foreach (var owned in active) if (owned.Modifier.Meshes != null && !string.IsNullOrEmpty(owned.Modifier.Meshes.Error)) return owned.Modifier.Meshes.Error; return ""; } }
    internal static long ChangedVertices { get { long value = 0; foreach (var owned in active) value += owned.Modifier.Meshes == null ? 0 : owned.Modifier.Meshes.Lowered; return value; } }
    internal static int Pending { get { int value = 0; foreach (var owned in active) if (owned.Modifier.Meshes != null) value += owned.Modifier.Meshes.Pending; return value; } }
    // A live patch can remain rendered while its mesh owner is missing or
    // inactive after a terrain transition. Reactivate and rebind it.
    internal static void ReconcileLoadedQuads(CelestialBody body)
    {
        foreach (var owned in active)
        {
            var live = owned.Modifier;
            if (live == null || live.Body != body || live.Field == null) continue;
            if (!live.gameObject.activeInHierarchy)
            {
                // Skipped while the parent is inactive, since activating the child alone would not
                // make it active in the hierarchy.
                if (live.transform.parent == null || !live.transform.parent.gameObject.activeInHierarchy) continue;
                live.gameObject.SetActive(true);
            }
            if (live.Meshes == null) { live.Meshes = live.gameObject.AddComponent<CuttingMeshService>(); live.Meshes.Field = live.Field; live.Meshes.Body = body; }
            live.Meshes.enabled = true;
            int repaired = live.Meshes.ReconcileLoadedQuads();
            if (repaired > 0) UnityEngine.Debug.Log("[KerbinHighways] Reconnected " + repaired + " loaded terrain patches to the cutting worker queue after a terrain transition.");
        }
    }

    /// <summary>
    /// Suppress is restored in finally to its earlier value rather than to false, so nested calls
    /// and exceptions leave an outer suppression in place.
    /// </summary>
    internal static double Natural(CelestialBody body, Vector3d direction)
    { bool before = Suppress; try { Suppress = true; return body.pqsController.GetSurfaceHeight(direction); } finally { Suppress = before; } }
    /// <summary>
    /// The rotation that takes centre's direction to up is inverted and applied to right and
    /// forward, which gives two unit axes perpendicular to centre.
    /// </summary>
    internal static void Axes(Vector3d centre, out Vector3d x, out Vector3d z)
    {
        Quaternion to = Quaternion.FromToRotation(centre.normalized, Vector3.up), inverse = Quaternion.Inverse(to);
        x = inverse * Vector3.right; z = inverse * Vector3.forward;
    }
    /// <summary>
    /// Iterator: nothing is written until it is enumerated, and the tile is complete only when
    /// enumeration ends. It yields after columns 31, 63, 95 and 127 and at each row end, so
    /// sampling can be spread over frames.
    /// </summary>
    internal static IEnumerable<int> Sample(CuttingTile tile, EarthworkField field, Func<Vector3d, double> natural)
    {
        for (int y = 0; y < CuttingTile.Resolution; y++)
        {
            for (int x = 0; x < CuttingTile.Resolution; x++)
            {
                Vector3d direction = tile.Direction(x, y);
                // The target is never above the natural ground.
                double ground = natural(direction), target = Math.Min(ground, field.Height(direction * tile.BodyRadius, ground, 0));
                int index = y * CuttingTile.Resolution + x;
                tile.Heights[index] = (float)(target - tile.BodyRadius);
                // Only points cut deeper than 5 mm enter the mask; shallower differences keep the
                // native terrain.
                tile.Alpha[index] = ground - target > 0.005 ? 1f : 0f;
                tile.HasCut |= tile.Alpha[index] > 0;
                // The deepest point is kept as the probe with its natural and target heights;
                // ground 12.0 over target 7.5 records depth 4.5, and since MaxDepth starts at
                // zero, only positive depths are recorded.
                if (ground - target > tile.MaxDepth) { tile.MaxDepth = ground - target; tile.ProbeDirection = direction; tile.ProbeNatural = ground; tile.ProbeTarget = target; }
                if (x % 32 == 31) yield return index;
            }
            yield return y;
        }
    }

    /// <summary>
    /// A single decal already on this body is edited in place, so the running PQS controller is
    /// kept; any other state goes through Replace.
    /// </summary>
    internal static void Update(CelestialBody body, IEnumerable<CuttingTile> tiles, EarthworkField field, EarthworkUpdate update)
    {
        if (active.Count == 1 && active[0].Instance.CelestialBody == body)
        {
            // Keep the established PQS controller alive during an edit; only
            // the field is replaced and nearby patches are invalidated.
            var modifier = active[0].Modifier;
            modifier.Field = field;
            // Without a mesh service nothing is invalidated, and zero is logged.
            int refreshed = modifier.Meshes == null ? 0 : modifier.Meshes.UpdateField(field, update);
            UnityEngine.Debug.Log("[KerbinHighways] Incremental cutting update: " + refreshed + " nearby terrain patches invalidated; existing controller retained; no sphere reset.");
            return;
        }
        Replace(body, tiles, field);
    }

    /// <summary>
    /// Builds the new set in its own list; if any step throws, only the new objects are removed and
    /// the exception is rethrown, leaving the old set active. On success the lists are swapped
    /// before the old entries are removed, and then the terrain is refreshed.
    /// </summary>
    internal static void Replace(CelestialBody body, IEnumerable<CuttingTile> tiles, EarthworkField field)
    {
        BurstCuttingCompatibility.Register();
        var incoming = new List<Owned>();
        try {
            // The tile is centred on the first segment's start point, so the field needs at least
            // one segment.
            var single = new CuttingTile { Centre = field.Segments[0].A, BodyRadius = body.Radius, HasCut = true };
            foreach (var tile in new[] { single })
            {
                if (!tile.HasCut) continue;
                var owned = new Owned();
                incoming.Add(owned);
                owned.Map = ScriptableObject.CreateInstance<CuttingHeightMap>();
                owned.Map.Tile = tile;
                owned.Wrapper = ScriptableObject.CreateInstance<MapDecalsMap>();
                owned.Wrapper.Name = "KH_CutMap_" + Guid.NewGuid().ToString("N");
                owned.Wrapper.UseAsHeighMap = true;
                // The wrapper's map and isHeightMap fields are set by reflection, and registration
                // under its unique name lets the instance find it through HeightMapName.
                typeof(MapDecalsMap).GetField("map", Flags).SetValue(owned.Wrapper, owned.Map);
                typeof(MapDecalsMap).GetField("isHeightMap", Flags).SetValue(owned.Wrapper, true);
                Register.Invoke(null, new object[] { owned.Wrapper });
                owned.Instance = (MapDecalInstance)Create.Invoke(null);
                // The instance's constructor creates a native decal; it is disabled, a
                // RoadCuttingDecal is added to its GameObject and stored in the mapDecal field,
                // and then the native one is destroyed.
                var deadDecal = (PQSMod_MapDecal)KKAdapter.Member(owned.Instance, "mapDecal");
                deadDecal.modEnabled = false;
                var decal = deadDecal.gameObject.AddComponent<RoadCuttingDecal>();
                owned.Modifier = decal;
                if (incoming.Count == 1)
                {
                    decal.Field = field;
                    decal.BodyRadius = body.Radius;
                    decal.Body = body;
                }
                typeof(MapDecalInstance).GetField("mapDecal", Flags).SetValue(owned.Instance, decal);
                UnityEngine.Object.Destroy(deadDecal);
                owned.Instance.Name = "KH_Cut_" + Guid.NewGuid().ToString("N");
                owned.Instance.Group = "KerbinHighways";
                owned.Instance.CelestialBody = body;
                // Latitude and longitude come from the centre direction; a centre at (0, 0, R)
                // gives latitude 0 and longitude 90.
                owned.Instance.Latitude = Math.Asin(tile.Centre.normalized.y) * 180 / Math.PI;
                owned.Instance.Longitude = Math.Atan2(tile.Centre.z, tile.Centre.x) * 180 / Math.PI;
                // Matches the tile's 136 m half-width.
                owned.Instance.Radius = CuttingTile.Radius;
                // Assign the reference map after construction: KK's public
                // setter also starts the original map's worker queue.
                owned.Instance.HeightMapName = owned.Wrapper.Name;
                owned.Instance.ColorMapName = "None";
                owned.Instance.UseAbsolut = true;
                owned.Instance.AbsolutOffset = 0;
                owned.Instance.HeightMapDeformity = 1;
                owned.Instance.UseAlphaHeightSmoothing = true;
                owned.Instance.SmoothHeight = 0.002f;
                owned.Instance.CullBlack = false;
                owned.Instance.RemoveScatter = true;
                owned.Instance.Order = 100001;
                owned.Instance.isInSavegame = false;
                owned.Instance.Update(false);
                // After Update places the decal, its position on the body sphere is compared with
                // the sampled centre; a gap above 0.25 m throws, and the catch then removes the
                // new set.
                double placement = (decal.position.normalized * body.Radius - tile.Centre.normalized * body.Radius).magnitude;
                if (placement > 0.25) throw new InvalidOperationException("KK cutting placement differs from its sampled map by " + placement.ToString("F2") + " m.");
            }
        } catch { Remove(incoming); throw; }
        var removed = active; active = incoming; Remove(removed);
        // Refreshes only when something was added or removed.
        if (incoming.Count > 0 || removed.Count > 0) Refresh(body);
    }

    /// <summary>
    /// In flight on the current body, the sphere is retargeted to the active vessel, reset and
    /// force-started; anywhere else it is rebuilt.
    /// </summary>
    private static void Refresh(CelestialBody body)
    {
        PQS pqs = body.pqsController;
        if (HighLogic.LoadedSceneIsFlight && FlightGlobals.currentMainBody == body)
        {
            if (FlightGlobals.ActiveVessel != null) pqs.SetTarget(FlightGlobals.ActiveVessel.transform);
            pqs.ResetSphere();
            pqs.ForceStart();
        }
        else pqs.RebuildSphere();
        UnityEngine.Debug.Log("[KerbinHighways] Cutting terrain refresh: started=" + pqs.isStarted + ", alive=" + pqs.isAlive + ", active=" + pqs.isActive + ", maps=" + active.Count);
    }
    internal static string ReadReport()
    {
        // Totals the counters over every entry; entries without a mesh service add zero lowered or
        // uploaded.
        long vertices = 0, applied = 0, queries = 0, changed = 0, uploaded = 0; foreach (var owned in active) { var m = owned.Modifier; vertices += m.VertexReads; applied += m.Meshes == null ? 0 : m.Meshes.Lowered; queries += m.QueryReads; changed += m.ChangedQueries; if (m.Meshes != null) uploaded += m.Meshes.Uploaded; }
        // The vessel's surface position is scaled to the body radius for each queue report; with
        // no active vessel it is the zero vector.
        string paths = ""; foreach (var owned in active) if (owned.Modifier.Meshes != null) { var body = owned.Modifier.Body; var vessel = FlightGlobals.ActiveVessel; var ship = vessel == null ? Vector3d.zero : body.GetRelSurfacePosition(vessel.GetWorldPos3D()).normalized * body.Radius; paths += "; " + owned.Modifier.Meshes.QueueReport(ship); }
        return applied + " refined terrain vertices lowered in " + uploaded + " uploaded meshes; " + vertices + " native vertices preserved; " + changed + " / " + queries + " height queries lowered; pending meshes=" + Pending + (active.Count > 0 && active[0].Modifier.Meshes != null ? active[0].Modifier.Meshes.CacheReport : "") + paths;
    }
    /// <summary>
    /// Null members are skipped, so partly built entries from a failed Replace can be passed here.
    /// </summary>
    private static void Remove(List<Owned> items)
    {
        foreach (var owned in items)
        {
            if (owned.Instance != null)
            {
                var mod = KKAdapter.Member(owned.Instance, "mapDecal") as PQSMod;
                // The modifier is turned off before the instance is deleted and its GameObject
                // destroyed.
                if (mod != null) mod.modEnabled = false;
                RemoveInstance.Invoke(null, new object[] { owned.Instance });
                var obj = KKAdapter.Member(owned.Instance, "gameObject") as GameObject; if (obj != null) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
            }
            if (owned.Wrapper != null)
            {
                var field = typeof(DecalsDatabase).GetField("heightMapList", Flags);
                var map = field.GetValue(null) as System.Collections.IDictionary;
                // The name entry is removed only while it still points at this wrapper.
                if (map != null && map[owned.Wrapper.Name] == owned.Wrapper) map.Remove(owned.Wrapper.Name);
                (typeof(DecalsDatabase).GetField("allHeightMaps", Flags).GetValue(null) as System.Collections.IList)?.Remove(owned.Wrapper);
                UnityEngine.Object.Destroy(owned.Wrapper);
            }
            if (owned.Map != null) UnityEngine.Object.Destroy(owned.Map);
        }
    }
    internal static void Clear()
    {
        // Swaps in an empty list first, records which bodies had decals, removes the old entries,
        // then refreshes each body that still has a PQS controller.
        var removed = active; active = new List<Owned>();
        var bodies = new HashSet<CelestialBody>(); foreach (var owned in removed) if (owned.Instance?.CelestialBody != null) bodies.Add(owned.Instance.CelestialBody);
        Remove(removed); foreach (var body in bodies) if (body.pqsController != null) Refresh(body);
    }
}

/// <summary>
/// Uniform grid of buckets keyed by point; Near returns every value in cells touching the cube of
/// half-width radius, so callers must run their own distance test. With cell size 1, x=2.4 and
/// radius 0.5, it scans x cells 1 to 2.
/// </summary>
internal sealed class NearbyIndex<T>
{
    private readonly double cellSize;
    private readonly Dictionary<Tuple<int, int, int>, List<T>> cells = new Dictionary<Tuple<int, int, int>, List<T>>();
    internal NearbyIndex(double cellSize = 1) { this.cellSize = cellSize; }
    private int Cell(double value) => (int)Math.Floor(value / cellSize);
    internal void Add(Vector3 point, T value)
    {
        var key = Tuple.Create(Cell(point.x), Cell(point.y), Cell(point.z));
        List<T> list;
        if (!cells.TryGetValue(key, out list)) cells.Add(key, list = new List<T>());
        // Values added at the same point are all kept.
        list.Add(value);
    }
    internal IEnumerable<T> Near(Vector3 point, double radius)
    {
        for (int x = Cell(point.x - radius); x <= Cell(point.x + radius); x++)
            for (int y = Cell(point.y - radius); y <= Cell(point.y + radius); y++)
                for (int z = Cell(point.z - radius); z <= Cell(point.z + radius); z++)
                    if (cells.TryGetValue(Tuple.Create(x, y, z), out var list)) foreach (var value in list) yield return value;
    }
}
}

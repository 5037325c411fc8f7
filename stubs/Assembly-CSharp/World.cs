// Stand-in for the game's world API: double vectors, Kerbin with its procedural terrain sphere (PQS),
// terrain quads and terrain modifiers, decal height maps and scaled space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d one => new Vector3d(1, 1, 1);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-300 ? this / m : zero; } }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator +(Vector3d a, Vector3 b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator +(Vector3 a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}]", x, y, z);
}

// Kerbin's height above its radius in metres, a pure function of the body-relative direction. Local
// metres east (x) and north (y) of the launch pad: gentle land at 55-100 m sloping down to a coast about
// 6 km east, a low island beyond a ~400 m strait, the land rising slightly toward the west.
internal static class KerbinTerrain
{
    internal const double Radius = 600000, PadLat = -0.0972, PadLon = -74.5577, MetresPerDegree = Radius * Math.PI / 180;
    internal static void ToLocal(double lat, double lon, out double east, out double north)
    {
        double dl = lon - PadLon; dl -= 360 * Math.Floor((dl + 180) / 360);
        east = dl * MetresPerDegree * Math.Cos(lat * Math.PI / 180); north = (lat - PadLat) * MetresPerDegree;
    }
    internal static void ToLatLon(double east, double north, out double lat, out double lon)
    { lat = PadLat + north / MetresPerDegree; lon = PadLon + east / (MetresPerDegree * Math.Cos(lat * Math.PI / 180)); }
    static double Smooth(double a, double b, double v) { double t = Math.Max(0, Math.Min(1, (v - a) / (b - a))); return t * t * (3 - 2 * t); }
    internal static double Height(Vector3d direction)
    {
        var n = direction.normalized;
        double lat = Math.Asin(Math.Max(-1, Math.Min(1, n.y))) * 180 / Math.PI, lon = Math.Atan2(n.z, n.x) * 180 / Math.PI;
        ToLocal(lat, lon, out double x, out double y);
        return Height(x, y);
    }
    internal static double Height(double x, double y)
    {
        double land = 72 + 9 * Math.Sin(x / 2900 + .7) * Math.Sin(y / 2300 + .3) + 5 * Math.Sin((x - y) / 1700 + 1.1)
            + 2 * Math.Sin(x / 640) * Math.Cos(y / 710) + .0015 * Math.Max(0, -x - 2000);
        double coast = 6300 + 400 * Math.Sin(y / 2500), t = Smooth(coast - 3000, coast, x);
        double h = land * (1 - t) + 2 * t - 30 * Smooth(coast, coast + 1500, x) - .004 * Math.Max(0, x - coast - 1500);
        double s = 1 - Smooth(800, 1400, Math.Sqrt((x - 7900) * (x - 7900) + (y + 900) * (y + 900)));
        return h * (1 - s) + (14 + 2 * Math.Sin(x / 500) * Math.Cos(y / 450)) * s;
    }
    internal static Color Colour(double h)
    {
        if (h < 0) return new Color(.32f, .36f, .38f);
        if (h < 6) return new Color(.74f, .68f, .5f);
        float g = (float)Math.Min(1, h / 150);
        return new Color(.28f + .1f * g, .42f + .05f * g, .2f);
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public PQS pqsController;
    public GameObject scaledBody;
    // The body does not rotate; its frame is the world frame moved to the body centre.
    public Vector3d position => transform.position;
    public Vector3d GetRelSurfaceNVector(double lat, double lon) => PQS.Direction(lat, lon);
    public Vector3d GetRelSurfacePosition(Vector3d worldPos) => worldPos - position;
    public double GetLatitude(Vector3d worldPos, bool normalize = false) => Math.Asin(Math.Max(-1, Math.Min(1, GetRelSurfacePosition(worldPos).normalized.y))) * 180 / Math.PI;
    public double GetLongitude(Vector3d worldPos, bool normalize = false) { var r = GetRelSurfacePosition(worldPos); return Math.Atan2(r.z, r.x) * 180 / Math.PI; }
}

// The terrain sphere. Builds a lat/lon grid of quads (0.1 degree, about 1 km, 16 x 16 cells) within
// BuildRange of the target, runs every enabled PQSMod under it per vertex and per quad, and drops quads
// that fall out of range.
public class PQS : MonoBehaviour
{
    public enum EdgeState { Normal }
    public class VertexBuildData { public Vector3d directionFromCenter; public double vertHeight; public PQ buildQuad; public Color vertColor; }
    /// <summary>
    /// Quads here have one fixed size and one subdivision level, on a latitude/longitude grid. The
    /// game's PQS instead splits a cube-mapped sphere into quads and subdivides them to more levels
    /// nearer its target.
    /// </summary>
    internal const double QuadDegrees = 0.1, BuildRange = 4000; internal const int Cells = 16, Subdivision = 10;
    public double radius;
    public Transform target;
    public bool isActive, isAlive, isStarted;
    public GameObject LocalSpacePQStorage;
    readonly Dictionary<long, PQ> quads = new Dictionary<long, PQ>();
    PQSMod[] mods = new PQSMod[0];
    int modsFrame = -1, mainThread;
    bool built;
    Vector3d lastFocus;
    static Material material;

    void Awake() { mainThread = Thread.CurrentThread.ManagedThreadId; }
    void Update() { if (isStarted && isActive) Refresh(false); }
    public void SetTarget(Transform t) { target = t; }
    public void ForceStart() { isStarted = isAlive = true; Refresh(true); }
    public void ResetSphere() { Clear(); }
    public void RebuildSphere() { Clear(); Refresh(true); }

    public double GetSurfaceHeight(Vector3d bodyRelativeDirection)
    {
        if (modsFrame != Time.frameCount && Thread.CurrentThread.ManagedThreadId == mainThread) RefreshMods();
        var n = bodyRelativeDirection.normalized;
        var data = new VertexBuildData { directionFromCenter = n, vertHeight = radius + KerbinTerrain.Height(n) };
        foreach (var mod in mods) if (mod != null && mod.modEnabled && mod.enabled) mod.OnVertexBuildHeight(data);
        return data.vertHeight;
    }

    void RefreshMods() { mods = GetComponentsInChildren<PQSMod>().OrderBy(m => m.order).ToArray(); modsFrame = Time.frameCount; }
    IEnumerable<PQSMod> Live() => mods.Where(m => m != null && m.modEnabled && m.enabled);
    static long Key(int i, int j) => ((long)i << 32) | (uint)j;

    void Clear()
    {
        RefreshMods();
        foreach (var key in quads.Keys.ToList()) DestroyQuad(key);
        built = false;
    }

    void Refresh(bool force)
    {
        if (target == null) return;
        Vector3d focus = (Vector3d)target.position - (Vector3d)transform.position;
        if (!force && built && (focus - lastFocus).magnitude < 100) return;
        lastFocus = focus; built = true;
        RefreshMods();
        var n = focus.normalized;
        double lat = Math.Asin(n.y) * 180 / Math.PI, lon = Math.Atan2(n.z, n.x) * 180 / Math.PI;
        int i0 = (int)Math.Floor(lat / QuadDegrees), j0 = (int)Math.Floor(lon / QuadDegrees);
        int span = (int)Math.Ceiling(BuildRange / (QuadDegrees * KerbinTerrain.MetresPerDegree)) + 1;
        var wanted = new Dictionary<long, (int, int)>();
        for (int i = i0 - span; i <= i0 + span; i++)
            for (int j = j0 - span; j <= j0 + span; j++)
            {
                var centre = Direction((i + .5) * QuadDegrees, (j + .5) * QuadDegrees);
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(centre, n))));
                if (angle * radius < BuildRange) wanted[Key(i, j)] = (i, j);
            }
        foreach (var key in quads.Keys.Where(k => !wanted.ContainsKey(k)).ToList()) DestroyQuad(key);
        foreach (var w in wanted) if (!quads.ContainsKey(w.Key)) BuildQuad(w.Key, w.Value.Item1, w.Value.Item2);
    }

    internal static Vector3d Direction(double lat, double lon)
    {
        lat *= Math.PI / 180; lon *= Math.PI / 180;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }

    void BuildQuad(long key, int i, int j)
    {
        var go = new GameObject("Kerbin " + i + " " + j) { layer = 15 };
        go.transform.SetParent(transform, false);
        Vector3 origin = Direction((i + .5) * QuadDegrees, (j + .5) * QuadDegrees) * radius;
        go.transform.localPosition = origin;
        var quad = go.AddComponent<PQ>();
        quad.quadTransform = go.transform; quad.sphereRoot = this; quad.subdivision = Subdivision; quad.edgeState = EdgeState.Normal;
        var live = Live().ToArray();
        var data = new VertexBuildData { buildQuad = quad };
        const int n = Cells + 1;
        var vertices = new Vector3[n * n]; var colours = new Color[n * n]; var uv = new Vector2[n * n];
        for (int a = 0; a < n; a++)
            for (int b = 0; b < n; b++)
            {
                var dir = Direction((i + (double)a / Cells) * QuadDegrees, (j + (double)b / Cells) * QuadDegrees);
                double h = KerbinTerrain.Height(dir);
                data.directionFromCenter = dir; data.vertHeight = radius + h; data.vertColor = KerbinTerrain.Colour(h);
                foreach (var mod in live) mod.OnVertexBuildHeight(data);
                foreach (var mod in live) mod.OnVertexBuild(data);
                int k = a * n + b;
                vertices[k] = dir * data.vertHeight - (Vector3d)origin; colours[k] = data.vertColor; uv[k] = new Vector2((float)b / Cells, (float)a / Cells);
            }
        var triangles = new int[Cells * Cells * 6];
        for (int a = 0, t = 0; a < Cells; a++)
            for (int b = 0; b < Cells; b++, t += 6)
            {
                int v00 = a * n + b, v01 = v00 + 1, v10 = v00 + n, v11 = v10 + 1;
                triangles[t] = v00; triangles[t + 1] = v10; triangles[t + 2] = v01;
                triangles[t + 3] = v01; triangles[t + 4] = v10; triangles[t + 5] = v11;
            }
        var mesh = new Mesh { name = go.name };
        mesh.vertices = vertices; mesh.colors = colours; mesh.uv = uv; mesh.triangles = triangles;
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        quad.mesh = mesh;
        quad.meshFilter = go.AddComponent<MeshFilter>(); quad.meshFilter.sharedMesh = mesh;
        quad.meshRenderer = go.AddComponent<MeshRenderer>();
        quad.meshRenderer.sharedMaterial = material ?? (material = new Material(Shader.Find("Terrain/PQS")) { name = "KerbinTerrain" });
        quad.meshCollider = go.AddComponent<MeshCollider>(); quad.meshCollider.sharedMesh = mesh;
        quad.isVisible = true;
        quads[key] = quad;
        foreach (var mod in live) mod.OnQuadBuilt(quad);
    }

    void DestroyQuad(long key)
    {
        var quad = quads[key];
        quads.Remove(key);
        foreach (var mod in Live()) mod.OnQuadDestroy(quad);
        quad.isVisible = false; quad.sphereRoot = null;
        quad.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(quad.gameObject);
        UnityEngine.Object.Destroy(quad.mesh);
    }
}

public class PQ : MonoBehaviour
{
    public Transform quadTransform;
    public Mesh mesh;
    public MeshFilter meshFilter;
    public MeshRenderer meshRenderer;
    public MeshCollider meshCollider;
    public PQS sphereRoot;
    public bool isVisible;
    public int subdivision;
    public PQS.EdgeState edgeState;
}

// A terrain modifier: a behaviour on a GameObject under the PQS, called for every vertex and quad built.
public class PQSMod : MonoBehaviour
{
    public PQS sphere;
    public bool modEnabled = true;
    public int order;
    public virtual void OnVertexBuildHeight(PQS.VertexBuildData data) { }
    public virtual void OnVertexBuild(PQS.VertexBuildData data) { }
    public virtual void OnQuadBuilt(PQ quad) { }
    public virtual void OnQuadDestroy(PQ quad) { }
}

// Places its own transform on the sphere at repositionRadial: on the sea-level sphere plus the offset, or
// on the terrain surface (plus the offset when AddHeight), with its up axis along the radial.
public class PQSCity : PQSMod
{
    public Vector3 repositionRadial;
    public double repositionRadiusOffset;
    public bool repositionToSphere, repositionToSphereSurface, repositionToSphereSurfaceAddHeight;
    public void Orientate(bool force)
    {
        var pqs = sphere;
        Vector3d dir = ((Vector3d)repositionRadial).normalized;
        double r = repositionToSphereSurface ? pqs.GetSurfaceHeight(dir) + (repositionToSphereSurfaceAddHeight ? repositionRadiusOffset : 0) : pqs.radius + repositionRadiusOffset;
        transform.SetPositionAndRotation((Vector3d)pqs.transform.position + dir * r, Quaternion.FromToRotation(Vector3.up, (Vector3)dir));
    }
}

// The decal modifier's settings (plain state; the plug-in replaces the modifier with its own).
public class PQSMod_MapDecal : PQSMod
{
    public Vector3d position;
    public double radius, heightMapDeformity, absoluteOffset;
    public float smoothHeight;
    public bool absolute, useAlphaHeightSmoothing, cullBlack, removeScatter;
    public MapSO heightMap;
}

// A decal height map; subclasses supply the samples.
public class MapSO : ScriptableObject
{
    public struct HeightAlpha
    {
        public float height, alpha;
        public HeightAlpha(float height, float alpha) { this.height = height; this.alpha = alpha; }
    }
    /// <summary>
    /// In this stub the base map gives zero height and zero alpha for any pixel, and only
    /// subclasses return samples. The game's MapSO instead reads the height and alpha from the
    /// image it was created from.
    /// </summary>
    public virtual HeightAlpha GetPixelHeightAlpha(int x, int y) => new HeightAlpha(0, 0);
    public virtual HeightAlpha GetPixelHeightAlpha(double u, double v) => new HeightAlpha(0, 0);
    public virtual HeightAlpha GetPixelHeightAlpha(float u, float v) => GetPixelHeightAlpha((double)u, (double)v);
}

public class ScaledSpace : MonoBehaviour
{
    public static ScaledSpace Instance;
    public static float InverseScaleFactor => 1f / 6000f;
    public static Vector3d LocalToScaledSpace(Vector3d local) => local * InverseScaleFactor;
}

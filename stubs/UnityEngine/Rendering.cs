// Stand-in for the Unity engine: meshes (real arrays, bounds, normals, tangents, combining),
// colliders and ray casts against their triangles and boxes; renderer, material, shader,
// texture and camera are plain state holders (the camera also does real perspective ray math).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3 }
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear }
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    [Flags] public enum MeshColliderCookingOptions { CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        Vector2[][] uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        internal List<int[]> subs = new List<int[]> { new int[0] };
        Bounds? hull;
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Mesh() { }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => Copy(verts); set { verts = Copy(value); hull = null; } }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector4[] tangents { get => Copy(tans); set => tans = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
        public Vector2[] uv2 { get => Copy(uvs[1]); set => uvs[1] = Copy(value); }
        public Vector2[] uv3 { get => Copy(uvs[2]); set => uvs[2] = Copy(value); }
        public Vector2[] uv4 { get => Copy(uvs[3]); set => uvs[3] = Copy(value); }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new List<int[]> { Copy(value) }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true) { subs[submesh] = Copy(t); if (calculateBounds) RecalculateBounds(); }
        /// <summary>
        /// Marking the mesh no longer readable only clears isReadable in this stub, and its arrays
        /// stay readable; Unity instead frees the CPU-side copy, so vertex and triangle data can no
        /// longer be read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        internal static Bounds Enclose(Vector3[] v)
        {
            if (v.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = v[0], max = v[0];
            foreach (var p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }
        // The real extent of the vertices, which ray casts use whatever bounds the caller set.
        internal Bounds Hull => (hull ?? (hull = Enclose(verts))).Value;
        public void RecalculateBounds() => bounds = Hull;

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateTangents()
        {
            int count = verts.Length; var uv0 = uvs[0];
            var t1 = new Vector3[count]; var t2 = new Vector3[count];
            if (uv0.Length == count)
                foreach (var s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        Vector2 w1 = uv0[b] - uv0[a], w2 = uv0[c] - uv0[a];
                        float d = w1.x * w2.y - w2.x * w1.y; if (Math.Abs(d) < 1e-12f) continue;
                        float r = 1f / d;
                        Vector3 sd = (e1 * w2.y - e2 * w1.y) * r, td = (e2 * w1.x - e1 * w2.x) * r;
                        t1[a] += sd; t1[b] += sd; t1[c] += sd; t2[a] += td; t2[b] += td; t2[c] += td;
                    }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 t = t1[i] - n * Vector3.Dot(n, t1[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Math.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);
                t = t.normalized;
                result[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), t2[i]) < 0f ? -1f : 1f);
            }
            tans = result;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var c = new List<Color>();
            var u = new[] { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
            var tris = new List<int[]>();
            bool hasN = combine.Any(k => k.mesh.norms.Length > 0), hasT = combine.Any(k => k.mesh.tans.Length > 0), hasC = combine.Any(k => k.mesh.cols.Length > 0);
            var hasU = Enumerable.Range(0, 4).Select(j => combine.Any(k => k.mesh.uvs[j].Length > 0)).ToArray();
            foreach (var k in combine)
            {
                Mesh m = k.mesh; int start = v.Count, count = m.verts.Length;
                Matrix4x4 x = useMatrices ? k.transform : Matrix4x4.identity;
                for (int i = 0; i < count; i++)
                {
                    v.Add(x.MultiplyPoint3x4(m.verts[i]));
                    if (hasN) n.Add(i < m.norms.Length ? x.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    if (hasT)
                    {
                        Vector4 a = i < m.tans.Length ? m.tans[i] : new Vector4(1, 0, 0, 1);
                        Vector3 d = x.MultiplyVector(new Vector3(a.x, a.y, a.z)).normalized;
                        t.Add(new Vector4(d.x, d.y, d.z, a.w));
                    }
                    if (hasC) c.Add(i < m.cols.Length ? m.cols[i] : Color.white);
                    for (int j = 0; j < 4; j++) if (hasU[j]) u[j].Add(i < m.uvs[j].Length ? m.uvs[j][i] : Vector2.zero);
                }
                tris.Add(m.subs[k.subMeshIndex].Select(i => i + start).ToArray());
            }
            verts = v.ToArray(); hull = null; norms = n.ToArray(); tans = t.ToArray(); cols = c.ToArray();
            for (int j = 0; j < 4; j++) uvs[j] = u[j].ToArray();
            subs = mergeSubMeshes ? new List<int[]> { tris.SelectMany(s => s).ToArray() } : tris;
            if (subs.Count == 0) subs.Add(new int[0]);
            RecalculateBounds();
        }
    }

    // A unit cube centred on the origin for GameObject.CreatePrimitive.
    internal static class PrimitiveMesh
    {
        internal static Mesh Cube()
        {
            // Each face: outward normal n and edge vectors a, b with Cross(a, b) = -n, so the
            // triangles (0,1,2) and (0,2,3) face outwards.
            Vector3 X = Vector3.right, Y = Vector3.up, Z = Vector3.forward;
            var faces = new[] { (X, Z, Y), (-X, Y, Z), (Y, X, Z), (-Y, Z, X), (Z, Y, X), (-Z, X, Y) };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var (f, a, b) in faces)
            {
                int s = v.Count; Vector3 c = f * 0.5f, ha = a * 0.5f, hb = b * 0.5f;
                v.AddRange(new[] { c - ha - hb, c - ha + hb, c + ha + hb, c + ha - hb });
                n.AddRange(new[] { f, f, f, f });
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh { name = "Cube", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
            mesh.triangles = t.ToArray();
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        /// <summary>
        /// In this stub a renderer counts as visible whenever it is enabled and its object is
        /// active; Unity's isVisible is true only while some camera actually renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Bounds bounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f == null || f.sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Physics.ToWorld(f.sharedMesh.bounds, transform.localToWorldMatrix);
            }
        }
    }
    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader reports itself as supported in this stub; Unity answers according to
        /// whether the current hardware can run the shader.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            // An unknown name gets a new shader in this stub, and the same name always gives that
            // same instance; Unity's Shader.Find returns null when no shader has that name.
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// The render queue is guessed from words in the shader name in this stub, whereas Unity
        /// takes it from the shader's own Queue tag. For example, a name containing "Alpha" gives
        /// 3000 and any other name gives 2000.
        /// </summary>
        internal int Queue => name.Contains("Transparent") || name.Contains("Translucent") || name.Contains("Alpha") ? 3000 : 2000;
        // Every shader has a colour and a main texture; emissive ones also an emissive colour.
        internal bool Has(string property) => property == "_Color" || property == "_MainTex" || property == "_EmissiveColor" && name.Contains("Emissive");
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader;
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; renderQueue = shader == null ? 2000 : shader.Queue; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors); textures = new Dictionary<string, Texture>(source.textures);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader != null && shader.Has(name) || colors.ContainsKey(name) || textures.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public string[] GetTexturePropertyNames() => new[] { "_MainTex" }.Concat(textures.Keys).Distinct().ToArray();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int mipmapCount { get; protected set; } = 1;
        public FilterMode filterMode = FilterMode.Bilinear;
        public float mipMapBias;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height, format, mipChain);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width; this.height = height; this.format = format;
            mipmapCount = hasMipMap ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            pixels = new Color32[width * height];
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Apply does nothing in this stub, and the texture stays readable whatever
        /// makeNoLongerReadable says; Unity uploads the pixels to the GPU and, when asked, frees
        /// the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Only the reported format changes in this stub, and the pixels are left untouched. It
        /// picks DXT5 if any pixel is less than fully opaque, and DXT1 otherwise.
        /// </summary>
        public void Compress(bool highQuality) => format = pixels.Any(p => p.a < 255) ? TextureFormat.DXT5 : TextureFormat.DXT1;
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // When no render texture is active, nothing is copied in this stub, whereas Unity
            // reads from the screen. Pixels that fall outside this texture are skipped without any
            // message.
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (from != null && x + destX < width && y + destY < height) pixels[(y + destY) * width + x + destX] = from.pixels[(y + (int)source.y) * from.width + x + (int)source.x];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear = 1 }
    public sealed class RenderTexture : Texture
    {
        internal Color32[] pixels;
        public static RenderTexture active;
        /// <summary>
        /// Each call makes a new texture in this stub, and releasing one does nothing; Unity keeps
        /// a pool of temporary render textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture { width = width, height = height, pixels = new Color32[width * height] };
        public static void ReleaseTemporary(RenderTexture texture) { }
    }
    public static class Graphics
    {
        // Copies the source's base level (nearest sample) into the target; only CPU-side pixels exist here.
        public static void Blit(Texture source, RenderTexture target)
        {
            var from = source is Texture2D t ? t.GetPixels32() : source is RenderTexture r ? r.pixels : null;
            if (from == null) return;
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    target.pixels[y * target.width + x] = from[y * source.height / target.height * source.width + x * source.width / target.width];
        }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        /// <summary>
        /// Both sizes are taken from the whole screen in this stub; Unity uses the camera's
        /// viewport rectangle or its target texture.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        static IEnumerable<Camera> Enabled() => Object.FindObjectsOfType(typeof(Camera)).Cast<Camera>().Where(c => c != null && c.isActiveAndEnabled);
        // The main camera is the first enabled camera tagged "MainCamera" (or named "Main Camera").
        public static Camera main => Enabled().FirstOrDefault(c => c.tag == "MainCamera" || c.name == "Main Camera");
        internal static void PreCullAll() { foreach (var c in Enabled().ToList()) onPreCull?.Invoke(c); }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float h = (float)Math.Tan(fieldOfView * Math.PI / 360.0), aspect = pixelWidth / (float)Math.Max(1, pixelHeight);
            var local = new Vector3((2f * position.x / Math.Max(1, pixelWidth) - 1f) * h * aspect, (2f * position.y / Math.Max(1, pixelHeight) - 1f) * h, 1f);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir.normalized);
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        // Casts a ray given in this collider's local space; t is measured along the local
        // direction, which is the world direction mapped in, so t is the world distance.
        internal abstract bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 localNormal, out bool worldNormal);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            if (!Cast(w2l.MultiplyPoint3x4(ray.origin), w2l.MultiplyVector(ray.direction), maxDistance, out float t, out Vector3 n, out bool world)) return false;
            // Local normals go to world space by the inverse transpose; mesh normals arrive in world space.
            if (!world) n = new Vector3(w2l.m00 * n.x + w2l.m10 * n.y + w2l.m20 * n.z, w2l.m01 * n.x + w2l.m11 * n.y + w2l.m21 * n.z, w2l.m02 * n.x + w2l.m12 * n.y + w2l.m22 * n.z);
            hitInfo.point = ray.origin + ray.direction * t;
            hitInfo.distance = t;
            hitInfo.normal = n.normalized;
            hitInfo.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        public override Bounds bounds => Physics.ToWorld(new Bounds(center, size), transform.localToWorldMatrix);
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out bool world)
        {
            n = Vector3.zero; world = false;
            // A ray starting inside the box does not hit it.
            if (!Physics.Slab(o, d, center - size * 0.5f, center + size * 0.5f, max, out t, out int face) || face < 0) return false;
            float s = face % 2 == 0 ? -1f : 1f;
            n = face / 2 == 0 ? new Vector3(s, 0, 0) : face / 2 == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public MeshColliderCookingOptions cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        public override Bounds bounds => sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Physics.ToWorld(sharedMesh.Hull, transform.localToWorldMatrix);
        /// <summary>
        /// The convex flag and the cooking options are ignored in this stub, and the ray always
        /// meets the triangles themselves; in Unity a convex mesh collider is hit on its convex
        /// hull instead.
        /// </summary>
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n, out bool world)
        {
            t = max; n = Vector3.zero; world = true;
            var m = sharedMesh;
            if (m == null || m.verts.Length == 0) return false;
            var hull = m.Hull;
            if (!Physics.Slab(o, d, hull.min, hull.max, max, out _, out _)) return false;
            var v = m.verts; int best = -1; int[] bestSub = null;
            foreach (var s in m.subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    // Moller-Trumbore; only front faces (clockwise seen from the ray) are hit.
                    Vector3 a = v[s[i]], e1 = v[s[i + 1]] - a, e2 = v[s[i + 2]] - a, p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    if (det <= 0f) continue;
                    float inv = 1f / det; Vector3 q = o - a;
                    float u = Vector3.Dot(q, p) * inv; if (u < 0f || u > 1f) continue;
                    q = Vector3.Cross(q, e1);
                    float w = Vector3.Dot(d, q) * inv; if (w < 0f || u + w > 1f) continue;
                    float h = Vector3.Dot(e2, q) * inv;
                    if (h < 0f || h > t) continue;
                    t = h; best = i; bestSub = s;
                }
            if (best < 0) return false;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            Vector3 b0 = v[bestSub[best]];
            n = Vector3.Cross(l2w.MultiplyVector(v[bestSub[best + 1]] - b0), l2w.MultiplyVector(v[bestSub[best + 2]] - b0));
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Ray casts in this stub read the current transforms directly, so there is nothing to sync
        /// here.
        /// </summary>
        public static void SyncTransforms() { }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType(typeof(Collider)))
                if (c != null && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }

        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var x = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(b.center), x * 2f);
        }

        // Ray against a box [min, max] for t in [0, max]; face is the entry face (axis * 2, +1 on
        // the max side) or -1 when the ray starts inside.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT, out float t0, out int face)
        {
            t0 = 0f; face = -1; float t1 = maxT;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(di) < 1e-20f) { if (oi < lo || oi > hi) return false; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di; int f = i * 2;
                if (a > b) { float s = a; a = b; b = s; f++; }
                if (a > t0) { t0 = a; face = f; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}

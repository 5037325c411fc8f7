// Stand-in for the game's API: config nodes in the game's cfg text format, the game database
// (every cfg node, texture and placeholder model under GameData) and the resource library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public class ConfigNode
{
    public string name;
    public ValueList values = new ValueList();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public ConfigNode(string name = "") { this.name = name; }

    public class Value { public string name, value; public Value(string name, string value) { this.name = name; this.value = value; } }
    public class ValueList : List<Value> { }

    public void AddValue(string name, object value) => values.Add(new Value(name, value?.ToString() ?? ""));
    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        var v = values.Find(x => x.name == name);
        if (v != null) v.value = value; else if (createIfNotFound) values.Add(new Value(name, value)); else return false;
        return true;
    }
    public string GetValue(string name) => values.Find(v => v.name == name)?.value;
    public bool HasValue(string name) => values.Exists(v => v.name == name);
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public void RemoveNodes(string name) => nodes.RemoveAll(n => n.name == name);
    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        foreach (var v in values) copy.values.Add(new Value(v.name, v.value));
        foreach (var n in nodes) copy.nodes.Add(n.CreateCopy());
        return copy;
    }

    /// <summary>A root node holding the file's top-level values and nodes; null when the file is missing.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    /// <summary>Writes this node's values and nodes as the file's top level.</summary>
    public bool Save(string path) { var sb = new StringBuilder(); WriteBody(sb, 0); File.WriteAllText(path, sb.ToString()); return true; }
    public override string ToString() { var sb = new StringBuilder(); Write(sb, 0); return sb.ToString(); }
    void Write(StringBuilder sb, int depth)
    {
        sb.Append('\t', depth).Append(name).Append('\n').Append('\t', depth).Append("{\n");
        WriteBody(sb, depth + 1);
        sb.Append('\t', depth).Append("}\n");
    }
    void WriteBody(StringBuilder sb, int depth)
    {
        foreach (var v in values) sb.Append('\t', depth).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(sb, depth);
    }

    static readonly char[] Braces = { '{', '}' };
    internal static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        var node = new ConfigNode("root");
        string pending = null;
        foreach (var raw in text.Split('\n'))
        {
            // "//" starts a comment at the line start or after a space or brace, so values such as b64 text keep theirs.
            string line = raw;
            for (int i = line.IndexOf("//", StringComparison.Ordinal); i >= 0; i = line.IndexOf("//", i + 1, StringComparison.Ordinal))
                if (i == 0 || char.IsWhiteSpace(line[i - 1]) || line[i - 1] == '{' || line[i - 1] == '}') { line = line.Substring(0, i); break; }
            while ((line = line.Trim()).Length > 0)
            {
                int eq = line.IndexOf('='), brace = line.IndexOfAny(Braces);
                if (eq >= 0 && (brace < 0 || eq < brace))
                {
                    // A value runs to the line end, less closing braces that close nodes.
                    string value = line.Substring(eq + 1).Trim();
                    int closes = 0;
                    while (value.EndsWith("}") && value.Count(c => c == '{') < value.Count(c => c == '}')) { value = value.Substring(0, value.Length - 1).TrimEnd(); closes++; }
                    node.AddValue(line.Substring(0, eq).Trim(), value);
                    pending = null;
                    line = new string('}', closes);
                }
                else if (brace < 0) { pending = line; line = ""; }
                else if (brace > 0) { pending = line.Substring(0, brace).Trim(); line = line.Substring(brace); }
                else if (line[0] == '{') { stack.Push(node); node = node.AddNode(pending ?? ""); pending = null; line = line.Substring(1); }
                else { if (stack.Count > 0) node = stack.Pop(); pending = null; line = line.Substring(1); }
            }
        }
        while (stack.Count > 0) node = stack.Pop();
        return node;
    }
}

public class UrlDir
{
    public class UrlFile { public string name, url, fullPath; }
    public class UrlConfig { public string name, type, url; public ConfigNode config; public UrlFile parent; }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; internal set; }
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    public class TextureInfo { public string name; public Texture2D texture; }

    /// <summary>Loads every cfg, png and placeholder .model under GameData (PluginData folders excepted).</summary>
    internal GameDatabase(string gameData)
    {
        if (!Directory.Exists(gameData)) return;
        foreach (var path in Directory.GetFiles(gameData, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            string rel = path.Substring(gameData.Length).Replace('\\', '/').TrimStart('/');
            if (rel.IndexOf("/PluginData/", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            // Only .cfg, .png and .model files are read here, so .mu models and other texture
            // formats such as dds are skipped, and models come only from .model cfg files of
            // boxes; the game loads .mu models and those texture formats.
            string ext = Path.GetExtension(rel).ToLowerInvariant(), url = rel.Substring(0, rel.Length - ext.Length);
            if (ext == ".cfg")
            {
                var file = new UrlDir.UrlFile { name = Path.GetFileName(url), url = url, fullPath = Path.GetFullPath(path) };
                foreach (var n in ConfigNode.Load(path).GetNodes())
                {
                    string name = n.GetValue("name") ?? n.name;
                    configs.Add(new UrlDir.UrlConfig { name = name, type = n.name, url = url + "/" + name, config = n, parent = file });
                }
            }
            else if (ext == ".png") databaseTexture.Add(new TextureInfo { name = url, texture = Png(path, url) });
            else if (ext == ".model") models[url] = Model(ConfigNode.Load(path).GetNode("MODEL") ?? new ConfigNode("MODEL"), Path.GetFileName(url));
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName) => configs.Where(c => c.type == typeName).Select(c => c.config).ToArray();
    public UrlDir.UrlConfig[] GetConfigs(string typeName) => configs.Where(c => c.type == typeName).ToArray();
    public Texture2D GetTexture(string url, bool asNormalMap) => databaseTexture.Find(t => t.name == url)?.texture;
    public GameObject GetModelPrefab(string url)
    {
        if (url == null) return null;
        if (!models.TryGetValue(url, out var prefab) && (url.EndsWith(".mu") || url.EndsWith(".model")))
            models.TryGetValue(url.Substring(0, url.LastIndexOf('.')), out prefab);
        return prefab;
    }

    // Decodes the 8-bit, non-interlaced greyscale, RGB and RGBA forms that GameData ships; other forms
    // (palette, grey with alpha, other depths, interlaced) are not read. Rows are kept bottom first.
    static Texture2D Png(string path, string url)
    {
        var file = File.ReadAllBytes(path);
        int Int(int at) => file[at] << 24 | file[at + 1] << 16 | file[at + 2] << 8 | file[at + 3];
        int width = Int(16), height = Int(20), channels = file[25] == 0 ? 1 : file[25] == 2 ? 3 : file[25] == 6 ? 4 : 0, stride = width * channels;
        if (file[24] != 8 || channels == 0 || file[28] != 0) throw new NotSupportedException(path + ": only 8-bit non-interlaced grey, RGB and RGBA PNGs are read.");
        var zlib = new MemoryStream();
        for (int at = 8; at + 8 <= file.Length; at += Int(at) + 12)
            if (Encoding.ASCII.GetString(file, at + 4, 4) == "IDAT") zlib.Write(file, at + 8, Int(at));
        zlib.Position = 2; // past the zlib header; the adler32 after the deflate data is not checked
        var data = new byte[height * (stride + 1)];
        using (var inflate = new DeflateStream(zlib, CompressionMode.Decompress))
            for (int read = 0, n = 1; read < data.Length && n > 0; read += n) n = inflate.Read(data, read, data.Length - read);
        var pixels = new Color32[width * height];
        byte[] prior = new byte[stride], row = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            int filter = data[y * (stride + 1)];
            for (int x = 0; x < stride; x++)
            {
                int a = x < channels ? 0 : row[x - channels], b = prior[x], c = x < channels ? 0 : prior[x - channels], p = a + b - c;
                int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int predicted = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                row[x] = (byte)(data[y * (stride + 1) + 1 + x] + predicted);
            }
            for (int x = 0, s = 0; x < width; x++, s += channels)
                pixels[(height - 1 - y) * width + x] = channels == 1 ? new Color32(row[s], row[s], row[s], 255) : new Color32(row[s], row[s + 1], row[s + 2], channels == 4 ? row[s + 3] : (byte)255);
            (prior, row) = (row, prior);
        }
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = url };
        texture.SetPixels32(pixels);
        return texture;
    }

    static GameObject Model(ConfigNode model, string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        materials = new Dictionary<string, Material>();
        foreach (var part in model.GetNodes("PART")) Part(part, root.transform);
        return root;
    }
    // Parts of one model naming the same material share it, as an imported model's renderers do.
    static Dictionary<string, Material> materials;
    static void Part(ConfigNode n, Transform parent)
    {
        var go = new GameObject(n.GetValue("name") ?? "Part");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vec(n.GetValue("position"));
        go.transform.localEulerAngles = Vec(n.GetValue("rotation"));
        if (n.HasValue("box"))
        {
            var mesh = Box(Vec(n.GetValue("box")));
            mesh.name = go.name;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            string shader = n.GetValue("shader") ?? "KSP/Diffuse", name = n.GetValue("material") ?? go.name;
            if (!materials.TryGetValue(shader + "/" + name, out var material)) materials[shader + "/" + name] = material = new Material(Shader.Find(shader)) { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        foreach (var child in n.GetNodes("PART")) Part(child, go.transform);
    }
    static Vector3 Vec(string s)
    {
        if (string.IsNullOrEmpty(s)) return Vector3.zero;
        var p = s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }
    /// <summary>A box of the given size centred on the origin: four vertices a face, clockwise seen from outside.</summary>
    static Mesh Box(Vector3 size)
    {
        var half = size * 0.5f;
        var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        foreach (var normal in new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, Vector3.back })
        {
            var u = normal.y != 0 ? Vector3.forward : Vector3.up;
            var v = Vector3.Cross(u, normal);
            int start = vertices.Count;
            foreach (var (a, b) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
            {
                vertices.Add(Vector3.Scale(normal + u * a + v * b, half));
                normals.Add(normal);
                uv.Add(new Vector2((a + 1) * 0.5f, (b + 1) * 0.5f));
            }
            triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
        var mesh = new Mesh { vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }
}

public class PartResourceDefinition { public string name; public int id; public float unitCost; }

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();
    /// <summary>
    /// Holds only these three fixed definitions, unlike the game, which builds the library from the
    /// RESOURCE_DEFINITION nodes in GameData; GetDefinition gives null for any other resource.
    /// </summary>
    readonly List<PartResourceDefinition> definitions = new List<PartResourceDefinition>
    {
        new PartResourceDefinition { name = "LiquidFuel", id = "LiquidFuel".GetHashCode(), unitCost = 0.8f },
        new PartResourceDefinition { name = "Oxidizer", id = "Oxidizer".GetHashCode(), unitCost = 0.18f },
        new PartResourceDefinition { name = "ElectricCharge", id = "ElectricCharge".GetHashCode(), unitCost = 0f },
    };
    public PartResourceDefinition GetDefinition(string name) => definitions.Find(d => d.name == name);
}

/*
 * Gives each viaduct its own material copy and bakes its concrete columns into a few meshes.
 * PierBatch.Build groups column transforms into 250 m chunks, PierGeometry turns each column into
 * a scaled, rotated box, and the meshes and material copies are destroyed along with the
 * components that own them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules;
namespace KerbinHighways
{
// Per-road materials keep later preview/config writes from changing concrete
// already standing on another viaduct. Unity destroys the copy with its owner.
public sealed class OwnedMaterial : MonoBehaviour
{
    internal Material Value;
    /// <summary>
    /// Copies the renderer's shared material on the first call and assigns the copy back; later
    /// calls return that same copy.
    /// </summary>
    internal static Material For(Renderer renderer)
    {
        var owner = renderer.GetComponent<OwnedMaterial>() ?? renderer.gameObject.AddComponent<OwnedMaterial>();
        if (owner.Value == null) { owner.Value = new Material(renderer.sharedMaterial); renderer.sharedMaterial = owner.Value; }
        return owner.Value;
    }
    public void OnDestroy() { if (Value != null) Destroy(Value); }
}

// Final mesh under a PierBatch. Built in the builder's local piece space.
internal sealed class PierGeometry
{
    internal readonly List<Vector3> Vertices = new List<Vector3>(), Normals = new List<Vector3>();
    internal readonly List<int> Triangles = new List<int>();
    /// <summary>
    /// Adds one box as six faces of four vertices, each face with a flat normal, giving 24 vertices
    /// and 36 indices per column. The normal comes from the unscaled corners; because the faces are
    /// axis-aligned, its direction holds under positive scale.
    /// </summary>
    internal void Add(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        foreach (var face in faces)
        {
            int first = Vertices.Count;
            Vector3 normal = rotation * Vector3.Cross(corners[face[1]] - corners[face[0]], corners[face[2]] - corners[face[0]]).normalized;
            foreach (int i in face) { Vertices.Add(position + rotation * Vector3.Scale(corners[i], scale)); Normals.Add(normal); }
            Triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }
    }
    /// <summary>
    /// Unit cube centred on the origin.
    /// </summary>
    private static readonly Vector3[] corners =
    {
        new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,-.5f,.5f), new Vector3(-.5f,-.5f,.5f),
        new Vector3(-.5f,.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f)
    };
    private static readonly int[][] faces =
    {
        new[]{0,1,2,3}, new[]{4,7,6,5}, new[]{0,4,5,1}, new[]{3,2,6,7}, new[]{0,3,7,4}, new[]{1,5,6,2}
    };
}

// A road's column transforms seed one baked mesh per spatial chunk.
public sealed class PierBatch : MonoBehaviour
{
    private readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Columns are bucketed by local x and z into 250 m chunks, and each chunk is split into meshes
    /// of at most 128 columns, which is 3072 vertices, within a default Unity mesh's 16-bit index
    /// range.
    /// </summary>
    internal static void Build(GameObject root, Material material, List<Transform> columns)
    {
        var batch = root.AddComponent<PierBatch>();
        var chunks = new Dictionary<Tuple<int, int>, List<Transform>>();
        foreach (var column in columns)
        {
            var p = column.localPosition;
            var key = Tuple.Create((int)Math.Floor(p.x / 250), (int)Math.Floor(p.z / 250));
            List<Transform> list; if (!chunks.TryGetValue(key, out list)) chunks.Add(key, list = new List<Transform>());
            list.Add(column);
        }
        foreach (var list in chunks.Values)
            for (int start = 0; start < list.Count; start += 128)
            {
                var geometry = new PierGeometry();
                // Vertices are stored relative to the chunk's first column in the run, which
                // becomes the child's local position, so the values stay small.
                var pivot = list[start].localPosition;
                for (int i = start; i < Math.Min(start + 128, list.Count); i++)
                {
                    var column = list[i];
                    geometry.Add(column.localPosition - pivot, column.localRotation, column.localScale);
                }
                var mesh = new Mesh { name = "KH batched concrete columns" };
                mesh.SetVertices(geometry.Vertices); mesh.SetNormals(geometry.Normals); mesh.SetTriangles(geometry.Triangles, 0); mesh.RecalculateBounds();
                batch.meshes.Add(mesh);
                var instance = new GameObject("KH_PierBatch"); instance.layer = root.layer;
                instance.transform.SetParent(root.transform, false); instance.transform.localPosition = pivot;
                instance.AddComponent<MeshFilter>().sharedMesh = mesh;
                // The material is shared rather than copied, and it is not destroyed here.
                instance.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
    }
    /// <summary>
    /// Only the generated meshes are destroyed.
    /// </summary>
    public void OnDestroy() { foreach (var mesh in meshes) if (mesh != null) Destroy(mesh); meshes.Clear(); }
}
}

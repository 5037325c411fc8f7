/*
 * Component that owns an embankment's generated mesh and material and frees them with its
 * GameObject. Highlight swaps the renderer between the owned material and a flat green diagnostic
 * material, which is created on first use and kept until release. Release detaches the mesh from
 * the collider and filter before destroying the mesh and both materials. It nulls each field, so a
 * second call does nothing.
 */
using UnityEngine;

namespace KerbinHighways;

public sealed class EmbankmentMesh : MonoBehaviour {
    internal Mesh Mesh;
    internal int[] TopFaces;
    internal Material Material;
    private Material diagnosticMaterial;
    internal void Highlight(bool enabled) {
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer == null) return;
        if (enabled && diagnosticMaterial == null) {
            // Falls back to a second shader name when the first cannot be found, and throws only
            // if neither exists.
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) throw new System.InvalidOperationException("The fill diagnostic shader is unavailable.");
            diagnosticMaterial = new Material(shader) { color = new Color(0.35f, 0.85f, 0.10f, 1) };
            diagnosticMaterial.mainTexture = Texture2D.whiteTexture;
        }
        renderer.sharedMaterial = enabled ? diagnosticMaterial : Material;
    }
    public void OnDestroy() { Release(); }
    internal void Release() {
        MeshCollider collider = GetComponent<MeshCollider>();
        if (collider != null) collider.sharedMesh = null;
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter != null) filter.sharedMesh = null;
        if (Mesh != null) { Destroy(Mesh); Mesh = null; }
        if (Material != null) { Destroy(Material); Material = null; }
        if (diagnosticMaterial != null) { Destroy(diagnosticMaterial); diagnosticMaterial = null; }
    }
}

/*
 * Makes the material of earthwork fills, so that a fill reads as the ground it stands on.
 * TextureFor names the texture a terrain quad's material uses now. Create tints that texture by the
 * ground colour sampled from the terrain's vertex colours, divided by the texture's average colour,
 * so the tinted texture averages to the ground. Texture averages are measured once and kept until
 * ClearSamplingCache, which also drops the terrain sampling caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class StaticGroundMaterial
    {
        private static readonly Dictionary<Texture, Color> averages = new Dictionary<Texture, Color>();

        internal static Texture TextureFor(PQ quad) => quad.meshRenderer.sharedMaterial.mainTexture;

        internal static void ClearSamplingCache() { averages.Clear(); TerrainColourSample.Clear(); TerrainMaterialSampler.Clear(); }

        /// <summary>
        /// A quad without a texture gives a white one, so the fill takes the ground colour itself.
        /// </summary>
        internal static Material Create(Texture texture, Color ground)
        {
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) throw new InvalidOperationException("The ground fill shader is unavailable.");
            return new Material(shader) { name = "KH ground fill", mainTexture = texture ?? Texture2D.whiteTexture, color = TerrainColourSample.Tint(ground, Average(texture)) };
        }

        /// <summary>
        /// Samples the ground colour on the quad at the body-relative anchor now, on the main thread.
        /// </summary>
        internal static Material Create(CelestialBody body, Vector3d anchor, PQ quad)
        {
            return Create(TextureFor(quad), TerrainColourSample.Read(quad, body.transform.TransformPoint((Vector3)anchor), out _));
        }

        private static Color Average(Texture texture)
        {
            if (texture == null) return Color.white;
            if (averages.TryGetValue(texture, out Color average)) return average;
            double r = 0, g = 0, b = 0;
            Color32[] pixels = SignPainter.Readable(texture);
            foreach (Color32 p in pixels) { r += p.r; g += p.g; b += p.b; }
            double scale = 255.0 * Math.Max(1, pixels.Length);
            return averages[texture] = new Color((float)(r / scale), (float)(g / scale), (float)(b / scale), 1);
        }
    }
}

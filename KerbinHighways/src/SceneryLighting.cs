/*
 * Switches a construct's sign and lamp lighting on or off. The first Apply after Invalidate
 * collects the emissive materials of children named SignFace or LampLens and every child Light,
 * and caches them. Later calls change those materials and lights only when the requested state
 * differs from the last one applied. OnEnable invalidates the cache, so changes to the children
 * are picked up on the next Apply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    // A local controller enables and disables Unity's own children and editable
    // colour channels.
    public sealed class SceneryLighting : MonoBehaviour
    {
        private struct Face { internal Material Material; internal Color Colour; }
        private readonly List<Face> faces = new List<Face>();
        private Light[] lights;
        /// <summary>
        /// Null until the first Apply, so that call always writes its state.
        /// </summary>
        private bool? applied;

        public void OnEnable() { Invalidate(); }
        internal void Invalidate() { lights = null; applied = null; faces.Clear(); }

        internal void Apply(bool lit)
        {
            if (lights == null)
            {
                foreach (MeshRenderer child in GetComponentsInChildren<MeshRenderer>(true))
                    if (child.name == "SignFace" || child.name == "LampLens")
                    {
                        // Only materials with an _EmissiveColor property are recorded; signs glow
                        // a fixed grey and lamps a warm yellow.
                        Material material = OwnedMaterial.For(child);
                        if (material.HasProperty("_EmissiveColor"))
                            faces.Add(new Face { Material = material, Colour = child.name == "SignFace"
                                ? new Color(.35f, .35f, .35f, 1f) : new Color(1f, .86f, .58f, 1f) });
                    }
                // Includes inactive lights, so lights hidden at collection time are also switched.
                lights = GetComponentsInChildren<Light>(true);
            }
            if (applied == lit) return;
            foreach (Face face in faces)
                if (face.Material != null) face.Material.SetColor("_EmissiveColor", lit ? face.Colour : Color.black);
            foreach (Light light in lights)
                if (light != null) light.enabled = lit;
            applied = lit;
        }
    }
}

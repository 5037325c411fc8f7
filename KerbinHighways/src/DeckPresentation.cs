/*
 * Moves solid deck materials, meaning exact deck names with Concrete or Steel materials, to render
 * queue 1990 or lower. That is below Unity's default geometry queue of 2000, so they draw before
 * ordinary geometry. Materials at queue 2450 or above are left alone.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class DeckPresentation
    {
        internal static bool Solid(string name, string material)
        {
            return MeshDetail.ExactDeck(name) && !string.IsNullOrEmpty(material) &&
                (material.StartsWith("Concrete", StringComparison.Ordinal) ||
                    material.StartsWith("Steel", StringComparison.Ordinal));
        }
        internal static int Queue(int original)
        {
            return Math.Min(original, 1990);
        }
        internal static void Ensure(MeshRenderer renderer, string name)
        {
            var material = renderer.sharedMaterial;
            if (material == null || !Solid(name, material.name) ||
                material.renderQueue >= 2450) return;
            int queue = Queue(material.renderQueue);
            // No write is made when the queue is already at or below 1990.
            if (queue == material.renderQueue) return;
            OwnedMaterial.For(renderer).renderQueue = queue;
        }
    }
}

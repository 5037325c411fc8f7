/*
 * Works out concrete foundation guides for service-station pieces and creates the grey material
 * used to draw them. A piece with exactly four ServiceGrid connectors gets one rectangle fitted to
 * their positions, while other service pieces with a length get a strip along their centre line.
 * Earthworks elsewhere consume the guides, and FoundationMaterial.Create throws when neither
 * shader it tries is usable.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal static class ServiceEarthworks
    {
        internal static bool IsTile(RoadDefinition definition)
        {
            // A tile is a zero-length Services piece with exactly four grid connectors; three or
            // five do not count.
            return definition.Family == "Services" && definition.Length == 0 &&
                   definition.Connectors.Count(c => c.Profile == "ServiceGrid") == 4;
        }

        internal static IEnumerable<EarthGuide> Guides(RoadDefinition definition)
        {
            if (definition.Family != "Services") yield break;
            Connector[] grid = definition.Connectors.Where(c => c.Profile == "ServiceGrid").ToArray();
            if (grid.Length == 4)
            {
                // The four grid connectors span a rectangle in x and z; the guide runs along z
                // through the x centre with half the x span as its width. For x from -10 to 10 and
                // z from -5 to 15 that is A (0, h, -5), B (0, h, 15) and width 10.
                float x0 = grid.Min(c => c.Position.x), x1 = grid.Max(c => c.Position.x);
                float z0 = grid.Min(c => c.Position.z), z1 = grid.Max(c => c.Position.z);
                // A rectangle narrower than 0.1 on either axis yields no guide.
                if (x1 - x0 < .1f || z1 - z0 < .1f) yield break;
                float height = grid.Average(c => c.Position.y);
                float centre = (x0 + x1) * .5f;
                yield return new EarthGuide
                {
                    A = new Vector3(centre, height, z0),
                    B = new Vector3(centre, height, z1),
                    WidthA = (x1 - x0) * .5, WidthB = (x1 - x0) * .5,
                    RoundStart = false, RoundEnd = false, Concrete = true
                };
            }
            else if (definition.Length > 0)
            {
                // Widest non-grid connector half-width, or the piece's own half-width when there
                // is none, plus 2 either side.
                double width = definition.Connectors.Where(c => c.Profile != "ServiceGrid")
                                  .Select(c => c.HalfWidth).DefaultIfEmpty(definition.HalfWidth).Max() + 2;
                yield return new EarthGuide
                {
                    A = Earthworks.Centre(definition, 0), B = Earthworks.Centre(definition, definition.Length),
                    WidthA = width, WidthB = width, RoundStart = false, RoundEnd = false, Concrete = true
                };
            }
        }
    }

    /// <summary>
    /// Builds a new concrete material each call; the caller owns it and must destroy it.
    /// </summary>
    internal static class FoundationMaterial
    {
        internal static Material Create()
        {
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null || !shader.isSupported)
                throw new System.InvalidOperationException("Concrete foundation shader is unavailable.");

            var material = new Material(shader)
            {
                name = "KH grey concrete foundations",
                color = new Color(0.50f, 0.49f, 0.46f, 1f),
                mainTexture = Texture2D.whiteTexture,
                renderQueue = 1990
            };
            return material;
        }
    }
}

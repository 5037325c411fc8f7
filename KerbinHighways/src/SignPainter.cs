/*
 * Paints road signs into textures. Compose renders a record through SignCanvas into a new
 * 1024-wide texture, with the three sign fonts and, in flag mode, the chosen flag image. Fonts are
 * KH_FONT nodes in the game database: an atlas texture cut into equal cells, one per character
 * from first to last in reading order, each advancing the pen by the same width; a glyph's inked
 * bounds are measured from the atlas alpha. Atlases are read once and kept. Readable copies a
 * texture's base level through a render texture, so textures that are not CPU-readable can be read
 * too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways
{
    internal static class SignPainter
    {
        private static readonly Dictionary<string, GlyphAtlas> fonts = new Dictionary<string, GlyphAtlas>();

        /// <summary>
        /// overflow is empty when the sign fits; the texture is returned either way.
        /// </summary>
        internal static Texture2D Compose(RoadState draft, out string overflow)
        {
            var pixels = SignCanvas.Render(draft, Font, draft.FlagMode ? Flag(draft.Flag) : null, out overflow);
            var texture = new Texture2D(1024, pixels.Length / 1024, TextureFormat.RGBA32, true) { name = "KH sign " + draft.Uuid };
            texture.SetPixels32(pixels);
            texture.Apply(true, false);
            TextureDetail.ConfigureSign(texture);
            return texture;
        }

        /// <summary>
        /// The flag is a texture URL in the game database; an empty or unknown URL gives no flag.
        /// </summary>
        private static SignBitmap Flag(string url)
        {
            var texture = string.IsNullOrEmpty(url) ? null : GameDatabase.Instance.GetTexture(url, false);
            return texture == null ? null : new SignBitmap { Width = texture.width, Height = texture.height, Pixels = Readable(texture) };
        }

        /// <summary>
        /// An uninstalled font gives an empty atlas, so each character is reported as missing.
        /// Atlas rows are top-down in cell order and stored bottom row first, as SignCanvas reads them.
        /// </summary>
        private static GlyphAtlas Font(string name)
        {
            if (fonts.TryGetValue(name, out GlyphAtlas atlas)) return atlas;
            fonts[name] = atlas = new GlyphAtlas();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("KH_FONT"))
            {
                if (node.GetValue("name") != name) continue;
                var texture = GameDatabase.Instance.GetTexture(node.GetValue("texture"), false);
                if (texture == null) break;
                atlas.Width = texture.width; atlas.Height = texture.height; atlas.Pixels = Readable(texture);
                int first = (int)Numbers.D(node.GetValue("first")), last = (int)Numbers.D(node.GetValue("last"));
                int width = (int)Numbers.D(node.GetValue("cellWidth")), height = (int)Numbers.D(node.GetValue("cellHeight"));
                float advance = (float)Numbers.D(node.GetValue("advance"));
                int columns = width > 0 ? atlas.Width / width : 0;
                for (int c = first, i = 0; columns > 0 && c <= last && (i / columns + 1) * height <= atlas.Height; c++, i++)
                {
                    var glyph = new Glyph { X = i % columns * width, Y = i / columns * height, Width = width, Height = height, Advance = advance, InkLeft = width, InkTop = height };
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            if (atlas.Pixels[(atlas.Height - 1 - glyph.Y - y) * atlas.Width + glyph.X + x].a != 0)
                            { glyph.InkLeft = Math.Min(glyph.InkLeft, x); glyph.InkTop = Math.Min(glyph.InkTop, y); glyph.InkRight = Math.Max(glyph.InkRight, x + 1); glyph.InkBottom = Math.Max(glyph.InkBottom, y + 1); }
                    atlas.Glyphs[(char)c] = glyph;
                }
                break;
            }
            return atlas;
        }

        /// <summary>
        /// The base level is drawn into a temporary render texture and read back, which works for
        /// compressed and GPU-only textures alike; rows come bottom first.
        /// </summary>
        internal static Color32[] Readable(Texture texture)
        {
            var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var active = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                var pixels = copy.GetPixels32();
                UnityEngine.Object.Destroy(copy);
                return pixels;
            }
            finally { RenderTexture.active = active; RenderTexture.ReleaseTemporary(target); }
        }
    }
}

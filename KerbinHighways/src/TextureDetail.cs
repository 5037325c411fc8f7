/*
 * Tunes sampling of the add-on's own scenery textures once the main menu loads. The startup
 * behaviour reads the last KH_TEXTURE_DETAIL config node into the static settings, then walks the
 * game texture database. Each texture that passes the path filter first gets a mip chain if it
 * shipped with only one level. It then gets trilinear filtering with either the sign settings or
 * the general settings. Settings must be read before the Configure calls, because those calls copy
 * the current property values into each texture.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>Texture sampling settings for the scenery's own textures.</summary>
    internal static class TextureDetail
    {
        /// <summary>
        /// Defaults match the fallbacks in Settings, so the values are usable even if Settings
        /// never runs.
        /// </summary>
        internal static float MipBias { get; private set; } = 0.75f;
        internal static int Anisotropy { get; private set; } = 4;
        internal static float SignMipBias { get; private set; } = -1f;

        /// <summary>
        /// Each value falls back to its default when the node is null, the key is missing or
        /// unparsable, or a float is NaN or infinite; otherwise it is clamped. For example, mipBias
        /// "3" becomes 2 and signMipBias "0.5" becomes 0. Floats parse with the invariant culture,
        /// so a comma-decimal locale does not change the result.
        /// </summary>
        internal static void Settings(ConfigNode node)
        {
            MipBias = node != null && float.TryParse(node.GetValue("mipBias"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var bias)
                && !float.IsNaN(bias) && !float.IsInfinity(bias)
                    ? Mathf.Clamp(bias, 0f, 2f)
                    : 0.75f;
            Anisotropy = node != null && int.TryParse(node.GetValue("anisotropy"), out var anisotropy)
                ? Mathf.Clamp(anisotropy, 0, 4)
                : 4;
            SignMipBias = node != null && float.TryParse(node.GetValue("signMipBias"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var signBias)
                && !float.IsNaN(signBias) && !float.IsInfinity(signBias)
                    ? Mathf.Clamp(signBias, -2f, 0f)
                    : -1f;
        }

        /// <summary>
        /// Accepts only textures that sit directly in either Assets folder. After backslashes are
        /// normalised and the prefix and extension are stripped, any remaining slash rejects the
        /// name. For example, "KerbinHighways\Assets\Asphalt.png" reduces to "Asphalt" and passes,
        /// while "KerbinHighways/Assets/ui/Button" fails. Names ending in Atlas or Icon, and the
        /// one named white, also fail.
        /// </summary>
        internal static bool OwnsSceneTexture(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            url = url.Replace('\\', '/');
            string relative;
            if (url.StartsWith("KerbinHighways/Assets/", StringComparison.OrdinalIgnoreCase))
                relative = url.Substring("KerbinHighways/Assets/".Length);
            else if (url.StartsWith("KerbinServices/Assets/", StringComparison.OrdinalIgnoreCase))
                relative = url.Substring("KerbinServices/Assets/".Length);
            else return false;
            var extension = relative.LastIndexOf('.');
            if (extension >= 0) relative = relative.Substring(0, extension);
            return relative.IndexOf('/') < 0
                && !relative.EndsWith("Atlas", StringComparison.OrdinalIgnoreCase)
                && !relative.EndsWith("Icon", StringComparison.OrdinalIgnoreCase)
                && !relative.Equals("white", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Configure(Texture2D texture)
        {
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = Anisotropy;
            texture.mipMapBias = MipBias;
        }

        /// <summary>
        /// Sign textures use a fixed anisotropy of 8 rather than the clamped setting, and a bias no
        /// higher than zero, which favours sharper mip levels.
        /// </summary>
        internal static void ConfigureSign(Texture2D texture)
        {
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 8;
            texture.mipMapBias = SignMipBias;
        }

        internal static bool IsSignTexture(string url) =>
            OwnsSceneTexture(url) && url.IndexOf("Sign", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Textures larger than 4 pixels that ship a single level get a
        /// generated mip chain; textures that already have one are left alone.</summary>
        internal static bool EnsureMipmaps(Texture2D texture)
        {
            if (texture.mipmapCount > 1 || Math.Max(texture.width, texture.height) <= 4)
                return false;

            // Pixels are read before Resize, because resizing leaves the texture's contents
            // undefined; they are written back afterwards.
            var pixels = SignPainter.Readable(texture);
            int width = texture.width, height = texture.height;
            // DXT formats are noted now because the texture is about to become RGBA32; they are
            // compressed again after the mip levels are generated.
            bool compressed = texture.format == TextureFormat.DXT1
                || texture.format == TextureFormat.DXT5;
            // A failed resize throws; the startup loop catches it, logs a warning and leaves that
            // texture unconfigured.
            if (!texture.Resize(width, height, TextureFormat.RGBA32, true))
                throw new InvalidOperationException("Could not allocate texture mip chain.");
            texture.SetPixels32(pixels);
            // Generates the mip levels from the restored base level and keeps the texture readable
            // for the compression step.
            texture.Apply(true, false);
            if (compressed)
            {
                texture.Compress(true);
                // Uploads the compressed levels; passing false keeps the existing mip chain
                // instead of recalculating it.
                texture.Apply(false, false);
            }
            return true;
        }
    }

    /// <summary>Runs after the installed texture database has loaded, before scenes use it.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class ConfigureSceneryTextures : MonoBehaviour
    {
        public void Start()
        {
            var database = GameDatabase.Instance;
            if (database == null) return;
            var settings = database.GetConfigNodes("KH_TEXTURE_DETAIL");
            // When several KH_TEXTURE_DETAIL nodes exist, the last one wins; with none, null makes
            // every setting take its default.
            TextureDetail.Settings(settings.Length == 0 ? null : settings[settings.Length - 1]);

            int configured = 0, repaired = 0;
            foreach (var info in database.databaseTexture)
            {
                if (info.texture == null || !TextureDetail.OwnsSceneTexture(info.name))
                    continue;
                try
                {
                    // Mip repair runs before filtering, so the filtering applies to the new chain.
                    // The configured count includes only textures that got through both steps
                    // without throwing.
                    if (TextureDetail.EnsureMipmaps(info.texture)) repaired++;
                    if (TextureDetail.IsSignTexture(info.name))
                        TextureDetail.ConfigureSign(info.texture);
                    else TextureDetail.Configure(info.texture);
                    configured++;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[KerbinHighways] Texture detail: "
                        + info.name + ": " + ex.Message);
                }
            }
            Debug.Log("[KerbinHighways] Camera-projected texture detail: " + configured
                + " scenery textures; " + repaired
                + " missing mip chains repaired; mip bias="
                + TextureDetail.MipBias.ToString(CultureInfo.InvariantCulture)
                + ", anisotropy=" + TextureDetail.Anisotropy
                + ". Geometry visibility unchanged.");
        }
    }
}

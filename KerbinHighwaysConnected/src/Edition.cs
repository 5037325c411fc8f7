/*
 * Reads a config node of settings for the installed road data once, on first use, and checks the
 * home planet's radius against it. Every accessor goes through Load, which marks itself done
 * before reading, so a missing or bad file is reported once and the defaults stay: name Unknown,
 * radius 0, profiler off, drop 0.25. EditionCheck runs at the space centre, logs the comparison
 * and shows a popup when the radius is off by more than one percent.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    // Which copy of the Highways data is installed. It is read from a file next to the
    // assemblies rather than from the save, so it survives a new game.
    internal static class Edition
    {
        internal const string NodeName = "KERBIN_HIGHWAYS_EDITION";

        static bool loaded;
        static string name = "Unknown";
        static double radius;
        static bool frameProfiler;
        // Null leaves the file in charge; a value decides instead.
        internal static bool? FrameProfilerOverride;

        internal static string Name { get { Load(); return name; } }
        internal static double Radius { get { Load(); return radius; } }
        internal static bool FrameProfiler
        {
            get { return FrameProfilerOverride ?? Loaded(() => frameProfiler); }
        }
        internal static double EarthworkDrop { get { return Loaded(() => earthworkDrop); } }
        static double earthworkDrop = 0.25;

        /// <summary>
        /// Runs Load before evaluating, so every lazy property sees the file's values.
        /// </summary>
        static T Loaded<T>(System.Func<T> value) { Load(); return value(); }

        // GameData/KerbinHighways/Edition.cfg.
        internal static string FilePath
        {
            get { return Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), Path.Combine("KerbinHighways", "Edition.cfg")); }
        }

        static void Load()
        {
            if (loaded)
            {
                return;
            }
            // Set before reading so that a failing read is not repeated on every access.
            loaded = true;
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    UnityEngine.Debug.LogWarning("[KerbinHighwaysConnected] " + path + " is missing; the planet scale check is off.");
                    return;
                }
                ConfigNode root = ConfigNode.Load(path);
                ConfigNode node = root == null ? null : root.GetNode(NodeName);
                if (node == null)
                {
                    UnityEngine.Debug.LogWarning("[KerbinHighwaysConnected] " + path + " has no " + NodeName + " node.");
                    return;
                }
                name = node.GetValue("name") ?? name;
                // A missing or unparsable radius leaves 0, which switches Mismatch off.
                double.TryParse(node.GetValue("radius"), NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                // bool.TryParse accepts exactly "True"/"False", which is what KSP writes.
                bool.TryParse(node.GetValue("frameProfiler"), out frameProfiler);
                double drop;
                if (double.TryParse(node.GetValue("earthworkDrop"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out drop))
                {
                    // Clamped to 0..2, so 3.5 becomes 2 and -1 becomes 0; an unparsable value
                    // keeps 0.25.
                    earthworkDrop = Math.Max(0.0, Math.Min(2.0, drop));
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[KerbinHighwaysConnected] Could not read Edition.cfg: " + exception.Message);
            }
        }

        // A one-percent margin catches a wrong edition and passes a right one.
        internal static bool Mismatch(double homeRadius)
        {
            // Example: an edition radius of 600000 flags a home radius of 610000 (10000 > 6000)
            // but passes 605000; a zero on either side never flags.
            return Radius > 0.0 && homeRadius > 0.0 && Math.Abs(homeRadius - Radius) > Radius * 0.01;
        }

        // The edition a suggestion should name, from the radius alone.
        internal static string Needed(double homeRadius)
        {
            // Each edition matches within one percent of its own radius; any other radius gets no
            // suggestion.
            return Math.Abs(homeRadius - 600000) < 6000 ? "Stock"
                : Math.Abs(homeRadius - 1600000) < 16000 ? "JNSQ"
                : null;
        }
    }

    // Warns once, loudly, when the install does not match the planet it is being played on.
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public sealed class EditionCheck : MonoBehaviour
    {
        /// <summary>
        /// Always logs the comparison; only on a mismatch does it log a warning and show a popup.
        /// </summary>
        public void Start()
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null)
            {
                return;
            }
            double radius = home.Radius;
            UnityEngine.Debug.Log(string.Format(
                "[KerbinHighwaysConnected] Kerbin Highways {0} edition built for a {1:0} km Kerbin; {2} is {3:0} km.",
                Edition.Name, Edition.Radius / 1000.0, home.bodyName, radius / 1000.0));
            if (!Edition.Mismatch(radius))
            {
                return;
            }
            // A null suggestion turns the advice into saying that no edition fits.
            string needed = Edition.Needed(radius);
            string message = string.Format(
                "This copy of Kerbin Highways is the {0} edition, built for a {1:0} km Kerbin, but {2} here has a radius of {3:0} km. Roads will not sit on the ground correctly. {4}",
                Edition.Name, Edition.Radius / 1000.0, home.bodyName, radius / 1000.0,
                needed == null ? "No edition matches this planet scale." : "Install the " + needed + " edition instead.");
            UnityEngine.Debug.LogWarning("[KerbinHighwaysConnected] " + message);
            PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                "KerbinHighwaysEdition", "Kerbin Highways: wrong edition", message, "OK", false,
                HighLogic.UISkin, true, "");
        }
    }
}

/*
 * Starts from the shared game, mostly with a fresh career in flight, to check the highways addons
 * at startup. The checks cover the Harmony fixes and their dry run, the frame profiler switched on
 * from the edition file, texture tuning and state clearing on return to the main menu, save and
 * load of roads and packed earthworks, hand-edited saves, and keeping nearby roads active.
 * PlaceRoad places one piece in flight and returns its UUID. Until steps frames while
 * worker-thread earthworks finish. Saves are checked by reading persistent.sfs directly as a
 * ConfigNode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using KerbalKonstructs;
using KerbinHighwaysConnected;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Persistent save of the current save folder; tests read it back, and one rewrites it, to
        /// check what the HighwaysSave scenario writes and reads.
        /// </summary>
        static string SavePath => Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "persistent.sfs");

        /// <summary>A fresh career in flight with one road placed from the editor and its earthworks applied.</summary>
        static (Game game, string uuid) PlaceRoad(bool earthworks = true)
        {
            var game = Game.Shared;
            game.NewCareer("flight");
            game.Run("key alt+h", "click Place selected piece", "frames 2");
            if (earthworks) game.Run("click Apply / recalculate", "frames 2");
            // Single fails the test unless the placement left exactly one road in the save state.
            return (game, HighwaysSave.Current.Roads.Keys.Single());
        }

        /// <summary>Runs frames until done (the earthworks build on worker threads), a few hundred at most.</summary>
        static List<string> Until(Game game, Func<bool> done)
        {
            var log = new List<string>();
            // At most 300 frames with a 20 ms sleep after each, so about six seconds of sleeping;
            // the sleep gives the worker threads time between frames. Each frame's log lines are
            // kept for the caller.
            for (int i = 0; i < 300 && !done(); i++) { log.AddRange(game.Run("frames 1")); Thread.Sleep(20); }
            // Checked again after the loop so that running out of frames fails here instead of
            // returning a partial log.
            Assert.True(done());
            return log;
        }

        [Fact]
        public void J1_BothPartsLoadAndTheFixesApplyAtStartup()
        {
            var game = Game.Shared;
            // Single requires the summary to have been logged exactly once during startup.
            var summary = game.Log.Single(l => l.Contains("Highways fixes applied:"));
            Assert.DoesNotContain("skipped", summary);
            Assert.Contains("compact save (write)", summary);
            // Thirteen fixes applied and none skipped; the dry run below must report the same
            // thirteen, each ending in ok.
            Assert.Equal(13, HighwaysFixes.Applied.Count);
            Assert.Empty(HighwaysFixes.Skipped);
            var dry = HighwaysFixes.DryRun(typeof(HighwaysSave).Assembly);
            Assert.Equal(13, dry.Count);
            Assert.All(dry, line => Assert.Contains(": ok", line));
            // The cutting transpiler adds three instructions; the sample one replaces calls in place.
            foreach (var line in dry.Where(l => l.Contains("instructions")))
            {
                // Takes the second comma-separated field, such as " 40 → 43 instructions", splits
                // it on the arrow and strips the word, giving [40, 43]; for the cutting budget
                // line that passes since 40 + 3 = 43, and any other line must keep equal counts.
                var counts = line.Split(',')[1].Split('→').Select(n => int.Parse(n.Replace("instructions", "").Trim())).ToArray();
                Assert.Equal(counts[0] + (line.StartsWith("cutting budget") ? 3 : 0), counts[1]);
            }
        }

        [Fact]
        public void J1_FrameProfilerFromTheInstalledEditionFile()
        {
            var game = Game.Shared;
            game.NewCareer("flight");
            string file = Edition.FilePath, shipped = File.ReadAllText(file);
            // Mimics a restart: writes the edition text, clears Edition's private loaded flag by
            // reflection so the file is read again, removes every patch under the fixes' Harmony
            // id, empties both result lists and applies the fixes anew.
            void Restart(string edition)
            {
                // As at startup: the edition file is read once, then the fixes apply.
                File.WriteAllText(file, edition);
                typeof(Edition).GetField("loaded", AccessTools.all).SetValue(null, false);
                // Unpatching first means the reapplied set starts from unpatched methods instead
                // of adding a second layer of patches.
                new Harmony(HighwaysFixes.HarmonyId).UnpatchAll(HighwaysFixes.HarmonyId);
                HighwaysFixes.Applied.Clear(); HighwaysFixes.Skipped.Clear();
                HighwaysFixes.Apply(new Harmony(HighwaysFixes.HarmonyId));
            }
            // The finally puts back the shipped edition file and patch set even when an assertion
            // fails, so later tests run with the shipped setup.
            try
            {
                Restart(shipped.Replace("frameProfiler = False", "frameProfiler = True"));
                Assert.Contains("frame profiler (17 methods)", HighwaysFixes.Applied);
                Assert.Empty(HighwaysFixes.Skipped);
                game.Run("key alt+h", "frames 20");
                string report = FrameProfiler.Report();
                // The call count must start with a nonzero digit, so an OnGUI entry that was never
                // called does not match.
                Assert.Matches(@"RoadEditor\.OnGUI [0-9.]+ ms/frame \(worst call [0-9.]+ ms, [1-9][0-9]* calls\)", report);
                Assert.Contains("RoadVisibility.LateUpdate", report);
            }
            finally { Restart(shipped); }
            // Checked after restoring, to confirm the shipped edition leaves the profiler
            // unapplied.
            Assert.DoesNotContain(HighwaysFixes.Applied, a => a.StartsWith("frame profiler"));
        }

        [Fact]
        public void J3_MainMenuTunesSceneryTexturesAndClearsTheSave()
        {
            var (game, _) = PlaceRoad();
            // The tests' GameData adds a later KH_TEXTURE_DETAIL node than the shipped one; the last wins.
            bool Tuned(string line) => line.Contains("Camera-projected texture detail: 2 scenery textures;") && line.Contains("mip bias=1.25, anisotropy=2.");
            Assert.Contains(game.Started, Tuned);
            // Waits for the worker-thread cuttings so the switch to the main menu has something to
            // clear.
            Until(game, () => NativeCuttings.Count > 0);
            game.Run("scene mainmenu");
            // Right after the switch the earthworks and cuttings are still present; the clearing
            // is seen one frame later.
            Assert.True(Earthworks.AppliedCount > 0 && NativeCuttings.Count > 0);
            var log = game.Run("frames 1");
            Assert.Contains(log, Tuned);
            // After that frame both counts are zero and the save state is gone.
            Assert.Equal((0, 0), (Earthworks.AppliedCount, NativeCuttings.Count));
            Assert.Null(HighwaysSave.Current);
            Texture2D Texture(string url) => GameDatabase.Instance.GetTexture(url, false);
            var asphalt = Texture("KerbinHighways/Assets/Asphalt");
            Assert.True(asphalt.mipmapCount > 1);
            // Scenery textures take the tuned values (trilinear, anisotropy 2, bias 1.25), while
            // the sign back has anisotropy 8 and bias -0.5.
            Assert.Equal((FilterMode.Trilinear, 2, 1.25f), (asphalt.filterMode, asphalt.anisoLevel, asphalt.mipMapBias));
            var sign = Texture("KerbinHighways/Assets/SignBack");
            Assert.Equal((FilterMode.Trilinear, 8, -0.5f), (sign.filterMode, sign.anisoLevel, sign.mipMapBias));
            // Icons are left as shipped, in either folder.
            Assert.Equal(1, Texture("KerbinServices/Assets/ServicesIcon").mipmapCount);
            Assert.Equal(1, Texture("KerbinHighways/Assets/ToolbarIcon").mipmapCount);
        }

        [Fact]
        public void J3_TextureDetailSettingsAreClampedOrDefaulted()
        {
            var node = new ConfigNode("KH_TEXTURE_DETAIL");
            node.AddValue("mipBias", "3"); node.AddValue("anisotropy", "x"); node.AddValue("signMipBias", "0.5");
            try
            {
                TextureDetail.Settings(node);
                // mipBias 3 comes out as 2, the unparsable anisotropy as 4 and signMipBias 0.5 as
                // 0.
                Assert.Equal((2f, 4, 0f), (TextureDetail.MipBias, TextureDetail.Anisotropy, TextureDetail.SignMipBias));
            }
            finally { TextureDetail.Settings(null); }
            // A texture under KerbinHighways/Assets/ui is not claimed, while a backslash-separated
            // KerbinServices path with a .png extension is.
            Assert.False(TextureDetail.OwnsSceneTexture("KerbinHighways/Assets/ui/Button"));
            Assert.True(TextureDetail.OwnsSceneTexture("KerbinServices\\Assets\\Pump.png"));
        }

        [Fact]
        public void J5_SaveAndLoadPutTheRoadsBackAtTheSamePose()
        {
            var (game, uuid) = PlaceRoad();
            var before = API.getStaticInstanceByUUID(uuid);
            // Pose is copied before saving, because the reload replaces the instance with a new
            // object.
            var pose = (before.gameObject.transform.position, before.gameObject.transform.rotation);
            game.Run("save");
            var road = ConfigNode.Load(SavePath).GetNode("GAME").GetNodes("SCENARIO").Single(s => s.GetValue("name") == "HighwaysSave").GetNode("ROAD");
            Assert.Equal("b64:TTE=", road.GetValue("Route"));
            Assert.Equal(("True", "10"), (road.GetValue("TollEnabled"), road.GetValue("TollCost")));
            Assert.Equal(uuid, road.GetNode("PLACEMENT").GetNode("INSTANCE").GetValue("UUID"));
            Assert.NotNull(road.GetNode("PLACEMENT").GetNode("GROUP").GetValue("Group"));

            // One frame after load the restore is still pending: the old instance is already gone
            // and the new one appears a frame later.
            var log = game.Run("load", "frames 1");
            Assert.Contains("[LOG] [KerbinHighways] Save-local state loaded: 1", log);
            Assert.True(HighwaysSave.Current.IsRestoring);
            Assert.Null(API.getStaticInstanceByUUID(uuid));
            game.Run("frames 1");
            Assert.False(HighwaysSave.Current.IsRestoring);
            var after = API.getStaticInstanceByUUID(uuid);
            Assert.NotSame(before, after);
            // Position within 1 cm and rotation within 0.01 degrees of the pose taken before
            // saving.
            Assert.True((after.gameObject.transform.position - pose.position).magnitude < 0.01f);
            Assert.True(Quaternion.Angle(after.gameObject.transform.rotation, pose.rotation) < 0.01f);
            Assert.True(Catalogue.ById.ContainsKey(HighwaysSave.Current.Roads[uuid].Definition));
            // After the restore, terrain observation runs until RoadStartupSafety stops waiting
            // and logs its finish; committed earthworks surfaces then exist.
            Assert.True(RoadStartupSafety.Waiting);
            Assert.StartsWith("Preparing", RoadStartupSafety.Status);
            log = Until(game, () => !RoadStartupSafety.Waiting);
            Assert.Contains(log, l => l.Contains("Startup terrain observation finished"));
            Assert.True(Earthworks.HasCommittedSurfaces);
        }

        [Fact]
        public void J5_J6_BadSaveEditsAreReportedAndRestoreCanBeRetried()
        {
            var (game, uuid) = PlaceRoad();
            game.Run("save");
            var text = File.ReadAllText(SavePath);
            // Two edits in one save: the model name no longer matches the road, and the packed
            // earthworks get extra characters after the z1: prefix.
            File.WriteAllText(SavePath, text.Replace("ModelName = KHD3MStraight250", "ModelName = KHD3Straight250")
                .Replace("earthPack = z1:", "earthPack = z1:AAAA"));
            var log = game.Run("load", "frames 3");
            // The bad pack is reported and the road loads with no applied segments, while the
            // placement mismatch makes the restore fail with the road's UUID in the message.
            Assert.Contains(log, l => l.StartsWith("[ERR] [KerbinHighwaysConnected] Could not read a road's packed earthworks;"));
            Assert.Empty(HighwaysSave.Current.Roads[uuid].Applied);
            Assert.Contains(log, l => l.StartsWith("[ERR] [KerbinHighways] Road restore failed:") && l.Contains("Saved placement does not match its road"));
            game.Run("key alt+h");
            var window = GUIRecord.Describe();
            Assert.Contains("Road restore failed: Saved placement does not match its road, Kerbin body or private group: " + uuid, window);
            // Retry starts the restore again, and it fails again on the same edited save.
            game.Run("click Retry road restore");
            Assert.True(HighwaysSave.Current.IsRestoring);
            log = game.Run("frames 3");
            Assert.Contains(log, l => l.StartsWith("[ERR] [KerbinHighways] Road restore failed:"));
            // A failed restore saves the roads as they were loaded.
            game.Run("save");
            Assert.Contains("ModelName = KHD3Straight250", File.ReadAllText(SavePath));
        }

        [Fact]
        public void J6_EarthSegmentsAreSavedAsOnePack()
        {
            var (game, uuid) = PlaceRoad();
            // Segment text taken before saving, compared after load to show the pack comes back
            // exactly.
            var segments = HighwaysSave.Current.Roads[uuid].Applied.Select(s => s.Save().ToString()).ToList();
            Assert.NotEmpty(segments);
            game.Run("save");
            var road = ConfigNode.Load(SavePath).GetNode("GAME").GetNodes("SCENARIO").Single(s => s.GetValue("name") == "HighwaysSave").GetNode("ROAD");
            // No separate EARTH nodes are written; all segments go into one earthPack value with a
            // z1: prefix.
            Assert.Empty(road.GetNodes("EARTH"));
            Assert.StartsWith("z1:", road.GetValue("earthPack"));
            game.Run("load");
            Assert.Equal(segments, HighwaysSave.Current.Roads[uuid].Applied.Select(s => s.Save().ToString()));
        }

        [Fact]
        public void R1_RoadsNearTheVesselAreKeptDrawnAndFarOnesLetGo()
        {
            // Placed without earthworks, so only the visibility handling is involved.
            var (game, uuid) = PlaceRoad(false);
            var road = API.getStaticInstanceByUUID(uuid);
            var asphalt = road.gameObject.GetComponentsInChildren<Renderer>(true).First(r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Asphalt"));
            // Disabling a renderer and deactivating the object stand in for a road switched off;
            // within 30 frames both are restored and a reconciliation line is logged.
            asphalt.enabled = false;
            road.gameObject.SetActive(false);
            var log = game.Run("frames 30");
            Assert.Contains(log, l => l.Contains("Reconciled") && l.Contains("road activation states"));
            Assert.True(road.gameObject.activeInHierarchy && asphalt.enabled);
            Assert.True(RoadVisibility.ModelReady(road));
            // Far away KK lets the road go; one switched on again is let go too.
            game.Run("vessel 0 0 45000", "frames 2");
            Assert.False(road.gameObject.activeSelf);
            road.gameObject.SetActive(true);
            game.Run("frames 30");
            // Switching it back on by hand does not hold: thirty frames later it is inactive
            // again.
            Assert.False(road.gameObject.activeSelf);
        }
    }
}

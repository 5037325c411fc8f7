using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KerbalKonstructs.Core;
using KerbinHighwaysConnected;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>The jobs that run by themselves in flight (R2-R6) on roads placed through the road editor.</summary>
    public class FlightTests
    {
        static readonly Game game = Game.Shared;
        static CelestialBody Kerbin => FlightGlobals.currentMainBody;
        static bool Shows(string text) => GUIRecord.Windows.SelectMany(w => w.Controls).Any(c => c.Text == text);
        static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

        /// <summary>Opens the editor in a fresh career and places the first library match of each search, 20 m north of the vessel.</summary>
        static void Place(params string[] searches)
        {
            game.NewCareer("flight");
            game.Run("key alt+h");
            foreach (var search in searches) game.Run("type 1 " + search, "click Place selected piece", "frames 5");
        }

        /// <summary>Runs frames until the work on the engine's worker threads shows its result, at most the given number.</summary>
        static List<string> Until(System.Func<bool> done, int frames)
        {
            var log = new List<string>();
            for (int i = 0; i < frames && !done(); i += 10) log.AddRange(game.Run("frames 10"));
            return log;
        }

        static StaticInstance Placed(string id) => KerbalKonstructs.API.getStaticInstanceByUUID(HighwaysSave.Current.Roads.Values.Last(r => r.Definition == id).Uuid);

        /// <summary>The z range of a mesh's vertices in the frame of the static it belongs to.</summary>
        static (float min, float max) Span(StaticInstance instance, MeshFilter filter)
        {
            var z = filter.sharedMesh.vertices.Select(v => instance.gameObject.transform.InverseTransformPoint(filter.transform.TransformPoint(v)).z).ToArray();
            return (z.Min(), z.Max());
        }

        [Fact]
        public void R2_AppliedEarthworksBuildGroundFillsAndLowerTheTerrainUnderTheRoad()
        {
            Place("D3MStraight");
            long distances = RoadDistanceCache.Measured + RoadDistanceCache.Shortcuts;
            var log = game.Run("click Apply / recalculate");
            log.AddRange(Until(() => !Earthworks.IsBuilding, 3000));
            Assert.False(Earthworks.IsBuilding);
            Assert.Equal("", Earthworks.Error);
            // The runner's own spot-check: fill colliders hit and the terrain lowered under every probe that needed a cut.
            var check = Regex.Match(Earthworks.Status, @"^Earthworks updated.*fill collider checks (\d+) / (\d+); road cutting clearance (\d+) / (\d+) \((\d+) expected");
            Assert.True(check.Success, Earthworks.Status);
            Assert.Equal(check.Groups[2].Value, check.Groups[1].Value);
            Assert.True(int.Parse(check.Groups[5].Value) > 0);
            Assert.Equal(check.Groups[5].Value, check.Groups[3].Value);
            Assert.Equal(check.Groups[4].Value, check.Groups[3].Value);
            Assert.True(NativeCuttings.ChangedVertices > 0);

            // Fills in the sampled ground colour, with the lighter colliders of 001's EmbankmentCollider.
            var fills = All<EmbankmentMesh>();
            Assert.NotEmpty(fills);
            Assert.All(fills, f => Assert.Equal("KH ground fill", f.Material.name));
            Assert.All(fills, f => Assert.NotEqual(f.Mesh, f.GetComponent<MeshCollider>().sharedMesh));
            Assert.Contains(log, l => l.Contains("Embankment colliders trimmed"));
            string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData");
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "FillCache"), "*.khf"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "TerrainCache"), "*.khc"));

            // Height queries under the road meet the field below the natural ground.
            var road = Placed("D3MStraight__250m");
            var direction = Kerbin.GetRelSurfacePosition(road.gameObject.transform.TransformPoint(new Vector3(0, 0, 200))).normalized;
            double natural = NativeCuttings.Natural(Kerbin, direction), lowered = Kerbin.pqsController.GetSurfaceHeight(direction);
            Assert.True(natural - lowered > .5, natural + " / " + lowered);
            Assert.Equal(NativeCuttings.CurrentField(Kerbin).Height(direction * Kerbin.Radius, natural, 0), lowered, 3);

            // 001: each segment sits the clearance plus EarthworkDrop below the road; road distances go through RoadDistanceCache.
            var first = HighwaysSave.Current.Roads[road.UUID].Applied[0];
            Assert.Equal(Kerbin.GetRelSurfacePosition(road.gameObject.transform.position).magnitude - Earthworks.PavementClearance - Edition.EarthworkDrop, first.HeightA, 2);
            Assert.True(RoadDistanceCache.Measured + RoadDistanceCache.Shortcuts > distances);

            // CuttingRecovery re-attaches the loaded quads after a terrain transition, only while the vessel is at the surface.
            var decal = All<RoadCuttingDecal>().Single();
            Object.Destroy(decal.Meshes);
            Assert.DoesNotContain(game.Run("vessel 0 1000 0", "frames 60"), l => l.Contains("Reconnected"));
            Assert.True(decal.Meshes == null);
            Assert.Contains(game.Run("vessel 0 -1000 0", "frames 60"), l => l.Contains("loaded terrain patches to the cutting worker queue"));
            Assert.True(decal.Meshes != null);
        }

        [Fact]
        public void R3_FarRoadsShowAGreyRibbonInScaledSpace()
        {
            Place("D3MStraight");
            game.Run("click Close", "vessel 0 0 -3000");
            Until(() => All<MeshRenderer>().Any(r => r.name == "Grey pavement"), 600);
            var ribbon = All<MeshRenderer>().Single(r => r.name == "Grey pavement");
            Assert.True(ribbon.enabled);
            Assert.Equal("KH distant road ribbon", ribbon.GetComponent<MeshFilter>().sharedMesh.name);
            var root = ribbon.transform.parent.parent;
            Assert.Equal("KH_DistantRoads_VisualOnly", root.name);
            Assert.Equal(Kerbin.scaledBody.layer, root.gameObject.layer);
            Assert.True((root.position - (Vector3)ScaledSpace.LocalToScaledSpace(Kerbin.position)).magnitude < 1e-3f);
            // Back beside the road, its own model is drawn and the ribbon goes.
            game.Run("vessel 0 0 3000", "frames 60");
            Assert.DoesNotContain(All<MeshRenderer>(), r => r.name == "Grey pavement" && r.enabled);
        }

        [Fact]
        public void R4_FarSceneryIsMergedPerMaterialAndRestoredNear()
        {
            Place("D3Curve", "D3MStraight");
            game.Run("click Close", "vessel 0 0 -1500", "frames 60");
            var curve = Placed("D3Curve__R1000_10_right").gameObject.GetComponentInChildren<SceneryDetail>();
            var barriers = curve.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "Barrier").ToArray();
            Assert.Equal(7, barriers.Length);
            Assert.All(barriers, b => Assert.False(b.enabled));
            var merged = curve.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "KH_DistantDetail");
            Assert.Equal("KH distant scenery batch", merged.sharedMesh.name);
            Assert.Equal(7 * 24, merged.sharedMesh.vertexCount);
            // A piece with a single barrier has nothing to merge and keeps it.
            var straight = Placed("D3MStraight__250m").gameObject;
            Assert.True(straight.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Barrier").enabled);
            Assert.DoesNotContain(straight.GetComponentsInChildren<Transform>(), t => t.name == "KH_DistantDetail");

            game.Run("vessel 0 0 1500", "frames 30");
            Assert.All(barriers, b => Assert.True(b.enabled));
            Assert.False(merged.gameObject.activeSelf);
        }

        [Fact]
        public void R5_SnappedRoadsShareOneContinuousDrivingSurface()
        {
            Place("D3MStraight", "D3MStraight");
            // Two pieces laid over each other: their ends are too close to join or ramp.
            Assert.True(Shows("Collision: 0 smooth road joins; 4 nearby ends need alignment"));
            long samples = SampleCache.Hits;
            game.Run("click Snap this end to another piece…", "frames 2", "click D3M Straight · 250 m", "frames 10");
            Assert.True(Shows("Collision: 1 smooth road joins"));
            Assert.True(SampleCache.Hits > samples);
            var join = All<MeshCollider>().Single(c => c.name == "KH_Collision_ContinuousJoin");
            Vector3 up = (join.transform.position - Kerbin.transform.position).normalized;
            var hits = Physics.RaycastAll(new Ray(join.transform.position + up * 5, -up), 10, -1, QueryTriggerInteraction.Ignore);
            Assert.Contains(hits, h => h.collider == join);
            Assert.Equal(2, All<MeshCollider>().Count(c => c.name == "KH_Collision_DrivingSurface"));
        }

        [Fact]
        public void R6_ShapedPiecesGetTheirBentMeshesAndEffectiveDefinitions()
        {
            Place("RailwayRailKinkFixer", "D3MStraight", "D3Grade", "D3KinkFixer");
            var kink = Placed("D3KinkFixer__250m");
            // Snapped onto the 3% grade's end, the kink fixer eases that grade out: its far end
            // sits half of 3% of 250 m below the line the undeformed piece would follow.
            game.Run("click Second target", "click Snap this end to another piece…", "pick " + Placed("D3Grade__3pct_up_transition").UUID, "frames 2");
            var carriageway = kink.gameObject.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Carriageway");
            Assert.Equal("Carriageway_KinkFixer", carriageway.sharedMesh.name);
            var span = Span(kink, carriageway);
            Assert.InRange(span.min, -.01f, .01f);
            Assert.InRange(span.max, 249.9f, 250.01f);
            var far = carriageway.sharedMesh.vertices.Select(v => kink.gameObject.transform.InverseTransformPoint(carriageway.transform.TransformPoint(v))).Where(v => v.z > span.max - 0.1f);
            Assert.All(far, v => Assert.InRange(v.y, -3.85f, -3.75f));
            var effective = Catalogue.Find(kink);
            Assert.Equal(125, effective.EarthGuides.Count);
            Assert.Equal(250, (double)effective.Connectors[1].Position.z, 2);
            kink.gameObject.GetComponent<KinkFixerMesh>().Release();
            Assert.Equal("Carriageway", carriageway.sharedMesh.name);

            var rail = Placed("RailwayRailKinkFixer__50m");
            var rails = rail.gameObject.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "RailLeft").ToArray();
            Assert.Equal(5, rails.Length);
            Assert.All(rails, f => Assert.EndsWith("_RailKink", f.sharedMesh.name));
            Assert.Equal(50, (double)rails.Max(f => Span(rail, f).max), 1);

            // A generated connector between two roads 50 m apart is bent along its joint curve.
            game.Run("click Library", "vessel 300 0 0", "frames 5", "type 1 D3MStraight", "click Place selected piece", "frames 5",
                "click Choose another road to connect…", "click D3M Straight · 250 m", "frames 2", "click Preview to End", "frames 2", "click Place connecting road", "frames 5");
            var connector = KerbalKonstructs.API.getStaticInstanceByUUID(HighwaysSave.Current.Roads.Values.Single(JointConnector.Is).Uuid);
            Assert.Equal("Connector", Catalogue.Find(connector).Shape);
            Assert.Equal(50, Catalogue.Find(connector).Length, 0);
            Assert.Null(connector.gameObject.GetComponent<KinkFixerMesh>());
            var bent = connector.gameObject.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "Carriageway").ToArray();
            Assert.NotEmpty(bent);
            Assert.All(bent, f => Assert.Equal("KH generated connector", f.sharedMesh.name));
        }
    }
}

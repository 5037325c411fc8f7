// Connected roads at the space centre (C1-C4) and the edition check (J4), driven through the
// example's commands and the space-centre window's toolbar button.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using KerbinHighwaysConnected;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    public class ConnectedTests
    {
        readonly Game game = Game.Shared;
        const string Pad = "LaunchPad (stock)", Runway = "Runway (stock)", Desert = "Desert_Airfield (stock)";

        static string Window => GUIRecord.Describe();
        static GUIRecord.Control Control(string text) =>
            GUIRecord.Windows.Single(w => w.Title == "Kerbin Highways Connected").Controls.FirstOrDefault(c => c.Text == text);
        static object Field(string name) =>
            typeof(ConnectedWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UnityEngine.Object.FindObjectsOfType(typeof(ConnectedWindow))[0]);

        void Open(params string[] picks)
        {
            game.NewCareer("spacecentre");
            game.Run("toolbar 1");
            if (picks.Length > 2) game.Run("click Multiple sites in selection order");
            game.Run(picks.Select(p => "click " + p).ToArray());
        }

        // Runs the survey until the window no longer offers Cancel (a few hundred frames at most).
        System.Collections.Generic.List<string> Survey()
        {
            var log = game.Run("click Survey route", "frames 1");
            for (int i = 0; i < 60 && Control("Cancel survey") != null; i++) log.AddRange(game.Run("frames 10"));
            Assert.Null(Control("Cancel survey"));
            return log;
        }

        // A KK launch site at metres east and north of the launch pad.
        static KKLaunchSite Site(string name, double east, double north)
        {
            var pad = PSystemSetup.Instance.StockLaunchSites[0].spawnPoints[0];
            double metres = 600000 * Math.PI / 180, lat = pad.latitude + north / metres;
            return new KKLaunchSite { LaunchSiteName = name, body = FlightGlobals.Bodies[0], LaunchSiteWidth = 60, refLat = (float)lat,
                refLon = (float)(pad.longitude + east / (metres * Math.Cos(lat * Math.PI / 180))) };
        }

        [Fact]
        public void SitesAreListedOnTheTerrainAndPickedInOrder()
        {
            var stock = LaunchSiteManager.allLaunchSites;
            LaunchSiteManager.allLaunchSites = new[] { Site("Inland", 300, 900) };
            try
            {
                Open(Pad, Runway);
                foreach (var name in new[] { "Desert_Airfield (stock)", "Island_Airfield (stock)", Pad, Runway, "Spaceplane Hangar (stock)", "Vehicle Assembly Building (stock)", "Inland (KK)" })
                    Assert.NotNull(Control(name));
                // An inland KK site is read at its own place on the terrain, not as a shore site.
                var inland = ((IEnumerable)Field("sites")).Cast<object>().Single(s => (string)s.GetType().GetField("Name", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(s) == "Inland (KK)");
                Assert.False((bool)inland.GetType().GetField("Shore", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(inland));
                Assert.Contains("Route starts at " + Pad, Window);
                Assert.Equal("", Control("Survey route").State);
                game.Run("click " + Desert);
                Assert.Contains("Enable multiple sites to add another stop.", Window);
                game.Run("click Multiple sites in selection order", "click " + Desert, "frames 1");
                Assert.Equal("on", Control("3. " + Desert).State);
                game.Run("click Multiple sites in selection order");
                Assert.Equal("off", Control(Desert).State);
                game.Run("click Refresh");
                Assert.Equal("off", Control(Pad).State);
                Assert.Equal("disabled", Control("Survey route").State);
            }
            finally { LaunchSiteManager.allLaunchSites = stock; }
        }

        [Fact]
        public void SurveyOfThreeSitesPreviewsTheRoadAndCancelStopsIt()
        {
            var stock = LaunchSiteManager.allLaunchSites;
            LaunchSiteManager.allLaunchSites = new[] { Site("Offshore", 7400, -2000) };
            try
            {
                // The first leg crosses the coast: LegRepair reroutes it before the roundabout at the runway.
                Open("Offshore (KK)", Runway, Desert);
                var log = Survey();
                Assert.Contains(log, l => l.StartsWith("[LOG] [KerbinHighwaysConnected] Rerouted "));
                Assert.Contains(log, l => l.Contains("Survey took") && l.Contains("at 40 ms per frame"));
                Assert.Matches(@"\d+\.\d km across 3 sites, \d+ S2 pieces\. .* 1 roundabouts\. [1-9]\d* bridge sections", Window);
                Assert.Equal("", Control("Build S2 network").State);
                // The road still meets the roundabout on its entry heading.
                var preview = (System.Collections.Generic.List<Highways.Segment>)Field("preview");
                int at = preview.FindIndex(p => p.Junction != null);
                Assert.True(Vector3d.Dot(preview[at - 1].EndForward.normalized, preview[at].Forward.normalized) > 0.99999);
                // Fast survey off gives 8 ms a frame; Cancel stops the survey before its next step.
                log = game.Run("click Fast survey (choppy frame rate while surveying)", "click Survey route", "frames 2");
                Assert.Equal("disabled", Control("Build S2 network").State);
                log.AddRange(game.Run("click Cancel survey", "frames 2"));
                Assert.Contains("Survey cancelled.", Window);
                Assert.Contains(log, l => l.Contains("at 8 ms per frame"));
                Assert.Equal("disabled", Control("Build S2 network").State);
            }
            finally { LaunchSiteManager.allLaunchSites = stock; FrameBudget.Milliseconds = FrameBudget.Fast; }
        }

        [Fact]
        public void SurveyFailuresComeOutAsStatus()
        {
            var stock = LaunchSiteManager.allLaunchSites;
            LaunchSiteManager.allLaunchSites = new[] { Site("Twin A", 300, 900), Site("Twin B", 300, 900) };
            try
            {
                Open("Twin A (KK)", "Twin B (KK)");
                Survey();
                Assert.Contains("Twin A (KK) to Twin B (KK) share an access point (0.0 m apart). Select just one.", Window);
            }
            finally { LaunchSiteManager.allLaunchSites = stock; }
            // A leg that LegRepair cannot mend ends the survey with its reason instead of hanging.
            Open(Pad, "Vehicle Assembly Building (stock)", Runway);
            var log = Survey();
            Assert.Contains(log, l => l.StartsWith("[ERR] [KerbinHighwaysConnected] KerbinHighwaysConnected.FitFailure"));
            Assert.Contains("The road would loop back on itself near", Window);
            Assert.Equal("", Control("Survey route").State);
            // A road passing over itself 40 m higher still counts as crossing itself.
            const double R = 600000;
            var overpass = new List<Vector3d> { new Vector3d(-200, R, 0), new Vector3d(200, R, 0), new Vector3d(200, R + 40, 400), new Vector3d(0, R + 40, 400), new Vector3d(0, R + 40, -200) };
            Assert.NotNull(SelfCrossing.Find(overpass, 14));
        }

        [Fact]
        public void BuildPlacesLinksAndKeepsTheSurveyedRoad()
        {
            Open(Pad, Runway, Desert);
            Survey();
            var log = game.Run("click Build S2 network", "frames 5");
            var built = log.Single(l => l.Contains("[KerbinHighwaysConnected] Built "));
            int count = int.Parse(built.Split(' ')[3]);
            Assert.Contains($"Built {count} connected S2 pieces in this save.", Window);
            var roads = HighwaysSave.Current.Roads.Values.ToList();
            Assert.Equal(count, roads.Count);
            // The roundabout feeds the spur to the site through its branch port; the others join end to start.
            var roundabout = roads.Single(r => r.Definition == "S2Roundabout__Standard");
            Assert.Contains(roundabout.Connections.Keys, k => k == "East" || k == "West");
            Assert.Equal(2 * (count - 1), roads.Sum(r => r.Connections.Count));
            // Collision joins every end to its neighbour in one smooth surface, the roundabout's too.
            Assert.DoesNotContain(log, l => l.StartsWith("[ERR]"));
            Assert.Equal($"{count - 1} smooth road joins", RoadCollision.Status);
            // The window follows the terrain rebuild that the build started: its polled status replaces the first note.
            var controls = GUIRecord.Windows.Single(w => w.Title == "Kerbin Highways Connected").Controls;
            var terrain = controls[controls.FindIndex(c => c.Text.StartsWith("Built ")) + 1].Text;
            Assert.NotEqual("Generating cuttings and embankments.", terrain);
            Assert.True(Earthworks.IsBuilding && terrain.Contains("…"), terrain);
            log = game.Run("save", "load", "frames 5");
            Assert.Contains($"[LOG] [KerbinHighways] Save-local state loaded: {count}", log);
            Assert.Equal(count, HighwaysSave.Current.Roads.Count);
        }

        [Fact]
        public void FailedBuildRollsBackEveryPlacedPiece()
        {
            Open(Pad, Desert);
            Survey();
            var preview = (System.Collections.Generic.List<Highways.Segment>)Field("preview");
            Assert.True(preview.Count > 1);
            // A tall static appears on the second piece after the survey: the first piece is placed, the second is refused.
            var middle = (preview[1].Start + preview[1].End).normalized;
            var tower = KKAdapter.Place(Catalogue.ById["ServicesElevatorStation__Bottom"], Math.Asin(middle.y) * 180 / Math.PI, Math.Atan2(middle.z, middle.x) * 180 / Math.PI, 0, 0);
            int statics = StaticDatabase.allStaticInstances.Length;
            var log = game.Run("click Build S2 network", "frames 2");
            Assert.Contains(log, l => l.StartsWith("[ERR] [KerbinHighwaysConnected]") && l.Contains("Road or earthworks would overlap"));
            Assert.Contains("Road or earthworks would overlap", Window);
            Assert.Equal(statics, StaticDatabase.allStaticInstances.Length);
            Assert.DoesNotContain(HighwaysSave.Current.Roads.Values, r => r.Definition.StartsWith("S2"));
            KerbalKonstructs.API.RemoveStatic(tower.UUID);
        }

        [Fact]
        public void EditionCheckComparesKerbinsRadius()
        {
            // The first space-centre visit (the example's career start) logs the comparison.
            Assert.Contains("[LOG] [KerbinHighwaysConnected] Kerbin Highways Stock edition built for a 600 km Kerbin; Kerbin is 600 km.", game.Log);
            string file = Edition.FilePath, kept = File.ReadAllText(file);
            // Edition reads its file once a game; each check below starts as a fresh game would.
            void Reset()
            {
                foreach (var (name, value) in new (string, object)[] { ("loaded", false), ("name", "Unknown"), ("radius", 0.0) })
                    typeof(Edition).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            }
            void Check() { Reset(); new GameObject("EditionCheck").AddComponent<EditionCheck>(); }
            try
            {
                game.NewCareer("spacecentre");
                File.WriteAllText(file, "KERBIN_HIGHWAYS_EDITION\n{\n\tname = JNSQ\n\tradius = 1600000\n}\n");
                Check();
                var log = game.Run("frames 1");
                Assert.Contains(log, l => l.StartsWith("[WRN]") && l.Contains("is the JNSQ edition, built for a 1600 km Kerbin, but Kerbin here has a radius of 600 km.") && l.EndsWith("Install the Stock edition instead."));
                Assert.Contains(log, l => l.StartsWith("[LOG] [Popup] Kerbin Highways: wrong edition: "));
                File.Delete(file);
                Check();
                log = game.Run("frames 1");
                Assert.Equal(new[] { $"[WRN] [KerbinHighwaysConnected] {file} is missing; the planet scale check is off.",
                    "[LOG] [KerbinHighwaysConnected] Kerbin Highways Unknown edition built for a 0 km Kerbin; Kerbin is 600 km." },
                    log.Where(l => l.Contains("KerbinHighwaysConnected") || l.Contains("[Popup]")));
            }
            finally { File.WriteAllText(file, kept); Reset(); }
        }
    }
}

/*
 * These tests cover the editor's tools: snapping ends together, connecting roads, signs, lighting,
 * concrete piers and terrain. Each test calls Place, which starts a fresh flight, waits 20 frames,
 * opens the editor and places the given searches one after another, so the last piece placed is
 * selected. Helpers read private fields by reflection, find placed instances from the save's
 * record keys, read the footer status of the editor window, and turn a catalogue connector into a
 * world point. Until advances one frame at a time for work that finishes over several frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>The road editor's snapping, connector, sign, lighting, pier and terrain tools (E9-E12, E14-E16).</summary>
    public class EditorToolsTests
    {
        /// <summary>
        /// An instance field, unlike the static one in the other test class. Both come from
        /// Game.Shared.
        /// </summary>
        readonly Game game = Game.Shared;

        /// <summary>
        /// Takes the first editor found. The index throws when no editor exists.
        /// </summary>
        static RoadEditor Editor => (RoadEditor)UnityEngine.Object.FindObjectsOfType(typeof(RoadEditor))[0];
        /// <summary>
        /// Uses the owner's runtime type and allows static fields too. For a static field, GetValue
        /// ignores the owner.
        /// </summary>
        static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(owner);
        static StaticInstance Selected => Get<StaticInstance>(Editor, "selected");
        static RoadState Draft => Get<RoadState>(Editor, "signDraft");
        static string Shown => GUIRecord.Describe();
        /// <summary>
        /// The footer is the last control of the last window whose title starts with "Kerbin
        /// Highways". Last throws if no such window was drawn.
        /// </summary>
        static string Footer => GUIRecord.Windows.Last(w => w.Title.StartsWith("Kerbin Highways")).Controls.Last().Text;
        /// <summary>
        /// Takes the last control with this text, so a duplicate drawn later wins.
        /// </summary>
        static GUIRecord.Control Control(string text) => GUIRecord.Windows.SelectMany(w => w.Controls).Last(c => c.Text == text);
        /// <summary>
        /// Only records whose instance is still loaded are kept. A UUID that the API cannot find is
        /// dropped.
        /// </summary>
        static List<StaticInstance> Placed => HighwaysSave.Current.Roads.Keys.Select(KerbalKonstructs.API.getStaticInstanceByUUID).Where(i => i != null).ToList();
        /// <summary>
        /// Maps the catalogue connector's local position through the piece's transform into world
        /// space.
        /// </summary>
        static Vector3 End(StaticInstance instance, string name) =>
            instance.gameObject.transform.TransformPoint(Catalogue.Find(instance).Connectors.First(c => c.Name == name).Position);

        /// <summary>Opens the editor in a fresh flight and places the catalogue pieces found by these searches, in order.</summary>
        void Place(params string[] searches)
        {
            game.NewCareer("flight");
            game.Run("frames 20", "key alt+h");
            // Three frames after each placement let it settle before the next search.
            foreach (var search in searches) game.Run("click Library", "type 1 " + search, "click Place selected piece", "frames 3");
        }

        /// <summary>
        /// Polls up to the frame limit, 400 by default. The failure message carries the footer to
        /// show where the work stopped.
        /// </summary>
        void Until(Func<bool> done, int frames = 400)
        {
            // Stops early as soon as the condition holds, so fast work costs few frames.
            for (int i = 0; i < frames && !done(); i++) game.Run("frames 1");
            Assert.True(done(), "timed out; footer: " + Footer);
        }

        [Fact]
        public void SnapMovesTheChosenEndOntoTheTargetConnectorAndLinksBoth()
        {
            // Two identical straights are placed, and the second one placed is the one selected.
            Place("D3Straight__250m", "D3Straight__250m");
            StaticInstance target = Placed[0], moved = Placed[1];
            Assert.Same(moved, Selected);
            game.Run("click Second target", "click Snap this end to another piece…", "pick " + target.UUID, "frames 2");
            Assert.Contains("Snapped Start to End in a shared precision frame.", Footer);
            // The allowed gap depends on both pieces' catalogue entries.
            Assert.True((End(moved, "Start") - End(target, "End")).magnitude < PrecisionSnap.Tolerance(Catalogue.Find(moved), Catalogue.Find(target)));
            // Each side of a snap stores the other's UUID and connector name, so the link is kept
            // in both directions.
            Assert.Equal(target.UUID + ":End", HighwaysSave.State(moved).Connections["Start"]);
            Assert.Equal(moved.UUID + ":Start", HighwaysSave.State(target).Connections["End"]);
            // The moved piece continues the target rather than folding back over it.
            Assert.InRange((End(moved, "End") - End(target, "Start")).magnitude, 499.5f, 500.5f);
        }

        [Fact]
        public void SnapRefusesEndsOfAnotherWidthAndLeavesThePieceWhereItWas()
        {
            // Places a transition, a D3 straight and a D3M straight. The D3M straight ends up
            // selected.
            Place("ShoulderEnd", "D3Straight__250m", "D3MStraight");
            StaticInstance transition = Placed[0], d3 = Placed[1];
            // The D3M straight has no D3M-wide end on a D3 straight to choose from.
            game.Run("click Snap this end to another piece…", "pick " + d3.UUID, "frames 1");
            // A D3M end has no same-width end on a D3 straight, so the snap is refused before
            // anything moves.
            Assert.Equal("No matching target connection. Use a transition piece.", Footer);
            // The D3 straight asks for the transition's first (D3M) end by name.
            game.Run("click Cancel snapping", "pick " + d3.UUID, "frames 1");
            Assert.Same(d3, Selected);
            // Notes the position, to prove the refused snap left the piece where it was.
            Vector3 before = d3.gameObject.transform.position;
            game.Run("click First target", "click Snap this end to another piece…", "pick " + transition.UUID, "frames 1");
            Assert.Equal("Connection widths do not match. Use a road transition piece.", Footer);
            // Exact equality, with neither record given a link.
            Assert.Equal(before, d3.gameObject.transform.position);
            Assert.Empty(HighwaysSave.State(d3).Connections);
            Assert.Empty(HighwaysSave.State(transition).Connections);
        }

        [Fact]
        public void ConnectorIsPlacedOnTheKinkFixerTemplateBentBetweenBothEndsAndLinked()
        {
            Place("D3Straight__250m", "D3Straight__250m");
            StaticInstance far = Placed[0], near = Placed[1];
            // Moving the selected straight 270 m forward opens a gap to the other one. The preview
            // reports it as 20.0 m, which is 270 m less one 250 m piece.
            game.Run("type 2 270", "click Forward", "click Choose another road to connect…", "pick " + far.UUID, "frames 1", "click Preview to End", "frames 1");
            Assert.Contains("Preview: 20.0 m", Shown);
            game.Run("click Place connecting road", "frames 2");
            // Placing the connector adds a third piece and selects it.
            Assert.Equal(3, Placed.Count);
            StaticInstance connector = Selected;
            Assert.Equal("KHD3KinkFixer250", KKAdapter.ModelName(connector));
            Assert.Equal("Connector", Catalogue.Find(connector).Shape);
            // Both connector ends land within 2 mm of the ends they join.
            Assert.True((End(connector, "Start") - End(near, "Start")).magnitude < .002);
            Assert.True((End(connector, "End") - End(far, "End")).magnitude < .002);
            var state = HighwaysSave.State(connector);
            Assert.Equal(near.UUID + ":Start", state.Connections["Start"]);
            Assert.Equal(far.UUID + ":End", state.Connections["End"]);
            // The joined ends point back at the connector, so all four links agree.
            Assert.Equal(connector.UUID + ":End", HighwaysSave.State(far).Connections["End"]);
            Assert.Equal(connector.UUID + ":Start", HighwaysSave.State(near).Connections["Start"]);
            // The template's carriageway now runs along the 20 m curve from the connector's origin.
            Assert.NotNull(connector.gameObject.GetComponent<JointMesh>());
            Assert.Null(connector.gameObject.GetComponent<KinkFixerMesh>());
            var carriageway = connector.gameObject.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Carriageway");
            // Maps each carriageway vertex into the connector's local space. Its z range must then
            // run from 0 to the 20 m gap.
            var z = carriageway.sharedMesh.vertices.Select(v => connector.gameObject.transform.InverseTransformPoint(carriageway.transform.TransformPoint(v)).z).ToArray();
            Assert.InRange(z.Min(), -.01f, .01f);
            Assert.InRange(z.Max(), 19.99f, 20.01f);
        }

        [Fact]
        public void ConnectorRefusesEndsThatDoNotMatchOrFaceAwayAndPlacesNothing()
        {
            // An S2 straight and two D3 straights. The last D3 straight is selected and is moved
            // to open a gap.
            Place("S2Straight__250m", "D3Straight__250m", "D3Straight__250m");
            StaticInstance s2 = Placed[0], d3 = Placed[1];
            // An S2 piece offers no ends of the D3 width, so the picker reports no matching
            // endpoints.
            game.Run("type 2 270", "click Forward", "click Choose another road to connect…", "pick " + s2.UUID, "frames 1");
            Assert.Contains("No matching endpoints on that piece.", Shown);
            // The other D3 straight does match in width, but its Start faces away from the gap, so
            // it is refused.
            game.Run("click Cancel connector", "click Choose another road to connect…", "pick " + d3.UUID, "frames 1", "click Preview to Start", "frames 1");
            Assert.Equal("These ends face away from the gap. Choose another endpoint or add a curve first.", Footer);
            // The Place button is not even drawn, and no links or pieces were added.
            Assert.DoesNotContain("Place connecting road", Shown);
            Assert.Equal(3, Placed.Count);
            Assert.All(HighwaysSave.Current.Roads.Values, r => Assert.Empty(r.Connections));
        }

        [Fact]
        public void SignTextIsCheckedPreviewedAndAppliedToThePlacedSign()
        {
            Place("SignPost");
            var sign = Selected;
            var face = sign.gameObject.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "SignFace");
            // After one frame the sign face carries a texture that was painted from its record.
            game.Run("frames 1");
            var painted = face.sharedMaterial.mainTexture;
            Assert.NotNull(painted);
            // Field 4 holds the destination text. Too long a text overflows its area, and Apply is
            // disabled.
            game.Run("type 4 Kerbin City Centre Spaceport Research Park Mun Minmus", "frames 1");
            Assert.Contains("Text exceeds its fixed-size area. Shorten this text or enlarge its area.", Shown);
            Assert.Equal("disabled", Control("Apply sign text / image").State);
            // The colour below is checked for after choosing the Green background.
            game.Run("type 4 Mun", "click Green", "frames 1");
            var green = new Color32(0, 83, 59, 255);
            // The preview is painted from the draft; the placed sign waits for Apply.
            Assert.Contains(green, Get<Texture2D>(Editor, "preview").GetPixels32());
            Assert.Same(painted, face.sharedMaterial.mainTexture);
            game.Run("click Apply sign text / image", "frames 1");
            var state = HighwaysSave.State(sign);
            Assert.Equal("Mun", state.Destinations);
            Assert.Equal("Green", state.Background);
            Assert.StartsWith("Sign updated.", Footer);
            var repainted = (Texture2D)face.sharedMaterial.mainTexture;
            // Apply gives the face a new texture object rather than painting over the old one.
            Assert.NotSame(painted, repainted);
            Assert.Contains(green, repainted.GetPixels32());
            // A full-height board draws the symbol that its layout stands for.
            SignExpansion.Elements(new RoadState { SignKind = "Facility", Layout = "Combined services" }, new List<string>(), out var drawn);
            Assert.Contains(drawn, e => e.Kind == "Symbol" && e.Text == "Information");
        }

        [Fact]
        public void FreeformElementsFlagsUndoAndResetWorkOnTheDraftOnly()
        {
            Place("SignPost");
            var state = HighwaysSave.State(Selected);
            // Switches the draft to Freeform, adds a text element and copies it. The copy is
            // offset in X from 60 to 72.
            game.Run("click Freeform", "click + Text", "click Copy element", "frames 1");
            Assert.Equal("Freeform", Draft.Layout);
            Assert.Equal(2, Draft.SignElements.Count);
            Assert.Equal(new[] { 60, 72 }, Draft.SignElements.Select(e => e.X));
            // Field 6 edits the X of the selected element, which is the copy at index 1.
            game.Run("type 6 300", "frames 1");
            Assert.Equal(300, Draft.SignElements[1].X);
            game.Run("click Remove element", "frames 1");
            Assert.Single(Draft.SignElements);
            // Undo restores the element that Remove took out.
            game.Run("click Undo edit", "frames 1");
            Assert.Equal(2, Draft.SignElements.Count);
            game.Run("click Use a flag image instead of editable text", "click Choose an installed flag…", "frames 1");
            // Flag mode with no flag chosen reports the missing image instead of drawing one.
            Assert.Contains("Flag image is missing. Choose an installed flag texture.", Shown);
            game.Run("click Kerbin", "frames 1");
            Assert.Equal("KerbinHighways/Flags/Kerbin", Draft.Flag);
            // An empty overflow string means no overflow warning for the flag draft.
            Assert.Equal("", Get<string>(Editor, "overflow"));
            // The shipped flag's blue fills the middle of the preview, where the flag is drawn.
            var preview = Get<Texture2D>(Editor, "preview");
            // For a W×H preview, the index (H/2)·W + W/2 picks the middle pixel of the row-major
            // pixel array.
            Assert.Equal(new Color32(40, 90, 200, 255), preview.GetPixels32()[preview.height / 2 * preview.width + preview.width / 2]);
            // Nothing reached the record before Apply; Reset brings the applied sign back.
            Assert.False(state.FlagMode);
            Assert.Empty(state.SignElements);
            game.Run("click Reset to applied sign", "frames 1");
            // Reset copies the applied record back over the draft, so flag mode and layout match
            // it again.
            Assert.False(Draft.FlagMode);
            Assert.Equal(state.Layout, Draft.Layout);
        }

        [Fact]
        public void LightingChoiceSwitchesLampAndSignFaces()
        {
            // A lamp and then a sign are placed, and the sign ends up selected.
            Place("FurnitureLamp", "SignPost");
            var lamp = Placed[0].gameObject.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "LampLens");
            var face = Placed[1].gameObject.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "SignFace");
            // On a sign, the lighting choice takes effect only when Apply is clicked.
            game.Run("click Off", "frames 1", "click Apply sign text / image", "frames 1");
            Assert.Equal(Color.black, face.sharedMaterial.GetColor("_EmissiveColor"));
            game.Run("click On", "frames 1", "click Apply sign text / image", "frames 1");
            Assert.Equal(new Color(.35f, .35f, .35f, 1f), face.sharedMaterial.GetColor("_EmissiveColor"));
            // On the lamp, choosing On takes effect at once and is stored in the lamp's record.
            game.Run("pick " + Placed[0].UUID, "frames 1", "click On", "frames 1");
            Assert.Equal("On", HighwaysSave.State(Placed[0]).Lighting);
            Assert.Equal(new Color(1f, .86f, .58f, 1f), lamp.sharedMaterial.GetColor("_EmissiveColor"));
            game.Run("click Off", "frames 1");
            Assert.Equal(Color.black, lamp.sharedMaterial.GetColor("_EmissiveColor"));
        }

        [Fact]
        public void PiersStandAtThePierAnchorsDownToTheTerrain()
        {
            Place("D3Interchange");
            var deck = Selected;
            // The interchange is marked as elevated in the catalogue, so it gets piers.
            Assert.True(Catalogue.Find(deck).Elevated);
            // Placed 0.2 m up, the anchors under the deck are below ground: no piers yet.
            Assert.Empty(deck.gameObject.GetComponentsInChildren<Transform>().Where(t => t.name == "ConcretePier"));
            // Raises the deck 12 m so its anchors are above ground, then rebuilds the piers.
            game.Run("type 2 12", "click Up", "click Rebuild concrete piers to terrain", "frames 1");
            var root = deck.gameObject.transform.Find("KHConcretePiers");
            var piers = root.GetComponentsInChildren<Transform>().Where(t => t.name == "ConcretePier").ToList();
            var anchors = deck.gameObject.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("KH_PierAnchor")).ToList();
            // There are six anchors and exactly one pier per anchor. The piers are also batched.
            Assert.Equal(6, anchors.Count);
            Assert.Equal(anchors.Count, piers.Count);
            Assert.NotNull(root.GetComponent<PierBatch>());
            Assert.Contains(root.GetComponentsInChildren<MeshFilter>(), f => f.name == "KH_PierBatch" && f.sharedMesh.vertexCount > 0);
            var body = deck.CelestialBody;
            foreach (var pier in piers)
            {
                // Each pier's top is an anchor; its foot is on the terrain.
                Vector3 up = (pier.position - body.transform.position).normalized;
                // A pier is centred between its ends and scaled in y to its height, so half that
                // height up and down gives its top and foot.
                Vector3 top = pier.position + up * pier.lossyScale.y * .5f, foot = pier.position - up * pier.lossyScale.y * .5f;
                Assert.Contains(anchors, a => (a.position - top).magnitude < .1f);
                // The foot in the body's local frame must lie within 10 cm of the PQS surface
                // height in that direction.
                Vector3d local = body.transform.InverseTransformPoint(foot);
                Assert.InRange(local.magnitude - body.pqsController.GetSurfaceHeight(local.normalized), -.1, .1);
            }
        }

        [Fact]
        public void EarthworksOfOnePieceArePreviewedAppliedAndRemoved()
        {
            Place("D3Straight__250m");
            var state = HighwaysSave.State(Selected);
            // The preview is worked out over several frames, so the test waits for the footer to
            // report its result.
            game.Run("click Preview");
            Until(() => Footer.StartsWith("Preview: green"));
            var preview = Get<List<EarthSegment>>(Editor, "earthPreview");
            Assert.NotEmpty(preview);
            Assert.NotEmpty(Get<List<GameObject>>(Editor, "previewObjects"));
            game.Run("click Apply / recalculate", "frames 1");
            // Apply stores the previewed segments in the record, clears Dirty and starts a
            // background build. The Apply button stays disabled while that build runs.
            Assert.Equal(preview, state.Applied);
            Assert.False(state.Dirty);
            Assert.True(Earthworks.IsBuilding);
            Assert.Equal("disabled", Control("Apply / recalculate").State);
            Assert.Contains("Earthworks: " + preview.Count + " applied segments", Shown);
            Until(() => Earthworks.HasCommittedSurfaces);
            // Waits until the build has committed, so that Remove is tested on finished surfaces.
            game.Run("click Remove", "frames 1");
            Assert.Empty(state.Applied);
            Assert.Equal("Removed this piece's earthworks.", Footer);
            Assert.False(Earthworks.HasCommittedSurfaces);
        }

        [Fact]
        public void RedoAllTerrainClearsTheCachesAndRebuildsEveryPiece()
        {
            Place("D3Straight__250m");
            var state = HighwaysSave.State(Selected);
            // Terrain and fill caches live under the mod's PluginData folder.
            string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbinHighways", "PluginData");
            var stale = new[] { Path.Combine(data, "TerrainCache", "stale.khc"), Path.Combine(data, "FillCache", "stale.khf") };
            // Writes empty stale cache files, to show that Redo all terrain deletes them.
            foreach (var file in stale) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, ""); }
            // Remembers the log length, so the next check sees only new lines.
            int from = game.Log.Count;
            game.Run("click Terrain", "frames 1", "click Redo all terrain", "frames 1");
            Assert.StartsWith("Redoing all terrain from scratch for 1 pieces", Get<string>(Editor, "status"));
            Assert.NotEmpty(state.Applied);
            Until(() => Earthworks.HasCommittedSurfaces);
            Assert.All(stale, file => Assert.False(File.Exists(file)));
            Assert.Contains(game.Log.Skip(from), l => l.Contains("Hard terrain reset: removed generated meshes/controller; cleared"));
            game.Run("click Highlight fill meshes (diagnostic)", "frames 1");
            Assert.True(Earthworks.HighlightFill);
            // The toggle stores the setting and draws its button as on.
            Assert.Equal("on", Control("Highlight fill meshes (diagnostic)").State);
            // While on, every fill mesh draws with the green diagnostic material; off, with its own.
            var fills = UnityEngine.Object.FindObjectsOfType<EmbankmentMesh>();
            Assert.NotEmpty(fills);
            // With highlighting on, every fill renderer has the green diagnostic colour.
            Assert.All(fills, f => Assert.Equal(new Color(0.35f, 0.85f, 0.10f, 1), f.GetComponent<MeshRenderer>().sharedMaterial.color));
            game.Run("click Highlight fill meshes (diagnostic)", "frames 1");
            // Turning it off restores each mesh's own material object.
            Assert.All(fills, f => Assert.Same(f.Material, f.GetComponent<MeshRenderer>().sharedMaterial));
        }

        [Fact]
        public void TerrainTabRetriesFailedEarthworksAndDismissesTheStartupWait()
        {
            Place("D3Straight__250m");
            // The disk cache cannot be cleared, so the build that waits for it fails.
            var reset = typeof(EarthMeshRunner).GetField("cacheResetWork", BindingFlags.Static | BindingFlags.NonPublic);
            var failed = new System.Threading.Tasks.TaskCompletionSource<int>();
            failed.SetException(new IOException("The cache disk is full."));
            reset.SetValue(null, failed.Task);
            // Run returns the log lines produced by this run, and they are checked for a reset
            // below.
            var failedRun = game.Run("click Apply / recalculate", "click Terrain", "frames 1");
            Assert.Equal("The cache disk is full.", Earthworks.Error);
            Assert.Contains("Earthworks failed: The cache disk is full.", Shown);
            // Because the cache reset failed, no hard terrain reset was logged.
            Assert.DoesNotContain(failedRun, line => line.Contains("Hard terrain reset"));
            // The failed reset was reported once; Retry builds without awaiting it again.
            game.Run("click Retry applied earthworks", "frames 1");
            // Retry clears the error and the Retry button disappears.
            Assert.Equal("", Earthworks.Error);
            Assert.DoesNotContain("Retry applied earthworks", Shown);
            Until(() => Earthworks.HasCommittedSurfaces);
            // The vessel stands on the road's earthworks, so a reload waits for its terrain.
            game.Run("click Save game", "load", "frames 1", "key alt+h", "click Terrain", "frames 1");
            // After the reload, the startup safety check waits because the vessel depends on the
            // road's terrain.
            Assert.True(RoadStartupSafety.Waiting);
            game.Run("click Dismiss startup status", "frames 1");
            // Dismiss ends the wait and removes its own button.
            Assert.False(RoadStartupSafety.Waiting);
            Assert.DoesNotContain("Dismiss startup status", Shown);
        }
    }
}

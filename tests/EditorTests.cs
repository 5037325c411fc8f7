/*
 * These tests drive the in-flight road editor through the shared game harness with scripted
 * commands such as click, type, key, pick and frames. They then check the results in four places:
 * the editor's private fields, read by reflection; the controls the GUI recorded, matched by exact
 * text; the KerbalKonstructs statics; and the save's road records in HighwaysSave.Current. Each
 * test first starts a fresh flight career, through Open or NewCareer directly, and places pieces
 * through the library. Most command runs end with a frames step before the asserts read state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>The in-flight road editor's jobs E1-E8, E13 and E17, driven by the example's commands.</summary>
    public class EditorTests
    {
        /// <summary>
        /// One game object serves every test, so each test resets it by starting a new career
        /// before doing anything else.
        /// </summary>
        static readonly Game game = Game.Shared;
        /// <summary>
        /// Looked up again on each access, so it follows whichever editor instance is live after a
        /// load.
        /// </summary>
        static RoadEditor Editor => UnityEngine.Object.FindObjectOfType<RoadEditor>();
        /// <summary>
        /// Reads a non-public instance field by name from the live editor. A misspelt name makes
        /// GetField return null, and the GetValue call then throws. A field of another type fails
        /// the cast.
        /// </summary>
        static T Get<T>(string field) => (T)typeof(RoadEditor).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Editor);
        static StaticInstance Selected => Get<StaticInstance>("selected");
        static string Status => Get<string>("status");
        /// <summary>
        /// Flattens the controls of every recorded window into one sequence, so text lookups do not
        /// depend on which window drew a control.
        /// </summary>
        static IEnumerable<GUIRecord.Control> Controls => GUIRecord.Windows.SelectMany(w => w.Controls);
        /// <summary>
        /// Returns the first control whose text matches exactly, or null. A test that reads .State
        /// on a control that was not drawn therefore throws instead of passing.
        /// </summary>
        static GUIRecord.Control Drawn(string text) => Controls.FirstOrDefault(c => c.Text == text);
        static bool Shows(string text) => Drawn(text) != null;
        /// <summary>
        /// Returns null when the save holds no record for the instance's UUID, for example after
        /// the piece is deleted.
        /// </summary>
        static RoadState Record(StaticInstance i) => HighwaysSave.Current.Roads.TryGetValue(i.UUID, out var s) ? s : null;

        /// <summary>A fresh career in flight with the editor open (Alt+H).</summary>
        static void Open() { game.NewCareer("flight"); game.Run("key alt+h"); }

        /// <summary>Places the first library match of the search near the vessel and returns it (selected).</summary>
        static StaticInstance Place(string search)
        {
            // Field 1 is the library search box. The piece returned is whatever the editor has
            // selected after placing, which is the new piece.
            game.Run("click Library", "type 1 " + search, "click Place selected piece", "frames 1");
            return Selected;
        }

        [Fact]
        public void E1_SaveGameWritesThePlacedRoadsToThisSave()
        {
            game.NewCareer("flight");
            // Opens the editor from toolbar button 1 instead of Alt+H.
            game.Run("toolbar 1");
            var road = Place("S2 straight");
            game.Run("click Save game", "frames 1");
            Assert.True(Shows("Saved roads, signs and earthworks to this save."));
            // Reads the persistent save file that Save game writes for the current save folder.
            string text = File.ReadAllText(KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/persistent.sfs");
            // The UUID is expected in base64 form behind a "b64:" prefix, while the group name is
            // expected in plain text.
            Assert.Contains("b64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(road.UUID)), text);
            Assert.Contains(road.Group, text);
        }

        [Fact]
        public void E1_SavingWaitsUntilTheLoadedRoadsAreRestored()
        {
            Open();
            var uuid = Place("S2 straight").UUID;
            // The save is reloaded and the editor reopened, so the test sees the editor while the
            // loaded roads are still being restored.
            game.Run("save", "load", "key alt+h");
            Assert.True(Shows("Restoring this save's roads and earthworks…"));
            // While restoring, Save game is drawn disabled, which stops a save that would miss
            // roads not yet back.
            Assert.Equal("disabled", Drawn("Save game").State);
            game.Run("frames 2");
            // An empty State means the button is enabled again, and the placed piece exists once
            // more under its UUID.
            Assert.Equal("", Drawn("Save game").State);
            Assert.NotNull(KerbalKonstructs.API.getStaticInstanceByUUID(uuid));
        }

        [Fact]
        public void E2_LibraryBrowsesByFamilyShapeAndSearch()
        {
            Open();
            // Opens the category drop-down that sits under the family button.
            game.Run("click D3M ▾");
            Assert.True(Shows("Choose a category") && Shows("Services") && Shows("Railway"));
            // Picks the S2 family and the Bridge shape. The 20 m length is expected to be on
            // without being clicked.
            game.Run("click S2", "click Kink Fixer ▾", "click Bridge", "frames 1");
            Assert.True(Shows("2 variants") && Shows("S2 ▾") && Shows("Bridge ▾"));
            Assert.Equal("on", Drawn("20 m").State);
            game.Run("click 30 m", "frames 1");
            Assert.Equal("on", Drawn("30 m").State);
            // A search is not limited to the chosen category, which is why the result is shown
            // with its category path.
            game.Run("type 1 weigh", "frames 1");
            Assert.True(Shows("1 matches across all categories") && Shows("Services / Weighbridge\nStandard"));
        }

        [Fact]
        public void E2_ASearchWithoutMatchesLeavesNothingToPlace()
        {
            Open();
            game.Run("type 1 zeppelin", "frames 1");
            Assert.True(Shows("No matching pieces. Try a shorter search or Clear."));
            Assert.Equal("disabled", Drawn("Place selected piece").State);
            // The click on the disabled Place button must not add a record. Clear then restores a
            // placeable variant list.
            game.Run("click Place selected piece", "click Clear", "frames 1");
            Assert.Empty(HighwaysSave.Current.Roads);
            Assert.True(Shows("1 variants") && Shows("250 m"));
            Assert.Equal("", Drawn("Place selected piece").State);
        }

        [Fact]
        public void E3_PlaceSelectedPutsAPieceNearTheVesselInItsOwnGroup()
        {
            Open();
            // Here the ground falls away ahead of the vessel, under where the piece is placed.
            game.Run("vessel 4200 0 1800", "frames 5");
            var vessel = FlightGlobals.ActiveVessel;
            // Placing a piece also selects it, and the KerbalKonstructs lookup by UUID must return
            // the same object.
            var bridge = Place("D3 bridge");
            Assert.Same(bridge, KerbalKonstructs.API.getStaticInstanceByUUID(bridge.UUID));
            // Definitions are named by family, shape and length, joined by a double underscore
            // before the length.
            Assert.Equal("D3Bridge__60m", Record(bridge).Definition);
            Assert.True(KKAdapter.IsOwnedGroup(bridge.Group));
            var group = KerbalKonstructs.API.GetGroupCenter(bridge.Group, "Kerbin");
            Assert.True(group.isInSavegame);
            // The piece's group is saved with the game and holds exactly this one instance.
            Assert.Equal(new[] { bridge }, group.childInstances);
            Vector3 offset = bridge.gameObject.transform.position - vessel.transform.position;
            Vector3 up = vessel.mainBody.GetRelSurfacePosition(vessel.transform.position).normalized;
            // About 20 m from the vessel and within 1 m of its height, even though the ground
            // drops away there.
            Assert.InRange(offset.magnitude, 19.5f, 21f);
            Assert.InRange(Vector3.Dot(offset, up), -1f, 1f);
            // The horizontal direction is world up minus its component along the local up vector.
            // Subtracting up·up.y removes that component, because up.y is the dot product of world
            // up and the local up.
            Assert.True(Vector3.Dot(offset.normalized, (Vector3.up - up * up.y).normalized) > .99f);
            // An elevated piece gets concrete columns down to the ground, batched under the piece.
            var piers = bridge.gameObject.transform.Find("KHConcretePiers");
            Assert.NotNull(piers.GetComponent<PierBatch>());
            // The batched pier vertex count divided by 24 must lie between 1 and 128, so the batch
            // holds at least some pier geometry.
            Assert.InRange(piers.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "KH_PierBatch").Sum(f => f.sharedMesh.vertexCount) / 24, 1, 128);
            Assert.True(Shows("Selected piece") && Shows("D3 Bridge · 60 m"));
            Assert.Equal("Placed D3 Bridge · 60 m. It belongs only to this save.", Status);
        }

        [Fact]
        public void E4_AWorldClickSelectsAPlacedPieceOnlyWhileTheEditorIsOpen()
        {
            Open();
            var straight = Place("S2 straight");
            var bridge = Place("S2 bridge");
            game.Run("pick " + straight.UUID, "frames 1");
            Assert.Same(straight, Selected);
            Assert.True(Shows("S2 Straight · 250 m"));
            // Alt+H closes the editor, the pick happens, and Alt+H reopens it. A pick made while
            // the editor is closed must not change the selection.
            game.Run("key alt+h", "pick " + bridge.UUID, "key alt+h", "frames 1");
            Assert.Same(straight, Selected);
        }

        [Fact]
        public void E5_MoveAndRotateByTheStepFields()
        {
            Open();
            var road = Place("S2 straight");
            var tr = road.gameObject.transform;
            Vector3 start = tr.position, forward = tr.forward, up = tr.up;
            // Clears the dirty flag first, so the assert below proves that the move set it.
            Record(road).Dirty = false;
            // Field 2 is the movement step and field 3 the rotation step. The Rotate button's
            // label echoes the typed angle.
            game.Run("type 2 12.5", "click Forward", "type 3 90", "click Rotate +90°", "frames 1");
            Assert.InRange(Vector3.Distance(tr.position, start + forward * 12.5f), 0, .01f);
            // In Unity, Cross(up, forward) is the piece's old right vector, so after a +90° turn
            // the new forward points that way.
            Assert.InRange(Vector3.Dot(tr.forward, Vector3.Cross(up, forward)), .999f, 1.001f);
            Assert.True(Record(road).Dirty);
            // The KerbalKonstructs relative position must be kept equal to the transform's local
            // position after editing.
            Assert.Equal(tr.localPosition, road.RelativePosition);
        }

        [Fact]
        public void E5_AStepThatIsNotAPositiveNumberInRangeIsRefused()
        {
            Open();
            var tr = Place("S2 straight").gameObject.transform;
            Vector3 start = tr.position; Quaternion turn = tr.rotation;
            const string refusal = "Enter a positive movement up to 100000 m and rotation up to 180°. Decimals are allowed.";
            // Covers input that is not a number, a negative number, zero, and one above the 100000
            // m limit.
            foreach (var move in new[] { "abc", "-3", "0", "100001" })
            {
                game.Run("type 2 " + move, "frames 1");
                Assert.True(Shows(refusal));
                Assert.Equal("disabled", Drawn("Forward").State);
                // Clicks on the disabled Forward and Up buttons must not move the piece.
                game.Run("click Forward", "click Up", "frames 1");
            }
            foreach (var rotate in new[] { "NaN", "200" })
            {
                // The movement is reset to a valid 1 first, so only the rotation can cause the
                // refusal.
                game.Run("type 2 1", "type 3 " + rotate, "frames 1");
                Assert.True(Shows(refusal));
                Assert.Equal("disabled", Drawn("Rotate +" + rotate + "°").State);
                game.Run("click Rotate +" + rotate + "°", "frames 1");
            }
            // Exact equality: none of the refused clicks moved or turned the piece at all.
            Assert.Equal(start, tr.position);
            Assert.Equal(turn, tr.rotation);
            // A valid rotation of 5 with the valid movement from the loop removes the refusal
            // message.
            game.Run("type 3 5", "frames 1");
            Assert.False(Shows(refusal));
        }

        [Fact]
        public void E6_DuplicatePlacesAnIndependentCopyBesideThePiece()
        {
            Open();
            var original = Place("S2 straight");
            // Gives the original a route, to check that Duplicate copies it and that the copy can
            // then be changed separately.
            Record(original).Route = "A7";
            game.Run("click Duplicate", "frames 1");
            var clone = Selected;
            Assert.NotSame(original, clone);
            Assert.NotNull(KerbalKonstructs.API.getStaticInstanceByUUID(clone.UUID));
            Assert.NotEqual(original.Group, clone.Group);
            Transform a = original.gameObject.transform, b = clone.gameObject.transform;
            // The copy sits 8 m along the original's right vector, with the same rotation to
            // within 0.01°.
            Assert.InRange(Vector3.Distance(b.position, a.position + a.right * 8), 0, .01f);
            Assert.InRange(Quaternion.Angle(a.rotation, b.rotation), 0, .01f);
            var copy = Record(clone);
            Assert.Equal(("S2Straight__250m", "A7"), (copy.Definition, copy.Route));
            copy.Route = "B1";
            // Changing the copy's route leaves the original's route as it was, so the two records
            // are separate objects.
            Assert.Equal("A7", Record(original).Route);
            Assert.Equal("Duplicated piece. Text and settings can now be edited independently.", Status);
        }

        [Fact]
        public void E7_DeleteRemovesThePieceItsRecordLinksAndEarthworks()
        {
            Open();
            var kept = Place("S2 straight");
            var removed = Place("S2 bridge");
            // The bridge, which is selected, snaps one end to the straight by clicking the
            // straight's row. This creates links on both records.
            game.Run("click Snap this end to another piece…", "frames 1", "click S2 Straight · 250 m", "frames 1");
            Assert.NotEmpty(Record(kept).Connections);
            // Selects the straight again and applies its earthworks, so that Delete has earthworks
            // to remove.
            game.Run("pick " + kept.UUID, "click Apply / recalculate", "frames 1");
            Assert.True(Earthworks.AppliedCount > 0);
            game.Run("click Delete", "frames 2");
            Assert.Null(KerbalKonstructs.API.getStaticInstanceByUUID(kept.UUID));
            Assert.False(HighwaysSave.Current.Roads.ContainsKey(kept.UUID));
            // The surviving bridge must lose its link to the deleted piece, so no record points at
            // a missing UUID.
            Assert.Empty(Record(removed).Connections);
            Assert.Null(Selected);
            Assert.Equal(0, Earthworks.AppliedCount);
            Assert.Equal("Removed the piece and its earthworks from this save.", Status);
        }

        [Fact]
        public void E8_ApplyLibraryVariantSwapsTheModelInPlace()
        {
            Open();
            // Reaches S2 Bridge through the category and shape pickers without searching, so 20 m
            // is the placed length.
            game.Run("click D3M ▾", "click S2", "click Kink Fixer ▾", "click Bridge", "click Place selected piece", "frames 1");
            var bridge = Selected;
            Vector3 start = bridge.gameObject.transform.position;
            // Picks 30 m in the library and applies it to the already selected bridge.
            game.Run("click 30 m", "click Apply library variant", "frames 1");
            // The same instance is kept and its model is swapped in place. The position moves by
            // less than 1 mm.
            Assert.Same(bridge, Selected);
            Assert.Equal("KHS2Bridge30", KKAdapter.ModelName(bridge));
            Assert.Equal("S2Bridge__30m", Record(bridge).Definition);
            Assert.InRange(Vector3.Distance(start, bridge.gameObject.transform.position), 0, .001f);
            Assert.True(Record(bridge).Dirty);
            // The true argument also finds inactive children, so the new model must exist in the
            // hierarchy even if it is hidden.
            Assert.Contains(bridge.gameObject.GetComponentsInChildren<Transform>(true), t => t.name == "KHS2Bridge30");
            Assert.True(Shows("S2 Bridge · 30 m"));
            Assert.Equal("Variant changed; the starting connection stayed fixed. Recalculate applied earthworks.", Status);
        }

        [Fact]
        public void E8_AVariantOfAnotherShapeOrAnOpenPickerIsRefusedAndChangesNothing()
        {
            Open();
            var bridge = Place("S2 bridge");
            // A straight variant picked while a bridge is selected is refused, because the shape
            // differs.
            game.Run("click Library", "type 1 S2 straight", "click Apply library variant", "frames 1");
            Assert.Equal("Choose a variant of this road family and shape. Different road types need a new piece.", Status);
            // After Clear, opening the category drop-down leaves no variant chosen, so Apply asks
            // for one.
            game.Run("click Clear", "click D3M ▾", "click Apply library variant", "frames 1");
            Assert.Equal("Choose a library variant first.", Status);
            // Neither refusal changed the bridge's model or its record.
            Assert.Equal(("KHS2Bridge20", "S2Bridge__20m"), (KKAdapter.ModelName(bridge), Record(bridge).Definition));
        }

        [Fact]
        public void E8_AModelKerbalKonstructsCannotLoadIsRefusedBeforeAnythingChanges()
        {
            Open();
            var bridge = Place("S2 bridge");
            // Takes KerbalKonstructs' private model table and removes the 30 m bridge model to
            // make it unavailable. The finally block puts it back so later tests on the shared
            // game can use it.
            var models = (Dictionary<string, StaticModel>)typeof(StaticDatabase).GetField("models", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var model = models["KHS2Bridge30"];
            models.Remove("KHS2Bridge30");
            try
            {
                // Counts the statics first, so the refused placement can be shown to have added
                // none.
                int statics = StaticDatabase.allStaticInstances.Length;
                game.Run("click Library", "click D3M ▾", "click S2", "click Kink Fixer ▾", "click Bridge", "click 30 m", "click Apply library variant", "frames 1");
                Assert.Equal("KK model is unavailable: KHS2Bridge30", Status);
                Assert.Equal(("KHS2Bridge20", "S2Bridge__20m"), (KKAdapter.ModelName(bridge), Record(bridge).Definition));
                Assert.Contains(bridge.gameObject.GetComponentsInChildren<Transform>(true), t => t.name == "KHS2Bridge20");
                // Placing a new piece with the missing model also fails, and its message points to
                // the log.
                game.Run("click Place selected piece", "frames 1");
                Assert.Equal("KK could not load KHS2Bridge30. Check KSP.log for model import errors.", Status);
                Assert.Equal(statics, StaticDatabase.allStaticInstances.Length);
                Assert.Same(bridge, Selected);
                // The failed placement created no save record, so only the bridge's record
                // remains.
                Assert.Single(HighwaysSave.Current.Roads);
            }
            finally { models["KHS2Bridge30"] = model; }
        }

        [Fact]
        public void E13_CameraCentresOnTheSelectionAndReturnsToTheVessel()
        {
            Open();
            // KerbalKonstructs' private static camera controller, read to see whether it has taken
            // over the view.
            var control = (CameraController)typeof(KerbalKonstructs.KerbalKonstructs).GetField("camControl", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var road = Place("S2 straight");
            var camera = FlightCamera.fetch.mainCamera.transform;
            // Placing with auto-centre on hands the view to this controller and disables the
            // flight camera.
            Assert.True(control.active);
            Assert.False(FlightCamera.fetch.enabled);
            // The camera must be 80 to 100 m from the piece centre that Earthworks.Centre gives
            // for its catalogue entry.
            Assert.InRange(Vector3.Distance(camera.position, road.gameObject.transform.TransformPoint(Earthworks.Centre(Catalogue.Find(road), 125))), 80, 100);
            game.Run("click Return to vessel", "frames 1");
            Assert.False(control.active);
            Assert.True(FlightCamera.fetch.enabled);
            Assert.InRange(Vector3.Distance(camera.position, FlightGlobals.ActiveVessel.transform.position), 25, 40);
            // Turning auto-centre off is stored in the save's settings and does not take the
            // camera back.
            game.Run("click Auto-centre camera", "frames 1");
            Assert.False(HighwaysSave.Current.AutoCentreCamera);
            Assert.False(control.active);
            // Centre camera still works by hand while auto-centre is off.
            game.Run("click Centre camera", "frames 1");
            Assert.True(control.active);
            Assert.Equal("Camera centred on the selected piece. Use Return to vessel to resume the normal camera.", Status);
        }

        [Fact]
        public void E13_CentringWithoutALoadedSelectionIsRefused()
        {
            Open();
            var road = Place("S2 straight");
            game.Run("click Auto-centre camera", "frames 1");
            // The piece is removed outside the editor, which notices only on its next check.
            KerbalKonstructs.API.RemoveStatic(road.UUID);
            // No frames run after the click, so the refusal must come from the click handler
            // itself.
            game.Run("click Centre camera");
            Assert.Equal("Select a loaded road in flight first.", Status);
        }

        [Fact]
        public void E17_EditorListSearchesAndSelectsJoinsOrSnapsByRow()
        {
            Open();
            var straight = Place("S2 straight");
            var bridge = Place("S2 bridge");
            // Takes a snapshot of the logged exception count, to prove later that drawing the list
            // threw nothing.
            int exceptions = Debug.ExceptionCount;
            game.Run("click Placed", "frames 1");
            Assert.True(Shows("2 loaded pieces") && Shows("S2 Straight · 250 m"));
            game.Run("type 1 bridge", "frames 1");
            Assert.True(Shows("1 loaded pieces") && !Shows("S2 Straight · 250 m"));
            // EditorList's private static row list must hold only the filtered row.
            var rows = (System.Collections.IList)typeof(KerbinHighwaysConnected.EditorList).GetField("rows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Single(rows);
            // Typing an empty search clears the filter, so the straight's row can be clicked
            // again.
            game.Run("type 1 ", "click S2 Straight · 250 m", "frames 1");
            Assert.Same(straight, Selected);
            // Each repaint drew only the rows that its layout pass had laid out.
            Assert.Equal(exceptions, Debug.ExceptionCount);
            // In connector mode, clicking a row sets the connector target instead of changing the
            // selection.
            game.Run("click Choose another road to connect…", "click S2 Bridge · 20 m", "frames 1");
            Assert.Same(bridge, Get<StaticInstance>("jointTarget"));
            Assert.True(Shows("Target: S2 Bridge · 20 m") && Shows("Preview to Start"));
            game.Run("click Cancel connector", "click Snap this end to another piece…", "frames 1", "click S2 Bridge · 20 m", "frames 1");
            Assert.Same(straight, Selected);
            // The link is stored as the target's UUID and connector name joined by a colon, keyed
            // by this piece's connector.
            Assert.Equal(bridge.UUID + ":Start", Record(straight).Connections["Start"]);
        }

        [Fact]
        public void E17_ARowWhosePieceIsGoneDropsOffWhenClicked()
        {
            Open();
            var straight = Place("S2 straight");
            var bridge = Place("S2 bridge");
            game.Run("click Placed", "type 1 zeppelin", "frames 1");
            Assert.True(Shows("No loaded pieces match.") && Shows("0 loaded pieces"));
            game.Run("type 1 ", "frames 1");
            // The straight is removed outside the editor while its row is still listed.
            KerbalKonstructs.API.RemoveStatic(straight.UUID);
            game.Run("click S2 Straight · 250 m", "frames 1");
            // Clicking the stale row does not select a missing piece, and the bridge stays
            // selected.
            Assert.Same(bridge, Selected);
            Assert.True(Shows("1 loaded pieces") && !Shows("S2 Straight · 250 m"));
        }
    }
}

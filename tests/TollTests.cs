// Toll plazas (T1–T3): a D3 toll plaza placed through the road editor 20 m north of the vessel (its
// road runs east, its x south), the vessel driven into the approach of lane 1:2 and the toll window
// worked by its buttons.
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>
    /// Each test builds a new career through Plaza, so tickets, fees and funds start fresh, while
    /// all tests share the single Game instance.
    /// </summary>
    public class TollTests
    {
        readonly Game game = Game.Shared;
        const string IntoLane = "vessel 80 0 0";   // plaza x 20, z 80: lane 1:2's approach (z 66 to 101)
        /// <summary>
        /// The label carries the fee, so this only matches while the plaza charges 10 Funds.
        /// </summary>
        const string Pay = "click Pay 10 Funds and open barrier";

        StaticInstance Plaza(bool require = true)
        {
            game.NewCareer("flight");
            game.Run("key alt+h", "type 1 Toll", "click D3 / Toll Plaza", "click Place selected piece", "key alt+h", "frames 60");
            // With require set, the plaza settings turn on the game-wide payment switch; without
            // it payments stay off and the lanes open freely.
            if (require) game.Run("pick KHD3TollPlaza", "click Edit plaza settings", "click Game setting: require toll payments", "click Close", "frames 10");
            // Finds the plaza through its road entry in the save state; Single fails if there are
            // zero or several standard toll plaza roads.
            return KerbalKonstructs.API.getStaticInstanceByUUID(HighwaysSave.Current.Roads.Values.Single(r => r.Definition == "D3TollPlaza__Standard").Uuid);
        }
        static RoadState State(StaticInstance plaza) => HighwaysSave.Current.Roads[plaza.UUID];
        /// <summary>
        /// Pivots are named after the lane with the colon as an underscore, so ticket key 1:2
        /// matches KH_TollBarrier_1_2.
        /// </summary>
        static Transform Barrier(StaticInstance plaza, string lane) => plaza.gameObject.transform.Find("KH_TollBarrier_" + lane);
        // Open: the pivot dropped below the deck with its colliders off; closed: raised with them on.
        static bool Open(StaticInstance plaza, string lane)
        {
            var pivot = Barrier(plaza, lane);
            // Makes every Open call also check that the colliders follow the pivot height.
            Assert.Equal(pivot.localPosition.y < 0, !pivot.GetComponentInChildren<Collider>().enabled);
            return pivot.localPosition.y < 0;
        }
        static string Shown => GUIRecord.Describe();
        static bool TollWindowShown => Shown.Contains("== Kerbin Highways · toll plaza ==");

        [Fact]
        public void BarriersOpenForThePayerCloseBehindItAndKeepItsTicketThroughSaveAndLoad()
        {
            var plaza = Plaza();
            // Three lanes on each side of the plaza, indexed 0 to 2.
            var lanes = new[] { "-1_0", "-1_1", "-1_2", "1_0", "1_1", "1_2" };
            Assert.All(lanes, lane => Assert.False(Open(plaza, lane)));
            game.Run(IntoLane, "frames 10", Pay, "frames 5");
            // Only the paid lane opens; the other five stay closed.
            Assert.All(lanes, lane => Assert.Equal(lane == "1_2", Open(plaza, lane)));
            string uuid = plaza.UUID, vessel = FlightGlobals.ActiveVessel.id.ToString();
            Assert.Equal(vessel, State(plaza).TollTickets["1:2"]);
            double funds = Funding.Instance.Funds;

            // After save and load the vessel enters the lane again; the saved ticket keeps it open
            // and no fee is charged.
            game.Run("save", "load", IntoLane, "frames 60");
            plaza = KerbalKonstructs.API.getStaticInstanceByUUID(uuid);
            Assert.True(Open(plaza, "1_2"));
            Assert.Equal(vessel, State(plaza).TollTickets["1:2"]);
            Assert.Equal(funds, Funding.Instance.Funds);

            game.Run("vessel -40 0 0", "frames 10");   // through the gate to z 40
            Assert.False(Open(plaza, "1_2"));
            // Passing the gate uses up the ticket and the barrier closes behind the vessel.
            Assert.Empty(State(plaza).TollTickets);
        }

        [Fact]
        public void EnteringAnUnpaidLaneOpensTheWindowAndPayChargesTheFee()
        {
            var plaza = Plaza();
            double funds = Funding.Instance.Funds;
            game.Run(IntoLane, "frames 10");
            Assert.Contains("Stop, then pay to raise this lane's barrier.", Shown);
            game.Run(Pay);
            Assert.Contains("Paid 10 Funds. Your lane is open.", Shown);
            // The charge is the plaza's fee of 10.
            Assert.Equal(funds - 10, Funding.Instance.Funds);
            Assert.True(Open(plaza, "1_2"));
        }

        [Fact]
        public void PlazaSettingsSetTheGameSwitchThePlazaSwitchAndTheFee()
        {
            var plaza = Plaza(require: false);
            game.Run("pick KHD3TollPlaza", "click Edit plaza settings", "click Game setting: require toll payments",
                "click Require payment at this plaza", "type 1 25", "click Apply plaza settings");
            Assert.True(HighLogic.CurrentGame.Parameters.CustomParams<TollSettings>().RequirePayments);
            Assert.False(State(plaza).TollEnabled);
            Assert.Equal(25, State(plaza).TollCost);
            Assert.Contains("Applied. Save the game to retain these settings.", Shown);
        }

        [Fact]
        public void AFeeAboveTheLimitIsRefusedAndTooFewFundsKeepTheBarrierClosed()
        {
            var plaza = Plaza();
            // 1,000,001 is one over the limit, so the fee stays at 10; exactly 1,000,000 is then
            // accepted.
            game.Run("pick KHD3TollPlaza", "click Edit plaza settings", "type 1 1000001", "click Apply plaza settings");
            Assert.Contains("Enter a fee from 0 to 1,000,000.", Shown);
            Assert.Equal(10, State(plaza).TollCost);
            game.Run("type 1 1000000", "click Apply plaza settings", IntoLane, "frames 10");
            double funds = Funding.Instance.Funds;
            // The funds fall short of this fee, so nothing is deducted, no ticket is issued and
            // the barrier stays down.
            game.Run("click Pay 1000000 Funds and open barrier");
            Assert.Contains("Insufficient Funds. The barrier stays closed.", Shown);
            Assert.Equal(funds, Funding.Instance.Funds);
            Assert.False(Open(plaza, "1_2"));
            Assert.Empty(State(plaza).TollTickets);
        }

        [Fact]
        public void PassageIsFreeWithTheGameSettingOffOrAZeroFee()
        {
            var plaza = Plaza(require: false);
            game.Run(IntoLane, "frames 10");
            Assert.False(TollWindowShown);
            // With payments off, entering the lane opens it without showing the window.
            Assert.True(Open(plaza, "1_2"));
            game.Run("pick KHD3TollPlaza", "click Edit plaza settings", "click Game setting: require toll payments", "frames 10");
            // Turning the game switch on closes the lane; a zero fee then opens it again with the
            // pay button disabled.
            Assert.False(Open(plaza, "1_2"));
            game.Run("type 1 0", "click Apply plaza settings", "frames 10");
            Assert.True(Open(plaza, "1_2"));
            Assert.Contains("Free passage — barriers open", Shown);
            Assert.Contains("[button disabled] Pay 0 Funds and open barrier", Shown);
        }

        [Fact]
        public void ABarrierDoesNotCloseOnAVesselStandingInIt()
        {
            var plaza = Plaza(require: false);
            // z 66 is where lane 1:2's barrier pivot stands, so with a vessel there that barrier
            // stays open when payments are switched on, while lane 1:1 closes; moving the vessel
            // to z 14 lets it close.
            game.Run("vessel 66 0 0", "pick KHD3TollPlaza", "click Edit plaza settings", "click Game setting: require toll payments", "frames 10");
            Assert.True(Open(plaza, "1_2"));
            Assert.False(Open(plaza, "1_1"));
            game.Run("vessel 14 0 0", "frames 10");
            Assert.False(Open(plaza, "1_2"));
        }

        [Fact]
        public void TheWindowOpensOnAClickUnlessTheEditorIsOpenAndStaysClosedForThisApproach()
        {
            Plaza();
            game.Run("key alt+h", "pick KHD3TollPlaza");
            // With the editor open a click on the plaza does not show the toll window; once the
            // editor is closed it does.
            Assert.False(TollWindowShown);
            game.Run("key alt+h", "pick KHD3TollPlaza");
            Assert.True(TollWindowShown);
            game.Run("click Close", "frames 10", IntoLane, "frames 10");
            Assert.True(TollWindowShown);
            // Closed while still inside the approach, it stays closed; leaving to z -80 and coming
            // back shows it again.
            game.Run("click Close", "frames 20");
            Assert.False(TollWindowShown);
            game.Run("vessel -80 0 0", "frames 10", IntoLane, "frames 10");
            Assert.True(TollWindowShown);
        }

        [Fact]
        public void AnAuthoredPivotIsTheLanesBarrierAndIsOnlyReopenedOnDispose()
        {
            var plaza = Plaza(require: false);
            // The window is disabled while the authored pivot and its collider child are added;
            // after re-enabling, the lane uses that pivot and no second one is built.
            var tolls = (TollWindow)Object.FindObjectsOfType(typeof(TollWindow)).Single();
            tolls.enabled = false;
            game.Run("frames 1");
            var pivot = new GameObject("KH_TollBarrier_1_2");
            pivot.transform.SetParent(plaza.gameObject.transform, false);
            var arm = new GameObject("Arm").AddComponent<BoxCollider>();
            arm.transform.SetParent(pivot.transform, false);
            tolls.enabled = true;
            game.Run("frames 60");
            Assert.Same(pivot.transform, Barrier(plaza, "1_2"));
            Assert.Single(plaza.gameObject.GetComponentsInChildren<Transform>(true), t => t.name == "KH_TollBarrier_1_2");
            Assert.True(Open(plaza, "1_2"));
            game.Run("pick KHD3TollPlaza", "click Edit plaza settings", "click Game setting: require toll payments", "frames 10");
            Assert.False(Open(plaza, "1_2"));
            // Closing moves the authored pivot to x 16, 5 cm above the deck, z 66.
            Assert.Equal(new Vector3(16, .05f, 66), pivot.transform.localPosition);
            // Disabling the window opens the authored pivot but keeps the object, and no pivot
            // remains for lane 1:1.
            tolls.enabled = false;
            game.Run("frames 1");
            Assert.True(pivot != null && Open(plaza, "1_2"));
            Assert.Null(Barrier(plaza, "1_1"));
        }
    }
}

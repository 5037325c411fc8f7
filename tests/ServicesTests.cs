/*
 * Checks the flight services by driving the shared game with typed commands and reading back the
 * recorded window text, the vessel's resources and the career funds. Each scene test starts its
 * own career, places service pieces through the road editor's search, moves the vessel with
 * relative "vessel x y z" steps and runs frames so the window refreshes. The final test calls
 * ServicePayments.Purchase directly with a local balance and delivery callback, so it needs no
 * scene. Tests run one at a time against one process-wide game, so state left by one test reaches
 * the next unless a new career is started.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Every test instance gets the same Game, so scenes, windows and settings persist between
        /// tests.
        /// </summary>
        readonly Game game = Game.Shared;

        /// <summary>Places a Services piece through the road editor's search, 20 m north of the vessel, and closes the editor.</summary>
        void Place(string search) =>
            game.Run("key alt+h", "type 1 " + search, "frames 1", "click Place selected piece", "frames 2", "key alt+h", "frames 2");

        /// <summary>
        /// Assertions match substrings of the whole recorded description, so one expected line can
        /// be satisfied by any open window.
        /// </summary>
        static string Window() => GUIRecord.Describe();
        static Vessel Vessel => FlightGlobals.ActiveVessel;
        /// <summary>
        /// Sums the named resource over every part; a vessel without it yields 0.
        /// </summary>
        static double Amount(string resource) => Vessel.parts.SelectMany(p => p.Resources).Where(r => r.resourceName == resource).Sum(r => r.amount);
        static double Funds => Funding.Instance.Funds;

        [Fact]
        public void OpensFromToolbarAltJAndThePromptNearAStation()
        {
            game.NewCareer("flight");
            game.Run("toolbar 2");
            Assert.Contains("== Kerbin Services ==", Window());
            Assert.Contains("No matching service module is loaded nearby.", Window());
            // A second toolbar press toggles the window closed again, as Alt+J does below.
            game.Run("toolbar 2", "frames 1");
            Assert.DoesNotContain("Kerbin Services", Window());
            game.Run("key alt+j", "frames 1");
            Assert.Contains("== Kerbin Services ==", Window());
            game.Run("key alt+j", "frames 1");
            Assert.DoesNotContain("Kerbin Services", Window());
            Place("Fuel Pump");
            // The pump starts 20 m away, beyond the 15 m service range, so no prompt shows until
            // the 10 m move brings it within range.
            game.Run("frames 30");
            Assert.DoesNotContain("Services available", Window());
            game.Run("vessel 0 0 10", "frames 30");
            Assert.Contains("[button] Services available · Alt+J", Window());
            game.Run("click Services available · Alt+J", "frames 1");
            Assert.Contains("Ready to service " + Vessel.GetDisplayName() + ".", Window());
        }

        [Fact]
        public void S1_ClickingAStationSelectsItWithItsStatus()
        {
            game.NewCareer("flight");
            // Moving 40 m after each placement spaces the four pieces apart before they are picked
            // by model name.
            foreach (var piece in new[] { "Fuel Pump", "Charger", "Weighbridge", "Elevator" }) { Place(piece); game.Run("vessel 40 0 0"); }
            // Clicks do not open the window while the road editor is open.
            game.Run("key alt+h", "pick KHFuelPump", "frames 1");
            Assert.DoesNotContain("Kerbin Services", Window());
            game.Run("key alt+h", "frames 1");
            foreach (var (model, status) in new[] {
                ("KHFuelPump", "Fuel pump selected. Park within 15 m to use it."),
                ("KHCharger", "Charging point selected. Park within 15 m to use it."),
                ("KHWeighbridge", "Weighbridge selected."),
                ("KHSpaceElevatorTop", "Elevator station selected.") })
            {
                game.Run("pick " + model, "frames 1");
                Assert.Contains("== Kerbin Services ==", Window());
                Assert.Contains(status, Window());
            }
            // The last pick selected the elevator, so the Alt+J hint names it.
            Assert.Contains("Alt+J - elevator station", Window());
        }

        [Fact]
        public void S2_RefuelIsChargedAndFillsTheTanks()
        {
            game.NewCareer("flight");
            Place("Fuel Pump");
            game.Run("vessel 0 0 10", "key alt+j", "frames 1");
            double funds = Funds;
            // Both fill amounts reappear in J2, where the price depends only on LF.
            Assert.Contains("Tank space: LF 135 / OX 165", Window());
            Assert.Contains("Fill price: 137.7 Funds", Window());
            game.Run("click Refuel LF + OX", "frames 1");
            Assert.Contains("Added 135 LF and 165 OX. Paid 137.7 Funds.", Window());
            Assert.Contains("Tank space: LF 0 / OX 0", Window());
            Assert.Equal(funds - 137.7, Funds, 3);
            // Comparing against summed capacity shows the LF tanks are full, not just topped up by
            // 135.
            Assert.Equal(Vessel.parts.SelectMany(p => p.Resources).Where(r => r.resourceName == "LiquidFuel").Sum(r => r.maxAmount), Amount("LiquidFuel"));
        }

        [Fact]
        public void S3_RechargeIsChargedAndFillsTheBatteries()
        {
            game.NewCareer("flight");
            Place("Charger");
            game.Run("vessel 0 0 10", "key alt+j", "frames 1");
            double funds = Funds, ec = Amount("ElectricCharge");
            Assert.Contains("Battery space: 140 EC", Window());
            game.Run("click Recharge EC", "frames 1");
            Assert.Contains("Added 140 EC. Paid 1.4 Funds.", Window());
            // Default recharge: 1.4 Funds for 140 EC is 0.01 per unit.
            Assert.Equal(ec + 140, Amount("ElectricCharge"), 6);
            Assert.Equal(funds - 1.4, Funds, 3);
        }

        [Fact]
        public void RefuelIsRefusedOutOfRangeAndWithTooFewFunds()
        {
            game.NewCareer("flight");
            Place("Fuel Pump");
            game.Run("key alt+j", "frames 1");
            Assert.Contains("Move within 15 m of the service module (currently 20.0 m).", Window());
            Assert.Contains("[button disabled] Refuel LF + OX", Window());
            // Adding the difference sets the balance to exactly 100, below the 137.7 fill price.
            Funding.Instance.AddFunds(100 - Funds, TransactionReasons.None);
            double lf = Amount("LiquidFuel");
            game.Run("vessel 0 0 10", "frames 30");
            Assert.Contains("Ready to service", Window());
            Assert.Contains("Fill price: 137.7 Funds · insufficient Funds", Window());
            game.Run("click Refuel LF + OX", "frames 1");
            // A refused refuel must leave both funds and fuel untouched.
            Assert.Equal(100, Funds, 6);
            Assert.Equal(lf, Amount("LiquidFuel"));
        }

        [Fact]
        public void J2_ServiceSettingsSetThePriceShownAndCharged()
        {
            game.NewCareer("flight");
            var settings = HighLogic.CurrentGame.Parameters.CustomParams<ServiceSettings>();
            // Settings are read live from the current game, so these values apply to the next
            // window refresh.
            settings.LiquidFuelMultiplier = 2f; settings.OxidizerMultiplier = 0f; settings.ElectricChargePrice = .1f;
            Place("Fuel Pump");
            game.Run("vessel 40 0 0");
            Place("Charger");
            game.Run("vessel 0 0 10", "key alt+j", "frames 1");
            // 14 is 140 EC at 0.1; 216 is 135 LF at 1.6 each with oxidizer priced at zero.
            Assert.Contains("Fill price: 14 Funds", Window());
            Assert.Contains("Fill price: 216 Funds", Window());
            double funds = Funds;
            game.Run("click Recharge EC", "frames 1");
            Assert.Contains("Added 140 EC. Paid 14 Funds.", Window());
            Assert.Equal(funds - 14, Funds, 3);
            // With career charging off the window shows "No charge." and funds must stay at the
            // post-recharge value.
            settings.ChargeCareerFunds = false;
            game.Run("vessel -40 0 0", "frames 30");
            Assert.Contains("No charge.", Window());
            game.Run("click Refuel LF + OX", "frames 1");
            Assert.Contains("Added 135 LF and 165 OX.", Window());
            Assert.DoesNotContain("Paid", Window());
            Assert.Equal(funds - 14, Funds, 3);
        }

        [Fact]
        public void S4_WeighbridgeReadsTheMassOnlyOnThePlatform()
        {
            game.NewCareer("flight");
            Place("Weighbridge");
            // At 12 m the vessel is off the platform, so no mass is shown; the 8 m move below puts
            // it on.
            game.Run("vessel 0 0 12", "pick KHWeighbridge", "frames 30");
            Assert.Contains("Drive onto the weighbridge.", Window());
            Assert.DoesNotContain("Total vessel mass", Window());
            game.Run("vessel 0 0 8", "frames 30");
            Assert.Contains(Vessel.GetDisplayName(), Window());
            // The mass text uses three decimals in invariant culture, so it matches on any locale.
            Assert.Contains("Total vessel mass: " + Vessel.GetTotalMass().ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " t", Window());
        }

        [Fact]
        public void S5_ElevatorSwingsItsSupportsAndMovesTheLandingArms()
        {
            game.NewCareer("flight");
            Place("Elevator");
            game.Run("pick KHSpaceElevatorTop", "frames 2");
            // Exactly one ElevatorStationMotion exists; Child also searches inactive transforms.
            var model = ((ElevatorStationMotion)UnityEngine.Object.FindObjectsOfType(typeof(ElevatorStationMotion)).Single()).transform;
            Transform Child(string name) => model.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);
            Assert.Contains("Supports: top", Window());
            Assert.Equal(0f, Child("SupportTopEast").localRotation.eulerAngles.y, 2);
            Assert.Equal(90f, Child("SupportBottomEast").localRotation.eulerAngles.y, 2);
            Assert.Equal(0f, Child("LandingEast").localPosition.x);
            // After 20 frames the changeover is still running and the opposite button stays
            // disabled; 120 more frames finish it.
            game.Run("click Bottom", "frames 20");
            Assert.Contains("Supports: changing over", Window());
            Assert.Contains("[button disabled] Top", Window());
            game.Run("frames 120");
            Assert.Contains("Supports: bottom", Window());
            Assert.Equal(0f, Child("SupportBottomEast").localRotation.eulerAngles.y, 2);
            // The bottom supports swing from 90° to 0°, the top ones from 0° to 270°.
            Assert.Equal(270f, Child("SupportTopEast").localRotation.eulerAngles.y, 2);
            game.Run("click Retract landing arms", "frames 1");
            Assert.Contains("[button] Extend landing arms", Window());
            // Retracting moves the east and west arms 4 m outward in opposite directions.
            Assert.Equal(4f, Child("LandingEast").localPosition.x);
            Assert.Equal(-4f, Child("LandingWest").localPosition.x);
        }

        [Fact]
        public void PurchaseRefundsWhatWasNotDeliveredAndRefusesShortFunds()
        {
            double balance = 1000, charged;
            // Purchase changes the balance only through this callback; charging passes negative
            // amounts.
            Action<double> funds = amount => balance += amount;
            // Requested 100 and 50 at 0.8 and 0.2 would cost 90, but only 60 of the first is
            // delivered: 60 × 0.8 + 50 × 0.2 = 58, leaving 942.
            var moved = ServicePayments.Purchase(new[] { 100.0, 50 }, new[] { .8, .2 }, balance, funds, (i, limit) => i == 0 ? 60 : limit, out charged);
            Assert.Equal(new[] { 60.0, 50 }, moved);
            Assert.Equal(58, charged, 6);
            Assert.Equal(942, balance, 6);
            // A throwing delivery propagates out of Purchase and the balance ends unchanged at
            // 942.
            Assert.Throws<InvalidOperationException>(() => ServicePayments.Purchase(new[] { 10.0 }, new[] { 1.0 }, balance, funds, (i, limit) => throw new InvalidOperationException("pump jammed"), out charged));
            Assert.Equal(942, balance, 6);
            bool delivered = false;
            // A 50 balance cannot cover 100 × 1.0, so the purchase is refused before the delivery
            // callback ever runs.
            var short_ = Assert.Throws<InvalidOperationException>(() => ServicePayments.Purchase(new[] { 100.0 }, new[] { 1.0 }, 50, funds, (i, limit) => { delivered = true; return limit; }, out charged));
            Assert.Equal("Insufficient Funds or payment unavailable. No resources added.", short_.Message);
            Assert.False(delivered);
            Assert.Equal(942, balance, 6);
        }
    }
}

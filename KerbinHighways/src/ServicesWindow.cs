/*
 * Runs in the flight scene as a single window that finds service stations near the active vessel
 * and lets the player top up fuel or electric charge, read a weighbridge, or control an elevator
 * station. Start loads the catalogue and hooks clicks, toolbar and UI-visibility events only if
 * some catalogue entry has a service action. Update rescans every half second or on a vessel
 * switch, caching the nearest fuel, charge and weigh locations and the weighbridge reading, which
 * OnGUI and DrawWindow then display. A service button calls Transfer, which rescans, rechecks
 * readiness and hands capacities and prices to the payment code that adds resources and moves
 * funds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.UI;
using KSP.UI.Screens;
using KerbalKonstructs;
using KerbalKonstructs.Core;

namespace KerbinHighways
{
    /// <summary>
    /// The false argument means a fresh instance is created each time the flight scene loads, so
    /// every Start is paired with its own OnDestroy.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class ServicesWindow : MonoBehaviour
    {
        const string LockName = "KerbinServicesUI";
        /// <summary>
        /// The blocker both keeps clicks over the window or prompt from reaching the game and draws
        /// the window through its Window method.
        /// </summary>
        readonly GuiInputBlocker inputBlocker =
            new GuiInputBlocker(19760220, LockName);
        /// <summary>
        /// available is fixed in Start; when false, Update and OnGUI return at once. showElevator
        /// wins over showWeigh in DrawWindow.
        /// </summary>
        bool available, visible, uiHidden, showWeigh, showElevator;
        /// <summary>
        /// Compared against unscaled time, so rescans continue even when the game's time scale is
        /// changed or paused.
        /// </summary>
        float nextScan;
        Rect window = new Rect(845, 95, 350, 290);
        /// <summary>
        /// UUIDs of the last clicked station of each kind, passed to every Nearest search;
        /// SetVisible(false) clears them.
        /// </summary>
        string clickedFuel, clickedCharger, clickedWeigh, clickedElevator;
        string status = "Click a pump, charger or weighbridge to select it.";
        string weighReason = "Drive onto the weighbridge.";
        /// <summary>
        /// weighTonnes is only meaningful while weighReady is true.
        /// </summary>
        double weighTonnes;
        bool weighReady;
        /// <summary>
        /// The vessel the last scan ran for, so Update can tell when the player switches vessels.
        /// </summary>
        Vessel scannedVessel;
        /// <summary>
        /// Buttons are disabled during this frame so the click that selected a station does not
        /// also press a button drawn under it.
        /// </summary>
        int clickOpenedFrame = -1;
        ApplicationLauncherButton launcher;
        Texture2D icon;
        ServiceLocation fuel, charger, weigh;
        List<ServiceLocation> stations = new List<ServiceLocation>();
        /// <summary>
        /// False after onHideUI, or when the master controller reports the UI hidden; a missing
        /// controller counts as showing.
        /// </summary>
        bool UiShowing => !uiHidden
            && (UIMasterController.Instance == null
            || UIMasterController.Instance.IsUIShowing);

        public void Start()
        {
            Catalogue.Load();
            // Only these four actions make the addon active; with none, no events are registered,
            // and OnDestroy skips the matching removals.
            available = Catalogue.All.Any(d =>
                d.ServiceAction == "fuel" || d.ServiceAction == "charge"
                || d.ServiceAction == "weigh"
                || d.ServiceAction == "elevator");
            if (!available) return;
            API.RegisterOnStaticClicked(OnClicked);
            GameEvents.onGUIApplicationLauncherReady.Add(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveLauncher);
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            // If the launcher was already ready, its event has fired before this subscription, so
            // the button is added directly; AddLauncher's null check stops a second one.
            if (ApplicationLauncher.Ready) AddLauncher();
        }

        public void OnDestroy()
        {
            if (available)
            {
                API.UnRegisterOnStaticClicked(OnClicked);
                GameEvents.onGUIApplicationLauncherReady.Remove(AddLauncher);
                GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveLauncher);
                GameEvents.onHideUI.Remove(HideUI);
                GameEvents.onShowUI.Remove(ShowUI);
            }
            RemoveLauncher();
            inputBlocker.Release();
        }

        /// <summary>
        /// Drops the input lock whenever the component is disabled, so it cannot outlive the
        /// window.
        /// </summary>
        public void OnDisable() { inputBlocker.Release(); }

        void AddLauncher()
        {
            if (launcher != null || ApplicationLauncher.Instance == null) return;
            // Falls back to the second texture when the first is not in the game database.
            icon = GameDatabase.Instance.GetTexture("KerbinServices/Assets/ServicesIcon", false)
                ?? GameDatabase.Instance.GetTexture("KerbinHighways/Assets/ToolbarIcon", false);
            launcher = ApplicationLauncher.Instance.AddModApplication(
                () => SetVisible(true), () => SetVisible(false),
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, icon);
            // If a click or Alt+J opened the window before the button existed, the button is
            // switched on with false so its callback does not re-enter SetVisible.
            if (visible) launcher.SetTrue(false);
        }

        void RemoveLauncher()
        {
            if (launcher != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(launcher);
            launcher = null;
        }

        void SetVisible(bool value)
        {
            visible = value;
            // Opening rescans at once; closing clears every selection and panel flag and releases
            // the input lock.
            if (value) RefreshStations();
            else { clickedFuel = clickedCharger = clickedWeigh = clickedElevator = null; showWeigh = showElevator = false; inputBlocker.Release(); }
            // The button is synced without invoking its callbacks, which would call SetVisible
            // again.
            if (launcher != null) { if (value) launcher.SetTrue(false); else launcher.SetFalse(false); }
        }
        void HideUI() { uiHidden = true; inputBlocker.Release(); }
        void ShowUI() { uiHidden = false; }

        void OnClicked(StaticInstance instance)
        {
            // Clicks on missing or inactive instances are ignored before the catalogue lookup.
            if (instance == null || instance.gameObject == null
                || !instance.gameObject.activeInHierarchy) return;
            var def = Catalogue.Find(instance);
            if (!StaticClickRouting.OpensService(def?.ServiceAction,
                UiShowing, GuiInputBlocker.PointerBlocked)) return;
            // An elevator click sets only the elevator selection; fuel, charge and weigh
            // selections are kept for when the player returns to that panel.
            if (def.ServiceAction == "elevator")
            {
                clickedElevator = instance.UUID;
                showElevator = true;
                showWeigh = false;
                clickOpenedFrame = Time.frameCount;
                SetVisible(true);
                status = "Elevator station selected.";
                return;
            }
            showElevator = false;
            // Any action other than fuel or charge that gets past routing is stored as the
            // weighbridge selection.
            if (def.ServiceAction == "fuel") clickedFuel = instance.UUID;
            else if (def.ServiceAction == "charge") clickedCharger = instance.UUID;
            else clickedWeigh = instance.UUID;
            showWeigh = def.ServiceAction == "weigh";
            clickOpenedFrame = Time.frameCount;
            SetVisible(true);
            // The " Park within 15 m" text joins only the fuel/charge branch, because + binds
            // tighter than ?:; a pump click gives "Fuel pump selected. Park within 15 m to use
            // it." while a weighbridge click gives just "Weighbridge selected.".
            status = showWeigh ? "Weighbridge selected."
                : (def.ServiceAction == "fuel" ? "Fuel pump selected."
                : "Charging point selected.")
                + " Park within 15 m to use it.";
        }

        void RefreshStations()
        {
            // Every cached result is reset first, so a scan that stops early leaves no stale
            // station or reading behind.
            fuel = charger = weigh = null;
            weighReady = false;
            weighReason = "Drive onto the weighbridge.";
            stations.Clear();
            var vessel = FlightGlobals.ActiveVessel;
            // Recorded before the guard, so an unusable vessel still matches in Update and is not
            // rescanned every frame.
            scannedVessel = vessel;
            if (vessel == null || vessel.mainBody == null
                || vessel.mainBody.bodyName != "Kerbin" || !vessel.loaded
                || vessel.packed) return;
            // Every service instance with a catalogue definition is recorded with its UUID, action
            // and current world position.
            foreach (var instance in KKAdapter.ServiceInstances())
            {
                var def = Catalogue.Find(instance);
                if (def == null) continue;
                stations.Add(new ServiceLocation
                { Id = instance.UUID, Action = def.ServiceAction, Position = instance.gameObject.transform.position });
            }
            fuel = ServiceResources.Nearest(stations, vessel.transform.position, "fuel", clickedFuel);
            charger = ServiceResources.Nearest(stations, vessel.transform.position, "charge", clickedCharger);
            weigh = ServiceResources.Nearest(stations, vessel.transform.position, "weigh", clickedWeigh);
            // A reading is taken only if the chosen UUID still resolves to a weigh instance;
            // otherwise weighReady stays false with the default reason.
            if (weigh != null)
            {
                StaticInstance facilityInstance = API.getStaticInstanceByUUID(weigh.Id);
                if (facilityInstance != null
                    && Catalogue.Find(facilityInstance)?.ServiceAction == "weigh")
                    weighReady = ServiceWeighbridge.TryRead(vessel,
                        facilityInstance.gameObject?.transform,
                        out weighTonnes, out weighReason);
            }
        }
        /// <summary>
        /// Resolves the UUID again at call time, since the instance may have unloaded or changed
        /// since the last scan; CanServe then gives the final verdict and its reason.
        /// </summary>
        bool Ready(ServiceLocation station, out string reason)
        {
            if (station == null)
            { reason = "No matching service module is loaded nearby."; return false; }
            var instance = API.getStaticInstanceByUUID(station.Id);
            if (instance == null || instance.gameObject == null
                || Catalogue.Find(instance)?.ServiceAction != station.Action)
            { reason = "The service module is no longer available."; return false; }
            return ServiceResources.CanServe(FlightGlobals.ActiveVessel,
                instance.gameObject.transform, out reason);
        }

        /// <summary>
        /// True when a weighbridge reading succeeded or either service is ready; it drives the
        /// prompt button and the input lock while the window is closed.
        /// </summary>
        bool Nearby()
        {
            string reason;
            return weighReady || Ready(fuel, out reason) || Ready(charger, out reason);
        }
        /// <summary>
        /// A 300-wide bar centred horizontally but at least 10 px from the left: a 1920 px screen
        /// gives x = 810, while a 250 px screen gives -25, raised to 10.
        /// </summary>
        Rect Prompt { get { return new Rect(
            Math.Max(10, (Screen.width - 300) / 2), 145, 300, 34); } }
        public void Update()
        {
            if (!available) return;
            // Rescans when the active vessel changes or half a second has passed.
            if (FlightGlobals.ActiveVessel != scannedVessel || Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + .5f; RefreshStations();
            }
            // Alt+J toggles the window only while the UI is showing.
            if (UiShowing && Input.GetKeyDown(KeyCode.J)
                && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                SetVisible(!visible);
            // Locks input over the window when open, otherwise over the prompt, and only when one
            // of them is actually drawn.
            inputBlocker.Update(visible ? window : Prompt,
                HighLogic.LoadedSceneIsFlight && UiShowing && (visible || Nearby()));
        }
        public void OnGUI()
        {
            if (!available || !HighLogic.LoadedSceneIsFlight || !UiShowing) return;
            GUI.skin = HighLogic.Skin;
            if (!visible)
            {
                if (Nearby())
                {
                    // The lock is updated again during the GUI pass with the same prompt rect the
                    // button uses.
                    inputBlocker.Update(Prompt, true);
                    if (GUI.Button(Prompt, "Services available · Alt+J")) SetVisible(true);
                    inputBlocker.Consume();
                }
                return;
            }
            // Keeps the window on screen; Math.Max keeps the range valid on a screen narrower than
            // the window, e.g. 300 px wide clamps x to 0.
            window.x = Mathf.Clamp(window.x, 0, Math.Max(0, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Math.Max(0, Screen.height - window.height));
            window = inputBlocker.Window(window, DrawWindow, "Kerbin Services");
        }
        /// <summary>
        /// Draws either the elevator panel alone, or the weighbridge panel and/or the fuel and
        /// charging panels.
        /// </summary>
        void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(showElevator ? "Alt+J - elevator station"
                : showWeigh ? "Alt+J - weighbridge"
                : "Alt+J - fuel/charge · range 15 m");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(65f))) SetVisible(false);
            GUILayout.EndHorizontal();
            if (showElevator)
            {
                var instance = API.getStaticInstanceByUUID(clickedElevator);
                var state = instance == null ? null : HighwaysSave.State(instance);
                if (instance == null || instance.gameObject == null || state == null)
                    GUILayout.Label("Select a loaded elevator station.");
                else
                {
                    // Called before drawing to learn whether the supports are busy, and again
                    // after the buttons so a changed mode or arm setting is applied in the same
                    // frame.
                    var station = ElevatorStation.Apply(instance, state);
                    GUILayout.Label(station != null && station.Busy
                        ? "Supports: changing over" : "Supports: " + state.ElevatorMode);
                    // Mode and arm buttons are disabled on the opening click frame and while the
                    // supports are changing over.
                    GUI.enabled = Time.frameCount != clickOpenedFrame
                        && (station == null || !station.Busy);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Bottom")) state.ElevatorMode = "bottom";
                    if (GUILayout.Button("Top")) state.ElevatorMode = "top";
                    GUILayout.EndHorizontal();
                    // Any value other than "no" counts as extended, so an unset value shows
                    // Retract and flips to "no".
                    bool extended = state.ElevatorExtended != "no";
                    if (GUILayout.Button(extended ? "Retract landing arms" : "Extend landing arms"))
                        state.ElevatorExtended = extended ? "no" : "yes";
                    GUI.enabled = true;
                    ElevatorStation.Apply(instance, state);
                    GUILayout.Label("Use the landing arms and wheel brakes to stop.",
                        GUILayout.MaxWidth(325f));
                }
                if (GUILayout.Button("Fuel / charging")) showElevator = false;
                GUILayout.Label(status, GUILayout.MaxWidth(325f));
                GUI.DragWindow(new Rect(0, 0, 350, 24));
                return;
            }
            // The weighbridge section also appears without selection whenever a reading succeeded;
            // with showWeigh false, the fuel and charging panels are drawn beneath it.
            if (showWeigh || weighReady)
            {
                GUILayout.Label("Weighbridge");
                GUILayout.Label(weighReason, GUILayout.MaxWidth(325f));
                if (weighReady)
                    GUILayout.Label("Total vessel mass: "
                        + weighTonnes.ToString("0.000",
                        System.Globalization.CultureInfo.InvariantCulture) + " t");
                if (GUILayout.Button("Fuel / charging")) showWeigh = false;
            }
            if (!showWeigh)
            {
                DrawFacility("Fuel", fuel, true);
                GUILayout.Space(8f);
                DrawFacility("Charging", charger, false);
            }
            GUILayout.Space(8f);
            GUILayout.Label(status, GUILayout.MaxWidth(325f));
            GUI.DragWindow(new Rect(0, 0, 350, 24));
        }

        void DrawFacility(string title, ServiceLocation station, bool refuel)
        {
            string reason;
            bool ready = Ready(station, out reason);
            var vessel = FlightGlobals.ActiveVessel;
            string range = station == null || vessel == null ? ""
                : " · " + ServiceResources.Format(Vector3.Distance(
                    vessel.transform.position, station.Position)) + " m";
            GUILayout.Label(title + range);
            GUILayout.Label(reason, GUILayout.MaxWidth(325f));
            // Capacities are read only for a loaded, unpacked vessel with a root part; otherwise
            // they stay 0 and the button is disabled.
            bool measurable = vessel != null && vessel.loaded && !vessel.packed
                && vessel.rootPart != null;
            double lf = measurable && refuel ? ServiceResources.Capacity(vessel, "LiquidFuel") : 0;
            double ox = measurable && refuel ? ServiceResources.Capacity(vessel, "Oxidizer") : 0;
            double ec = measurable && !refuel ? ServiceResources.Capacity(vessel, "ElectricCharge") : 0;
            GUILayout.Label(refuel ? "Tank space: LF " + ServiceResources.Format(lf)
                + " / OX " + ServiceResources.Format(ox)
                : "Battery space: " + ServiceResources.Format(ec) + " EC");
            double price = ServicePayments.Quote(refuel ? new[] { lf, ox } : new[] { ec }, Prices(refuel));
            // A zero price is always affordable; otherwise Funding must exist, its funds must pass
            // Valid and cover the whole fill price.
            bool affordable = price == 0 || Funding.Instance != null && ServicePayments.Valid(Funding.Instance.Funds) && Funding.Instance.Funds >= price;
            GUILayout.Label(price > 0 ? "Fill price: " + ServiceResources.Format(price) + " Funds" + (affordable ? "" : " · insufficient Funds") : "No charge.");
            // The button needs a ready station, enough funds, a frame other than the opening
            // click, and positive space: LF plus OX for fuel, EC for charging.
            GUI.enabled = ready && affordable && Time.frameCount != clickOpenedFrame
                && (refuel ? lf + ox > 0 : ec > 0);
            if (GUILayout.Button(refuel ? "Refuel LF + OX" : "Recharge EC")) Transfer(refuel);
            GUI.enabled = true;
        }
        /// <summary>
        /// Outside career, or with charging turned off, returns zeros of the matching length (two
        /// for fuel, one for EC), so the quote is free. In career, fuel and oxidizer cost the
        /// resource's unit cost times a multiplier, while EC uses a flat price setting.
        /// </summary>
        static double[] Prices(bool refuel)
        {
            var game = HighLogic.CurrentGame;
            var settings = game == null ? null : game.Parameters.CustomParams<ServiceSettings>();
            if (game == null || game.Mode != Game.Modes.CAREER || !settings.ChargeCareerFunds)
                return new double[refuel ? 2 : 1];
            if (!refuel) return new double[] { settings.ElectricChargePrice };
            return new[] { UnitCost("LiquidFuel") * settings.LiquidFuelMultiplier,
                UnitCost("Oxidizer") * settings.OxidizerMultiplier };
        }

        /// <summary>
        /// Yields 0 when the resource library is missing or has no definition for the name.
        /// </summary>
        static double UnitCost(string name)
        {
            var definition = PartResourceLibrary.Instance == null ? null : PartResourceLibrary.Instance.GetDefinition(name);
            return definition == null ? 0 : definition.unitCost;
        }

        /// <summary>
        /// Rescans first so the station, distance and vessel are current at the moment of the
        /// click, then rechecks readiness before any resources or funds move.
        /// </summary>
        void Transfer(bool refuel)
        {
            try
            {
                RefreshStations();
                var station = refuel ? fuel : charger;
                string reason;
                if (!Ready(station, out reason)) { status = reason; return; }
                var vessel = FlightGlobals.ActiveVessel;
                var names = refuel
                    ? new[] { "LiquidFuel", "Oxidizer" }
                    : new[] { "ElectricCharge" };
                double[] capacities = names.Select(name =>
                    ServiceResources.Capacity(vessel, name)).ToArray();
                Funding funding = Funding.Instance;
                double paid;
                // Purchase gets per-resource capacities and prices, the current funds (NaN when
                // there is no Funding), a callback that passes amounts straight to AddFunds, and a
                // callback that adds up to a limit of resource i; amounts uses the same index
                // order as names.
                double[] amounts = ServicePayments.Purchase(capacities, Prices(refuel),
                    funding == null ? double.NaN : funding.Funds,
                    funding == null ? (Action<double>)null :
                        amount => funding.AddFunds(amount,
                            TransactionReasons.None),
                    (i, limit) => ServiceResources.Add(vessel, names[i], limit),
                    out paid);
                if (refuel)
                {
                    status = "Added " + ServiceResources.Format(amounts[0])
                        + " LF and " + ServiceResources.Format(amounts[1]) + " OX.";
                }
                else
                    status = "Added " + ServiceResources.Format(amounts[0]) + " EC.";
                if (paid > 0) status += " Paid " + ServiceResources.Format(paid) + " Funds.";
            }
            catch (Exception ex)
            {
                // Any exception is shown in the window as its innermost message and also logged.
                status = "Service failed: " + ex.GetBaseException().Message;
                Debug.LogException(ex);
            }
        }
    }

    static class ServiceWeighbridge
    {
        /// <summary>
        /// Centre of the vertical tolerance used by OnPlatform.
        /// </summary>
        internal const float DeckHeight = 0.12f;

        /// <summary>
        /// A box in the facility's local space: |x| ≤ 3, |z| ≤ 6, and y from -2.88 to 3.12. For
        /// example (2.5, 1.0, -5) passes, while (3.5, 1.0, 0) or any NaN coordinate fails.
        /// </summary>
        internal static bool OnPlatform(Vector3 local) =>
            Finite(local.x) && Finite(local.y) && Finite(local.z)
            && Math.Abs(local.x) <= 3f
            && Math.Abs(local.z) <= 6f
            && Math.Abs(local.y - DeckHeight) <= 3f;

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Requires the active, loaded, unpacked, landed vessel on Kerbin with a root part, and an
        /// active facility. Any failed guard returns false with the default reason. On success the
        /// reason becomes the vessel's display name.
        /// </summary>
        internal static bool TryRead(Vessel vessel, Transform facility,
            out double tonnes, out string reason)
        {
            tonnes = 0; reason = "Drive onto the weighbridge.";
            if (vessel == null || !vessel.isActiveVessel
                || vessel.mainBody == null
                || vessel.mainBody.bodyName != "Kerbin"
                || !vessel.loaded || vessel.packed
                || vessel.rootPart == null || !vessel.Landed
                || facility == null
                || !facility.gameObject.activeInHierarchy) return false;
            // The vessel position is taken into the facility's frame, so the platform box follows
            // the facility's rotation.
            Vector3 local = facility.InverseTransformPoint(
                vessel.transform.position);
            if (!OnPlatform(local)) return false;
            tonnes = vessel.GetTotalMass();
            // A NaN, infinite or negative total mass is rejected with its own reason.
            if (double.IsNaN(tonnes) || double.IsInfinity(tonnes)
                || tonnes < 0)
            { reason = "Mass reading unavailable."; return false; }
            reason = vessel.GetDisplayName(); return true;
        }
    }
}

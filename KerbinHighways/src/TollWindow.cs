/*
 * Runs toll plazas during flight. Update runs ten times a second and rebuilds gates once a second,
 * one per loaded toll plaza, with barriers for every lane on both sides. It refreshes each barrier
 * and mirrors paid permits into the road state's TollTickets, so they survive a save and are
 * restored by the next scan. The window opens when the active vessel enters an unpaid lane's
 * approach at a plaza that requires payment, or when a toll plaza is clicked. Pay charges game
 * funds through the lane's permit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KerbinHighways
{
    /// <summary>Flight-scene toll plaza window and lane barrier control.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class TollWindow : MonoBehaviour
    {
        /// <summary>
        /// Records the plaza's static instance, definition and transform, so Scan can tell when the
        /// plaza object has been replaced.
        /// </summary>
        private sealed class Gate
        {
            internal KerbalKonstructs.Core.StaticInstance Instance;
            internal RoadDefinition Definition;
            internal Transform Root;
            internal readonly List<TollBarrier> Barriers = new List<TollBarrier>();
            internal void Dispose()
            {
                foreach (var b in Barriers) b.Dispose();
                Barriers.Clear();
            }
        }

        private readonly GuiInputBlocker blocker =
            new GuiInputBlocker(19760221, "KerbinHighwaysTolls");
        private readonly Dictionary<string, Gate> gates =
            new Dictionary<string, Gate>();
        /// <summary>
        /// dismissed stops the window reopening by itself after Close until the vessel has left
        /// every approach zone.
        /// </summary>
        private bool visible, hidden, enabledDraft, edit, dismissed;
        private string selected;
        /// <summary>
        /// openedFrame disables the window's controls on the frame it opened; generation follows
        /// the save's load count, so a reload rebuilds all gates.
        /// </summary>
        private int openedFrame, generation = -1;
        /// <summary>
        /// nextTick spaces Update work 0.1 seconds apart in unscaled time; nextScan spaces rescans
        /// one second apart, and setting it to 0 forces a rescan.
        /// </summary>
        private float nextTick, nextScan;
        private Rect window = new Rect(845, 110, 370, 330);
        private string feeDraft = "10", status = "Stop before the barrier to pay.";
        private HighwaysSave save;

        private bool UiShowing => !hidden
            && (KSP.UI.UIMasterController.Instance == null
                || KSP.UI.UIMasterController.Instance.IsUIShowing);
        private bool Career => HighLogic.CurrentGame != null
            && HighLogic.CurrentGame.Mode == Game.Modes.CAREER;
        /// <summary>
        /// Payment applies only in career, with the game switch on, the plaza enabled and a nonzero
        /// fee.
        /// </summary>
        private bool Required(RoadState state) => TollPassage.PaymentRequired(Career,
            HighLogic.CurrentGame != null && HighLogic.CurrentGame.Parameters
                .CustomParams<TollSettings>().RequirePayments, state.TollEnabled,
            state.TollCost);

        public void Start()
        {
            Catalogue.Load();
            KerbalKonstructs.API.RegisterOnStaticClicked(Clicked);
            GameEvents.onHideUI.Add(Hide); GameEvents.onShowUI.Add(Show);
        }

        public void OnDestroy()
        {
            KerbalKonstructs.API.UnRegisterOnStaticClicked(Clicked);
            GameEvents.onHideUI.Remove(Hide); GameEvents.onShowUI.Remove(Show);
            blocker.Release(); Clear();
        }

        /// <summary>Do not leave a click blocker behind after a scene change.</summary>
        public void OnDisable()
        {
            blocker.Release();
            Clear();
        }

        private void Clear() { foreach (var g in gates.Values) g.Dispose(); gates.Clear(); }
        private void Hide() { hidden = true; blocker.Release(); }
        private void Show() => hidden = false;

        /// <summary>
        /// Copies the plaza's current settings into the drafts and opens the window in view mode;
        /// an instance without saved road state is ignored.
        /// </summary>
        private void Select(string uuid)
        {
            var instance = KerbalKonstructs.API.getStaticInstanceByUUID(uuid);
            var state = HighwaysSave.State(instance);
            if (state == null) return;
            selected = uuid; enabledDraft = state.TollEnabled;
            feeDraft = Numbers.S(state.TollCost);
            openedFrame = Time.frameCount; visible = true; edit = false;
        }

        private void Clicked(KerbalKonstructs.Core.StaticInstance instance)
        {
            if (instance == null || instance.gameObject == null
                || !instance.gameObject.activeInHierarchy) return;
            var definition = Catalogue.Find(instance);
            // The window opens only when StaticClickRouting answers true for this definition's
            // service action, UI visibility and pointer state.
            if (!StaticClickRouting.OpensToll(definition?.ServiceAction,
                UiShowing, GuiInputBlocker.PointerBlocked)) return;
            Select(instance.UUID);
        }

        /// <summary>Keep one gate per loaded toll plaza, with a barrier for each lane on both sides.</summary>
        private void Scan()
        {
            var found = new HashSet<string>();
            foreach (var state in HighwaysSave.Current.Roads.Values.ToArray())
            {
                if (!Catalogue.ById.TryGetValue(state.Definition, out var definition)
                    || definition.ServiceAction != "toll") continue;
                var instance = KerbalKonstructs.API.getStaticInstanceByUUID(state.Uuid);
                if (instance?.gameObject == null || !instance.gameObject.activeInHierarchy) continue;
                // An existing gate is rebuilt when the plaza's instance, root transform or
                // definition differs, because its barriers belong to the old objects.
                if (gates.TryGetValue(state.Uuid, out var gate)
                    && (gate.Instance != instance || gate.Root != instance.gameObject.transform
                        || gate.Definition.Id != definition.Id))
                {
                    gate.Dispose(); gates.Remove(state.Uuid); gate = null;
                }
                if (gate == null)
                {
                    gate = new Gate { Instance = instance, Definition = definition,
                        Root = instance.gameObject.transform };
                    gates[state.Uuid] = gate;
                    // The lane count comes from the definition family: 3 for D3M and D3, 2 for D2,
                    // otherwise 1; each side gets that many barriers.
                    int lanes = definition.Family == "D3M" || definition.Family == "D3" ? 3
                        : definition.Family == "D2" ? 2 : 1;
                    foreach (int side in new[] { -1, 1 })
                    {
                        for (int lane = 0; lane < lanes; lane++)
                        {
                            var barrier = new TollBarrier(instance.gameObject.transform,
                                side, lane, lanes, (float)definition.TollHalfWidth);
                            // Tickets are keyed "side:lane", for example "-1:2"; a parsable vessel
                            // id restores that lane's paid permit after a load.
                            if (state.TollTickets.TryGetValue(side + ":" + lane, out string ticket)
                                && Guid.TryParse(ticket, out var id)) barrier.Permit.Restore(id);
                            gate.Barriers.Add(barrier);
                        }
                    }
                }
                found.Add(state.Uuid);
            }
            // Gates for plazas not seen in this scan, because their state, definition or object is
            // gone or inactive, are disposed.
            foreach (var stale in gates.Keys.Where(id => !found.Contains(id)).ToArray())
            { gates[stale].Dispose(); gates.Remove(stale); }
        }

        /// <summary>
        /// Only a loaded, unpacked, landed vessel on Kerbin with a root part can use a toll lane.
        /// </summary>
        private bool Eligible(Vessel v) => v != null && v.loaded && !v.packed
            && v.Landed && v.rootPart != null && v.mainBody?.bodyName == "Kerbin";

        private TollBarrier Approach(string uuid)
        {
            var v = FlightGlobals.ActiveVessel;
            if (!Eligible(v) || !gates.TryGetValue(uuid ?? "", out var gate)
                || gate.Instance?.gameObject == null) return null;
            // The vessel position is moved into plaza-local space, where the approach zones are
            // defined, and the first lane whose zone contains it is returned.
            var p = gate.Instance.gameObject.transform.InverseTransformPoint(v.transform.position);
            return gate.Barriers.FirstOrDefault(b => b.AtApproach(p));
        }

        public void Update()
        {
            // The blocker updates every frame, ahead of the throttle below.
            blocker.Update(window, visible && UiShowing && HighLogic.LoadedSceneIsFlight);
            var current = HighwaysSave.Current;
            // A different save object or a new load generation discards all gates and window state
            // and forces an immediate rescan.
            if (current != save || current != null && current.LoadGeneration != generation)
            {
                Clear(); save = current; generation = current?.LoadGeneration ?? -1;
                visible = false; dismissed = false; nextScan = 0;
            }
            // While the save is restoring or reports an error, no gates are kept; Clear reopens
            // authored barriers and destroys built ones.
            if (current == null || current.IsRestoring || !string.IsNullOrEmpty(current.RestoreError))
            {
                Clear(); nextScan = 0; return;
            }
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .1f;
            try
            {
                if (Time.unscaledTime >= nextScan) { Scan(); nextScan = Time.unscaledTime + 1; }
                bool atAny = false;
                foreach (var g in gates)
                {
                    if (!current.Roads.TryGetValue(g.Key, out var state)) continue;
                    bool required = Required(state);
                    foreach (var b in g.Value.Barriers)
                    {
                        // Barriers are refreshed even at plazas that do not require payment, which
                        // opens them.
                        b.Refresh(!required);
                        string ticketKey = b.Side + ":" + b.Lane;
                        // Mirrors each permit into the saved state: a lane paid before saving is
                        // restored by Scan, and a cleared permit removes its ticket.
                        if (b.Permit.Paid) state.TollTickets[ticketKey] = b.Permit.Vessel.ToString();
                        else state.TollTickets.Remove(ticketKey);
                    }
                    var barrier = Approach(g.Key);
                    if (barrier == null) continue;
                    atAny = true;
                    // Opens the window by itself only when it is not already visible, was not
                    // closed during this approach, the UI is showing and construction is not open.
                    if (required && !barrier.Permit.Paid && !visible && !dismissed && UiShowing
                        && !StaticClickRouting.ConstructionOpen)
                    {
                        Select(g.Key);
                        status = "Stop, then pay to raise this lane's barrier.";
                    }
                }
                // Leaving every approach zone lets the window open by itself again.
                if (!atAny) dismissed = false;
            }
            catch (Exception ex)
            { Debug.LogError("[KerbinHighways] Toll update: " + ex); nextScan = 0; }
        }

        private void Pay()
        {
            var vessel = FlightGlobals.ActiveVessel;
            var barrier = Approach(selected);
            var state = HighwaysSave.State(KerbalKonstructs.API.getStaticInstanceByUUID(selected));
            // Payment needs the vessel in a lane approach and moving no faster than 1 at the
            // surface.
            if (barrier == null || state == null || !Eligible(vessel) || vessel.srfSpeed > 1)
            { status = "Stop before the barrier in your lane to pay."; return; }
            if (!Required(state)) { status = "This plaza is free; no payment is needed."; return; }
            var funds = Funding.Instance;
            // Required has already passed, so true is given as the enabled flag. A missing Funding
            // instance gives a NaN balance, which Charge turns into Unavailable. The debit adds
            // the negated fee, so funds drop by the fee.
            bool ok = barrier.Permit.Purchase(vessel.id, Career, true, state.TollCost,
                funds != null ? funds.Funds : double.NaN,
                amount => funds.AddFunds(amount, TransactionReasons.None),
                out var result);
            if (ok && barrier.Permit.Paid)
                state.TollTickets[barrier.Side + ":" + barrier.Lane] = vessel.id.ToString();
            status = ok ? "Paid " + Numbers.S(state.TollCost) + " Funds. Your lane is open."
                : result == TollPayment.Insufficient ? "Insufficient Funds. The barrier stays closed."
                : "Payment unavailable. The barrier stays closed.";
            // Refreshing here opens the lane at once instead of waiting for the next tick.
            barrier.Refresh(!Required(state));
        }

        public void OnGUI()
        {
            if (!visible || !UiShowing || !HighLogic.LoadedSceneIsFlight) return;
            if (KerbalKonstructs.API.getStaticInstanceByUUID(selected)?.gameObject == null)
            { visible = false; blocker.Release(); return; }
            GUI.skin = HighLogic.Skin;
            // Keeps the window on screen; Math.Max stops the clamp range from inverting when the
            // screen is smaller than the window.
            window.x = Mathf.Clamp(window.x, 0, Math.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Math.Max(0f, Screen.height - window.height));
            window = blocker.Window(window, Draw, "Kerbin Highways · toll plaza");
        }

        private void Draw(int id)
        {
            // Controls are disabled on the frame the window opened, so input from that same frame
            // cannot press them.
            bool controlsEnabled = Time.frameCount != openedFrame;
            GUI.enabled = controlsEnabled;
            if (GUILayout.Button("Close")) { visible = false; dismissed = true; blocker.Release(); }
            var state = HighwaysSave.State(KerbalKonstructs.API.getStaticInstanceByUUID(selected));
            if (state == null) return;
            bool required = Required(state);
            var barrier = Approach(selected);
            var vessel = FlightGlobals.ActiveVessel;
            GUILayout.Label(required ? "Fee: " + Numbers.S(state.TollCost) + " Funds" : "Free passage — barriers open");
            if (Funding.Instance != null) GUILayout.Label("Balance: " + Numbers.S(Funding.Instance.Funds) + " Funds");
            // The pay button works only when payment applies, the vessel is eligible and stopped
            // in a lane approach, and the lane has no permit yet.
            GUI.enabled = controlsEnabled && required && barrier != null && Eligible(vessel)
                && vessel.srfSpeed <= 1 && !barrier.Permit.Paid;
            if (GUILayout.Button("Pay " + Numbers.S(state.TollCost) + " Funds and open barrier")) Pay();
            GUI.enabled = controlsEnabled;
            edit = GUILayout.Toggle(edit, "Edit plaza settings");
            if (edit)
            {
                // The game switch takes effect as soon as it is toggled, unlike the plaza
                // settings, which wait for Apply.
                var global = HighLogic.CurrentGame.Parameters.CustomParams<TollSettings>();
                global.RequirePayments = GUILayout.Toggle(global.RequirePayments,
                    "Game setting: require toll payments");
                enabledDraft = GUILayout.Toggle(enabledDraft, "Require payment at this plaza");
                GUILayout.Label("Fee (0 means free passage)");
                feeDraft = GUILayout.TextField(feeDraft, 20);
                if (GUILayout.Button("Apply plaza settings"))
                {
                    // The fee parses with Numbers.Culture and must pass ValidFee; on success,
                    // clearing nextTick makes the next Update refresh barriers with the new
                    // settings.
                    if (!double.TryParse(feeDraft, NumberStyles.Float, Numbers.Culture, out double fee)
                        || !TollPassage.ValidFee(fee)) status = "Enter a fee from 0 to 1,000,000.";
                    else { state.TollEnabled = enabledDraft; state.TollCost = fee;
                        status = "Applied. Save the game to retain these settings."; nextTick = 0; }
                }
            }
            GUI.enabled = true;
            GUILayout.Label(status);
            // Only the top strip, 24 high, drags the window.
            GUI.DragWindow(new Rect(0, 0, 370, 24));
        }
    }
}

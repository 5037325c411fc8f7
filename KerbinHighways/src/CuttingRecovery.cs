/*
 * Once per second of unscaled time during flight on Kerbin, this checks whether the active vessel
 * is on or just above the surface and, if so, asks NativeCuttings to reconcile the loaded terrain
 * quads. A static policy helper decides whether a terrain patch pose has changed enough to count
 * as moved. Exceptions from reconciliation are caught and logged at most once every 30 seconds, so
 * a repeating failure neither stops the frame loop nor floods the log.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class CuttingRecoveryPolicy
    {
        /// <summary>
        /// A pose counts as moved when the origin shifts by more than 0.01 (squared 0.0001) or any
        /// basis axis changes by more than 0.0001 (squared 1e-8). Smaller drift is treated as the
        /// same pose.
        /// </summary>
        internal static bool Moved(TerrainPatchFrame.Pose before, TerrainPatchFrame.Pose after)
        {
            return (before.Origin - after.Origin).sqrMagnitude > 0.0001 ||
                (before.Basis.X - after.Basis.X).sqrMagnitude > 0.00000001 ||
                (before.Basis.Y - after.Basis.Y).sqrMagnitude > 0.00000001 ||
                (before.Basis.Z - after.Basis.Z).sqrMagnitude > 0.00000001;
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class CuttingRecovery : MonoBehaviour
    {
        private float next;
        private float nextError;
        public void LateUpdate()
        {
            // The next-run time is pushed forward before the scene checks, so frames that bail out
            // still wait a full second before trying again.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            var save = HighwaysSave.Current;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (!HighLogic.LoadedSceneIsFlight || MapView.MapIsEnabled || save == null
                || save.IsRestoring || body == null || body.bodyName != "Kerbin")
                return;
            PQS pqs = body.pqsController;
            if (pqs == null || !pqs.isAlive || !pqs.isActive || pqs.target == null) return;
            try { ReconcileNearSurface(body); }
            catch (Exception e)
            {
                if (Time.unscaledTime >= nextError)
                {
                    // This uses a separate timer from next, so reconciliation keeps retrying every
                    // second while the warning is written only every 30 seconds.
                    nextError = Time.unscaledTime + 30f;
                    Debug.LogWarning("[KerbinHighways] Cutting patch recovery: " +
                        e.GetBaseException().Message);
                }
            }
        }

        internal static bool ShouldRecoverAtSurface(bool onGround, double radarAltitude,
            double verticalSpeed)
        {
            // A vessel on the ground always qualifies. Otherwise radar altitude must be between 0
            // and 150 and vertical speed at most 5, so a radar altitude of 120 while climbing at 6
            // returns false.
            return onGround || (radarAltitude >= 0d && radarAltitude <= 150d &&
                verticalSpeed <= 5d);
        }

        private static void ReconcileNearSurface(CelestialBody body)
        {
            var vessel = FlightGlobals.ActiveVessel;
            // PRELAUNCH counts as grounded, so a vessel sitting on the pad triggers recovery.
            if (vessel == null || !ShouldRecoverAtSurface(vessel.LandedOrSplashed ||
                vessel.situation == Vessel.Situations.PRELAUNCH,
                vessel.radarAltitude, vessel.verticalSpeed)) return;
            NativeCuttings.ReconcileLoadedQuads(body);
        }
    }
}

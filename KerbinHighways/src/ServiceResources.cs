/*
 * Picks the service station a vessel should use and checks whether that vessel can be served. It
 * then measures free tank space and pumps resources into it. Nearest selects a station by action,
 * CanServe gives a readable reason for the first failed check, and Add fills up to the free space
 * reported by Capacity. Everything is measured in Unity world units against a 15 m radius.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class ServiceLocation
    {
        internal string Id, Action;
        internal Vector3 Position;
    }

    internal static class ServiceResources
    {
        internal const float ServiceRadius = 15f;

        /// <summary>
        /// Negative, NaN or infinite distances are out of range; exactly 15 is in range.
        /// </summary>
        internal static bool InRange(double distance)
            { return !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0 && distance <= ServiceRadius; }

        internal static ServiceLocation Nearest(IEnumerable<ServiceLocation> stations, Vector3 origin, string action, string preferredId = null)
        {
            ServiceLocation selected = null;
            float best = float.PositiveInfinity;
            foreach (ServiceLocation station in stations)
            {
                if (station == null || string.IsNullOrEmpty(station.Id) || station.Action != action) continue;
                // With a preferred id only that station can be chosen; null is returned if it is
                // not present.
                if (!string.IsNullOrEmpty(preferredId) && station.Id != preferredId) continue;
                float distance = Vector3.Distance(origin, station.Position);
                if (float.IsNaN(distance) || float.IsInfinity(distance)) continue;
                // Equal distances go to the ordinally smaller Id, so the choice does not depend on
                // enumeration order.
                if (distance < best || (distance == best && (selected == null || string.CompareOrdinal(station.Id, selected.Id) < 0)))
                {
                    selected = station;
                    best = distance;
                }
            }
            return selected;
        }

        internal static bool CanServe(Vessel vessel, Transform facility, out string reason)
        {
            // Checks run in order and the reason given is the first one that fails.
            if (vessel == null) { reason = "No active vessel."; return false; }
            if (!vessel.isActiveVessel) { reason = "Switch to the vessel you want to service."; return false; }
            if (vessel.mainBody == null || vessel.mainBody.bodyName != "Kerbin")
                { reason = "Kerbin service facilities only operate on Kerbin."; return false; }
            if (!vessel.loaded || vessel.packed || vessel.rootPart == null)
                { reason = "The vessel must be loaded and unpacked."; return false; }
            if (!vessel.Landed) { reason = "Land or park the vessel in the service area first."; return false; }
            if (facility == null || !facility.gameObject.activeInHierarchy)
                { reason = "The service building is not loaded."; return false; }
            // Distance is measured between the vessel's and the facility's transform origins, not
            // their nearest surfaces.
            float distance = Vector3.Distance(vessel.transform.position, facility.position);
            if (!InRange(distance))
                { reason = "Move within " + Format(ServiceRadius) + " m of the service module (currently " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m)."; return false; }
            reason = "Ready to service " + vessel.GetDisplayName() + ".";
            return true;
        }

        internal static double Capacity(Vessel vessel, string resourceName)
        {
            if (vessel == null || vessel.rootPart == null || PartResourceLibrary.Instance == null) return 0;
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(resourceName);
            if (definition == null) return 0;
            double amount, max;
            vessel.GetConnectedResourceTotals(definition.id, out amount, out max, false);
            // Free space is max minus amount across connected totals, never negative.
            return Math.Max(0, max - amount);
        }

        internal static double Add(Vessel vessel, string resourceName, double limit = double.PositiveInfinity)
        {
            double amount = Math.Min(Capacity(vessel, resourceName), limit);
            if (amount <= 0) return 0;
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(resourceName);
            // A negative request pushes the resource into the vessel; the returned value is
            // negative for what was stored, so it is negated to give the amount added.
            double obtained = vessel.RequestResource(vessel.rootPart, definition.id, -amount, true, false);
            return Math.Max(0, -obtained);
        }

        /// <summary>
        /// Up to two decimals in invariant culture: 15 becomes "15" and 2.5 becomes "2.5".
        /// </summary>
        internal static string Format(double amount) { return amount.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}

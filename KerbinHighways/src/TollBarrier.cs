/*
 * Models one lane barrier on one side of a toll plaza, in the plaza's local space, where side is
 * -1 or 1 and x times side runs outward from the centerline. The constructor either adopts a pivot
 * authored in the plaza model under a matching name or builds a yellow cube; either way the
 * barrier starts open. Each tick, Refresh updates the lane's permit from where the paid vessel is
 * and decides open or closed. It holds off closing while any loaded vessel's collider overlaps the
 * closed volume. Dispose removes built objects and reopens authored ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class TollBarrier
    {
        /// <summary>
        /// Low and High are the lane's outward distances from the centerline; Z is the plaza-local
        /// line the barrier stands on: 74 for side -1 and 66 for side 1.
        /// </summary>
        internal readonly int Side, Lane;
        internal readonly float Low, High, Z;
        private readonly GameObject pivot;
        private readonly Collider[] colliders;
        private readonly bool authored;
        private readonly Material material;
        internal bool Open { get; private set; } = true;
        internal readonly TollPermit Permit = new TollPermit();
        /// <summary>
        /// Plaza-local box around the closed barrier, one unit wider than the lane and two units
        /// tall, used to find vehicles in the way before closing.
        /// </summary>
        private readonly Bounds closedBounds;

        /// <summary>
        /// The barrier is open when no payment is required or the lane holds a paid permit.
        /// </summary>
        internal static bool ShouldOpen(bool required, TollPermit permit) => !required || permit.Paid;

        /// <summary>Lane bounds across the gate, from near the centerline out to the half width.</summary>
        internal static Vector2 Span(int lane, int lanes, float half) => new Vector2(
            lane == 0 ? 0.22f : 5.5f + 7 * lane - 3.5f,
            lane == lanes - 1 ? half : 5.5f + 7 * lane + 3.5f);

        internal TollBarrier(Transform parent, int side, int lane, int lanes, float half)
        {
            Side = side; Lane = lane;
            // Lanes are 7 wide and centred at 5.5 plus 7 per lane, except that the innermost
            // starts near the centerline and the outermost reaches the half width. Example: with
            // three lanes and half 24, the spans are 0.22–9, 9–16 and 16–24.
            var span = Span(lane, lanes, half);
            Low = span.x; High = span.y; Z = side < 0 ? 74 : 66;
            float width = High - Low;
            // An authored pivot named KH_TollBarrier_side_lane anywhere under the plaza, inactive
            // children included, takes precedence over building one.
            var authoredPivot = parent.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "KH_TollBarrier_" + side + "_" + lane);
            if (authoredPivot != null)
            {
                authored = true;
                pivot = authoredPivot.gameObject;
                colliders = pivot.GetComponentsInChildren<Collider>(true);
                closedBounds = new Bounds(
                    new Vector3(side * (Low + High) * .5f, .65f, Z),
                    new Vector3(width + 1f, 2f, .9f));
                SetOpen(true);
            }
            else
            {
                pivot = new GameObject("KH_TollBarrier_" + side + "_" + lane);
                pivot.transform.SetParent(parent, false);
                // The pivot sits at the lane's inner edge; the cube is offset by half the width
                // times side, so it extends outward across the lane.
                pivot.transform.localPosition = new Vector3(side * Low, .05f, Z);
                var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
                visual.name = "Payment barrier"; visual.layer = 15;
                visual.transform.SetParent(pivot.transform, false);
                visual.transform.localPosition = new Vector3(side * width * .5f, .6f, 0);
                visual.transform.localScale = new Vector3(width, 1.2f, .22f);
                // Falls back to the Standard shader when KSP/Diffuse is not found; this material
                // is owned here and destroyed in Dispose.
                material = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Standard"));
                material.color = new Color(.95f, .72f, .08f, 1);
                visual.GetComponent<Renderer>().sharedMaterial = material;
                colliders = new[] { visual.GetComponent<BoxCollider>() };
                closedBounds = new Bounds(
                    new Vector3(side * (Low + High) * .5f, .65f, Z),
                    new Vector3(width + 1f, 2f, .9f));
                SetOpen(true);
            }
        }

        internal bool AtApproach(Vector3 p) => InApproach(p, Side, Low, High);

        /// <summary>
        /// The approach zone is the lane's x range, a height band from -0.5 to 8, and a 35-long
        /// stretch of z ending at the barrier line: 39 to 74 for side -1 and 66 to 101 for side 1.
        /// A point with NaN or infinite coordinates never matches.
        /// </summary>
        internal static bool InApproach(Vector3 p, int side, float low, float high)
        {
            float z = side < 0 ? 74 : 66;
            return TollPassage.ValidPoint(p) && p.x * side >= low && p.x * side <= high
                && p.y >= -.5f && p.y <= 8
                && (side < 0 ? p.z >= z - 35 && p.z <= z : p.z <= z + 35 && p.z >= z);
        }

        /// <summary>
        /// Only loaded vessels within 400 of the plaza root are checked. Each enabled, non-trigger
        /// collider's world bounds are moved corner by corner into plaza space, so plaza rotation
        /// is accounted for, and the resulting box is tested against closedBounds.
        /// </summary>
        private bool Occupied()
        {
            var parent = pivot.transform.parent;
            foreach (var vessel in FlightGlobals.VesselsLoaded ?? new List<Vessel>())
            {
                if (vessel == null || vessel.gameObject == null
                    || Vector3.Distance(vessel.transform.position, parent.position) > 400f)
                    continue;
                foreach (var c in vessel.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger) continue;
                    Bounds b = c.bounds; var min = b.min; var max = b.max;
                    var local = new Bounds(parent.InverseTransformPoint(min), Vector3.zero);
                    for (int i = 0; i < 8; i++)
                        local.Encapsulate(parent.InverseTransformPoint(new Vector3(
                            (i & 1) == 0 ? min.x : max.x,
                            (i & 2) == 0 ? min.y : max.y,
                            (i & 4) == 0 ? min.z : max.z)));
                    if (local.Intersects(closedBounds)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passing free as true opens the barrier whatever the permit says. A paid permit is
        /// dropped once its vessel is no longer loaded; otherwise Observe clears it when the vessel
        /// leaves this side's stretch of the plaza.
        /// </summary>
        internal void Refresh(bool free)
        {
            if (Permit.Paid)
            {
                var vessel = FlightGlobals.ActiveVessel != null
                    && FlightGlobals.ActiveVessel.id == Permit.Vessel
                        ? FlightGlobals.ActiveVessel
                        : FlightGlobals.VesselsLoaded?.FirstOrDefault(
                            v => v != null && v.id == Permit.Vessel);
                if (vessel == null || vessel.gameObject == null) Permit.Reset();
                else Permit.Observe(pivot.transform.parent
                    .InverseTransformPoint(vessel.transform.position).z, Side);
            }
            bool want = ShouldOpen(!free, Permit);
            // A barrier that should close but has a vehicle in the way stays open and is tried
            // again on the next Refresh.
            if (!want && Open && Occupied()) return;
            SetOpen(want);
        }

        private void SetOpen(bool value)
        {
            Open = value;
            // Open disables the colliders and drops the pivot to a height of -1.25; closed enables
            // them and sets the height to 0.05.
            foreach (var c in colliders) { c.isTrigger = false; c.enabled = !value; }
            pivot.transform.localRotation = Quaternion.identity;
            pivot.transform.localPosition = new Vector3(Side * Low, value ? -1.25f : .05f, Z);
        }

        internal void Dispose()
        {
            if (pivot != null)
            {
                // Authored pivots belong to the plaza model, so they are only reopened, while
                // built ones are destroyed.
                if (authored) SetOpen(true);
                else UnityEngine.Object.Destroy(pivot);
            }
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}

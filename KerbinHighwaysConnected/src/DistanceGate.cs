/*
 * Skips terrain cutting for quads far from anything the player can see. Bind compiles a reader for
 * the Quad field of the mesh service's nested State. Eligible then takes a state object and a
 * verdict, and turns a true verdict false when the quad's bounds lie beyond Range of every focus
 * point. Focus points are the active vessel in flight and the main camera outside map view,
 * gathered once per frame into a shared list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    internal static class DistanceGate
    {
        /// <summary>
        /// Compared squared with Bounds.SqrDistance, which is zero for a point inside the bounds,
        /// so distance is measured to the nearest face rather than the centre.
        /// </summary>
        internal const float Range = 62500f;
        const float RangeSquared = Range * Range;

        // Reads the quad from KerbinHighways' CuttingMeshService.State.
        static System.Func<object, PQ> quadOf;
        /// <summary>
        /// The same list is returned to every caller and refilled on the first call of each frame,
        /// so its contents hold only for the current frame.
        /// </summary>
        static readonly List<Vector3> focus = new List<Vector3>(2);
        static int focusFrame = -1;
        /// <summary>
        /// Running count of quads that Eligible has turned down.
        /// </summary>
        internal static int Gated;

        internal static void Bind(System.Reflection.Assembly highways)
        {
            System.Type state = highways.GetType("KerbinHighways.CuttingMeshService", true)
                .GetNestedType("State", System.Reflection.BindingFlags.NonPublic)
                ?? throw new System.MissingMemberException("CuttingMeshService.State");
            System.Reflection.FieldInfo quadField = state.GetField(
                "Quad", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?? throw new System.MissingFieldException("CuttingMeshService.State.Quad");

            System.Linq.Expressions.ParameterExpression subject = System.Linq.Expressions.Expression.Parameter(typeof(object));
            quadOf = System.Linq.Expressions.Expression.Lambda<System.Func<object, PQ>>(
                System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(subject, state), quadField),
                subject).Compile();
        }

        // The focus points are resolved once per frame rather than per call.
        static List<Vector3> Focus()
        {
            if (focusFrame == Time.frameCount)
            {
                return focus;
            }

            focusFrame = Time.frameCount;
            focus.Clear();

            Vessel vessel = HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
            if (vessel != null)
            {
                focus.Add(vessel.transform.position);
            }

            // In flight the camera counts only outside map view.
            if (!HighLogic.LoadedSceneIsFlight || !MapView.MapIsEnabled)
            {
                Camera camera = Camera.main;
                if (camera != null)
                {
                    focus.Add(camera.transform.position);
                }
            }

            return focus;
        }

        internal static bool Near(Bounds bounds)
        {
            List<Vector3> points = Focus();
            // With no vessel and no camera nothing can be judged far, so every quad stays
            // eligible.
            if (points.Count == 0)
            {
                return true;
            }

            foreach (Vector3 point in points)
            {
                if (bounds.SqrDistance(point) <= RangeSquared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only narrows the verdict: a false result, an unbound reader or a state without a quad
        /// leaves it as it is.
        /// </summary>
        public static void Eligible(object state, ref bool result)
        {
            if (!result || quadOf == null)
            {
                return;
            }

            PQ quad = quadOf(state);
            if (quad == null)
            {
                return;
            }

            MeshRenderer renderer = quad.meshRenderer;
            // Without a renderer, a zero-size box at the quad's position is measured.
            Bounds bounds = renderer != null
                ? renderer.bounds
                : new Bounds(quad.transform.position, Vector3.zero);
            if (Near(bounds))
            {
                return;
            }

            result = false;
            Gated++;
        }
    }
}

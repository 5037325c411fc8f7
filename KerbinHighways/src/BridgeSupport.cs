/*
 * Turns a point on a deck underside into a vertical support that stands on a sphere of the given
 * ground radius, with direction, height and centre all measured from the planet centre.
 */
using UnityEngine;
namespace KerbinHighways
{
    /// <summary>
    /// A vertical support reaching from the ground up to a point on the deck underside.
    /// </summary>
    internal sealed class BridgeSupport
    {
        internal Vector3d Midpoint, Up; internal double Height;
        /// <summary>Builds a support below the given underside point; returns null when the clearance
        /// above the ground radius is negligible.</summary>
        internal static BridgeSupport FromUnderside(Vector3d underside, double groundRadius)
        {
            double candidateRadius = underside.magnitude; double height = candidateRadius - groundRadius;
            // Example: an underside magnitude of 605 over a radius of 600 gives a height of 5; a
            // clearance of 0.1 or less yields no support.
            if (height <= 0.1 || candidateRadius <= 0) return null;
            Vector3d up = underside / candidateRadius;
            return new BridgeSupport { Up = up, Height = height, Midpoint = up * (groundRadius + height * 0.5) };
        }
    }
}

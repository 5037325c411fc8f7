/*
 * Describes a connector centreline as a quintic polynomial in a local frame whose start is the
 * origin, facing forward with up along Vector3d.up. The constructor checks the end geometry,
 * derives the coefficients and tabulates arc length at 1024 samples. Parameter maps an arc
 * distance back to the curve parameter, and Frame builds an orthonormal frame whose up vector
 * blends from Vector3d.up to EndUp. ValidateWithGrade samples curvature, gradient and banking in
 * body coordinates, while Save and Load round-trip the four end vectors as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace KerbinHighways {
	/// <summary>Quintic G5 road centreline with transported up vectors. All ends are local to a fixed road or connector frame.</summary>
	sealed class JointCurve {
		/// <summary>
		/// End is relative to the curve start; the three directions are stored as unit vectors.
		/// </summary>
		internal readonly Vector3d End, StartDirection, EndDirection, EndUp;
		/// <summary>
		/// m is the start tangent scaled by the chord length; a, b and c are the cubic, quartic and
		/// quintic coefficients.
		/// </summary>
		private readonly Vector3d a, b, c, m;
		private const int Samples = 1024;
		/// <summary>
		/// Cumulative chord length at each sample, starting at zero with the last entry giving
		/// Length. Because the values never decrease, Parameter can binary-search them.
		/// </summary>
		private readonly double[] distances = new double[Samples + 1];
		internal double Length { get { return distances[Samples]; } }
		/// <summary>
		/// Direction inputs need a magnitude of at least 0.9 before normalising. The facing test
		/// needs each direction within about 75.5 degrees of the chord (cosine 0.25), so a start
		/// turned 80 degrees off the gap fails.
		/// </summary>
		internal JointCurve(Vector3d end, Vector3d startDirection, Vector3d endDirection, Vector3d endUp) { if (!(Finite(end) && Finite(startDirection) && Finite(endDirection) && Finite(endUp)) || startDirection.magnitude < .9 || endDirection.magnitude < .9 || endUp.magnitude < .9) throw new InvalidOperationException("Connector has invalid endpoint geometry."); End = end; StartDirection = Unit(startDirection); EndDirection = Unit(endDirection); EndUp = Unit(endUp); double distance = end.magnitude; if (distance<2 || distance>5000) throw new InvalidOperationException("Connector endpoint range is 2 m to 5000 m inclusive.    "); if (Vector3d.Dot(StartDirection, end / distance) < .25 || Vector3d.Dot(EndDirection, end / distance) < .25) throw new InvalidOperationException("These ends face away from the gap. Choose another endpoint or add a curve first.");
 // The start direction must be horizontal in the local frame, and the end direction perpendicular
 // to EndUp, each to 0.001 in cosine.
 if (Math.Abs(Vector3d.Dot(StartDirection,Vector3d.up))>.001 || Math.Abs(Vector3d.Dot(EndDirection,EndUp))>.001) throw new InvalidOperationException("Connector endpoint up vectors must be perpendicular to the road direction.");
// With both tangents scaled by the chord distance d, these coefficients give P(1) = End, P'(1) =
// EndDirection·d and P''(0) = P''(1) = 0, so the curve leaves and arrives straight. In P(1), for
// example, the End terms sum 10 - 15 + 6 = 1, while the m terms cancel as 1 - 6 + 8 - 3 = 0.
m = StartDirection * distance; Vector3d e = EndDirection * distance; a = End * 10 - m * 6 - e * 4; b = End * -15 + m * 8 + e * 7; c = End * 6 - m * 3 - e * 3; Vector3d last = Point(0); for (int i = 1; i <= Samples; i++) { Vector3d p = Point(i / (double)Samples); distances[i] = distances[i - 1] + (p - last).magnitude; last = p; } }
		/// <summary>
		/// Vectors whose squared length is already within 1e-12 of 1 are returned unchanged.
		/// </summary>
		private static Vector3d Unit(Vector3d v) { return Math.Abs(v.sqrMagnitude - 1) < 1e-12 ? v : v.normalized; }
		private static bool Finite(Vector3d v) { return !double.IsNaN(v.x) && !double.IsNaN(v.y) && !double.IsNaN(v.z) && !double.IsInfinity(v.x) && !double.IsInfinity(v.y) && !double.IsInfinity(v.z); }
		/// <summary>
		/// Point(0) is always zero, so every position is an offset from the start end.
		/// </summary>
		internal Vector3d Point(double t) { return m * t + a * (t * t * t) + b * (t * t * t * t) + c * (t * t * t * t * t); }
		internal Vector3d Derivative(double t) { return m + a * (3 * t * t) + b * (4 * t * t * t) + c * (5 * t * t * t * t); }
		/// <summary>
		/// Paired with Derivative for curvature |P' × P''| / |P'|³ during validation. The limit is
		/// 1 over the minimum radius: the larger of 4 half-widths and 100 m (D3M, D3), 60 m (D2) or
		/// 15 m otherwise. Grade is dot/sqrt(1 - dot²) of the tangent against the radial direction,
		/// so 12% corresponds to a dot of about 0.119.
		/// </summary>
		internal Vector3d Second(double t) { return a * (6 * t) + b * (12 * t * t) + c * (20 * t * t * t); }
		/// <summary>Maps an arc distance to a curve parameter by interpolating between the sampled distances.</summary>
		internal double Parameter(double distance) { double clamped = Math.Max(0, Math.Min(Length, distance)); int index = Array.BinarySearch(distances, clamped); if (index >= 0) return index / (double)Samples; index = ~index; return (index - 1 + (clamped - distances[index - 1]) / (distances[index] - distances[index - 1])) / Samples; }
		/// <summary>
		/// h is the quintic smoothstep 10t³ - 15t⁴ + 6t⁵, which rises from 0 to 1 with flat ends;
		/// h(0.5) = 0.5. It blends the reference up from Vector3d.up to EndUp, and the two cross
		/// products make right and up perpendicular to forward. The distance argument is arc
		/// length, not the raw parameter.
		/// </summary>
		internal void Frame(double distance, out Vector3d p, out Vector3d forward, out Vector3d right, out Vector3d up) { double t = Parameter(distance), h = t*t*t*(10+t*(-15+6*t)); p = Point(t); forward = Derivative(t).normalized; Vector3d referenceUp = Vector3d.up*(1-h)+EndUp*h; right = Vector3d.Cross(referenceUp,forward).normalized; up = Vector3d.Cross(forward,right).normalized; }
		/// <summary>
		/// Moves sideways along right and upward along up at the given arc distance, then narrows
		/// the result to float.
		/// </summary>
		internal Vector3 Vertex(double distance, double across = 0, double above = 0) { Vector3d p, f, r, u; Frame(distance, out p, out f, out r, out u); return (Vector3)(p + r * across + u * above); }

		/// <summary>Validates curvature and slew using the supplied gradient limit and message.</summary>
		internal void ValidateWithGrade(double halfWidth, Vector3d radialOrigin, RoadFrame bodyFrame, string profile, double maximumGrade, string gradeMessage) { double minimumRadius = Math.Max(halfWidth * 4, profile == "D3M" || profile == "D3" ? 100 : profile == "D2" ? 60 : 15); for (int i = 0; i <= Samples; i++) { double t = i / (double)Samples; Vector3d velocity = Derivative(t), acceleration = Second(t); if (velocity.magnitude < .1) throw new InvalidOperationException("The connector would double back on itself."); double curvature = Vector3d.Cross(velocity, acceleration).magnitude / Math.Pow(velocity.magnitude, 3); if (curvature > 1 / minimumRadius) throw new InvalidOperationException("The bend is too tight for this road (minimum radius " + minimumRadius.ToString("F0") + " m). Increase the gap or change the approach."); Vector3d radial = (radialOrigin + bodyFrame.Rotate(Point(t))).normalized, tangent = bodyFrame.Rotate(velocity).normalized; double dot = Vector3d.Dot(tangent, radial); if (Math.Abs(dot)/Math.Sqrt(Math.Max(1e-12,1-dot*dot)) > maximumGrade) throw new InvalidOperationException(gradeMessage); Vector3d p, f, r, u; Frame(Length * i / Samples, out p, out f, out r, out u); if (Vector3d.Dot(bodyFrame.Rotate(u), radial) < Math.Cos(10 * Math.PI / 180)) throw new InvalidOperationException("The connector would bank more than 10 degrees."); } }

		/// <summary>
		/// Stores only the four end vectors; the coefficients and the distance table are derived
		/// again on Load.
		/// </summary>
		internal string Save() { return string.Join(";", new[] { End, StartDirection, EndDirection, EndUp }.Select(v => Numbers.S(v.x) + "," + Numbers.S(v.y) + "," + Numbers.S(v.z))); }
		/// <summary>
		/// Null becomes an empty string and fails the four-part check. A well-formed string still
		/// passes through the constructor's checks and can throw InvalidOperationException.
		/// </summary>
		internal static JointCurve Load(string value) { string[] parts = (value ?? "").Split(';'); if (parts.Length!=4) throw new FormatException("Invalid saved connector geometry."); return new JointCurve(Numbers.VD(parts[0]), Numbers.VD(parts[1]), Numbers.VD(parts[2]), Numbers.VD(parts[3])); }
		internal List<EarthGuide> Guides(double width, bool elevated, Vector3d origin, RoadFrame bodyFrame) {
			// Each guide is at most 2 m long: a 101.3 m curve gives ceil(50.65) = 51 pieces of
			// about 1.99 m. The sampled length is at least the 2 m chord, so there is always at
			// least one guide.
			List<EarthGuide> guides = new List<EarthGuide>(); int divisions = (int)Math.Ceiling(Length / 2);
			// The side bank is calculated at each guide's start and end.
			for (int i = 0; i < divisions; i++) {
				Vector3d pa, fa, ra, ua, pb, fb, rb, ub;
				Frame(Length*i/divisions,out pa,out fa,out ra,out ua);
				Frame(Length*(i+1)/divisions,out pb,out fb,out rb,out ub);
				// Each guide is 2 m wider than the given width, and bank is evaluated in body
				// coordinates. Only inner joints are rounded, not the two outer ends, and elevated
				// connectors only cut terrain.
				guides.Add(new EarthGuide { A=(Vector3)pa, B=(Vector3)pb, WidthA=width+2, WidthB=width+2, BankA=Earthworks.PlacedBank(origin+bodyFrame.Rotate(pa),bodyFrame.Rotate(fa),bodyFrame.Rotate(ra)), BankB=Earthworks.PlacedBank(origin+bodyFrame.Rotate(pb),bodyFrame.Rotate(fb),bodyFrame.Rotate(rb)), RoundStart=i>0, RoundEnd=i<divisions-1, CutOnly=elevated });
			}
			return guides; }
		/// <summary>Validates automatic Connector Station connectors with the normal 7.5% limit and shared curve safeguards.</summary>
		internal void Validate(double halfWidth, Vector3d radialOrigin, RoadFrame bodyFrame, string profile) { ValidateWithGrade(halfWidth,radialOrigin,bodyFrame,profile,.075000001,"The connector would exceed a 7.5% gradient. Extend the approach or adjust the road heights."); }
		/// <summary>Validates manual joints allowing the maximum 12% transition gradient.</summary>
		internal void ValidateManual(double halfWidth, Vector3d radialOrigin, RoadFrame bodyFrame, string profile) { ValidateWithGrade(halfWidth,radialOrigin,bodyFrame,profile,.120000001,"The connector would exceed a 12% gradient. Extend the approach or adjust the road heights."); }
	}
	/// <summary>UV mesh data for one road-joint piece.</summary>
	sealed class JointMeshData { internal Vector3[] Vertices; internal int[] Triangles; internal Vector2[] UV; }
}

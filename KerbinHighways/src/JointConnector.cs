/*
 * Turns two exposed road ends into a placed connector road in three stages. Plan checks the pair,
 * picks a matching 250 m KinkFixer template and builds a JointCurve in a frame anchored at the
 * source end. Current later compares UUID lookups and placement stamps to detect any movement
 * since that plan was made. Place plans again, creates and snaps the static, rebuilds the curve
 * from the real placement and checks both ends to 2 mm. It then links the road states, and any
 * exception rolls everything back. Effective and Apply rebuild the definition and mesh from the
 * saved geometry string, sharing a cache for each road state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace KerbinHighways {
	/// <summary>Builds, previews and places a short manual G5 connector between the exposed ends of two Highways roads on the same body.</summary>
	static class JointConnector {
		/// <summary>
		/// Memo for one road state: Key is the geometry string that Curve was parsed from.
		/// Template, Elevated, Origin and Frame record the inputs Definition was built from, so
		/// Effective reuses Definition only while all of them still match the live placement.
		/// </summary>
		private sealed class Cache {
			internal string Key, Elevated;
			internal JointCurve Curve;
			internal RoadDefinition Definition, Template;
			internal Vector3d Origin;
			internal RoadFrame Frame;
		}
		/// <summary>
		/// Weak keys let a cache entry disappear along with its RoadState, so removed roads need no
		/// explicit eviction.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RoadState, Cache> curves = new System.Runtime.CompilerServices.ConditionalWeakTable<RoadState, Cache>();
		/// <summary>
		/// Parses only when the saved string differs from the one last parsed. Clearing Definition
		/// forces Effective to rebuild after a geometry change even if the placement is unchanged.
		/// A malformed string makes Load throw before Key is updated, so the next call parses
		/// again.
		/// </summary>
		internal static JointCurve Curve(RoadState state) { Cache c = curves.GetOrCreateValue(state); if (c.Key != state.JointGeometry) { JointCurve parsed = JointCurve.Load(state.JointGeometry); c.Key = state.JointGeometry; c.Curve = parsed; c.Definition = null; } return c.Curve; }
		internal static bool Is(RoadState state) { return state != null && !string.IsNullOrEmpty(state.JointGeometry); }
		/// <summary>
		/// Fingerprints group, variant, body-relative origin and all three frame axes as text.
		/// Current compares these strings, so any movement, rotation or regrouping invalidates a
		/// plan.
		/// </summary>
		private static string Stamp(KerbalKonstructs.Core.StaticInstance instance) { Vector3d origin; RoadFrame frame; Earthworks.BodyFrame(instance.gameObject.transform, instance.CelestialBody.transform, out origin, out frame); Func<Vector3d, string> text = v => Numbers.S(v.x) + "," + Numbers.S(v.y) + "," + Numbers.S(v.z); return instance.Group + ";" + instance.VariantName + ";" + text(origin) + ";" + text(frame.X) + ";" + text(frame.Y) + ";" + text(frame.Z); }
		/// <summary>Returns whether a prepared plan still matches current live geometry and placement.</summary>
		internal static bool Current(JointPlan plan) { return plan != null && plan.Source?.gameObject != null && plan.Target?.gameObject != null && KerbalKonstructs.API.getStaticInstanceByUUID(plan.Source.UUID) == plan.Source && KerbalKonstructs.API.getStaticInstanceByUUID(plan.Target.UUID) == plan.Target && Stamp(plan.Source) == plan.SourceStamp && Stamp(plan.Target) == plan.TargetStamp; }

		/// <summary>Prepares and validates a connector plan without creating a live object.</summary>
		internal static JointPlan Plan(KerbalKonstructs.Core.StaticInstance source, Connector sourceEnd, KerbalKonstructs.Core.StaticInstance target, Connector targetEnd, bool elevated) {
			// source == target is tested first, so two null arguments also throw here before any
			// dereference.
			if (source == target || source == null || target == null || source.gameObject == null || target.gameObject == null) throw new InvalidOperationException("Choose endpoints on two different loaded roads.");
			if (source.CelestialBody != target.CelestialBody) throw new InvalidOperationException("Both roads must be on the same body.");
			// Half-widths may differ by at most 1 mm: 5.0005 against 5.0 passes, 5.002 against 5.0
			// fails.
			if (sourceEnd.Profile != targetEnd.Profile || Math.Abs(sourceEnd.HalfWidth - targetEnd.HalfWidth) > .001) throw new InvalidOperationException("Connector endpoints need the same road profile and width.");
			foreach (var pair in new[] { Tuple.Create(source, sourceEnd), Tuple.Create(target, targetEnd) }) {
				// Each axis of the world scale must be within 0.00001 of 1, because connector
				// positions below are added to the body-frame origin without scaling.
				if (Math.Abs(pair.Item1.gameObject.transform.lossyScale.x - 1f) > .00001 || Math.Abs(pair.Item1.gameObject.transform.lossyScale.y - 1f) > .00001 || Math.Abs(pair.Item1.gameObject.transform.lossyScale.z - 1f) > .00001) throw new InvalidOperationException("Generated connectors require road scale 1.");
				// Only ends absent from Connections pass; a road with no saved state skips this
				// check.
				RoadState state = HighwaysSave.State(pair.Item1); if (state != null && state.Connections.ContainsKey(pair.Item2.Name)) throw new InvalidOperationException("The " + pair.Item2.Name + " endpoint is already connected. Choose an exposed end.");
			}
			// The new static is created from this template, so it must be a 250 m KinkFixer with a
			// connector of the same profile whose half-width is within 1 mm.
			RoadDefinition template = Catalogue.All.FirstOrDefault(d => d.Shape == "KinkFixer" && d.Length == 250 && d.Connectors.Any(c => c.Profile == sourceEnd.Profile && Math.Abs(c.HalfWidth - sourceEnd.HalfWidth) < .001)); if (template == null) throw new InvalidOperationException("Generated connectors support matching D3M, D3, D2, S2 and Slip road profiles. This profile has no road template.");
			Vector3d sourceOrigin, targetOrigin; RoadFrame sourceFrame, targetFrame; Earthworks.BodyFrame(source.gameObject.transform, source.CelestialBody.transform, out sourceOrigin, out sourceFrame); Earthworks.BodyFrame(target.gameObject.transform, target.CelestialBody.transform, out targetOrigin, out targetFrame);
			// The curve's local frame sits at the source end. Its origin is the end's
			// body-relative position and its forward axis is the end's outward direction, which is
			// why the curve starts along Vector3d.forward.
			Vector3d origin = sourceOrigin + sourceFrame.Rotate(sourceEnd.Position); RoadFrame frame = new RoadFrame(sourceFrame.Rotate(sourceEnd.Direction), sourceFrame.Rotate(sourceEnd.Up));
			// The target end is expressed in that frame. Its direction is negated because
			// connector directions point away from their own road (Effective stores Start as
			// -StartDirection), while the curve must arrive travelling into the target.
			// ValidateManual applies the 12% grade limit.
			JointCurve curve = new JointCurve(frame.Inverse(targetOrigin + targetFrame.Rotate(targetEnd.Position) - origin), Vector3d.forward, frame.Inverse(-targetFrame.Rotate(targetEnd.Direction)), frame.Inverse(targetFrame.Rotate(targetEnd.Up))); curve.ValidateManual(sourceEnd.HalfWidth, origin, frame, sourceEnd.Profile);
			return new JointPlan { Source = source, Target = target, SourceEnd = sourceEnd, TargetEnd = targetEnd, Template = template, Curve = curve, Elevated = elevated, Origin = origin, Frame = frame, SourceStamp = Stamp(source), TargetStamp = Stamp(target) };
		}

		/// <summary>Returns whether the road is loaded and attached under its body's surface hierarchy.</summary>
		internal static bool HasLiveBodyHierarchy(KerbalKonstructs.Core.StaticInstance instance) {return instance!=null && instance.gameObject!=null && instance.CelestialBody!=null && KKAdapter.IsInSurfaceHierarchy(instance.gameObject.transform,instance.CelestialBody.transform);}

		/// <summary>Augments the template with the saved connector curve, cached per road state and placement.</summary>
		internal static RoadDefinition Effective(KerbalKonstructs.Core.StaticInstance instance, RoadDefinition template, RoadState state) { if (!HasLiveBodyHierarchy(instance)) return template; JointCurve curve = Curve(state); Cache c = curves.GetOrCreateValue(state); Vector3d origin; RoadFrame frame; Earthworks.BodyFrame(instance.gameObject.transform, instance.CelestialBody.transform, out origin, out frame); if (c.Definition != null && c.Template == template && c.Elevated == state.JointElevated && c.Origin == origin && c.Frame.X == frame.X && c.Frame.Y == frame.Y && c.Frame.Z == frame.Z) return c.Definition; RoadDefinition d = template.Copy(); d.Joint = curve; d.Shape = "Connector"; d.Length = curve.Length; d.Radius = 0; d.Angle = 0; d.Grade = 0; d.DisplayName = "Generated connector · " + curve.Length.ToString("F1") + " m"; d.Focus = curve.Vertex(curve.Length * .5); d.Elevated = state.JointElevated == "yes"; d.Connectors = new List<Connector> { new Connector { Name = "Start", Profile = template.Family, HalfWidth = template.HalfWidth, Position = Vector3.zero, Direction = (Vector3)(-curve.StartDirection), Up = Vector3.up }, new Connector { Name = "End", Profile = template.Family, HalfWidth = template.HalfWidth, Position = (Vector3)curve.End, Direction = (Vector3)curve.EndDirection, Up = (Vector3)curve.EndUp } }; d.EarthGuides = curve.Guides(d.HalfWidth, d.Elevated, origin, frame); c.Definition = d; c.Template = template; c.Elevated = state.JointElevated; c.Origin = origin; c.Frame = frame; return d; }
		/// <summary>Reapplies the saved geometry to a live object already moved to its fixed placement.</summary>
		internal static void Apply(KerbalKonstructs.Core.StaticInstance instance, RoadState state) {
			// The object comes from the KinkFixer template, so its KinkFixerMesh is released and
			// destroyed before JointMesh takes over. On later calls that component is already gone
			// and this step is skipped.
			KinkFixerMesh kink = instance.gameObject.GetComponent<KinkFixerMesh>(); if (kink != null) { kink.Release(); UnityEngine.Object.Destroy(kink); }
			// Reuses an existing JointMesh, so repeated Apply calls keep a single component.
			JointMesh mesh = instance.gameObject.GetComponent<JointMesh>() ?? instance.gameObject.AddComponent<JointMesh>();
			// The _mesh member is passed as a GameObject, or as null if it is not one, because of
			// the as cast.
			mesh.Apply(Curve(state), state.JointGeometry, KKAdapter.Member(instance, "_mesh") as GameObject);
		}
		/// <summary>Places a validated plan and links both existing road states.</summary>
		internal static KerbalKonstructs.Core.StaticInstance Place(JointPlan plan) {
			// Rejects plans whose roads were moved, unloaded or replaced since the preview, using
			// the stamps taken in Plan.
			if (!Current(plan)) throw new InvalidOperationException("A road moved since the preview. Preview the connector again.");
			// Planning again revalidates against the current state; for example, an end that
			// became connected after the preview throws here.
			plan = Plan(plan.Source, plan.SourceEnd, plan.Target, plan.TargetEnd, plan.Elevated);
			// Stays null until KKAdapter.Place returns, so the rollback removes only a static that
			// was actually created.
			KerbalKonstructs.Core.StaticInstance created = null;
			// Any exception below, including the tolerance failure, removes the created static
			// from the road registry and Kerbal Konstructs. It also drops the static's group if
			// that group is left empty, refreshes collisions and earthworks, then rethrows.
			try {
				// The static starts at the source's reference latitude and longitude with the
				// planned geometry; its exact pose comes from the snap below.
				created = KKAdapter.Place(plan.Template, plan.Source.RefLatitude, plan.Source.RefLongitude, .2f, 0); RoadState state = HighwaysSave.State(created); state.JointGeometry = plan.Curve.Save(); state.JointElevated = plan.Elevated ? "yes" : "no";
				// This Start connector sits at the local origin facing Vector3.back, matching the
				// curve start, so PrecisionSnap aligns the new static's origin with the source
				// end.
				RoadDefinition connector = plan.Template.Copy(); connector.Shape = "Connector"; Connector start = new Connector { Name = "Start", Profile = plan.SourceEnd.Profile, HalfWidth = plan.SourceEnd.HalfWidth, Direction = Vector3.back, Up = Vector3.up }; PrecisionSnap.Apply(created, connector, start, plan.Source, Catalogue.Find(plan.Source), plan.SourceEnd);
				// The snapped transform can differ from the planned frame. The target end is
				// therefore remapped into the created object's space, and the curve is rebuilt,
				// revalidated and saved again from that mapping.
				CollisionFrame.Mapping map = CollisionFrame.Between(plan.Target.gameObject.transform, created.gameObject.transform); JointCurve finalCurve = new JointCurve(map.Point(plan.TargetEnd.Position), Vector3d.forward, -map.Vector(plan.TargetEnd.Direction), map.Vector(plan.TargetEnd.Up)); Vector3d radial; RoadFrame fixedFrame; Earthworks.BodyFrame(created.gameObject.transform, created.CelestialBody.transform, out radial, out fixedFrame); finalCurve.ValidateManual(connector.HalfWidth, radial, fixedFrame, plan.SourceEnd.Profile); state.JointGeometry = finalCurve.Save();
				// Road modules are refreshed before the live definition is read. Both ends are
				// then held to 2 mm: the connector origin mapped into source space against the
				// source end, and the remapped target end against the live End connector.
				foreach (var module in created.gameObject.GetComponentsInChildren<RoadModule>(true)) { module.StaticObjectUpdate(); } RoadDefinition live = Catalogue.Find(created); CollisionFrame.Mapping check = CollisionFrame.Between(created.gameObject.transform, plan.Source.gameObject.transform); if ((check.Point(Vector3d.zero) - plan.SourceEnd.Position).magnitude > .002 || (map.Point(plan.TargetEnd.Position) - live.Connectors[1].Position).magnitude > .002) throw new InvalidOperationException("Generated connector exceeded the 2 mm endpoint tolerance; placement undone.");
				// Placement, earthworks and links are recorded only after the tolerance check has
				// passed.
				state.Placement = KKAdapter.CapturePlacement(created);
				state.Applied.AddRange(Earthworks.Preview(created, live));
				// Links are written in both directions, then collisions and earthworks are rebuilt
				// to include the new road.
				state.Dirty = false; Link(state, "Start", HighwaysSave.State(plan.Source), plan.SourceEnd.Name); Link(state, "End", HighwaysSave.State(plan.Target), plan.TargetEnd.Name); RoadCollision.RequestRefresh(); Earthworks.Rebuild(false, false);
				return created;
			} catch { if (created != null) { var grp=KKAdapter.Member(created,"groupCenter") as KerbalKonstructs.Core.GroupCenter; RoadRegistry.Remove(HighwaysSave.Current.Roads,created.UUID); KerbalKonstructs.API.RemoveStatic(created.UUID); KKAdapter.RemoveEmptyGroup(grp); RoadCollision.RequestRefresh(); Earthworks.Rebuild(false, false); } throw; }
		}
		/// <summary>
		/// Each side stores the other road's UUID and end name separated by a colon. Entries
		/// already held under those end names are overwritten.
		/// </summary>
		private static void Link(RoadState a, string ae, RoadState b, string be) { a.Connections[ae] = b.Uuid + ":" + be; b.Connections[be] = a.Uuid + ":" + ae; }
	}
}

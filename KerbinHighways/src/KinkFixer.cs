/*
 * Reshapes a road piece that starts at the instance's incoming pitch and roll and eases both to
 * zero over its length. KinkProfile builds a frame in body coordinates from the instance's
 * position and axes. It traces a great-circle centre line with a polynomial rise and a smoothstep
 * bank, then maps points back into the instance's own axes. KinkFixer turns a profile into an
 * effective road definition with new connectors and earth guides. It also installs KinkFixerMesh,
 * which keeps deformed copies of every mesh and restores the originals on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// All vectors are relative to the body centre; Origin is the instance's position, so Radius is
    /// its distance from that centre.
    /// </summary>
    internal sealed class KinkProfile
    {
        // Radius of the spherical surface the source meshes were modelled on.
        internal const double SourceRadius = 600000.0;
        internal const double MaxPitch = 20.0;   // incoming incline, both directions
        internal const double MaxRoll = 25.0;    // incoming bank, both directions
        /// <summary>
        /// Up is the radial at Origin, Forward and Right are the horizontal heading and its side,
        /// and InputX/Y/Z are the instance's own axes in body coordinates.
        /// </summary>
        internal readonly Vector3d Origin, Up, Forward, Right, InputX, InputY, InputZ;
        internal readonly double Length, Radius, Pitch, Roll;

        internal KinkProfile(Vector3d origin, Vector3d inputForward, Vector3d inputUp, double length)
        {
            if (length <= 0) throw new ArgumentException("Kink fixer needs a positive length.");
            Origin = origin; Radius = origin.magnitude; Length = length;
            Up = origin.normalized;
            InputZ = inputForward.normalized;
            // The instance axes are re-orthogonalised so Local is a pure rotation.
            InputX = Vector3d.Cross(inputUp, InputZ).normalized;
            InputY = Vector3d.Cross(InputZ, InputX).normalized;
            Forward = (InputZ - Up * Vector3d.Dot(InputZ, Up)).normalized;
            // Guards against a heading with no usable horizontal part.
            if (Forward.sqrMagnitude < 0.5) throw new InvalidOperationException("The incoming road is too steep for a kink fixer.");
            Right = Vector3d.Cross(Up, Forward).normalized;
            // Pitch is the heading's angle above the local horizontal: with components 0.2 up and
            // 0.98 forward it is about 11.5 degrees.
            Pitch = Math.Atan2(Vector3d.Dot(InputZ, Up), Vector3d.Dot(InputZ, Forward));
            var radialBank = Vector3d.Cross(InputZ, Right).normalized;
            // Roll is measured about the heading, between the instance's x axis and the level side
            // direction.
            Roll = Math.Atan2(Vector3d.Dot(InputX, radialBank), Vector3d.Dot(InputX, Right));
            // The small tolerance lets pieces placed at exactly 20 or 25 degrees pass despite
            // rounding.
            if (Math.Abs(Pitch) * 180 / Math.PI > MaxPitch + 1e-4 ||
                Math.Abs(Roll) * 180 / Math.PI > MaxRoll + 1e-4)
                throw new InvalidOperationException("Kink fixer supports incoming pitch up to 20 degrees and roll up to 25 degrees. Use a gentler approach.");
        }

        /// <summary>
        /// Dot products with the orthonormal input axes express a body vector in the instance's own
        /// coordinates.
        /// </summary>
        internal Vector3 Local(Vector3d bodyVector)
        {
            return new Vector3((float)Vector3d.Dot(bodyVector, InputX),
                               (float)Vector3d.Dot(bodyVector, InputY),
                               (float)Vector3d.Dot(bodyVector, InputZ));
        }

        internal double Bank(double distance)
        {
            double x = Math.Max(0.0, Math.Min(1.0, distance / Length));
            // Smoothstep from Roll at the start to zero at the end with flat ends; at half the
            // length it is exactly half of Roll.
            return Roll * (1 - 3 * x * x + 2 * x * x * x);
        }

        internal void Frame(double distance, out Vector3d point, out Vector3d forward,
                            out Vector3d right, out Vector3d up)
        {
            double s = Math.Max(0.0, Math.Min(Length, distance));
            double x = s / Length;
            // The centre line follows a great circle through Origin along Forward, one radian per
            // Radius metres.
            double angle = s / Radius;
            Vector3d radial = Up * Math.Cos(angle) + Forward * Math.Sin(angle);
            Vector3d tangent = Forward * Math.Cos(angle) - Up * Math.Sin(angle);
            // Ease the incoming grade down to zero across the whole length. The
            // height polynomial's derivative is this grade, so elevation and slope
            // stay continuous; the horizontal trace follows a great circle around
            // the body.
            double rise = Math.Tan(Pitch) * Length * (x - x * x * x + 0.5 * x * x * x * x);
            double grade = Math.Tan(Pitch) * (1 - 3 * x * x + 2 * x * x * x);
            // At the end the rise is half of tan(Pitch)·Length and the grade is zero: a 10-degree
            // pitch over 40 m ends about 0.176·40·0.5 ≈ 3.5 m up.
            point = radial * (Radius + rise);
            // Raised paths cover more ground per metre of station, so the tangent is scaled by
            // (Radius + rise)/Radius before adding the grade.
            forward = (tangent * ((Radius + rise) / Radius) +
                       radial * grade).normalized;
            // Forward crossed with Right is the unbanked up; on level ground it reduces to Up.
            Vector3d horizontal = Vector3d.Cross(forward, Right).normalized;
            double bank = Bank(s);
            // Rotating right and up by the bank about forward makes the frame match the incoming
            // roll at the start and sit level at the end.
            right = Right * Math.Cos(bank) + horizontal * Math.Sin(bank);
            up = horizontal * Math.Cos(bank) - Right * Math.Sin(bank);
        }

        internal Vector3 Point(double distance, double across = 0.0, double above = 0.0)
        {
            Vector3d point, forward, right, up;
            Frame(distance, out point, out forward, out right, out up);
            // Origin is subtracted so the start of the centre line is the instance's local zero.
            return Local(point - Origin + right * across + up * above);
        }

        internal Vector3 Deform(Vector3 vertex)
        {
            // Same station and height recovery as JointMesh, but stations are not rescaled, and
            // Frame clamps them to the range 0 to Length.
            double station = SourceRadius * Math.Asin(Math.Max(-1.0, Math.Min(1.0, vertex.z / SourceRadius)));
            double sphereDrop = SourceRadius * (Math.Cos(station / SourceRadius) - 1.0);
            return Point(station, vertex.x, vertex.y - sphereDrop);
        }

        internal Connector End(string family, double halfWidth)
        {
            Vector3d point, forward, right, up;
            // The end connector uses the frame at the full length, where the grade and bank are
            // both zero.
            Frame(Length, out point, out forward, out right, out up);
            return new Connector { Name = "End", Profile = family, HalfWidth = halfWidth,
                Position = Local(point - Origin), Direction = Local(forward).normalized, Up = Local(up).normalized };
        }
    }

    internal static class KinkFixer
    {
        internal static KinkProfile Profile(StaticInstance instance, RoadDefinition definition)
        {
            var transform = instance.gameObject.transform;
            var body = instance.CelestialBody;
            // The position is taken relative to the body and the axes are turned into body
            // coordinates, matching the frame KinkProfile expects.
            return new KinkProfile(body.GetRelSurfacePosition(transform.position),
                (Vector3d)body.transform.InverseTransformDirection(transform.forward),
                (Vector3d)body.transform.InverseTransformDirection(transform.up), definition.Length);
        }

        internal static RoadDefinition Effective(StaticInstance instance, RoadDefinition definition)
        {
            return Effective(Profile(instance, definition), definition);
        }

        internal static RoadDefinition Effective(KinkProfile profile, RoadDefinition definition)
        {
            // The copy's connectors and earth guides are replaced, so the stored definition keeps
            // its own.
            var effective = definition.Copy();
            effective.Connectors = new List<Connector>
            {
                new Connector { Name = "Start", Profile = definition.Family,
                    HalfWidth = definition.HalfWidth, Position = Vector3.zero,
                    Direction = Vector3.back, Up = Vector3.up },
                profile.End(definition.Family, definition.HalfWidth)
            };
            effective.EarthGuides = new List<EarthGuide>();
            // Guides are about 2 m long: a 41 m piece gets 21 guides of roughly 1.95 m each.
            int count = (int)Math.Ceiling(definition.Length / 2.0);
            for (int i = 0; i < count; i++)
            {
                double a = definition.Length * i / count, b = definition.Length * (i + 1) / count;
                effective.EarthGuides.Add(new EarthGuide { A = profile.Point(a), B = profile.Point(b),
                    WidthA = definition.HalfWidth + 2, WidthB = definition.HalfWidth + 2,
                    BankA = profile.Bank(a), BankB = profile.Bank(b), RoundStart = i > 0, RoundEnd = i < count - 1 });
            }
            return effective;
        }

        internal static void Apply(StaticInstance instance, RoadDefinition definition)
        {
            // An existing component is reused, so repeated calls re-deform the same copies instead
            // of stacking components.
            var mesh = instance.gameObject.GetComponent<KinkFixerMesh>() ?? instance.gameObject.AddComponent<KinkFixerMesh>();
            mesh.Apply(Profile(instance, definition), definition.Id);
        }
    }

    /// <summary>Runtime-only deformed copies of a kink fixer's meshes.</summary>
    public sealed class KinkFixerMesh : MonoBehaviour
    {
        private readonly List<Part> parts = new List<Part>();
        private string definitionId;

        private sealed class Part
        {
            internal MeshFilter Filter;
            internal MeshCollider Collider;
            internal Mesh Original, Owned;
        }

        internal void Apply(KinkProfile profile, string id)
        {
            // A different definition id restores and discards the old copies before new ones are
            // made.
            if (definitionId != id) { Release(); definitionId = id; }
            if (parts.Count == 0)
            {
                // Copies are made only once per definition; later calls only move vertices.
                foreach (var filter in GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null || filter.name.StartsWith("KH_Collision")) continue;
                    var part = new Part { Filter = filter, Collider = filter.GetComponent<MeshCollider>(), Original = filter.sharedMesh };
                    part.Owned = Instantiate(part.Original);
                    part.Owned.name = part.Original.name + "_KinkFixer";
                    parts.Add(part);
                }
            }
            foreach (var part in parts)
            {
                if (part.Filter == null) continue;
                // Vertices always come from the original, so repeated calls never compound
                // deformations.
                var toRoot = CollisionFrame.Between(part.Filter.transform, transform); var toChild = CollisionFrame.Between(transform, part.Filter.transform);
                part.Owned.vertices = part.Original.vertices.Select(v => (Vector3)toChild.Point(profile.Deform((Vector3)toRoot.Point(v)))).ToArray();
                part.Owned.RecalculateNormals(); part.Owned.RecalculateTangents(); part.Owned.RecalculateBounds();
                part.Filter.sharedMesh = part.Owned;
                // Clearing the collider first makes it rebuild from the deformed copy; convex
                // stays off to keep the exact surface.
                if (part.Collider != null) { part.Collider.sharedMesh = null; part.Collider.sharedMesh = part.Owned; part.Collider.convex = false; }
            }
        }

        internal void Release()
        {
            foreach (var part in parts)
            {
                // Originals come back only where the copy is still installed, and every copy made
                // here is then destroyed.
                if (part.Filter != null && part.Filter.sharedMesh == part.Owned) part.Filter.sharedMesh = part.Original;
                if (part.Collider != null && part.Collider.sharedMesh == part.Owned) part.Collider.sharedMesh = part.Original;
                if (part.Owned != null) Destroy(part.Owned);
            }
            parts.Clear(); definitionId = null;
        }

        public void OnDestroy() { Release(); }
    }
}

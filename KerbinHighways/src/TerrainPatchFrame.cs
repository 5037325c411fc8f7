/*
 * Computes, in double precision, the pose that maps coordinates in one node of a parent-linked
 * hierarchy into another node's frame. The generic Between walks up from the source, recording how
 * source coordinates map into each ancestor. It finds the first ancestor the destination shares,
 * then undoes the destination-only links from the top down through Inverse. The Transform overload
 * builds each node's local pose from its position, rotation and scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinHighways;

internal static class TerrainPatchFrame {
    internal struct Pose {
        internal Vector3d Origin;
        internal RoadFrame Basis;
        internal static Pose Identity => new() { Basis = new(Vector3d.forward, Vector3d.up) };
        internal Vector3d Point(Vector3d point) => Origin + Basis.Rotate(point);
    }

    internal static Pose Between(Transform source, Transform body) {
        if (source == null || body == null) throw new InvalidOperationException("Terrain patch or body transform is unavailable.");
        return Between(source, body, static tr => tr.parent, static tr => {
            RoadFrame rotation = RoadFrame.From(tr.localRotation);
            Vector3 scale = tr.localScale;
            // Scale is folded into the axes, so a basis need not be orthonormal. This is why
            // Inverse solves a general linear system.
            return new Pose { Origin = tr.localPosition, Basis = new() { X = rotation.X * scale.x, Y = rotation.Y * scale.y, Z = rotation.Z * scale.z } };
        });
    }

    internal static Pose Between<T>(T source, T destination, Func<T, T> parent, Func<T, Pose> local) where T : class {
        if (source == null || destination == null) throw new ArgumentNullException();
        var localToSource = new Dictionary<T, Pose>();
        Pose localToCommon = Pose.Identity;
        for (T tr = source; tr != null; tr = parent(tr)) {
            // Each entry maps source coordinates into that node's own frame. The source itself
            // maps by identity.
            localToSource.Add(tr, localToCommon);
            localToCommon = Forward(localToCommon, local(tr));
        }
        var destinationOnly = new List<T>();
        T found = destination;
        for (; found != null && !localToSource.ContainsKey(found); found = parent(found)) destinationOnly.Add(found);
        // With no shared ancestor, both chains run to their roots, and the space above the roots
        // is treated as common.
        if (found != null) localToCommon = localToSource[found];
        // Links are undone from the one nearest the common ancestor down to the destination,
        // turning parent-frame coordinates into child-frame ones.
        for (int index = destinationOnly.Count - 1; index >= 0; index--) localToCommon = Inverse(localToCommon, local(destinationOnly[index]));
        return localToCommon;
    }

    /// <summary>
    /// Applies inner first, then outer, to both the origin and the three basis axes.
    /// </summary>
    private static Pose Forward(Pose inner, Pose outer) => new() { Origin = outer.Point(inner.Origin), Basis = new() { X = outer.Basis.Rotate(inner.Basis.X), Y = outer.Basis.Rotate(inner.Basis.Y), Z = outer.Basis.Rotate(inner.Basis.Z) } };

    private static Pose Inverse(Pose mapped, Pose outer) {
        RoadFrame basis = outer.Basis;
        // Solve V * local = mapped - origin via Cramer's rule.
        Vector3d cross0 = Vector3d.Cross(basis.Y, basis.Z), cross1 = Vector3d.Cross(basis.Z, basis.X), cross2 = Vector3d.Cross(basis.X, basis.Y);
        // The scalar triple product of the axes. A zero scale on any axis makes it zero, and the
        // code throws.
        double determinant = Vector3d.Dot(basis.X, cross0);
        if (Math.Abs(determinant) < 1e-20) throw new InvalidOperationException("Terrain patch has a singular transform.");
        Func<Vector3d, Vector3d> solve = p => new Vector3d(Vector3d.Dot(p, cross0), Vector3d.Dot(p, cross1), Vector3d.Dot(p, cross2)) / determinant;
        return new() { Origin = solve(mapped.Origin - outer.Origin), Basis = new() { X = solve(mapped.Basis.X), Y = solve(mapped.Basis.Y), Z = solve(mapped.Basis.Z) } };
    }
}

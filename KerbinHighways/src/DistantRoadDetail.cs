using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class DistantRoadPolicy
    {
        internal static bool Eligible(RoadDefinition d)
        {
            return d != null && !d.IsRail && (
                d.Family == "D3M" || d.Family == "D3" || d.Family == "D2" ||
                d.Family == "S2" || d.Family == "Slip" || d.Family == "Transition");
        }

        internal static string Key(string definition, string shape, string uuid,
            Vector3 position, Vector3 orientation)
        {
            // KinkFixer and Connector pieces are keyed per placed instance by uuid, position and
            // orientation; other shapes share one key per definition.
            return shape == "KinkFixer" || shape == "Connector" ? uuid + ":" +
                Numbers.S(position) + ":" + Numbers.S(orientation) : definition;
        }

        internal static bool Proxy(bool fullReady, double distance, double radius, double farClip)
        {
            // The proxy is used when the full mesh is not ready or the far edge of its bounds
            // passes 98% of the far clip.
            return !fullReady || distance + Math.Max(0d, radius) > Math.Max(0d, farClip) * 0.98d;
        }

        internal static bool Covered(double depth, double radius, double nearClip, double farClip, bool previewVisible)
        {
            // A visible preview tightens the far limit from 99% to 96% of the far clip.
            return farClip > nearClip && depth + Math.Max(0d, radius) >= nearClip &&
                depth + Math.Max(0d, radius) <= farClip * (previewVisible ? 0.96d : 0.99d);
        }

        internal static bool Pixels(double halfWidth, double distance, double fov, int height,
            double minimum)
        {
            // The projected half width in pixels is halfWidth × screen height / (distance ×
            // tan(fov/2)), with distance floored at 1. A half width of 5 at 2000 away, with fov 60
            // and 1000 px height, gives about 4.33.
            return halfWidth > 0d && distance >= 0d && fov > 0d && fov < 180d &&
                height > 0 && halfWidth * height / (Math.Max(1d, distance) *
                Math.Tan(fov * Math.PI / 360d)) >= minimum;
        }

        internal static bool AboveHorizon(Vector3d point, double boundsRadius,
            Vector3d camera, double planetRadius)
        {
            double cameraDistance = camera.magnitude;
            double pointDistance = point.magnitude;
            // A camera inside the planet radius, or points near the centre, are treated as
            // visible.
            if (cameraDistance <= planetRadius || pointDistance <= 1d || cameraDistance <= 1d)
                return true;
            double angle = Math.Acos(Math.Max(-1d, Math.Min(1d,
                Vector3d.Dot(point, camera) / (pointDistance * cameraDistance))));
            // The horizon angle is the angle from the camera to its tangent point plus that from
            // the point to its own. The point is visible when its central angle is within this sum
            // plus its bounds' angular radius.
            double horizon = Math.Acos(Math.Min(1d, planetRadius / cameraDistance)) +
                Math.Acos(Math.Min(1d, planetRadius / Math.Max(planetRadius, pointDistance)));
            return angle <= horizon + Math.Asin(Math.Min(1d,
                Math.Max(0d, boundsRadius) / pointDistance));
        }
    }

    internal sealed class DistantRoadData
    {
        internal UnityEngine.Vector3 Origin;
        internal UnityEngine.Vector3[] Vertices;
        internal int[] Triangles;
        internal double Radius, HalfWidth;
        /// <summary>
        /// Three floats (12 bytes) per vertex plus 4 bytes per index.
        /// </summary>
        internal long Bytes { get { return Vertices.Length * 12L + Triangles.Length * 4L; } }
    }
}

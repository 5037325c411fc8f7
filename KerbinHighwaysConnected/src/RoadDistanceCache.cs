/*
 * Harmony prefix that speeds up Kerbin Highways' road-distance measurement. Bind must run first to
 * compile readers for each segment's end points and widths. Measure then builds or reuses a
 * bounding sphere for a section list, and Prefix either returns the sphere bound or lets the
 * original measurement run. Unbound readers, non-list input, lists under SmallRoad sections and
 * any exception all fall through to the original. Shortcuts and Measured count the two outcomes.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using KerbinHighways;

// Kerbin Highways measures the distance from a point to its road with a loop over every
// segment of the road.

// A sphere around all of a road's sections gives a lower bound on that distance: a point whose
// bound lies beyond Exact gets the squared bound and the loop is skipped. Within that reach the
// measurement runs unchanged.

// The sphere is remembered per section list and reused while the list keeps its count and its
// first and last sections.

namespace KerbinHighwaysConnected
{
    internal static class RoadDistanceCache
    {
        internal const double Exact = 50000.0;
        const int SmallRoad = 16;

        /// <summary>
        /// These stay null until Bind runs, and Prefix checks pointA before using any of them.
        /// </summary>
        static Func<object, Vector3d> pointA, pointB;
        static Func<object, double> widthA, widthB;

        internal static long Shortcuts, Measured;

        internal static void Bind(Assembly highways)
        {
            // Bind throws when the segment type or any of its four members cannot be found.
            Type segment = highways.GetType("KerbinHighways.EarthSegment", true);
            pointA = Read<Vector3d>(Member(segment, "A"), segment);
            pointB = Read<Vector3d>(Member(segment, "B"), segment);
            widthA = Read<double>(Member(segment, "Width"), segment);
            widthB = Read<double>(Member(segment, "EndWidth"), segment);
        }

        sealed class Sphere
        {
            internal int Count;
            internal object First, Last;
            internal Vector3d Centre;
            internal double Radius;
        }

        /// <summary>
        /// Lists are keyed by reference without being kept alive, so a discarded list's sphere goes
        /// with it.
        /// </summary>
        static readonly ConditionalWeakTable<System.Collections.IList, Sphere> spheres
            = new ConditionalWeakTable<System.Collections.IList, Sphere>();

        // Returns the remembered sphere while the list still has the same count, first and last
        // section; otherwise measures the sections again and remembers the new sphere.
        static Sphere Measure(System.Collections.IList sections)
        {
            int count = sections.Count;
            Sphere cached;
            // Sections are compared by reference, not by value.
            if (spheres.TryGetValue(sections, out cached) && cached.Count == count
                && cached.First == sections[0] && cached.Last == sections[count - 1])
            {
                return cached;
            }

            // The centre is the mean of the A points only. The radius loop still covers both A and
            // B plus width, so the sphere encloses every section.
            Vector3d centre = new Vector3d(0, 0, 0);
            foreach (object section in sections)
            {
                centre += pointA(section);
            }

            centre /= count;
            double radius = 0;
            foreach (object section in sections)
            {
                radius = Math.Max(radius, Math.Max((pointA(section) - centre).magnitude, (pointB(section) - centre).magnitude)
                    + Math.Max(widthA(section), widthB(section)));
            }

            Sphere fresh = new Sphere { Count = count, First = sections[0], Last = sections[count - 1], Centre = centre, Radius = radius };
            // Add throws on an existing key, so the stale entry is removed first.
            spheres.Remove(sections);
            spheres.Add(sections, fresh);
            return fresh;
        }

        public static bool Prefix(System.Collections.IEnumerable sections, Vector3d point, ref double __result)
        {
            System.Collections.IList ordered = sections as System.Collections.IList;
            if (ordered == null || ordered.Count < SmallRoad || pointA == null)
            {
                return true;
            }

            try
            {
                Sphere sphere = Measure(ordered);
                // Every road point lies within Radius of Centre, so this underestimates the true
                // distance. Example: 120 km from the centre with a 30 km radius gives a bound of
                // 90 km, above Exact, so the result is 8.1e9.
                double bound = (point - sphere.Centre).magnitude - sphere.Radius;
                if (bound <= Exact)
                {
                    Measured++;
                    return true;
                }

                // Returning false makes Harmony skip the original and use __result.
                __result = bound * bound;
                Shortcuts++;
                return false;
            }
            catch
            {
                // Any failure in the sphere code leaves the original measurement to run.
                return true;
            }
        }

        static Func<object, T> Read<T>(MemberInfo member, Type type)
        {
            // The lambda casts the object to the segment type and reads the member directly. It is
            // compiled once here instead of reflecting on every call.
            ParameterExpression parameter = Expression.Parameter(typeof(object));
            Expression segment = Expression.Convert(parameter, type);
            Expression value = member is FieldInfo
                ? Expression.Field(segment, (FieldInfo)member)
                : Expression.Property(segment, (PropertyInfo)member);
            return Expression.Lambda<Func<object, T>>(value, parameter).Compile();
        }

        static MemberInfo Member(Type type, string name)
        {
            // A field is looked up first, then a property, and either may be public or non-public.
            return (MemberInfo)type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMemberException("EarthSegment." + name);
        }
    }
}

/*
 * Caches the results of RoadCollision.Sample per collider, so a repeated sample of the same
 * connector skips the terrain query. Bind must run first. It resolves fields and the method by
 * reflection, compiles getters and a direct-call delegate for the original, and builds
 * Replacement, a closed generic Sample whose first parameter receives the collider instance. Each
 * Sample call reads the collider's revision and empties that collider's table when the revision
 * differs. It then returns a copy of the stored section, or calls the original and stores a copy
 * of its result. Hits and Misses count the two outcomes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    // Memoises RoadCollision.Sample for each collider.
    //
    // The key holds the connector's name, profile, position, direction, up and
    // half width, together with the inset and the kind. When the collider's
    // revision changes, its table is emptied. What comes out of the table is a
    // copy that has a profile list of its own.
    internal static class SampleCache
    {
        /// <summary>
        /// Matches Target's parameters with the collider instance moved to the front as owner; Bind
        /// compiles the original into this shape with T set to the section type.
        /// </summary>
        public delegate bool SampleFn<T>(object owner, object connector, double inset, out T section, int kind);

        private struct Key : IEquatable<Key>
        {
            internal string Name, Profile;
            internal Vector3 Position, Direction, Up;
            internal double HalfWidth, Inset;
            internal int Kind;

            /// <summary>
            /// Every field takes part in equality, but GetHashCode mixes only Name, Position,
            /// Direction, Inset and Kind, so keys differing only in Profile, Up or HalfWidth share
            /// a bucket and are told apart here.
            /// </summary>
            public bool Equals(Key o)
                => Name == o.Name && Profile == o.Profile && Position == o.Position
                   && Direction == o.Direction && Up == o.Up && HalfWidth == o.HalfWidth
                   && Inset == o.Inset && Kind == o.Kind;
            public override bool Equals(object o) => o is Key k && Equals(k);
            public override int GetHashCode()
                => ((((Name?.GetHashCode() ?? 0) * 31 + Position.GetHashCode()) * 31
                    + Direction.GetHashCode()) * 31 + Inset.GetHashCode()) * 31 + Kind;
        }

        private sealed class Piece
        {
            internal int Revision = 0;
            /// <summary>
            /// The bool is the original's return value, stored so that a sample that found nothing
            /// is also answered from the table.
            /// </summary>
            internal readonly Dictionary<Key, (bool found, object section)> Samples
                = new Dictionary<Key, (bool, object)>();
        }

        /// <summary>
        /// Holds one Piece per collider without keeping the collider alive; when a collider is
        /// collected, its entry goes with it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Piece> pieces = new ConditionalWeakTable<object, Piece>();

        // Compiles a getter for an instance field, whether it is public or not.
        internal static Func<object, T> FieldGetter<T>(Type owner, string name)
        {
            // Public and non-public instance fields are both found, and a missing name fails at
            // bind time rather than at call time. The lambda converts the object argument to
            // owner, which unboxes a struct, then reads the field; compiling throws unless the
            // field's type fits T.
            var field = owner.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingFieldException(owner.Name + "." + name);
            var instance = Expression.Parameter(typeof(object));
            return Expression.Lambda<Func<object, T>>(
                Expression.Field(Expression.Convert(instance, owner), field), instance).Compile();
        }

        /// <summary>
        /// Filled only by Bind; Sample and Copy call these without checks, so using either before
        /// Bind throws.
        /// </summary>
        private static Func<object, int> revisionOf;
        private static Func<object, string> nameOf, profileOf;
        private static Func<object, Vector3> positionOf, directionOf, upOf;
        private static Func<object, double> halfWidthOf;
        private static FieldInfo sectionProfile;
        private static Type profileList;
        private static Delegate original;
        internal static MethodInfo Target, Replacement;
        internal static long Hits, Misses;

        internal static void Bind(Assembly highways)
        {
            var collision = highways.GetType("KerbinHighways.RoadCollision", true);
            var connectorType = highways.GetType("KerbinHighways.Connector", true);
            revisionOf = FieldGetter<int>(collision, "revision");
            nameOf = FieldGetter<string>(connectorType, "Name"); profileOf = FieldGetter<string>(connectorType, "Profile");
            positionOf = FieldGetter<Vector3>(connectorType, "Position"); directionOf = FieldGetter<Vector3>(connectorType, "Direction");
            upOf = FieldGetter<Vector3>(connectorType, "Up"); halfWidthOf = FieldGetter<double>(connectorType, "HalfWidth");

            var sectionType = highways.GetType("KerbinHighways.RoadSection", true);
            sectionProfile = sectionType.GetField("Profile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             ?? throw new MissingFieldException("RoadSection.Profile");
            profileList = sectionProfile.FieldType;

            Target = collision.GetMethod("Sample", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     ?? throw new MissingMethodException("RoadCollision.Sample");
            // The section is passed through a by-ref parameter, so the compiled call writes
            // straight into the caller's out variable.
            var parameters = Target.GetParameters();
            var owner = Expression.Parameter(typeof(object));
            var connector = Expression.Parameter(typeof(object));
            var inset = Expression.Parameter(typeof(double));
            var section = Expression.Parameter(sectionType.MakeByRefType());
            var kind = Expression.Parameter(typeof(int));
            var call = Expression.Call(Expression.Convert(owner, collision), Target,
                new Expression[] { Expression.Convert(connector, parameters[0].ParameterType), inset, section, kind });
            // Typed as SampleFn of the section type; Sample<T> can cast it back only because
            // Replacement is closed over that same type.
            original = Expression.Lambda(typeof(SampleFn<>).MakeGenericType(sectionType),
                call, owner, connector, inset, section, kind).Compile();
            Replacement = typeof(SampleCache).GetMethod("Sample", BindingFlags.Public | BindingFlags.Static)
                                             .MakeGenericMethod(sectionType);
        }

        // Gives the section a profile list of its own.
        private static object Copy(object section)
        {
            if (section == null)
                return null;
            object clone = RuntimeHelpers.GetObjectValue(section);
            // A null profile field is left null; otherwise a new instance of the field's type is
            // constructed with the old list as its argument and set on the result.
            if (sectionProfile.GetValue(section) is IEnumerable list)
                sectionProfile.SetValue(clone, Activator.CreateInstance(profileList, list));
            return clone;
        }

        private static Key KeyOf(object connector, double inset, int kind)
            => new Key
            {
                Name = nameOf(connector), Profile = profileOf(connector),
                Position = positionOf(connector), Direction = directionOf(connector), Up = upOf(connector),
                HalfWidth = halfWidthOf(connector), Inset = inset, Kind = kind,
            };

        public static bool Sample<T>(object owner, object connector, double inset, out T section, int kind)
        {
            var piece = pieces.GetOrCreateValue(owner);
            int rev = revisionOf(owner);
            // Any change of revision, up or down, discards every stored sample of this collider.
            if (piece.Revision != rev) { piece.Samples.Clear(); piece.Revision = rev; }

            var key = KeyOf(connector, inset, kind);
            // A hit goes through Copy again rather than handing out the stored object.
            if (piece.Samples.TryGetValue(key, out var hit))
            {
                section = (T)Copy(hit.section);
                Hits++;
                return hit.found;
            }
            // On a miss the original runs once; found and not-found results are both stored, so
            // the next identical key is a hit.
            bool found = ((SampleFn<T>)original)(owner, connector, inset, out section, kind);
            // Stored as a copy, apart from what the caller keeps.
            piece.Samples[key] = (found, Copy(section));
            Misses++;
            return found;
        }
    }
}

/*
 * Wraps terrain cutting refinement from another assembly so that a tile whose mesh overflows the
 * vertex budget is retried at coarser triangle sizes instead of failing, and spaces out retries
 * after repeated failures. Bind must run first: it looks up private fields by reflection and
 * compiles delegates for the refinement's Run method and its five-argument constructor, and every
 * later call uses these statics. Start picks the opening edge length from the input mesh. Run then
 * catches only the overflow and rebuilds the refinement with a larger edge. Backoff and
 * ResetBackoff keep a per-retry streak in a weak table, while Coarsened and Exhausted count
 * outcomes atomically.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    internal static class CuttingBudget
    {
        /// <summary>
        /// Overflow is recognised by this exact text, so it must match the message the bound
        /// assembly throws; Run rethrows with it so callers can match the final failure the same
        /// way.
        /// </summary>
        internal const string Overflow = "Local cutting exceeded the terrain mesh vertex budget.";
        /// <summary>
        /// StartEdge divides the longest sampled triangle edge by this count, so the opening edge
        /// is about a forty-eighth of the tile's coarse triangles.
        /// </summary>
        internal const double Subdivisions = 48.0;
        // Successive quadruplings of the minimum edge. Beyond this placement is refused.
        internal const int Coarsenings = 3;

        // Members of KerbinHighways' CuttingRefinement and its Input, bound by reflection.
        static FieldInfo inputField;
        static FieldInfo fieldField;
        static FieldInfo cancelField;
        static FieldInfo progressField;
        static FieldInfo minimumField;
        static FieldInfo detailField;

        /// <summary>
        /// Read from the refinement's Input by Start: mesh vertices, triangle indices, and the X
        /// axis whose length gives the mesh-to-world scale.
        /// </summary>
        static FieldInfo verticesField;
        static FieldInfo trianglesField;
        static FieldInfo axisField;

        /// <summary>
        /// Compiled in Bind so that each call reaches Run and the constructor without reflection;
        /// both stay null until Bind gets that far.
        /// </summary>
        static System.Func<object, object> run;
        static System.Func<object, object, CancellationToken, double, object, object> create;

        /// <summary>
        /// Members of the retry object: its failure count and the setter of RetryAt, used by
        /// Backoff.
        /// </summary>
        static FieldInfo failuresField;
        static MethodInfo retryAtSetter;

        /// <summary>
        /// Tiles that fit after coarsening and tiles that still overflowed at the coarsest edge;
        /// only ever incremented, through Interlocked.
        /// </summary>
        internal static int Coarsened;
        internal static int Exhausted;

        // The edge the tile needs, sampled over about 64 of its triangles; never below
        // `requested`.
        internal static double StartEdge(
            Vector3[] vertices, int[] triangles, double scale, double requested)
        {
            // A missing or empty mesh gives no sample, so the caller's edge stands.
            if (vertices == null || triangles == null || triangles.Length < 3)
            {
                return requested;
            }

            int count = triangles.Length / 3;
            // The stride keeps the sample near 64 triangles: 640 triangles give stride 10 and 64
            // samples, while below 128 triangles the stride is 1 and every triangle is read.
            int stride = System.Math.Max(1, count / 64);
            double longest = 0.0;
            for (int index = 0; index < count; index += stride)
            {
                int first = triangles[index * 3];
                int second = triangles[index * 3 + 1];
                int third = triangles[index * 3 + 2];
                // Indices past the vertex array are skipped rather than read.
                if (first >= vertices.Length || second >= vertices.Length || third >= vertices.Length)
                {
                    continue;
                }

                longest = System.Math.Max(longest, (double)System.Math.Max(
                    (vertices[first] - vertices[second]).magnitude,
                    System.Math.Max(
                        (vertices[second] - vertices[third]).magnitude,
                        (vertices[third] - vertices[first]).magnitude)));
            }

            // The longest edge is in mesh units and scale converts it. Example: longest 1.5 with
            // scale 640 gives 1.5 × 640 / 48 = 20, so a requested 5 returns 20 and a requested 30
            // returns 30.
            double edge = longest * scale / Subdivisions;
            // A NaN edge from degenerate vertices falls back to requested, because Math.Max would
            // pass NaN through.
            return double.IsNaN(edge) ? requested : System.Math.Max(requested, edge);
        }

        static FieldInfo Field(System.Type owner, string name)
        {
            // Finds instance fields of any visibility and throws naming owner and field, so a
            // renamed member fails in Bind instead of at first use.
            return owner.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new System.MissingFieldException(owner.Name + "." + name);
        }

        internal static void Bind(System.Reflection.Assembly highways)
        {
            // GetType with true throws when the type is absent; every missing member below also
            // throws out of Bind.
            System.Type refinementType = highways.GetType("KerbinHighways.CuttingRefinement", true);
            System.Type inputType = refinementType.GetNestedType("Input", BindingFlags.NonPublic);
            if (inputType == null)
            {
                throw new System.MissingMemberException("CuttingRefinement.Input");
            }

            inputField = Field(refinementType, "input");
            fieldField = Field(refinementType, "field");
            cancelField = Field(refinementType, "cancel");
            progressField = Field(refinementType, "progress");
            minimumField = Field(refinementType, "minimumEdge");
            detailField = Field(refinementType, "needsDetail");

            verticesField = Field(inputType, "Vertices");
            trianglesField = Field(inputType, "Triangles");
            axisField = Field(inputType, "X");

            // The compiled delegate casts its argument to the refinement type, calls Run and boxes
            // the result, so callers need not know either type.
            MethodInfo runMethod = refinementType.GetMethod("Run", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new System.MissingMethodException("CuttingRefinement.Run");
            ParameterExpression refinement = System.Linq.Expressions.Expression.Parameter(typeof(object));
            run = System.Linq.Expressions.Expression.Lambda<System.Func<object, object>>(
                System.Linq.Expressions.Expression.Convert(
                    System.Linq.Expressions.Expression.Call(
                        System.Linq.Expressions.Expression.Convert(refinement, refinementType), runMethod),
                    typeof(object)),
                refinement)
                .Compile();

            // Only the five-parameter constructor carries the minimum edge.
            System.Reflection.ConstructorInfo constructor = System.Array.Find(
                refinementType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                candidate => candidate.GetParameters().Length == 5);

            if (constructor == null)
            {
                throw new System.MissingMethodException("CuttingRefinement(input, field, cancel, minimumEdge, progress)");
            }

            // Parameters are taken in the order input, field, cancellation, minimum edge,
            // progress; only the object-typed ones get a Convert, so the third and fourth must be
            // exactly CancellationToken and double or Expression.New throws here.
            ParameterInfo[] parameters = constructor.GetParameters();
            ParameterExpression newInput = System.Linq.Expressions.Expression.Parameter(typeof(object));
            ParameterExpression newField = System.Linq.Expressions.Expression.Parameter(typeof(object));
            ParameterExpression newCancel = System.Linq.Expressions.Expression.Parameter(typeof(CancellationToken));
            ParameterExpression newMinimum = System.Linq.Expressions.Expression.Parameter(typeof(double));
            ParameterExpression newProgress = System.Linq.Expressions.Expression.Parameter(typeof(object));
            create = System.Linq.Expressions.Expression.Lambda<
                System.Func<object, object, CancellationToken, double, object, object>>(
                System.Linq.Expressions.Expression.Convert(
                    System.Linq.Expressions.Expression.New(
                        constructor,
                        System.Linq.Expressions.Expression.Convert(newInput, parameters[0].ParameterType),
                        System.Linq.Expressions.Expression.Convert(newField, parameters[1].ParameterType),
                        newCancel,
                        newMinimum,
                        System.Linq.Expressions.Expression.Convert(newProgress, parameters[4].ParameterType)),
                    typeof(object)),
                newInput,
                newField,
                newCancel,
                newMinimum,
                newProgress)
                .Compile();

            System.Type retryType = highways.GetType("KerbinHighways.CuttingRetry", true);
            failuresField = Field(retryType, "failures");
            // GetSetMethod(true) also returns a non-public setter.
            MethodInfo retryAt = retryType.GetProperty("RetryAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true);
            if (retryAt == null)
            {
                throw new System.MissingMethodException("CuttingRetry.RetryAt");
            }
            retryAtSetter = retryAt;
        }

        /// <summary>
        /// Returns the edge a refinement should start at for this input; any failure reading the
        /// input, including an unbound field, returns requested unchanged.
        /// </summary>
        public static double Start(object input, double requested)
        {
            try
            {
                Vector3d longitudinal = (Vector3d)axisField.GetValue(input);
                // A zero axis is floored at 1e-6, which makes the sampled edge almost zero so
                // requested wins.
                double scale = System.Math.Max(1e-6, longitudinal.magnitude);
                return StartEdge((Vector3[])verticesField.GetValue(input),
                    (int[])trianglesField.GetValue(input), scale, requested);
            }
            catch
            {
                return requested;
            }
        }

        // The budget overflow is matched by both its exception type and its message.
        static bool IsOverflow(System.Exception error)
        {
            return error is System.InvalidOperationException && error.Message == Overflow;
        }

        // Returns a finished result, at a coarser edge if the default budget cannot be met.
        // Only the budget overflow is caught and retried; every other failure propagates.
        public static object Run(object refinement)
        {
            try
            {
                // The first attempt uses the refinement's own settings; if it fits, nothing below
                // runs.
                return run(refinement);
            }
            catch (System.InvalidOperationException error) when (IsOverflow(error))
            {
            }

            // The original refinement's settings are reused for every coarser copy, so only the
            // minimum edge changes.
            double minimumEdge = (double)minimumField.GetValue(refinement);
            object input = inputField.GetValue(refinement);
            object field = fieldField.GetValue(refinement);
            CancellationToken cancellation = (CancellationToken)cancelField.GetValue(refinement);
            object progress = progressField.GetValue(refinement);

            for (int step = 0; step < Coarsenings; step++)
            {
                // Each step quadruples the edge: a minimum of 2 tries 8, then 32, then 128 before
                // giving up.
                minimumEdge *= 4.0;
                // Cancellation is honoured between attempts by throwing
                // OperationCanceledException.
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    object coarser = run(create(input, field, cancellation, minimumEdge, progress));
                    // The original is flagged as needing detail, since the returned result is
                    // coarser than it asked for.
                    detailField.SetValue(refinement, true);
                    System.Threading.Interlocked.Increment(ref Coarsened);
                    UnityEngine.Debug.Log(string.Format(
                        "[KerbinHighwaysConnected] Cutting tile coarsened to {0:0.#} m triangles to fit the vertex budget.",
                        minimumEdge));
                    return coarser;
                }
                catch (System.InvalidOperationException error) when (IsOverflow(error))
                {
                }
            }

            System.Threading.Interlocked.Increment(ref Exhausted);
            // Thrown with the same message so callers matching Overflow see one failure for the
            // whole ladder.
            throw new System.InvalidOperationException(Overflow);
        }

        /// <summary>
        /// Per-retry backoff streak, held weakly so an entry disappears with its retry object.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable
            <object, System.Runtime.CompilerServices.StrongBox<int>> backoff =
                new System.Runtime.CompilerServices.ConditionalWeakTable
                    <object, System.Runtime.CompilerServices.StrongBox<int>>();

        /// <summary>
        /// Once a retry has failed five or more times, each call pushes RetryAt later than now,
        /// with the delay doubling per call.
        /// </summary>
        public static void Backoff(object retry, float now)
        {
            try
            {
                // Fewer than five failures retry immediately; only a sustained streak backs off.
                if ((int)failuresField.GetValue(retry) < 5)
                {
                    return;
                }

                System.Runtime.CompilerServices.StrongBox<int> box = backoff.GetOrCreateValue(retry);
                // The streak caps at 7, giving delays of 16, 32, 64, 128, 256 and 512, then 600,
                // because 8 × 2^7 = 1024 is cut to 600.
                box.Value = System.Math.Min(box.Value + 1, 7);
                double delay = System.Math.Min(600.0, 8.0 * System.Math.Pow(2.0, box.Value));
                retryAtSetter.Invoke(retry, new object[] { now + (float)delay });
            }
            catch
            {
                // Without the member the retry stays immediate.
            }
        }

        /// <summary>
        /// Clears the streak so the next sustained failure run starts again at the shortest delay;
        /// Backoff never clears it itself.
        /// </summary>
        public static void ResetBackoff(object retry)
        {
            backoff.Remove(retry);
        }
    }
}

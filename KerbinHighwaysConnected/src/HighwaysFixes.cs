/*
 * Patches another mod's assembly at startup through Harmony. Four transpilers rewrite calls inside
 * its collision and cutting methods, and nine prefix or postfix hooks forward into helper classes
 * such as CuttingBudget, SaveCompaction and EditorList. Bind must give the assembly to every
 * helper before any patch runs, because the transpilers read their replacement methods from those
 * helpers. Each outcome is recorded as a label in the shared Applied and Skipped lists, which
 * Awake logs once. DryRun runs the same transpilers over raw method bodies to report matches
 * without patching anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KerbinHighways;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    // Every transpiler patch matches the exact IL it intends to change and reports
    // "expected code not found" otherwise, in which case it is removed again.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class HighwaysFixes : MonoBehaviour
    {
        internal static readonly List<string> Applied = new List<string>();
        internal static readonly List<string> Skipped = new List<string>();
        internal const string HarmonyId = "KerbinHighwaysConnected.HighwaysFixes";
        /// <summary>
        /// Result of the last transpiler run: -1 before it runs, 0 when its pattern was not found,
        /// 1 when it rewrote the code. Patch and DryRun reset it and read it right after the
        /// transpiler is invoked, so only one check may be in flight at a time.
        /// </summary>
        static int matches;

        public void Awake()
        {
            // Keeps this object across scene loads, so Update keeps running every frame for the
            // whole session.
            DontDestroyOnLoad(this);
            // An exception here stops the remaining patches, while those already made stay in
            // place; the summary below is still logged.
            try { Apply(new Harmony(HarmonyId)); }
            catch (Exception error) { Debug.LogError("[KerbinHighwaysConnected] Highways fixes failed: " + error); }
            Debug.Log("[KerbinHighwaysConnected] Highways fixes applied: " +
                (Applied.Count == 0 ? "none" : string.Join(", ", Applied)) +
                (Skipped.Count == 0 ? "" : "; skipped: " + string.Join(", ", Skipped)));
        }

        public void Update()
        {
            EmbankmentCollider.Step(2.0);
            FrameProfiler.Frame(Time.unscaledDeltaTime, Time.unscaledTime);
        }

        internal static List<ValueTuple<string, MethodBase, string>> Targets(Assembly highways)
        {
            // Passing true makes a missing type throw instead of returning null; the exception
            // leaves Apply and is logged by Awake.
            Type cutting = highways.GetType("KerbinHighways.CuttingRefinement", true);
            Type collision = highways.GetType("KerbinHighways.RoadCollision", true);
            // Each entry holds a log label, the target method (null when AccessTools finds none,
            // which Patch records as skipped) and the name of the private transpiler to run.
            return new List<ValueTuple<string, MethodBase, string>>
            {
                ("collision sample cache (Refresh)", AccessTools.Method(collision, "Refresh"), nameof(SampleTranspiler)),
                ("collision sample cache (joins)", AccessTools.Method(collision, "AddSharedJoin"), nameof(SampleTranspiler)),
                ("cutting budget (Initial)", AccessTools.Method(cutting, "Initial"), nameof(CuttingTranspiler)),
                ("cutting budget (Build)", AccessTools.Method(cutting, "Build"), nameof(CuttingTranspiler))
            };
        }

        internal static List<ValueTuple<string, MethodBase, HarmonyMethod, HarmonyMethod>> Hooks(Assembly highways)
        {
            HarmonyMethod Own(string name) { return new HarmonyMethod(typeof(HighwaysFixes), name); }
            Type retry = highways.GetType("KerbinHighways.CuttingRetry", true);
            Type collision = highways.GetType("KerbinHighways.RoadCollision", true);
            Type region = highways.GetType("KerbinHighways.EarthworkRegion", true);
            Type state = highways.GetType("KerbinHighways.RoadState", true);
            Type editor = highways.GetType("KerbinHighways.RoadEditor", true);
            Type meshService = highways.GetType("KerbinHighways.CuttingMeshService", true);
            Type priority = highways.GetType("KerbinHighways.TerrainPriority", true);
            Type earthworks = highways.GetType("KerbinHighways.Earthworks", true);
            var hooks = new List<ValueTuple<string, MethodBase, HarmonyMethod, HarmonyMethod>>();
            hooks.Add(("cutting retry backoff", AccessTools.Method(retry, "Failed"), null, Own(nameof(FailedPostfix))));
            hooks.Add(("cutting retry reset", AccessTools.Method(retry, "Reset"), null, Own(nameof(ResetPostfix))));
            // The Type array picks the TerrainChanged overload that takes exactly one region
            // argument.
            hooks.Add(("embankment colliders", AccessTools.Method(collision, "TerrainChanged", new Type[] { region }), null, Own(nameof(PublishedPostfix))));
            hooks.Add(("compact save (write)", AccessTools.Method(state, "Save"), null, Own(nameof(SavePostfix))));
            hooks.Add(("compact save (read)", AccessTools.Method(state, "Load"), null, Own(nameof(LoadPostfix))));
            hooks.Add(("editor Placed list", AccessTools.Method(editor, "DrawObjects"), Own(nameof(DrawObjectsPrefix)), null));
            hooks.Add(("62.5 km cutting range", AccessTools.Method(meshService, "Eligible"), null, Own(nameof(EligiblePostfix))));
            hooks.Add(("lower generated terrain", AccessTools.Method(earthworks, "PlaceGuide"), null, Own(nameof(PlaceGuidePostfix))));
            // This prefix lives in RoadDistanceCache rather than in this class.
            hooks.Add(("road distance shortcut", AccessTools.Method(priority, "RoadDistance"), new HarmonyMethod(typeof(RoadDistanceCache), nameof(RoadDistanceCache.Prefix)), null));
            return hooks;
        }

        static void Bind(Assembly highways)
        {
            EmbankmentCollider.Bind(highways);
            CuttingBudget.Bind(highways);
            SaveCompaction.Bind(highways);
            DistanceGate.Bind(highways);
            RoadDistanceCache.Bind(highways);
            SampleCache.Bind(highways);
            EditorList.Bind(highways);
            EarthworkDrop.Bind(highways);
        }

        internal static void Apply(Harmony harmony)
        {
            Assembly highways = typeof(HighwaysSave).Assembly;
            // Binding comes first, since SampleTranspiler and CuttingTranspiler read
            // SampleCache.Target and CuttingBudget methods while they run.
            Bind(highways);
            foreach (var target in Targets(highways))
                Patch(harmony, target.Item1, target.Item2, target.Item3);
            var hooks = Hooks(highways);
            // Compact save is whole-or-none: if either hook is missing, neither is applied.
            if (hooks.Exists(e => e.Item1.StartsWith("compact save") && e.Item2 == null))
                hooks.RemoveAll(e => e.Item1.StartsWith("compact save"));
            // Hooks are patched one by one, so one failure is logged with its root message and the
            // rest still apply.
            foreach (var (label, method, prefix, postfix) in hooks)
            {
                if (method == null) { Skipped.Add(label + " (method not found)"); continue; }
                try
                {
                    harmony.Patch(method, prefix, postfix);
                    Applied.Add(label);
                }
                catch (Exception e) { Skipped.Add(label + " (" + e.GetBaseException().Message + ")"); }
            }
            // The profiler adds its own failures straight to Skipped and is listed as applied only
            // if it patched at least one method.
            if (Edition.FrameProfiler)
            {
                int profiled = FrameProfiler.Apply(harmony, highways, Skipped);
                if (profiled > 0)
                    Applied.Add("frame profiler (" + profiled + " methods)");
            }
        }

        internal static List<string> DryRun(Assembly highways)
        {
            Bind(highways);
            var report = new List<string>();
            foreach (var (label, method, transpiler) in Targets(highways))
            {
                if (method == null) { report.Add($"{label}: method not found"); continue; }
                // Reset for each target so the verdict reflects only this transpiler call.
                matches = -1;
                // Reads the target's IL into CodeInstructions without installing anything.
                var original = PatchProcessor.ReadMethodBody(method)
                    .Select(pair => new CodeInstruction(pair.Key, pair.Value)).ToList();
                var builder = typeof(HighwaysFixes).GetMethod(transpiler, BindingFlags.Static | BindingFlags.NonPublic);
                // CuttingTranspiler also takes the original method to find its declaring type;
                // SampleTranspiler takes only the instructions.
                object[] arguments = builder.GetParameters().Length == 2 ? new object[] { original, method } : new object[] { original };
                var rewritten = ((IEnumerable<CodeInstruction>)builder.Invoke(null, arguments)).ToList();
                // On a match SampleTranspiler keeps the count unchanged, while CuttingTranspiler
                // adds three instructions.
                report.Add($"{label}: {(matches == 1 ? "ok" : "NO MATCH")}, {original.Count} → {rewritten.Count} instructions");
            }
            foreach (var (label, method, prefix, postfix) in Hooks(highways))
                report.Add(label + ": " + (method != null ? "ok" : "NO MATCH"));
            return report;
        }

        static void Patch(Harmony harmony, string label, MethodBase target, string transpiler)
        {
            if (target == null) { Skipped.Add(label + " (method not found)"); return; }
            // Harmony runs the transpiler inside the Patch call, so matches holds its verdict by
            // the time Patch returns.
            matches = -1;
            try
            {
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(HighwaysFixes), transpiler));
            }
            catch (Exception error)
            {
                // Removes any transpiler this id left on the target; cleanup errors are ignored so
                // the original failure is the one recorded.
                try { harmony.Unpatch(target, HarmonyPatchType.Transpiler, HarmonyId); } catch { }
                Skipped.Add(label + " (" + error.GetBaseException().GetType().Name + ": " + error.GetBaseException().Message + ")");
                return;
            }
            if (matches == 1) Applied.Add(label);
            else
            {
                // Any verdict other than 1 removes the patch again, so the target runs unchanged.
                harmony.Unpatch(target, HarmonyPatchType.Transpiler, HarmonyId);
                Skipped.Add(label + " (expected code not found)");
            }
        }

        static IEnumerable<CodeInstruction> SampleTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            // Calls are matched by equality with the MethodInfo that SampleCache exposes.
            var targets = list.Where(i => i.operand is MethodInfo m && m == SampleCache.Target).ToList();
            matches = targets.Count > 0 ? 1 : 0;
            // Call replaces callvirt as well, and the replacement consumes the same stack
            // arguments the old call did, so its parameters must line up with them, including the
            // instance first if Target is an instance method.
            foreach (var target in targets) { target.opcode = OpCodes.Call; target.operand = SampleCache.Replacement; }
            return list;
        }

        static IEnumerable<CodeInstruction> CuttingTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            Type type = original.DeclaringType;
            var list = instructions.ToList();
            int construct = list.FindIndex(i => i.opcode == OpCodes.Newobj
                && i.operand is ConstructorInfo c && c.DeclaringType == type && c.GetParameters().Length == 5);
            int runCalls = list.Count(i => i.operand is MethodInfo m && m.DeclaringType == type && m.Name == "Run");
            // The pattern requires an ldc.r8 constant two instructions before the five-argument
            // constructor, one Run call and one construction of the type.
            int anchor = construct >= 2 ? construct - 2 : -1;
            if (construct < 0 || runCalls != 1 || list[anchor].opcode != OpCodes.Ldc_R8
                || list.Count(i => i.opcode == OpCodes.Newobj && i.operand is ConstructorInfo c && c.DeclaringType == type) != 1)
            { matches = 0; return list; }

            Type output = type.GetNestedType("Output", BindingFlags.NonPublic);
            int call = list.FindIndex(i => i.operand is MethodInfo m && m.DeclaringType == type && m.Name == "Run");
            // Whatever CuttingBudget.Run returns is cast back to the nested Output type, so the
            // code after it sees the type the original call produced.
            list[call].opcode = OpCodes.Call;
            list[call].operand = AccessTools.Method(typeof(CuttingBudget), nameof(CuttingBudget.Run));
            list.Insert(call + 1, new CodeInstruction(OpCodes.Castclass, output));
            // The Run call is rewritten first. Then Start is inserted after the ldc.r8, and
            // ldarg.0 before it, so Start consumes the first argument and the constant and leaves
            // its result in the constant's place. For example, with the constructor at 10 and Run
            // at 15, castclass lands at 16, and the sequence becomes ldarg.0 at 8, ldc.r8 at 9,
            // Start at 10 and newobj at 12.
            list.Insert(anchor + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CuttingBudget), nameof(CuttingBudget.Start))));
            list.Insert(anchor, new CodeInstruction(OpCodes.Ldarg_0));
            matches = 1;
            return list;
        }

        /// <summary>
        /// Harmony binds these parameters by name: __instance, __result, and the target's own
        /// parameter names now, n, guide and s must match.
        /// </summary>
        static void FailedPostfix(object __instance, float now) { CuttingBudget.Backoff(__instance, now); }
        static void ResetPostfix(object __instance) { CuttingBudget.ResetBackoff(__instance); }
        static void PublishedPostfix() { EmbankmentCollider.Published(); }
        static void SavePostfix(object __instance, ConfigNode __result) { SaveCompaction.Saved(__instance, __result); }
        static void LoadPostfix(ConfigNode n, object __result) { SaveCompaction.Loaded(__result, n); }
        /// <summary>
        /// Returning false from a Harmony prefix skips the original DrawObjects.
        /// </summary>
        static bool DrawObjectsPrefix(object __instance) { return EditorList.Draw(__instance); }
        static void PlaceGuidePostfix(object guide, object __result) { EarthworkDrop.Lower(guide, __result); }
        /// <summary>
        /// ref __result lets DistanceGate overwrite what Eligible returned.
        /// </summary>
        static void EligiblePostfix(object s, ref bool __result) { DistanceGate.Eligible(s, ref __result); }
    }

    /// <summary>
    /// Carries the Vector3d point where a fit failed, alongside the message.
    /// </summary>
    internal sealed class FitFailure : InvalidOperationException
    {
        internal readonly Vector3d Point;
        internal FitFailure(string message, Vector3d point) : base(message) { Point = point; }
    }
}

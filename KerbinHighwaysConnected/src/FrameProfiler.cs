/*
 * Measures per-frame cost with Harmony. Apply patches every resolved target with Prefix and
 * Postfix and registers an Entry for it in a dictionary keyed by the original method. Prefix
 * stores a Stopwatch timestamp in Harmony's __state. Postfix adds the elapsed ticks, one call and
 * the worst span to that method's Entry. Frame must be called once per frame with the frame's
 * delta and the current time. It accumulates frame statistics and, every ReportSeconds, logs
 * Report and resets all counters to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Component = UnityEngine.Component;

namespace KerbinHighwaysConnected;

/// <summary>Times Highways' per-frame methods and this add-on's window, and logs the cost per frame at a fixed
/// interval.</summary>
internal static class FrameProfiler
{
    internal const float ReportSeconds = 60f;
    private static readonly Dictionary<MethodBase, Entry> entries = new();
    private static long frames;
    private static double frameSeconds, worstFrame;
    /// <summary>
    /// The first report falls at 60 seconds of the time passed to Frame.
    /// </summary>
    private static float nextReport = ReportSeconds;
    private static bool enabled = true;
    /// <summary>The Highways methods that are timed.</summary>
    private static readonly (string Type, string Method)[] Targets =
    {
        ("CuttingMeshService", "LateUpdate"),
        ("RoadVisibility", "LateUpdate"), ("DistantRoads", "LateUpdate"), ("SceneryDetailDriver", "LateUpdate"),
        ("CuttingRecovery", "LateUpdate"), ("RoadCollision", "LateUpdate"),
        ("RoadEditor", "Update"), ("RoadEditor", "OnGUI"),
        ("TollWindow", "Update"), ("TollWindow", "OnGUI"), ("ServicesWindow", "Update"), ("ServicesWindow", "OnGUI"),
        ("RoadModule", "Update"),
        ("HighwaysSave", "Update"),
        ("ElevatorStationMotion", "FixedUpdate"),
    };

    /// <summary>Every target, with <c>null</c> where Highways does not define it, plus this add-on's window.</summary>
    internal static IEnumerable<(string Name, MethodBase Method)> Methods(Assembly highways)
    {
        // AccessTools.DeclaredMethod looks only at methods declared on the type itself, not
        // inherited ones.
        foreach (var (type, name) in Targets)
        {
            var owner = highways.GetType($"KerbinHighways.{type}");
            yield return ($"{type}.{name}", owner is null ? null : AccessTools.DeclaredMethod(owner, name));
        }
        foreach (var name in new[] { "Update", "OnGUI" })
            yield return ($"ConnectedWindow.{name}", AccessTools.DeclaredMethod(typeof(ConnectedWindow), name));
    }

    internal static int Apply(Harmony harmony, Assembly highways, List<string> skipped)
    {
        var prefix = new HarmonyMethod(typeof(FrameProfiler), nameof(Prefix));
        var postfix = new HarmonyMethod(typeof(FrameProfiler), nameof(Postfix));
        var count = 0;
        foreach (var (label, method) in Methods(highways))
        {
            // Targets that Highways does not define are skipped without a note in skipped.
            if (method is null) continue;
            try
            {
                // If patching throws, the entry is removed again so Report lists only patched
                // methods, and the failure is recorded in skipped with its root message.
                entries[method] = new Entry { Name = label };
                harmony.Patch(method, prefix, postfix, null, null);
                count++;
            }
            catch (Exception error)
            {
                entries.Remove(method);
                skipped.Add($"profiler {label} ({error.GetBaseException().Message})");
            }
        }
        return count;
    }

    /// <summary>
    /// 0 marks a call that started while profiling was disabled; Postfix ignores it.
    /// </summary>
    private static void Prefix(out long __state) => __state = enabled ? Stopwatch.GetTimestamp() : 0;

    private static void Postfix(long __state, MethodBase __originalMethod)
    {
        if (__state == 0 || !entries.TryGetValue(__originalMethod, out var entry)) return;
        // The span is in Stopwatch ticks. Worst keeps the longest single call.
        var span = Stopwatch.GetTimestamp() - __state;
        entry.Ticks += span;
        entry.Calls++;
        if (span > entry.Worst) entry.Worst = span;
    }

    internal static void Frame(float deltaSeconds, float now)
    {
        if (!enabled) return;
        frames++;
        frameSeconds += deltaSeconds;
        if (deltaSeconds > worstFrame) worstFrame = deltaSeconds;
        if (now < nextReport) return;
        // After a report, every sum and every entry restarts from zero, so each report covers
        // exactly one interval.
        nextReport = now + ReportSeconds;
        if (frames > 0) UnityEngine.Debug.Log(Report());
        frames = 0;
        frameSeconds = worstFrame = 0;
        foreach (var entry in entries.Values) entry.Ticks = entry.Calls = entry.Worst = 0;
    }

    /// <summary>Per frame, against the frames covered by the sample, with the eight costliest methods.</summary>
    internal static string Report()
    {
        // Milliseconds per Stopwatch tick. At a frequency of 10,000,000, one tick is 0.0001 ms.
        var ms = 1000.0 / Stopwatch.Frequency;
        // Keeps only the methods called during the interval, costliest total first. The top eight
        // are printed.
        var report = entries.Values.Where(e => e.Calls > 0).OrderByDescending(e => e.Ticks).ToList();
        // Sums every listed entry, including this add-on's window, and divides by the frame count
        // below. Math.Max(1, frames) avoids dividing by zero.
        var highways = report.Sum(e => e.Ticks) * ms;
        var text = new StringBuilder();
        text.Append($"[KerbinHighwaysConnected] Frame cost over {frameSeconds:F0} s: {frames} frames, ")
            .Append($"average frame {1000 * frameSeconds / Math.Max(1, frames):F1} ms, worst {1000 * worstFrame:F0} ms; ")
            .Append($"Highways per-frame code {highways / Math.Max(1, frames):F2} ms/frame");
        text.Append($"; collision samples cached {SampleCache.Hits}, computed {SampleCache.Misses}");
        foreach (var entry in report.Take(8))
            text.Append($"; {entry.Name} {entry.Ticks * ms / Math.Max(1, frames):F2} ms/frame "
                + $"(worst call {entry.Worst * ms:F1} ms, {entry.Calls} calls)");
        return text.ToString();
    }

    private sealed class Entry
    {
        internal string Name;
        /// <summary>
        /// Ticks and Worst are in Stopwatch ticks. Calls counts the calls in the current interval.
        /// </summary>
        internal long Ticks, Calls, Worst;
    }
}

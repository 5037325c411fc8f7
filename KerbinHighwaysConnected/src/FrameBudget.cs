/*
 * Holds two fixed per-frame time budgets and a mutable field with the budget currently in force.
 */
namespace KerbinHighwaysConnected;

/// <summary>Milliseconds of work allowed per frame.</summary>
internal static class FrameBudget
{
    internal const long Smooth = 8;
    internal const long Fast = 40;

    /// <summary>Budget for this frame; starts at <see cref="Fast"/>.</summary>
    internal static long Milliseconds = Fast;
}

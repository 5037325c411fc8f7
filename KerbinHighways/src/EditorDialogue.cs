/*
 * Supports the editor's piece browser. It keeps the window inside the screen, turns identifiers
 * into readable labels, and picks which catalogue entries to list, either by family and shape or
 * by free-text search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace KerbinHighways
{
    internal static class EditorBrowser
    {
        /// <summary>
        /// Clamps the size to 320–940 wide and 300–720 tall, leaving margins of 24 and 48, then
        /// moves the window back on screen; an 800×600 screen gives 776×552.
        /// </summary>
        internal static Rect Fit(Rect value, float width, float height)
        {
            value.width = Math.Max(320, Math.Min(940, width - 24));
            value.height = Math.Max(300, Math.Min(720, height - 48));
            value.x = Math.Max(0, Math.Min(value.x, width - value.width));
            value.y = Math.Max(0, Math.Min(value.y, height - value.height));
            return value;
        }

        /// <summary>
        /// Inserts a space at each lower-to-upper case change, so "ElevatorPole" reads "Elevator
        /// Pole".
        /// </summary>
        internal static string Friendly(string value)
        { return Regex.Replace(value ?? "", @"(?<=[a-z])(?=[A-Z])", " "); }

        /// <summary>
        /// Every space- or tab-separated word must occur, ignoring case, somewhere in the friendly
        /// family and shape, the label, or the id; a blank query matches anything.
        /// </summary>
        internal static bool Matches(RoadDefinition definition, string query)
        {
            var friendly = Friendly(definition.Family) + " " + Friendly(definition.Shape) + " " +
                           definition.SelectionLabel + " " + definition.Id;
            return (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .All(word => friendly.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Hidden entries never show. A blank query browses one family and shape; any other query
        /// searches all families.
        /// </summary>
        internal static IEnumerable<RoadDefinition> Filter(IEnumerable<RoadDefinition> all, string family, string shape, string query)
        {
            var visible = all.Where(d => !d.Hidden);
            return string.IsNullOrWhiteSpace(query)
                ? visible.Where(d => d.Family == family && d.Shape == shape)
                : visible.Where(d => Matches(d, query));
        }
    }

    // Parsed without culture assumptions (comma-decimal editor layouts), rejecting
    // non-finite, non-positive and over-maximum values.
    internal static class EditorSteps
    {
        internal static bool TryParse(string value, double maximum, out double amount)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out amount) &&
                   !double.IsNaN(amount) && !double.IsInfinity(amount) && amount > 0 && amount <= maximum;
        }
    }
}

/*
 * Positions the text of the legacy exit boards, Left exit, Right exit, Straight and Fork, as
 * labelled fields and chooses a font for each. SignDesign.Elements calls Fields for these layouts
 * and turns each field into a text element, with the Motorway font marking route numbers. Glyph
 * and GlyphAtlas describe characters in a pixel atlas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    // one feild on the sign the type and places
    internal sealed class SignTextField
    {
        internal string Label, Text, Font;
        internal int X, Y, Width;
        internal float Scale = 1f;
    };

    // This is the sign layout
    internal static class SignLayout
    {
        internal static string RouteFont(string route, string transport)
        {
            // Only the first non-blank character is tested, so A52 and k1 both take the Motorway
            // font. Otherwise (M) anywhere, in any case, also selects it, and anything else keeps
            // the transport font passed in.
            string trimmed = (route ?? "").TrimStart();

            if (trimmed.Length > 0 && (trimmed[0] == 'A' || trimmed[0] == 'a' || trimmed[0] == 'B' ||
                trimmed[0] == 'b' || trimmed[0] == 'K' || trimmed[0] == 'k' || trimmed[0] == 'M' || trimmed[0] == 'm'))
                return "Motorway"; // route numbers use the motorway font

            return (route ?? "").IndexOf("(M)", StringComparison.OrdinalIgnoreCase) >= 0 ? "Motorway" : transport;
        }

        // these get the list of the text feild on the sign
        internal static List<SignTextField> Fields(RoadState state, List<string> errors)
        {
            var fields = new List<SignTextField>();
            // White boards use the heavier transport face. Destination lines always use it, and
            // routes use it only when RouteFont finds no route pattern.
            string transport = state.Background == "White" ? "TransportHeavy" : "Transport";

            // one feild
            Action<string, string, int, int, int, string, float> add =
                (label, text, x, y, width, font, scale) => fields.Add(new SignTextField
                {
                    Label = label,
                    Text = text ?? "",
                    X = x,
                    Y = y,
                    Width = width,
                    Font = font,
                    Scale = scale
                });

            // multi lines within fields
            Action<string, string, int, int, int, int, int, float> lines =
                (label, text, maximum, x, y, width, pitch, scale) =>
                {
                    // Line endings are unified and overflow is reported under the field label.
                    // Each kept line becomes its own numbered field.
                    string[] used = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

                    if (used.Length > maximum)
                        errors.Add(label + ": maximum " + maximum + " lines. Shorten this text.");

                    for (int i = 0; i < Math.Min(used.Length, maximum); i++)
                        add(label + " (line " + (i + 1) + ")", used[i], x, y + i * pitch, width, transport, scale);
                };

            // A fork splits into two columns at x 60 and 560, each with two destination lines and
            // a route.
            if (state.Layout == "Fork")
            {
                lines("Left fork destinations", state.Destinations, 2, 60, 38, 410, 110, 1);
                lines("Right fork destinations", state.Exit, 2, 560, 38, 400, 110, 1);
                add("Left fork route", state.Route, 60, 280, 400, RouteFont(state.Route, transport), 1);
                add("Right fork route", state.ExitRoute, 560, 280, 400, RouteFont(state.ExitRoute, transport), 1);
            }
            else
            {
                bool right = state.Layout == "Right exit";
                // A right exit moves the straight-ahead column to x 340, clear of the main arrow
                // that SignDesign centres at 190.
                int mainX = right ? 340 : 100;
                lines("Straight-ahead destinations", state.Destinations, 3, mainX, 38, 650, 110, 1);
                add("Straight-ahead route", state.Route, mainX, 370, 650, RouteFont(state.Route, transport), 1.05f);

                if (state.Layout != "Straight")
                {
                    // Exit text sits under the straight-ahead block at y 530, smaller at 0.85 with
                    // a 106 pitch.
                    lines("Exit destinations", state.Exit, 2, right ? 380 : 65, 530, 570, 106, .85f);
                    add("Exit route", state.ExitRoute, right ? 660 : 65, 790, 300, RouteFont(state.ExitRoute, transport), .95f);
                }
            }

            return fields;
        }
    }

    /// <summary>
    /// Holds one character's rectangle in the font, its advance and its inked bounds.
    /// </summary>
    internal sealed class Glyph
    {
        // the Possition of the item in the font
        internal int X, Y, Width, Height;
        internal float Advance;
        // the inked area of the glyph
        internal int InkLeft, InkTop, InkRight, InkBottom;
    }

    // this is the AtLas where the text is stored
    internal sealed class GlyphAtlas
    {
        internal int Width, Height;
        internal Color32[] Pixels;
        /// <summary>
        /// Maps each character to its Glyph.
        /// </summary>
        internal readonly Dictionary<char, Glyph> Glyphs = new Dictionary<char, Glyph>();
    }
}

/*
 * Turns a road's sign settings into a flat list of positioned text, symbol, arrow and panel
 * elements. Initialize seeds a new sign with a kind, board, first layout and default wording.
 * Elements then picks a fixed arrangement per layout, hands information kinds to SignExpansion and
 * legacy exit boards to SignLayout, and collects line-limit messages in the caller's error list.
 * Freeform layouts skip arrangement and return copies of the stored elements, and MakeFreeform
 * turns any layout into that stored form. SignElement carries each item and writes itself to and
 * from a config node field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace KerbinHighways
{
    // One item on a sign board: text, symbol, arrow or panel
    internal sealed class SignElement
    {
        /// <summary>
        /// Kind decides how the element is handled; the values set in this code are Text, Route,
        /// Symbol, Arrow and Panel. Style holds a colour name such as those in Colours.
        /// </summary>
        internal string Kind = "Text", Text = "Space Centre", Style = "Ink", Align = "Left";
        /// <summary>
        /// Positions and sizes are in board units, where a Portrait board is 1280 high and a Wide
        /// one 640. Only Arrow sets Angle.
        /// </summary>
        internal int X = 60, Y = 60, Width = 850, Height = 120, Angle = -90;
        internal float Size = 1f;

        // a copy of the element
        internal SignElement Copy()
        {
            // A memberwise copy is enough because every field is a string, int or float, so the
            // copy shares nothing that can be changed through it.
            return (SignElement)MemberwiseClone();
        }

        // one save to the conig
        internal ConfigNode Save()
        {
            var node = new ConfigNode("SIGN_ELEMENT");

            // Every instance field is written, and NonPublic is what picks up these internal
            // fields, so a new field is saved without further code. Strings become UTF-8 in Base64
            // behind a b64: prefix, which keeps multi-line sign text as one plain value, and null
            // is written as empty. Numbers are written with Numbers.Culture.
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                node.AddValue(field.Name, field.FieldType == typeof(string)
                    ? "b64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)field.GetValue(this) ?? ""))
                    : Convert.ToString(field.GetValue(this), Numbers.Culture));

            return node;
        }

        // one load from the config
        internal static SignElement Load(ConfigNode node)
        {
            var e = new SignElement();

            // Fields are matched by name. A key missing from the node leaves the constructor
            // default in place, and keys with no matching field are ignored.
            foreach (var field in e.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var value = node.GetValue(field.Name);
                if (value == null)
                    continue;

                // A string without the b64: prefix is used as stored, and a prefixed value that is
                // not valid Base64 makes Convert.FromBase64String throw FormatException. Int
                // fields take the Numbers.D result cast to int, with the current value as its
                // second argument. Every other non-string field is treated as a float.
                if (field.FieldType == typeof(string))
                    field.SetValue(e, value.StartsWith("b64:")
                        ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(4)))
                        : value);
                else if (field.FieldType == typeof(int))
                    field.SetValue(e, (int)Numbers.D(value, (int)field.GetValue(e)));
                else
                    field.SetValue(e, (float)Numbers.D(value, (float)field.GetValue(e)));
            }

            return e;
        }
    }

    // this is a static class as a design for signs
    internal static class SignDesign
    {
        // the layouts will be stongly defined
        internal static readonly string[] Legacy =
        {
            "Left exit",
            "Right exit",
            "Straight",
            "Fork"
        };

        // any aditional ones for signs
        internal static readonly string[] Direction =
        {
            "Exit board",
            "Confirmation",
            "Junction plate",
            "Countdown",
            "Lane panel",
            "Fingerpost",
            "Road name"
        };

        /// <summary>
        /// The fixed list is followed by SignExpansion.Warnings. Reading that static field
        /// initialises SignExpansion first, so the combined list is complete.
        /// </summary>
        internal static readonly string[] Warning = new[]
        {
            "Bend left",
            "Bend right",
            "Crossroads",
            "T junction",
            "Roundabout warning",
            "Steep hill",
            "Low bridge"
        }.Concat(SignExpansion.Warnings).ToArray();

        /// <summary>
        /// Layouts here that end in limit, other than End limit, get a value overlay in Elements.
        /// The expansion restrictions follow the base six.
        /// </summary>
        internal static readonly string[] Regulatory = new[]
        {
            "Speed limit",
            "End limit",
            "No entry",
            "Height limit",
            "Width limit",
            "Weight limit"
        }.Concat(SignExpansion.Restrictions).ToArray();

        internal static readonly string[] Mandatory =
        {
            "Keep left",
            "Keep right"
        };

        /// <summary>
        /// Colour names offered for element styles; Ink is the element default.
        /// </summary>
        internal static readonly string[] Colours =
        {
            "Ink",
            "White",
            "Black",
            "Blue",
            "Green",
            "Red",
            "Yellow"
        };

        // the size and shape of the sign board
        internal static int Height(RoadState s)
        {
            // Any board other than Wide counts as full height, so a null or unknown SignBoard
            // gives 1280. SignExpansion.Elements relies on exactly 640 to choose its wide
            // arrangement.
            return s.SignBoard == "Wide" ? 640 : 1280;
        }

        // this is a list of the layouts being used
        internal static string[] Layouts(string kind)
        {
            // The first entry is the layout that Initialize starts with. Warning, Regulatory,
            // Mandatory, Stop and GiveWay offer no Freeform entry.
            if (kind == "HighwayInfo")
                return SignExpansion.Highway.Concat(new[] { "Freeform" }).ToArray();

            if (kind == "LaneInfo")
                return SignExpansion.Lanes.Concat(new[] { "Freeform" }).ToArray();

            if (kind == "Facility")
                return SignExpansion.Facilities.Concat(new[] { "Freeform" }).ToArray();

            if (kind == "Motorway")
                return new[] { "Motorway route", "Freeform" };

            if (kind == "Warning")
                return Warning;

            if (kind == "Regulatory")
                return Regulatory;

            if (kind == "Mandatory")
                return Mandatory;

            if (kind == "Stop")
                return new[] { "Stop" };

            if (kind == "GiveWay")
                return new[] { "Give way" };

            if (kind == "Direction")
                return Direction.Concat(new[] { "Freeform" }).ToArray();

            if (kind == "List")
                return new[] { "Destination list", "Motorway restrictions", "Freeform" };

            if (kind == "Freeform")
                return new[] { "Freeform" };

            // Any unrecognised kind, null included, falls through to the legacy exit layouts, so
            // Left exit comes first.
            return Legacy.Concat(new[] { "Roundabout diagram", "Freeform" }).ToArray();
        }

        // the initial layout will be set up for the sign
        internal static void Initialize(RoadState s, RoadDefinition d)
        {
            // A definition without a sign kind gets no sign settings, and the state is left
            // untouched.
            if (string.IsNullOrEmpty(d.SignKind))
                return;

            s.SignKind = d.SignKind;
            s.SignBoard = d.SignBoard ?? "Portrait";
            // Layout must be set before SignExpansion.Defaults runs, because that call derives its
            // wording from the layout name.
            s.Layout = Layouts(s.SignKind)[0];
            // When shown by the Confirmation or Destination list layouts, the two sample distance
            // lines pair up with these two destination lines.
            s.Destinations = "Space Centre\nResearch Park";
            s.Exit = "The Coast";
            s.Route = "M1";
            s.ExitRoute = "A52";
            s.Distance = "12\n24";
            s.SignValue = "30";
            s.Supplement = "";
            // Information kinds overwrite the general defaults here, Background and Route
            // included. Other kinds are not changed by this call.
            SignExpansion.Defaults(s);
            // Coming after the expansion defaults, the Motorway route and blue background win for
            // that kind.
            if (s.SignKind == "Motorway")
            {
                s.Route = "K1";
                s.Background = "Blue";
            }

            if (s.Layout == "Freeform")
            {
                // The starting freeform text is stretched to the board. On a Portrait board
                // Height(s) is 1280, so the element becomes 1140 high instead of the 108 that Text
                // computes for one line at 0.75.
                SignElement first = Text("Space Centre", 60, 70, 900, 0.75f);
                first.Height = Height(s) - 140;
                s.SignElements.Add(first);
            }

            // Runs last, so a services kiosk discards whatever layout and elements the kind
            // produced and uses a white three-block freeform notice.
            if (d.Family == "Services" && d.Shape == "Kiosk")
            {
                s.Background = "White";
                s.Layout = "Freeform";
                s.SignElements.Clear();
                s.SignElements.Add(Text("INFORMATION", 60, 55, 900, 0.70f));
                s.SignElements.Add(Text("Local notices\nOpening times", 60, 215, 900, 0.65f));
                s.SignElements.Add(Text("Ask at the counter", 60, 455, 900, 0.55f));
            }
        }

        /// <summary>
        /// Preset for the restrictions board. Elements draws it as a motorway symbol, a Motorway
        /// heading, the NO column and these eight rows, within the layout's ten-row limit.
        /// </summary>
        internal static void MotorwayRestrictions(RoadState s)
        {
            s.Layout = "Motorway restrictions";
            s.Background = "Blue";
            s.Junction = "Motorway";
            s.Supplement = "NO";
            s.Destinations = "L-drivers\nMopeds\nMotorcycles\nunder 50cc\nInvalid-carriages\nPedal-cycles\nPedestrians\nAnimals";
        }

        // this will add a new text element
        internal static SignElement Text(string value, int x, int y, int width, float size = 1f,
            string kind = "Text", string align = "Left", string style = "Ink")
        {
            // Height starts at 144 for the first line, adds 110 for each further line, is scaled
            // by size and rounded up. Two lines at 0.65 give (144 + 110) × 0.65 = 165.1, so 166.
            // Null text is stored as empty and counts as one line.
            return new SignElement
            {
                Kind = kind,
                Text = value ?? "",
                X = x,
                Y = y,
                Width = width,
                Height = (int)System.Math.Ceiling((144 + 110 * ((value ?? "").Split('\n').Length - 1)) * size),
                Size = size,
                Align = align,
                Style = style
            };
        }

        internal static SignElement Symbol(string name, int x, int y, int w, int h, string style = "Ink")
        {
            // Text carries the symbol name; in the last branch of Elements that name is the layout
            // name itself.
            return new SignElement { Kind = "Symbol", Text = name, X = x, Y = y, Width = w, Height = h, Style = style };
        }

        internal static SignElement Arrow(int x, int y, int w, int h, int angle = -90)
        {
            return new SignElement { Kind = "Arrow", X = x, Y = y, Width = w, Height = h, Angle = angle };
        }

        internal static SignElement Panel(int x, int y, int w, int h, string style)
        {
            // Panels take only position, size and style. Elements uses them for the fork divider
            // and the supplementary plate.
            return new SignElement { Kind = "Panel", X = x, Y = y, Width = w, Height = h, Style = style };
        }

        // This will create all the places for the elements
        internal static List<SignElement> Elements(RoadState s, List<string> errors)
        {
            // Copies are returned, so callers can move or restyle them without changing the stored
            // elements.
            if (s.Layout == "Freeform")
                return s.SignElements.Select(e => e.Copy()).ToList();

            // the information signs
            if (SignExpansion.Elements(s, errors, out var information))
                return information;

            // the elements themselves
            List<SignElement> list = new List<SignElement>();

            // this is a helper that adds lines of text
            Action<string, string, int, int, int, int, float> addText =
                (label, value, max, x, y, w, size) =>
                {
                    // Windows and old Mac line endings are folded to \n before splitting, so each
                    // visible line counts once against max. Lines past max are dropped after the
                    // error is recorded. The pitch is 110 × size truncated, so at 0.85 the lines
                    // sit 93 apart.
                    string[] lines = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

                    if (lines.Length > max)
                        errors.Add(label + ": maximum " + max + " lines. Shorten this text.");

                    for (int i = 0; i < Math.Min(lines.Length, max); i++)
                        list.Add(Text(lines[i], x, y + (int)(110 * size) * i, w, size));
                };

            // This is the basic Legacy signs that bescome simple elements
            if (Legacy.Contains(s.Layout))
            {
                // SignLayout supplies the text positions for these exit boards. A field in the
                // Motorway font becomes a Route element, and every other field becomes plain Text.
                foreach (var field in SignLayout.Fields(s, errors))
                    list.Add(Text(field.Text, field.X, field.Y, field.Width, field.Scale,
                        field.Font == "Motorway" ? "Route" : "Text"));

                // Insert(0) puts the fork divider ahead of the text in the list. The two arrows,
                // at -128 and -52, are appended after the text.
                if (s.Layout == "Fork")
                {
                    list.Insert(0, Panel(474, 825, 76, 355, "Ink"));
                    list.Add(Arrow(170, 500, 342, 350, -128));
                    list.Add(Arrow(512, 500, 342, 350, -52));
                }
                else
                {
                    bool right = s.Layout == "Right exit";
                    // arrowX is the centre x of the main arrow, and subtracting half its 152 width
                    // places it. A left exit therefore spans 774 to 926.
                    int arrowX = right ? 190 : 850;
                    list.Insert(0, Arrow(arrowX - 76, 360, 152, 820, -90));

                    // This is inserted at index 0 after the main arrow, so on exit layouts the
                    // angled exit arrow comes first, then the main arrow, then the text.
                    if (s.Layout != "Straight")
                        list.Insert(0, Arrow(right ? 190 : 410, 790, right ? 420 : 440, 290, right ? -35 : -145));
                }
            }
            // the other signs
            else if (s.Layout == "Motorway route")
            {
                // add the motorway overlay
                list.Add(Text(s.Route, 100, 208, 490, 2f, "Route"));
                // The route number is drawn at double size, to the left of this symbol.
                list.Add(Symbol("Motorway", 655, 180, 280, 280));
            }
            else if (s.Layout == "Roundabout diagram")
            {
                // Ahead text sits above the diagram symbol, and the left and right exit texts at
                // 0.52 sit under its sides. Each destination text allows two lines.
                addText("Ahead destinations", s.Destinations, 2, 65, 45, 890, 0.85f);
                list.Add(Text(s.Route, 65, 255, 890, 0.9f, "Route"));
                addText("Left destinations", s.Exit, 2, 50, 605, 314, 0.52f);
                list.Add(Text(s.ExitRoute, 50, 750, 314, .6f, "Route"));
                addText("Right destinations", s.RightDestinations, 2, 660, 605, 314, .52f);
                list.Add(Text(s.RightRoute, 660, 750, 314, .6f, "Route"));
                list.Add(Symbol("Roundabout diagram", 100, 420, 824, 824));
            }
            else if (s.Layout == "Exit board" || s.Layout == "Fingerpost")
            {
                // Exit board and Fingerpost share every position. Only the arrow angle differs: 0
                // for a fingerpost and -45 for an exit board.
                addText("Destinations", s.Destinations, 2, 65, 25, 700, 0.9f);
                list.Add(Text(s.Route, 65, 270, 730, 1f, "Route"));
                list.Add(Arrow(810, 90, 140, 400, s.Layout == "Fingerpost" ? 0 : -45));
                list.Add(Text(s.Junction, 65, 470, 700, 0.6f));
            }
            else if (s.Layout == "Confirmation")
            {
                list.Add(Text(s.Route, 65, 65, 890, 0.85f, "Route"));
                addText("Destinations", s.Destinations, 4, 65, 215, 660, 0.75f);
                // The distance rows step 82, which is the same pitch addText derives from 110 ×
                // 0.75 truncated, so each distance lines up with its destination. Only \r is
                // removed here.
                string[] rows = (s.Distance ?? "").Replace("\r", "").Split('\n');
                if (rows.Length > 4) errors.Add("Distances: maximum 4 lines. Shorten this text.");
                for (int i = 0; i < Math.Min(4, rows.Length); i++) list.Add(Text(rows[i], 770, 215 + i * 82, 190, 0.75f, "Text", "Right"));
            }
            else if (s.Layout == "Motorway restrictions")
            {
                list.Add(Symbol("Motorway", 70, 65, 160, 160));
                list.Add(Text(s.Junction, 270, 100, 670, 0.95f));
                list.Add(Text(s.Supplement, 65, 300, 225, 1f));
                // Up to ten rows start at y 300, beside the Supplement text, and step 86.
                string[] rows = (s.Destinations ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

                if (rows.Length > 10)
                    errors.Add("Restrictions: maximum 10 lines. Shorten this text or use a second board.");

                for (int i = 0; i < Math.Min(10, rows.Length); i++)
                    list.Add(Text(rows[i], 300, 300 + i * 86, 650, .7f));
            }
            else if (s.Layout == "Destination list")
            {
                list.Add(Text(s.Route, 65, 65, 890, .85f, "Route"));
                string[] rows = (s.Destinations ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                string[] distances = (s.Distance ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                // One error covers both columns and is raised when either has more than 12 lines.
                // Each column is then cut to 12 on its own, so the columns can differ in length.
                if (rows.Length > 12 || distances.Length > 12) errors.Add("Destination list: maximum 12 lines. Shorten this text or use a second board.");
                for (int i = 0; i < Math.Min(12, rows.Length); i++) list.Add(Text(rows[i], 65, 230 + i * 77, 690, .65f));
                for (int i = 0; i < Math.Min(12, distances.Length); i++) list.Add(Text(distances[i], 780, 230 + i * 77, 180, .65f, "Text", "Right"));
            }
            else if (s.Layout == "Junction plate")
            {
                list.Add(Text(s.Junction, 65, 110, 890, 2.2f, "Text", "Centre"));
                list.Add(Text(s.Route, 65, 420, 890, 0.8f, "Route", "Centre"));
            }
            else if (s.Layout == "Countdown")
            {
                list.Add(Text(s.Supplement, 70, 35, 880, 0.7f, "Text", "Centre"));
                // SignValue goes to Numbers.D with 3 as its second argument, and the result is
                // clamped to between 1 and 3 slash bars, each 220 right of the last.
                for (int i = 0; i < Math.Max(1, Math.Min(3, (int)Numbers.D(s.SignValue, 3))); i++)
                    list.Add(Symbol("Slash", 180 + i * 220, 240, 150, 320));
            }
            else if (s.Layout == "Lane panel")
            {
                addText("Destinations", s.Destinations, 2, 65, 24, 890, 0.85f);
                list.Add(Text(s.Route, 65, 250, 890, .9f, "Route", "Centre"));
                // Always three arrows at angle 90, spaced 270 apart.
                for (int i = 0; i < 3; i++) list.Add(Arrow(180 + i * 270, 400, 110, 180, 90));
            }
            else if (s.Layout == "Road name")
            {
                addText("Road name", s.Destinations, 2, 65, 90, 890, 1f);
                list.Add(Text(s.Route, 65, 400, 890, .8f, "Route"));
            }
            else
            {
                // Every remaining layout, including warnings, regulatory, mandatory, Stop and Give
                // way, draws a symbol named after the layout and then optional overlay text.
                list.Add(Symbol(s.Layout, 80, 40, 864, 864));
                // Speed limit is matched by name, while Height, Width and Weight limit pass the
                // suffix test. A speed value of three or more characters sits lower and smaller:
                // 30 gives y 257 at 3.5, and 100 gives y 300 at 2.8. Other limits use y 345 at
                // 1.2.
                if (s.Layout == "Speed limit" || (s.Layout.EndsWith("limit") && s.Layout != "End limit"))
                    list.Add(Text(s.SignValue, 182, s.Layout == "Speed limit" ? s.SignValue.Length > 2 ? 300 : 257 : 345,
                        660, s.Layout == "Speed limit" ? s.SignValue.Length > 2 ? 2.8f : 3.5f : 1.2f, "Text", "Centre", "Black"));
                if (s.Layout == "Steep hill") list.Add(Text(s.SignValue + "%", 410, 475, 250, .75f, "Text", "Centre", "Black"));
                if (s.Layout == "Stop") list.Add(Text("STOP", 170, 315, 684, 1.8f, "Text", "Centre", "White"));
                if (s.Layout == "Give way") list.Add(Text("GIVE\nWAY", 310, 220, 404, 0.8f, "Text", "Centre", "Black"));
                // Every sign in this group gets the white plate spanning y 990 to 1230, even when
                // Supplement is empty.
                list.Add(Panel(40, 990, 944, 240, "White"));
                addText("Supplementary plate", s.Supplement, 2, 75, 1005, 874, 0.6f);
                // This runs after the plate text is added, so the two plate lines at y 1005 and
                // 1071 turn black. Route elements and anything above 990 keep their style.
                foreach (var e in list.Where(e => e.Kind == "Text" && e.Y >= 990)) e.Style = "Black";
            }

            return list;
        }

        // freefom to any design
        internal static void MakeFreeform(RoadState s)
        {
            // A freeform sign already holds its own elements, so there is nothing to convert.
            if (s.Layout == "Freeform")
                return;

            List<string> errors = new List<string>();
            List<SignElement> copied = Elements(s, errors);

            // The check comes before the stored elements are cleared. A failed conversion
            // therefore leaves the state unchanged and reports every line-limit message in one
            // exception.
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join("\n", errors));

            s.SignElements.Clear();
            s.SignElements.AddRange(copied);
            s.Layout = "Freeform";
        }
    }
}

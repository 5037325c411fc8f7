/*
 * Supplies the layouts, default wording and element arrangement for the information kinds
 * HighwayInfo, LaneInfo and Facility. SignDesign appends these layout lists to its own, calls
 * Defaults from Initialize once the layout is chosen, and asks Elements first when building a
 * non-freeform sign. Both methods do nothing for other kinds, and Elements then returns false. The
 * arrangement depends on board height: a Wide board gets a symbol, text and a facility row, and a
 * taller board a stacked column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    // the layouts of the signs that will be used
    internal static class SignExpansion
    {
        internal static readonly string[] Highway = { "End of motorway", "Services ahead", "Services at next exit", "Next services distance",
            "Emergency telephone", "Emergency refuge", "Exit chevron board", "Motorway entrance information" };

        internal static readonly string[] Lanes = { "Left lane ends", "Right lane ends", "Lane gained", "Merging traffic from left", "Merging traffic from right", "Crawler lane" };
        internal static readonly string[] Facilities = { "Parking", "Fuel", "Charging", "Food", "Toilets", "Motel", "Information", "Combined services" };
        internal static readonly string[] Warnings = { "Double bend left", "Double bend right", "Road narrows left", "Road narrows right", "Road narrows both sides", "Two-way traffic", "Traffic lights", "Queues ahead", "Crosswinds", "Low-flying aircraft" };
        internal static readonly string[] Restrictions = { "No overtaking", "No U-turn", "No left turn", "No right turn", "No stopping", "No parking", "No motor vehicles", "Goods vehicles prohibited" };
        /// <summary>
        /// Only these names may appear in a sign's facility list. Combined services has no symbol
        /// of its own and is drawn with Information.
        /// </summary>
        internal static readonly string[] FacilitySymbols = { "Parking", "Fuel", "Charging", "Food", "Toilets", "Motel", "Information" };

        // Work out if the sign is an infromation sign
        internal static bool IsInformation(string kind)
        {
            return kind == "HighwayInfo" || kind == "LaneInfo" || kind == "Facility";
        }

        // The defailts for every information sign
        internal static void Defaults(RoadState s)
        {
            if (!IsInformation(s.SignKind))
                return;

            s.Background = "Blue";
            // The wording comes from the layout name, with three special cases: Services ahead
            // becomes Services, while Crawler lane stays Crawler lane. The checks below run in
            // order, and later ones overwrite earlier ones.
            s.Destinations = s.Layout == "Motorway entrance information" ? "Motorway" : s.Layout == "Combined services" ? "Kerbin Services" : s.Layout.StartsWith("Services") ? "Services" : s.Layout;
            s.Distance = "1 mile";
            s.Supplement = "";
            s.Route = "K1";
            s.Facilities = "Parking,Fuel,Charging,Food,Toilets,Motel,Information";

            // Lane signs show the layout name and a yard distance, replacing the wording above.
            if (s.SignKind == "LaneInfo")
            {
                s.Destinations = s.Layout;
                s.Distance = "400 yards";
            }

            if (s.Layout == "End of motorway")
            {
                s.Destinations = "End of motorway";
                s.Distance = "";
            }

            if (s.Layout == "Services at next exit")
                s.Distance = "Next exit";

            if (s.Layout == "Next services distance")
            {
                s.Destinations = "Next services";
                s.Distance = "24 miles";
            }

            if (s.Layout == "Emergency telephone" || s.Layout == "Emergency refuge")
                s.Distance = "SOS";

            if (s.Layout == "Emergency telephone")
                s.Destinations = "Emergency\ntelephone";

            if (s.Layout == "Emergency refuge")
                s.Destinations = "Emergency\nrefuge";

            // Breaks the line before from, so Merging traffic from left shows as two lines.
            if (s.Layout.StartsWith("Merging traffic"))
                s.Destinations = s.Layout.Replace(" from ", "\nfrom ");

            // Facility signs replace any distance set above with Next exit.
            if (s.SignKind == "Facility")
            {
                s.Distance = "Next exit";
                s.Destinations = s.Layout == "Combined services" ? "Kerbin Services" : s.Layout;
            }

            // Coming last, this clears both texts, so the chevron board shows only its symbol and
            // supplement.
            if (s.Layout == "Exit chevron board")
            {
                s.Destinations = "";
                s.Distance = "";
            }
        }

        // this handles the information signs
        internal static bool Elements(RoadState s, List<string> errors, out List<SignElement> list)
        {
            list = new List<SignElement>();

            // For other kinds the out list stays empty, and false tells SignDesign to use its own
            // layouts.
            if (!IsInformation(s.SignKind))
                return false;

            int height = SignDesign.Height(s);

            // Facility signs use their own layout's symbol, with Combined services drawn as
            // Information. Emergency layouts use Telephone or Refuge, and all other highway
            // and lane layouts use Motorway on a wide board.
            string symbol = s.SignKind == "Facility" ? (s.Layout == "Combined services" ? "Information" : s.Layout) :
                s.Layout == "Emergency telephone" ? "Telephone" : s.Layout == "Emergency refuge" ? "Refuge" : "Motorway";

            // Wide boards put a symbol square on the left, destination and distance to its right,
            // facility symbols in a row, and the supplement at the foot.
            if (height == 640)
            {
                if (s.Layout == "Exit chevron board")
                {
                    list.Add(SignDesign.Symbol("Exit chevrons", 90, 75, 830, 430));
                    list.Add(SignDesign.Text(s.Supplement, 65, 515, 890, .5f, "Text", "Centre"));
                    return true;
                }

                list.Add(SignDesign.Symbol(symbol, 65, 65, 235, 235));

                // The slash uses the same 235 square as the symbol, so it overlays it.
                if (s.Layout == "End of motorway")
                    list.Add(SignDesign.Symbol("Motorway end slash", 65, 65, 235, 235));

                list.Add(SignDesign.Text(s.Destinations, 345, 70, 610, .62f));
                list.Add(SignDesign.Text(s.Distance, 345, 205, 610, .72f));

                bool facilities = s.Layout.StartsWith("Services") || s.Layout == "Next services distance" || s.Layout == "Combined services";

                if (facilities)
                {
                    // Entries are trimmed and blanks dropped, so Fuel, ,Food counts as two. An
                    // unknown name records an error and leaves its slot empty, so later symbols
                    // keep their places: Fuel,Toll,Food puts Fuel at x 65 and Food at 285.
                    string[] used = (s.Facilities ?? "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();

                    // Entries past the seventh are neither checked nor drawn.
                    if (used.Length > 7)
                        errors.Add("Facilities: maximum 7 symbols.");

                    for (int i = 0; i < Math.Min(7, used.Length); i++)
                    {
                        if (!FacilitySymbols.Contains(used[i]))
                        {
                            errors.Add("Unknown facility: " + used[i] + ". Choose Parking, Fuel, Charging, Food, Toilets, Motel or Information.");
                        }
                        else
                        {
                            list.Add(SignDesign.Symbol(used[i], 65 + i * 110, 360, 100, 100));
                        }
                    }
                }

                // The arrow sits at the right end of the facility row.
                if (s.Layout == "Services at next exit")
                    list.Add(SignDesign.Arrow(860, 360, 100, 100, -135));

                list.Add(SignDesign.Text(s.Supplement, 65, 515, 890, 0.5f, "Text", "Centre"));
            }
            else
            {
                // Full-height boards stack the destination text, a large symbol, the distance and
                // the supplement from top to bottom. A lane layout's symbol is named after it, the
                // chevron board draws its chevrons, and the other layouts take the symbol above.
                list.Add(SignDesign.Text(s.Destinations, 65, 60, 890, 0.62f));
                list.Add(SignDesign.Symbol(s.SignKind == "LaneInfo" ? s.Layout : s.Layout == "Exit chevron board" ? "Exit chevrons" : symbol, 130, 300, 764, 650));
                list.Add(SignDesign.Text(s.Distance, 65, 1030, 890, 0.8f, "Text", "Centre"));
                list.Add(SignDesign.Text(s.Supplement, 65, 1160, 890, 0.4f, "Text", "Centre"));
            }

            return true;
        }
    }
}

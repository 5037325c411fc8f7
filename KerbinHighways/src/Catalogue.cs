/*
 * Reads road, rail and roadside piece definitions from KH_DEFINITION configuration nodes into a
 * shared catalogue, using invariant-culture number helpers so decimal points parse the same in
 * every locale. Parse normalises each node, including its CONNECTOR and EARTH_PATH children, and
 * Load fills All and ById once. Find maps a placed static instance back to its definition by model
 * and variant, then lets joint, kink and rail kink pieces substitute an adjusted definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs.Core;
namespace KerbinHighways
{
    internal static class Numbers { internal static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Missing or unparsable text returns the fallback rather than throwing; the R format in S
        /// round-trips doubles exactly.
        /// </summary>
        internal static double D(string value, double fallback = 0) => double.TryParse(value, System.Globalization.NumberStyles.Float, Culture, out var v) ? v : fallback;
        internal static string S(double value) => value.ToString("R", Culture);
        /// <summary>
        /// Vectors are three comma-separated numbers; null means the origin, and each part goes
        /// through D, so a bad part becomes 0.
        /// </summary>
        internal static UnityEngine.Vector3 V(string value) { var p = (value ?? "0,0,0").Split(','); return new UnityEngine.Vector3((float)D(p[0]), (float)D(p[1]), (float)D(p[2])); }
        internal static Vector3d VD(string value) { var p = (value ?? "0,0,0").Split(','); return new Vector3d(D(p[0]), D(p[1]), D(p[2])); }
        internal static string S(UnityEngine.Vector3 v) => S(v.x) + "," + S(v.y) + "," + S(v.z); }
    internal sealed class Connector { internal string Name, Profile; internal UnityEngine.Vector3 Position, Direction; internal double HalfWidth; internal UnityEngine.Vector3 Up = UnityEngine.Vector3.up; }
    internal sealed class RoadDefinition
    {
        internal string Id, Family, Shape, Model, Variant, SignKind, SignBoard, ServiceAction, DisplayName; internal UnityEngine.Vector3 Focus;
        internal bool IsRail => Family == "Railway" || Family == "Subway";
        internal string SelectionLabel => string.IsNullOrEmpty(DisplayName) ? Variant : DisplayName;
        internal bool HasEditableSign => Family == "Sign" || !string.IsNullOrEmpty(SignKind);
        internal JointCurve Joint;
        internal double Length, Radius, Angle, Grade, HalfWidth, RingRadius, TollHalfWidth; internal bool Shoulder, Elevated, Hidden;
        internal List<Connector> Connectors = new List<Connector>();
        internal List<EarthGuide> EarthGuides = new List<EarthGuide>();
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the Connectors and EarthGuides lists and
        /// the Joint reference with the original.
        /// </summary>
        internal RoadDefinition Copy() => (RoadDefinition)MemberwiseClone();
        internal string Label => Family + " " + Shape + " · " + SelectionLabel;
        internal static RoadDefinition Parse(ConfigNode n)
        {
            // Elevated is set by the flag or by a Bridge or Interchange shape, but rail families
            // are always forced to ground level; shoulder needs the exact text true, while hidden
            // ignores case.
            var d = new RoadDefinition { Id = n.GetValue("id"), Family = n.GetValue("family"), Shape = n.GetValue("shape"), Model = n.GetValue("kkModel"), Variant = n.GetValue("variant"), Length = Numbers.D(n.GetValue("length")), Radius = Numbers.D(n.GetValue("radius")), Angle = Numbers.D(n.GetValue("angle")), Grade = Numbers.D(n.GetValue("grade")), HalfWidth = Numbers.D(n.GetValue("halfWidth")), Shoulder = n.GetValue("shoulder") == "true" }; d.Elevated = n.GetValue("elevated") == "true" || d.Shape == "Bridge" || d.Shape == "Interchange"; if (d.IsRail) d.Elevated = false; d.DisplayName = n.GetValue("displayName"); d.Focus = Numbers.V(n.GetValue("focus")); d.Hidden = string.Equals(n.GetValue("hidden"), "true", StringComparison.OrdinalIgnoreCase);
            // A D3M piece without a shoulder is catalogued under the D3 family.
            if (d.Family == "D3M" && !d.Shoulder) d.Family = "D3";
            d.RingRadius = Numbers.D(n.GetValue("ringRadius")); d.SignKind = n.GetValue("signKind"); d.SignBoard = n.GetValue("signBoard"); d.ServiceAction = n.GetValue("serviceAction"); d.TollHalfWidth = Numbers.D(n.GetValue("tollHalfWidth"), d.HalfWidth);
            // Connectors default to an up vector of 0,1,0 and to the definition's half width;
            // TollHalfWidth above likewise falls back to HalfWidth.
            foreach (ConfigNode c in n.GetNodes("CONNECTOR")) d.Connectors.Add(new Connector { Name = c.GetValue("name"), Profile = c.GetValue("profile"), Position = Numbers.V(c.GetValue("position")), Direction = Numbers.V(c.GetValue("direction")), Up = Numbers.V(c.GetValue("up") ?? "0,1,0"), HalfWidth = Numbers.D(c.GetValue("halfWidth"), d.HalfWidth) });
            // Connectors whose half width lies within 0.02 of 13.95 have their D3M profiles
            // renamed to the D3 equivalents.
            foreach (var connector in d.Connectors) if (Math.Abs(connector.HalfWidth - 13.95) < 0.02)
            { if (connector.Profile == "D3M") connector.Profile = "D3"; else if (connector.Profile == "D3MAbutment") connector.Profile = "D3Abutment"; }
            if (d.Id == "Transition__D3M_to_D3M_ShoulderEnd") d.DisplayName = "D3M → D3 · hard shoulder ends";
            // Earth guide ends are rounded unless the value is exactly false; cutOnly is read
            // case-insensitively and defaults to false.
            foreach (ConfigNode g in n.GetNodes("EARTH_PATH")) d.EarthGuides.Add(new EarthGuide { A = Numbers.V(g.GetValue("a")), B = Numbers.V(g.GetValue("b")), WidthA = Numbers.D(g.GetValue("widthA")), WidthB = Numbers.D(g.GetValue("widthB")), RoundStart = g.GetValue("roundStart") != "false", RoundEnd = g.GetValue("roundEnd") != "false", CutOnly = string.Equals(g.GetValue("cutOnly"), "true", StringComparison.OrdinalIgnoreCase) });
            return d;
        }
    }
    internal sealed class EarthGuide { internal UnityEngine.Vector3 A, B; internal double WidthA, WidthB, BankA, BankB; internal bool RoundStart = true, RoundEnd = true, CutOnly, Concrete; }
    internal static class Catalogue
    {
        /// <summary>
        /// All keeps every loaded definition in load order, while a duplicate id overwrites the
        /// earlier entry in ById.
        /// </summary>
        internal static readonly List<RoadDefinition> All = new List<RoadDefinition>(); internal static readonly Dictionary<string, RoadDefinition> ById = new Dictionary<string, RoadDefinition>();
        internal static IEnumerable<RoadDefinition> Visible => All.Where(d => !d.Hidden);

        internal static string[] AvailableFamilies(IEnumerable<RoadDefinition> definitions)
        {
            var available = new HashSet<string>(definitions.Where(d => !d.Hidden).Select(d => d.Family));
            // Returns only families that have a visible definition, in this fixed order; families
            // missing from the list never appear.
            return new[] { "D3M", "D3", "D2", "S2", "Slip", "Transition", "Sign", "Furniture", "Services", "Railway", "Subway" }.Where(available.Contains).ToArray();
        }

        internal static void Load()
        {
            // Loads at most once per session, but if nothing was loaded the scan is repeated on
            // the next call.
            if (All.Count > 0) return;
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("KH_DEFINITION"))
            {
                var d = RoadDefinition.Parse(n);
                // Railway/subway kinds are only registered when their KK model is available.
                if (d.IsRail && KKAdapter.GetModel(d.Model) == null) { continue; }
                All.Add(d); ById[d.Id] = d;
            }
            UnityEngine.Debug.Log("[KerbinHighways] Loaded " + All.Count + " road definitions");
        }
        internal static RoadDefinition Find(StaticInstance instance)
        {
            if (instance == null) return null; string model = KKAdapter.ModelName(instance);
            // The first definition in load order wins, and an instance with no variant name
            // matches any variant of its model.
            var found = All.FirstOrDefault(d => d.Model == model && (d.Variant == instance.VariantName || string.IsNullOrEmpty(instance.VariantName)));
            // A saved road state marked as a joint connector replaces the plain definition before
            // any kink check.
            if (found != null && HighwaysSave.Current != null && HighwaysSave.Current.Roads.TryGetValue(instance.UUID, out RoadState state) && JointConnector.Is(state))
                return JointConnector.Effective(instance, found, state);
            return found != null && found.Shape == "RailKinkFixer" ? RailKinkFixer.Effective(instance, found) : found != null && found.Shape == "KinkFixer" ? KinkFixer.Effective(instance, found) : found;
        }
    }
}

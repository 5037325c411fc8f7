/*
 * Holds each road's saved settings and converts them to and from a ROAD ConfigNode, while
 * RoadRegistry removes roads without leaving connection edges behind. Save writes every non-public
 * instance string field by reflection as Base64 with a "b64:" prefix, followed by the booleans,
 * the toll cost and child nodes for tickets, sign elements, connections, earth segments and the
 * placement. Load reverses this, accepts unprefixed legacy text, validates toll data and falls
 * back to field defaults for anything missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KerbinHighways
{
    /// <summary>Persistent per-road configuration.</summary>
    sealed class RoadState
    {
        internal string Uuid, Definition;
        /// <summary>
        /// These defaults apply to new roads and to any string that is missing from a loaded node;
        /// multi-line sign text uses "\n".
        /// </summary>
        internal string Destinations = "The North\nSpace Centre", Exit = "Research\nCentre";
        internal string Route = "M1", ExitRoute = "A52", Layout = "Left exit", Background = "Blue", Lighting = "Auto", Flag = "";
        internal string JointGeometry = "", JointElevated = "no";
        internal string Facilities = "Parking,Fuel,Charging,Food,Toilets,Motel,Information";
        internal string ElevatorMode = "", ElevatorExtended = "yes";
        internal string RightDestinations = "The Coast", RightRoute = "A7";
        internal bool TollEnabled = true, FlagMode, Dirty;
        internal double TollCost = 10;
        /// <summary>
        /// Keys have the form "side:lane" and values are vessel GUID strings; Load drops any entry
        /// that does not fit.
        /// </summary>
        internal readonly Dictionary<string, string> TollTickets = new Dictionary<string, string>();
        internal string SignKind = "", SignBoard = "Portrait", SignValue = "30", Distance = "12\n24", Supplement = "", Junction = "J1";
        internal readonly List<SignElement> SignElements = new List<SignElement>();
        /// <summary>
        /// Targets begin with another road's uuid followed by ":", and Disconnect relies on that
        /// prefix.
        /// </summary>
        internal readonly Dictionary<string, string> Connections = new Dictionary<string, string>();
        internal readonly List<EarthSegment> Applied = new List<EarthSegment>();
        internal PlacementSnapshot Placement;

        /// <summary>
        /// The result gets the new uuid, the same definition and the appearance and toll settings,
        /// but no connections, tickets, earth segments, placement or Dirty flag.
        /// </summary>
        internal RoadState Copy(string uuid) { var result = new RoadState { Uuid = uuid, Definition = Definition }; CopyAppearanceTo(result); return result; }
        internal void CopyAppearanceTo(RoadState target)
        {
            target.Destinations = Destinations; target.Exit = Exit; target.Route = Route; target.ExitRoute = ExitRoute; target.JointGeometry = JointGeometry; target.JointElevated = JointElevated; target.Facilities = Facilities;
            target.RightDestinations = RightDestinations; target.RightRoute = RightRoute; target.Layout = Layout; target.Background = Background; target.Lighting = Lighting; target.Flag = Flag; target.FlagMode = FlagMode;
            target.SignKind = SignKind; target.SignBoard = SignBoard; target.SignValue = SignValue; target.Distance = Distance; target.Supplement = Supplement; target.Junction = Junction;
            // Sign elements are copied one by one, so the two roads never share element objects.
            target.SignElements.Clear(); target.SignElements.AddRange(SignElements.Select(e => e.Copy()));
            target.TollEnabled = TollEnabled; target.TollCost = TollCost;
            target.ElevatorMode = ElevatorMode; target.ElevatorExtended = ElevatorExtended;
        }
        internal ConfigNode Save()
        {
            var node = new ConfigNode("ROAD");
            // Every non-public instance string field is saved under its field name, so renaming a
            // field changes its key; null is saved as empty. For example, "M1" becomes "b64:TTE=".
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) if (f.FieldType == typeof(string)) node.AddValue(f.Name, "b64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)f.GetValue(this) ?? "")));
            node.AddValue("FlagMode", FlagMode); node.AddValue("Dirty", Dirty); node.AddValue("TollEnabled", TollEnabled); node.AddValue("TollCost", Numbers.S(TollCost));
            foreach (var ticket in TollTickets) { var item = node.AddNode("TOLL_TICKET"); item.AddValue("lane", ticket.Key); item.AddValue("vessel", ticket.Value); }
            foreach (var element in SignElements) node.AddNode(element.Save());
            foreach (var c in Connections) { var item = node.AddNode("CONNECTION"); item.AddValue("end", c.Key); item.AddValue("target", c.Value); }
            foreach (var s in Applied) node.AddNode(s.Save());
            if (Placement != null) node.AddNode(Placement.Save());
            return node;
        }
        internal static RoadState Load(ConfigNode n)
        {
            var s = new RoadState();
            // Prefixed values are Base64-decoded; other values are taken as text with "|" turned
            // into newlines. A field missing from the node keeps its default.
            foreach (var f in s.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) if (f.FieldType == typeof(string) && n.HasValue(f.Name)) { var v = n.GetValue(f.Name); f.SetValue(s, v.StartsWith("b64:") ? Encoding.UTF8.GetString(Convert.FromBase64String(v.Substring(4))) : v.Replace("|", "\n")); }
            // FlagMode needs exactly "True", which is how the bool was written; Dirty is false
            // when missing or unparsable.
            s.FlagMode = n.GetValue("FlagMode") == "True"; bool dirty; s.Dirty = bool.TryParse(n.GetValue("Dirty"), out dirty) && dirty;
            // A missing TollEnabled means true, but a present value that does not parse means
            // false.
            bool toll; s.TollEnabled = !n.HasValue("TollEnabled") || (bool.TryParse(n.GetValue("TollEnabled"), out toll) && toll);
            // A missing value, or any fee ValidFee rejects, falls back to 10.
            double fee = Numbers.D(n.GetValue("TollCost"), 10); s.TollCost = TollPassage.ValidFee(fee) ? fee : 10;
            foreach (ConfigNode t in n.GetNodes("TOLL_TICKET")) {
                var key = (t.GetValue("lane") ?? "").Split(':');
                int index; Guid vessel;
                // The side must be 1 or -1 and the lane 0 to 2, so "-1:2" is kept while "2:0" and
                // "1:3" are dropped. The vessel must parse as a GUID and is stored in lowercase
                // hyphenated form.
                if (key.Length == 2 && int.TryParse(key[0], out index) && Math.Abs(index) == 1 && int.TryParse(key[1], out index) && index >= 0 && index < 3 && Guid.TryParse(t.GetValue("vessel"), out vessel)) s.TollTickets[t.GetValue("lane")] = vessel.ToString();
            }
            // At most 64 sign elements are read.
            foreach (ConfigNode e in n.GetNodes("SIGN_ELEMENT").Take(64)) s.SignElements.Add(SignElement.Load(e));
            // A repeated end overwrites the earlier entry.
            foreach (ConfigNode c in n.GetNodes("CONNECTION")) s.Connections[c.GetValue("end")] = c.GetValue("target");
            foreach (ConfigNode sg in n.GetNodes("EARTH")) s.Applied.Add(EarthSegment.Load(sg));
            s.Placement = PlacementSnapshot.Load(n.GetNode("PLACEMENT")); return s;
        }
    }
    static class RoadRegistry
    {
        /// <summary>Remove road state without retaining dangling graph edges in either direction.</summary>
        internal static RoadState Remove(System.Collections.Generic.IDictionary<string, RoadState> roads, string uuid)
        {
            RoadState removed;
            if (!roads.TryGetValue(uuid, out removed)) return null;
            Disconnect(roads, uuid);
            roads.Remove(uuid);
            return removed;
        }

        /// <summary>
        /// Clears the road's own connections and every edge in other roads whose target starts with
        /// uuid plus ":". Removing "abc" drops "abc:end0" but keeps "abcd:end0". Keys are copied
        /// with ToArray so they can be removed during the loop.
        /// </summary>
        internal static void Disconnect(System.Collections.Generic.IDictionary<string, RoadState> roads, string uuid)
        {
            foreach (RoadState state in roads.Values)
                foreach (string key in state.Connections.Keys.ToArray())
                    if (state.Uuid == uuid || state.Connections[key].StartsWith(uuid + ":")) state.Connections.Remove(key);
        }
    }
}

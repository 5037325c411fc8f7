/*
 * Decides how saved road placements are brought back into Kerbal Konstructs on load, then carries
 * that out. Each placement is a pair of group and instance config nodes. They are validated
 * against the road definition and compared with the live placement through an order-insensitive
 * canonical text, giving a plan of removals and restores. The restorer checks every target group
 * before changing anything. It then removes stale instances, reloads groups and buildings from
 * copies, re-anchors, updates joint modules, refreshes the cache and visibility, and repaints
 * signs last.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules;
using KerbalKonstructs.Modules.Career;
namespace KerbinHighways
{
 internal sealed class PlacementSnapshot
 {
  internal ConfigNode Group;
  internal ConfigNode Instance;
  internal string GroupName { get { return Group.GetValue("Group"); } }
  internal ConfigNode Save() { var node=new ConfigNode("PLACEMENT"); node.AddNode(Group.CreateCopy()); node.AddNode(Instance.CreateCopy()); return node; }
  internal static PlacementSnapshot Load(ConfigNode node)
  {
   // A missing node means the road has no placement, but a node holding only one half is rejected
   // rather than restored halfway.
   if(node==null)return null;
   var group=node.GetNode("GROUP"); var instance=node.GetNode("INSTANCE");
   if(group==null||instance==null)throw new FormatException("Road placement is missing its group or instance snapshot.");
   return new PlacementSnapshot { Group=group.CreateCopy(), Instance=instance.CreateCopy() };
  }
  internal void Validate(RoadState state,RoadDefinition definition)
  {
   if(definition==null)throw new FormatException("The saved road definition is unavailable: "+state.Definition);
   bool seaLevel;
   // Every check must pass: SeaLevelAsReference parses as true, the group is owned, both nodes
   // name Kerbin, and the instance carries this road's group, UUID, model and variant, where a
   // missing variant equals an empty one.
   if(!bool.TryParse(Group.GetValue("SeaLevelAsReference"),out seaLevel)||!seaLevel||!KKAdapter.IsOwnedGroup(GroupName)||Instance.GetValue("Group")!=GroupName||Group.GetValue("CelestialBody")!="Kerbin"||Instance.GetValue("CelestialBody")!="Kerbin"||Instance.GetValue("UUID")!=state.Uuid||Instance.GetValue("ModelName")!=definition.Model||(Instance.GetValue("VariantName")??"")!=(definition.Variant??""))
    throw new FormatException("Saved placement does not match its road, Kerbin body or private group: "+state.Uuid);
  }
  internal void NormalizeZeroPosition()
  {
   // Only an exactly zero RelativePosition is changed: y rises by 1 while RadiusOffset drops by 1,
   // so (0,0,0) with offset 5 becomes (0,1,0) with offset 4.
   var p=Numbers.V(Instance.GetValue("RelativePosition"));
   if(p!=UnityEngine.Vector3.zero)return;
   Group.SetValue("RadiusOffset",Numbers.S(Numbers.D(Group.GetValue("RadiusOffset"),0)-1),true);
   p.y+=1;Instance.SetValue("RelativePosition",Numbers.S(p),true);
  }
  static string Canonical(ConfigNode node)
  {
   // Names and values are written as length, colon, text, so splits cannot collide: name "ab" with
   // value "c" gives "2:ab1:c", while "a" with "bc" gives "1:a2:bc". Values and child texts are
   // sorted ordinally, so node order does not affect the result.
   Func<string,string> text=v=>(v??"").Length+":"+(v??"");var values=new List<string>();
   foreach(var value in node.values)values.Add(text(value.name)+text(value.value));values.Sort(StringComparer.Ordinal);
   string children=string.Join("",node.GetNodes().Select(Canonical).OrderBy(v=>v,StringComparer.Ordinal));
   return text(node.name)+"["+string.Join("",values)+"]{"+children+"}";
  }
  internal bool SameAs(PlacementSnapshot other){return other!=null&&Canonical(Group)==Canonical(other.Group)&&Canonical(Instance)==Canonical(other.Instance);}
  internal bool SameGroup(ConfigNode other){return Canonical(Group)==Canonical(other);}
 }
 internal sealed class PlacementPlan
 {
  internal readonly List<string> Remove=new List<string>();
  internal readonly List<RoadState> Restore=new List<RoadState>(),RefreshAppearance=new List<RoadState>();
  /// <summary>
  /// Throws on the first invalid or duplicated placement, so a bad save yields no partial plan.
  /// </summary>
  internal static PlacementPlan Build(IDictionary<string,RoadState> saved,IDictionary<string,PlacementSnapshot> live,Func<string,RoadDefinition> definition)
  {
   var plan=new PlacementPlan();var owned=new HashSet<string>(StringComparer.Ordinal);
   foreach(var state in saved.Values)
   {
    // Signs are queued for a repaint even when they have no placement or are already in place.
    var def=definition(state.Definition);if(def!=null&&def.Family=="Sign")plan.RefreshAppearance.Add(state);
    if(state.Placement==null)continue;
    state.Placement.Validate(state,def);
    if(!owned.Add(state.Placement.GroupName))throw new FormatException("Two saved roads claim one private group.");
    PlacementSnapshot current;
    // A live instance that differs is removed before the saved one is restored, while an identical
    // one is left alone.
    if(!live.TryGetValue(state.Uuid,out current)||!state.Placement.SameAs(current))
    {
     if(current!=null)plan.Remove.Add(state.Uuid);
     plan.Restore.Add(state);
    }
   }
   foreach(var uuid in live.Keys)if(!saved.ContainsKey(uuid))plan.Remove.Add(uuid);
   // Ordinal sorting makes removal and restore order the same on every load, whatever the
   // dictionary order.
   plan.Remove.Sort(StringComparer.Ordinal);plan.Restore.Sort((a,b)=>StringComparer.Ordinal.Compare(a.Uuid,b.Uuid));
   return plan;
  }
 }
 internal static class PlacementRestorer
 {
  internal static void Restore(IDictionary<string,RoadState> roads)
  {
   var live=KKAdapter.ManagedInstances().ToDictionary(instance=>instance.UUID,instance=>KKAdapter.CapturePlacement(instance));
   // The resolver throws rather than returning null, so a save that uses pieces from other add-ons
   // stops here with a message naming what to install.
   var plan=PlacementPlan.Build(roads,live,id=>{RoadDefinition found;if(Catalogue.ById.TryGetValue(id,out found))return found;
    if(id.StartsWith("CXK_",StringComparison.Ordinal))throw new InvalidOperationException("This save uses CXK railway pieces. Install Kerbin Railways and CX Konstruction before loading it.");
    if(id.StartsWith("Services",StringComparison.Ordinal))throw new InvalidOperationException("This save uses Kerbin Services. Install the Kerbin Services add-on alongside Kerbin Highways, then retry restore.");
    throw new InvalidOperationException("The saved road definition is unavailable: "+id);});
   var removed=new HashSet<string>(plan.Remove,StringComparer.Ordinal);
   // All group checks run before any removal. A group not stored in the savegame, or one holding
   // an object not scheduled for removal, aborts the restore with nothing changed.
   foreach(var state in plan.Restore)
   {var group=KKAdapter.FindGroup(state.Placement.GroupName);
    if(group!=null&&(!group.isInSavegame||group.childInstances.Any(child=>!removed.Contains(child.UUID))))throw new InvalidOperationException("A saved road group contains another object: "+group.Group);}
   foreach(var uuid in plan.Remove)
   {
    var instance=API.getStaticInstanceByUUID(uuid);if(instance==null)continue;
    // The group is read before RemoveStatic so it can still be cleared once the instance is gone.
    var group=KKAdapter.Member(instance,"groupCenter") as GroupCenter;
    API.RemoveStatic(uuid);KKAdapter.RemoveEmptyGroup(group);RoadModule.NotifyGeometryChanged(uuid);
   }
   foreach(var state in plan.Restore)
   {
    var placement=state.Placement;
    var group=KKAdapter.FindGroup(placement.GroupName);
    if(group!=null)
    {
     var current=KKAdapter.CaptureGroup(group);
     // An existing group whose canonical text differs from the snapshot is dropped and reloaded
     // from the saved copy.
     if(!placement.SameGroup(current)){KKAdapter.RemoveEmptyGroup(group);group=null;}
    }
    if(group==null)CareerGroups.LoadGroup(placement.Group.CreateCopy());
    group=KKAdapter.FindGroup(placement.GroupName);
    if(group==null)throw new InvalidOperationException("KK could not restore the saved road group.");
    CareerObjects.LoadBuilding(placement.Instance.CreateCopy());
    if(API.getStaticInstanceByUUID(state.Uuid)==null)throw new InvalidOperationException("KK could not restore road "+state.Uuid);
    group.isActive=false;
   }
   int rebuilt=0;
   // Re-anchoring runs over every saved road, not only the restored ones, and only the number of
   // changed anchors is logged.
   foreach(var state in roads.Values)
   {
    var instance=API.getStaticInstanceByUUID(state.Uuid);
    if(instance!=null&&KKAdapter.ReanchorPrivateGroup(instance,KKAdapter.Member(instance,"groupCenter") as GroupCenter))rebuilt++;
   }
   if(rebuilt>0)UnityEngine.Debug.Log("[KerbinHighways] Rebased "+rebuilt+" private road anchors without moving their roads; native activation now follows each placement.");
   foreach(var state in roads.Values.Where(JointConnector.Is))
   {
    var instance=API.getStaticInstanceByUUID(state.Uuid);
    if(instance?.gameObject!=null)foreach(var module in instance.gameObject.GetComponentsInChildren<RoadModule>(true))module.StaticObjectUpdate();
   }
   if(roads.Count>0||live.Count>0)KerbalKonstructs.KerbalKonstructs.instance.UpdateCache();
   RoadVisibility.Request();
   foreach(var state in plan.RefreshAppearance)
   {
    var instance=API.getStaticInstanceByUUID(state.Uuid);
    if(instance==null||instance.gameObject==null)continue;
    foreach(var module in instance.gameObject.GetComponentsInChildren<RoadModule>(true))module.Repaint(state);
   }
  }
 }
}

/*
 * Bends rail pieces along a kink profile, both in the data used for connecting and earthworks and
 * in the meshes that are drawn and collided with. Effective returns a deformed copy of a
 * definition. Apply hands the profile to a RailKinkMesh on the instance, which owns cloned meshes
 * and deforms them from the untouched originals, so repeated calls do not stack.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using KerbalKonstructs;
using KerbalKonstructs.Core;
namespace KerbinHighways
{
 internal static class RailKinkFixer
 {
  internal static RoadDefinition Effective(StaticInstance instance,RoadDefinition source)
  {
   var profile=KinkFixer.Profile(instance,source);var copy=source.Copy();copy.Connectors=new List<Connector>();
   foreach(var c in source.Connectors)
   {
    // The frame is sampled at 600000·asin(z/600000), with the ratio clamped to [-1,1] so asin
    // stays defined, while the position itself goes through Deform.
    double station=600000*Math.Asin(Math.Max(-1,Math.Min(1,c.Position.z/600000)));Vector3d point,forward,right,up;
    profile.Frame(station,out point,out forward,out right,out up);
    // A connector facing −z keeps facing backwards by taking the negated tangent.
    copy.Connectors.Add(new Connector{Name=c.Name,Profile=c.Profile,HalfWidth=c.HalfWidth,Position=profile.Deform(c.Position),Direction=profile.Local(c.Direction.z<0?-forward:forward).normalized,Up=profile.Local(up).normalized});
   }
   // Banks are sampled at z clamped to zero or more.
   copy.EarthGuides=source.EarthGuides.Select(g=>new EarthGuide{A=profile.Deform(g.A),B=profile.Deform(g.B),WidthA=g.WidthA,WidthB=g.WidthB,BankA=profile.Bank(Math.Max(0,g.A.z)),BankB=profile.Bank(Math.Max(0,g.B.z)),RoundStart=g.RoundStart,RoundEnd=g.RoundEnd,CutOnly=g.CutOnly,Concrete=g.Concrete}).ToList();
   return copy;
  }
  internal static void Apply(StaticInstance instance,RoadDefinition definition)
  {
   var module=instance.gameObject.GetComponent<RailKinkMesh>()??instance.gameObject.AddComponent<RailKinkMesh>();
   module.Apply(KinkFixer.Profile(instance,definition),definition.Id,KKAdapter.Member(instance,"_mesh") as GameObject);
  }
 }

 public sealed class RailKinkMesh : MonoBehaviour
 {
  string id;
  readonly List<Part> parts=new List<Part>();
  sealed class Part{public MeshFilter Filter;public MeshCollider Collider;public Mesh Original,Owned;}
  internal void Apply(KinkProfile profile,string definitionId,GameObject model)
  {
   // A new definition or a destroyed mesh filter drops all clones, so they are rebuilt from the
   // current model.
   if(id!=definitionId||parts.Any(p=>p.Filter==null)){Release();id=definitionId;}
   if(parts.Count==0)
    foreach(var filter in (model??gameObject).GetComponentsInChildren<MeshFilter>(true))
    {
     // Collision meshes with these name prefixes are left unbent.
     if(filter.sharedMesh==null||filter.name.StartsWith("KH_Collision")||filter.name.StartsWith("CXE rail collision"))continue;
     var collider=filter.GetComponent<MeshCollider>();
     var part=new Part{Filter=filter,Collider=collider,Original=filter.sharedMesh};
     part.Owned=UnityEngine.Object.Instantiate(part.Original);part.Owned.name=part.Original.name+"_RailKink";
     parts.Add(part);
    }
   foreach(var part in parts)
   {
    var toRoot=CollisionFrame.Between(part.Filter.transform,transform);
    var toChild=CollisionFrame.Between(transform,part.Filter.transform);
    // Vertices go from child space to root space, through Deform, and back, reading Original every
    // time.
    part.Owned.vertices=part.Original.vertices.Select(v=>
      (Vector3)toChild.Point(profile.Deform(toRoot.Point(v)))).ToArray();
    part.Owned.RecalculateNormals();part.Owned.RecalculateTangents();part.Owned.RecalculateBounds();
    part.Filter.sharedMesh=part.Owned;
    // Invalidate the cached PhysX triangle data, not only the moved bounds, then reassign the rebuilt collider.
    if(part.Collider!=null){part.Collider.sharedMesh=null;part.Collider.sharedMesh=part.Owned;part.Collider.convex=false;}
   }
  }
  void Release()
  {
   foreach(var part in parts)
   {
    if(part.Filter!=null&&part.Filter.sharedMesh==part.Owned)part.Filter.sharedMesh=part.Original;
    if(part.Collider!=null&&part.Collider.sharedMesh==part.Owned)part.Collider.sharedMesh=part.Original;
    // Originals are put back only where the clone is still assigned, so a mesh swapped in since
    // then stays.
    if(part.Owned!=null)Destroy(part.Owned);
   }
   parts.Clear();id=null;
  }
  public void OnDestroy(){Release();}
 }
}

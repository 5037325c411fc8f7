/*
 * Answers terrain height queries near roads from a bounding-volume tree of earthwork segments. The
 * constructor precomputes each segment's axis, width and height envelope, and Build splits the
 * segments into leaves of at most twelve. Height walks the tree with Visit, which prunes nodes by
 * height band and distance and runs Evaluate on each remaining segment against one shared
 * Evaluation. Cut-only and mesh floors may then lower the result. Query uses the same tree to list
 * the segments near a region.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace KerbinHighways
{
sealed class EarthworkField
{
 internal const double MaximumCellPadding=4,CellSize=1024;
 internal readonly EarthSegment[] Segments;
 readonly Derived[] derived;
 /// <summary>
 /// Holds segment indices, permuted by Build so that each tree leaf owns a contiguous range of this
 /// array.
 /// </summary>
 readonly int[] order;
 readonly Node root;
 internal EarthworkField(IEnumerable<EarthSegment> segments)
 {
  var raw=new List<EarthSegment>();foreach(EarthSegment s in segments)raw.Add(EarthworkUpdate.Copy(s));
  Segments=raw.ToArray();derived=new Derived[Segments.Length];order=new int[Segments.Length];
  for(int i=0;i<Segments.Length;i++){EarthSegment s=Segments[i];Vector3d v=s.B-s.A;double length=v.magnitude;
   // The height envelope is widened by the steepest bank tangent, scaled by the grade factor,
   // across the full width. Example: heights 10 and 14 over 40 m give slope 0.1, and a bank
   // tangent of 0.2 gives bank 0.201; with width 5 that makes MinHeight 8.995 and MaxHeight
   // 15.005.
   double slope=Math.Abs(s.HeightB-s.HeightA)/Math.Max(.1,length),bank=Math.Max(Math.Abs(Math.Tan(s.BankA)),Math.Abs(Math.Tan(s.BankB)))*Math.Sqrt(1+slope*slope),w=Math.Max(s.Width,s.EndWidth);
   // Across is perpendicular to both the segment and the direction of its midpoint from the
   // origin, giving the sideways line along which banking tilts.
   derived[i]=new Derived{Axis=v,Length=length,LengthSquared=v.sqrMagnitude,Across=Vector3d.Cross((s.A+s.B).normalized,v).normalized,
    Width=w,MinHeight=Math.Min(s.HeightA,s.HeightB)-w*bank,MaxHeight=Math.Max(s.HeightA,s.HeightB)+w*bank,MaxSlope=slope+bank};
   order[i]=i;}
  if(order.Length>0)root=Build(0,order.Length);
 }
 static Vector3d Min(Vector3d a,Vector3d b){return new Vector3d(Math.Min(a.x,b.x),Math.Min(a.y,b.y),Math.Min(a.z,b.z));}
 static Vector3d Max(Vector3d a,Vector3d b){return new Vector3d(Math.Max(a.x,b.x),Math.Max(a.y,b.y),Math.Max(a.z,b.z));}
 static double Axis(Vector3d v,int axis){return axis==0?v.x:axis==1?v.y:v.z;}
 Node Build(int start,int count)
 {
  var node=new Node{Min=new Vector3d(double.MaxValue,double.MaxValue,double.MaxValue),Max=new Vector3d(double.MinValue,double.MinValue,double.MinValue),
   MinHeight=double.PositiveInfinity,MaxHeight=double.NegativeInfinity,Start=start,Count=count};
  for(int i=start;i<start+count;i++){int id=order[i];EarthSegment s=Segments[id];Derived d=derived[id];
   node.Min=Min(node.Min,Min(s.A,s.B));node.Max=Max(node.Max,Max(s.A,s.B));
   node.MinHeight=Math.Min(node.MinHeight,d.MinHeight);node.MaxHeight=Math.Max(node.MaxHeight,d.MaxHeight);
   node.MaxSlope=Math.Max(node.MaxSlope,d.MaxSlope);node.Width=Math.Max(node.Width,d.Width);}
  if(count<=12)return node;
  Vector3d extent=node.Max-node.Min;int axis=extent.x>=extent.y&&extent.x>=extent.z?0:(extent.y>=extent.z?1:2);
  // Sorting by A+B along the longest axis orders segments by midpoint, and the two halves become
  // children. For example, 30 segments split into 15 and 15, and each 15 splits into 7 and 8.
  // Count 0 marks an internal node.
  Array.Sort(order,start,count,Comparer<int>.Create((a,b)=>Axis(Segments[a].A+Segments[a].B,axis).CompareTo(Axis(Segments[b].A+Segments[b].B,axis))));
  int half=count/2;node.Left=Build(start,half);node.Right=Build(start+half,count-half);node.Count=0;return node;
 }
 static double DistanceSquared(Vector3d p,Node node)
 {
  double dx=Math.Max(0,Math.Max(node.Min.x-p.x,p.x-node.Max.x)),dy=Math.Max(0,Math.Max(node.Min.y-p.y,p.y-node.Max.y)),dz=Math.Max(0,Math.Max(node.Min.z-p.z,p.z-node.Max.z));
  return dx*dx+dy*dy+dz*dz;
 }
 /// <summary>
 /// Evaluation is a struct, so it travels by ref so that Evaluate's updates reach Height.
 /// </summary>
 void Visit(Node node,ref Evaluation e)
 {
  if(node==null)return;
  double low=node.MinHeight-e.Padding*node.MaxSlope,high=node.MaxHeight;
  // Nodes whose whole height band lies more than 100 m above or 500 m below the natural ground are
  // skipped.
  if(low>e.Natural+EarthProfile.MaximumFill+.01||high<e.Natural-EarthProfile.MaximumCut-.01)return;
  // The search radius grows with how far the band reaches below or above the ground. Example:
  // width 10, natural 50, band 40 to 60 and no padding give heightPadding 10 and relevance 32.5.
  double heightPadding=Math.Max(Math.Min(EarthProfile.MaximumCut,Math.Max(0,e.Natural-low)),Math.Min(EarthProfile.MaximumFill,Math.Max(0,high-e.Natural))),relevance=node.Width+2*heightPadding+e.Padding+2.5;
  if(DistanceSquared(e.Point,node)>relevance*relevance)return;
  if(node.Count>0)for(int i=node.Start;i<node.Start+node.Count;i++)Evaluate(order[i],ref e);
  else{Visit(node.Left,ref e);Visit(node.Right,ref e);}
 }
 /// <summary>
 /// Returns the segments whose padded boxes overlap the region, sorted by index so the result
 /// follows the constructor's order rather than the tree order.
 /// </summary>
 internal EarthSegment[] Query(EarthworkRegion region,double padding=1006)
 {
  var ids=new List<int>();Query(root,region,padding,ids);ids.Sort();
  var result=new EarthSegment[ids.Count];
  for(int i=0;i<result.Length;i++)result[i]=Segments[ids[i]];
  return result;
 }
 void Query(Node node,EarthworkRegion region,double padding,List<int> ids)
 {
  if(node==null)return;double r=node.Width+padding;
  if(node.Min.x-r>region.Max.x||node.Max.x+r<region.Min.x||node.Min.y-r>region.Max.y||node.Max.y+r<region.Min.y||
    node.Min.z-r>region.Max.z||node.Max.z+r<region.Min.z)return;
  if(node.Count>0)for(int i=node.Start;i<node.Start+node.Count;i++){int id=order[i];EarthSegment s=Segments[id];r=derived[id].Width+padding;
   if(Math.Min(s.A.x,s.B.x)-r>region.Max.x||Math.Max(s.A.x,s.B.x)+r<region.Min.x||Math.Min(s.A.y,s.B.y)-r>region.Max.y||
     Math.Max(s.A.y,s.B.y)+r<region.Min.y||Math.Min(s.A.z,s.B.z)-r>region.Max.z||Math.Max(s.A.z,s.B.z)+r<region.Min.z)continue;ids.Add(id);}
  else{Query(node.Left,region,padding,ids);Query(node.Right,region,padding,ids);}
 }
 internal double Height(Vector3d point,double natural,double meshPadding=0){bool concrete;return Height(point,natural,out concrete,meshPadding);}
 internal double Height(Vector3d point,double natural,out bool concrete,double meshPadding=0)
 {
  // Target starts at the natural ground height. The best-candidate keys start at their worst
  // values, so the first qualifying segment wins, and the owners start at int.MaxValue for the
  // index tie-breaks.
  var e=new Evaluation{Point=point,Natural=natural,Padding=meshPadding,BestEdge=double.MaxValue,BestRelative=double.MaxValue,BestFormation=double.MinValue,Target=natural,CutLimit=double.MaxValue,MeshFloor=double.MaxValue,TargetOwner=int.MaxValue,CutOwner=int.MaxValue,MeshOwner=int.MaxValue};
  Visit(root,ref e);concrete=e.TargetConcrete;
  // Cut-only limits and padded mesh floors can only lower the target, and each brings its own
  // concrete flag when it wins.
  if(e.CutLimit<e.Target){e.Target=e.CutLimit;concrete=e.CutConcrete;}
  if(e.MeshFloor<e.Target){e.Target=e.MeshFloor;concrete=e.MeshConcrete;}
  if(e.Target>=natural-.001)concrete=false;
  return e.Target;
 }
 void Evaluate(int id,ref Evaluation e)
 {
  EarthSegment s=Segments[id];Derived d=derived[id];double area=Math.Max(s.Width,s.EndWidth)+EarthProfile.MaximumInfluence+e.Padding;
  // A cheap box test runs before any vector work: the point must lie within the segment span plus
  // width, 1002 m and padding on every axis.
  if(Math.Abs(e.Point.x-s.A.x)>Math.Abs(s.B.x-s.A.x)+area||Math.Abs(e.Point.y-s.A.y)>Math.Abs(s.B.y-s.A.y)+area||Math.Abs(e.Point.z-s.A.z)>Math.Abs(s.B.z-s.A.z)+area)return;
  Vector3d v=d.Axis;double lengthSquared=d.LengthSquared;if(lengthSquared<.01)return;
  double signedT=Vector3d.Dot(e.Point-s.A,v)/lengthSquared,t=Math.Max(0,Math.Min(1,signedT));
  double bank=s.BankAt(t),width=s.WidthAt(t),flat=bank==0?width:width*Math.Cos(bank);
  double centre=(e.Point-(s.A+v*t)).magnitude;
  double projected=EarthProfile.SectionDistance(signedT,centre,d.Length,flat,s.RoundStart,s.RoundEnd);
  double ds=(s.HeightB-s.HeightA)/d.Length,cap=Math.Max(.25,width*Math.Abs(Math.Sin(bank)*ds)+.02)/d.Length;
  // Just past a square end, within a small tolerance cap that grows with bank and grade, the plain
  // distance to the axis is used instead.
  if((!s.RoundStart&&signedT<0&&signedT>=-cap)||(!s.RoundEnd&&signedT>1&&signedT<=1+cap))projected=centre;
  double flatPlane=Math.Max(0,projected-e.Padding);
  double slope=e.Padding>0||bank!=0?(s.HeightB-s.HeightA)/d.Length:0,across=0;
  double formation=s.HeightA+(s.HeightB-s.HeightA)*t,unpaddedFormation;
  if(bank!=0)
  {
   across=Math.Tan(bank)*Math.Sqrt(1+slope*slope);
   Vector3d side=d.Across;
   double along=Math.Max(-flat,Math.Min(flat,Vector3d.Dot(e.Point-(s.A+v*t),side)));
   formation+=along*across;
  }
  unpaddedFormation=formation;
  if(!EarthProfile.WithinLimits(e.Natural,formation))return;
  if(e.Padding>0)formation=Math.Max(e.Natural-EarthProfile.MaximumCut,formation-(Math.Abs(slope)+Math.Abs(across))*e.Padding);
  double plane=Math.Max(0,flatPlane-flat);
  // Points farther beyond the flat edge than twice the cut or fill depth plus 2 m are outside this
  // segment's reach. For example, a formation 10 m below ground reaches 22 m.
  if(plane>Math.Abs(formation-e.Natural)*2+2)return;
  // The lowest padded formation below ground under the padded footprint becomes the mesh floor.
  // Equal heights go to the lower index, so the outcome does not depend on visit order.
  if(e.Padding>0&&projected<=flat+e.Padding&&formation<e.Natural&&(formation<e.MeshFloor||(formation==e.MeshFloor&&id<e.MeshOwner))){e.MeshFloor=formation;e.MeshConcrete=s.Concrete;e.MeshOwner=id;}
  if(s.CutOnly){double cut=EarthProfile.Height(e.Natural,formation,flatPlane,flat);if(cut<e.Natural&&(cut<e.CutLimit||(cut==e.CutLimit&&id<e.CutOwner))){e.CutLimit=cut;e.CutConcrete=s.Concrete;e.CutOwner=id;}}
  else{double edge=Math.Max(0,projected-flat),rel=projected/Math.Max(.01,flat);
   // Road targets prefer the nearest edge, then the more central point, then the higher unpadded
   // formation, then the lower index.
   if(edge<e.BestEdge||(edge==e.BestEdge&&(rel<e.BestRelative||(rel==e.BestRelative&&(unpaddedFormation>e.BestFormation||(unpaddedFormation==e.BestFormation&&id<e.TargetOwner))))))
   {e.BestEdge=edge;e.BestRelative=rel;e.BestFormation=unpaddedFormation;e.Target=EarthProfile.Height(e.Natural,formation,flatPlane,flat);e.TargetConcrete=s.Concrete;e.TargetOwner=id;}}
 }
 sealed class Node
 {
  internal Vector3d Min,Max;internal double MinHeight,MaxHeight,MaxSlope,Width;
  internal int Start,Count;internal Node Left,Right;
 }
 struct Derived
 {
  internal Vector3d Axis,Across;
  internal double LengthSquared,Length,MinHeight,MaxHeight,MaxSlope,Width;
 }
 struct Evaluation
 {
  internal Vector3d Point;
  internal double Natural,Padding,BestEdge,BestRelative,BestFormation,Target,CutLimit,MeshFloor;
  internal bool TargetConcrete,CutConcrete,MeshConcrete;
  internal int TargetOwner,CutOwner,MeshOwner;
 }
}
}

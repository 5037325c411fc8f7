/*
 * Turns embankment geometry into flat-shaded mesh arrays and builds them for many roads in
 * parallel. PreparedFill.Build converts each triangle into vertices relative to an anchor, each
 * with one face normal, tangent and planar UV. Rebase reuses that work when only the anchor moves.
 * EarthworkJobs.Build creates or accepts the earthwork field and fills one result slot per road,
 * either through a cache or directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace KerbinHighways
{
sealed class PreparedFill
{
 internal EmbankmentGeometry Geometry;internal Vector3[] Vertices,Normals;internal Vector4[] Tangents;internal Vector2[] UV;
 internal Bounds Bounds;
 internal void SetBounds()
 {
  // An empty mesh gets a default zero-size box.
  if(Vertices.Length==0){Bounds=new Bounds();return;}
  Vector3 min=Vertices[0],max=min;
  foreach(Vector3 v in Vertices){min=new Vector3(Math.Min(min.x,v.x),Math.Min(min.y,v.y),Math.Min(min.z,v.z));
   max=new Vector3(Math.Max(max.x,v.x),Math.Max(max.y,v.y),Math.Max(max.z,v.z));}
  Bounds=new Bounds();Bounds.SetMinMax(min,max);
 }
 internal static PreparedFill Build(EmbankmentGeometry geometry,Vector3d anchor,CancellationToken cancel)
 {
  PreparedFill f=new PreparedFill{Geometry=geometry,Vertices=new Vector3[geometry.Vertices.Count],
   Normals=new Vector3[geometry.Vertices.Count],Tangents=new Vector4[geometry.Vertices.Count],UV=new Vector2[geometry.Vertices.Count]};
  Vector3d shift=geometry.Origin-anchor;
  // Vertices are read as a triangle list, three per face. Because i steps by 3, the cancellation
  // check fires every 768 vertices.
  for(int i=0;i<f.Vertices.Length;i+=3)
  {
   if((i&255)==0)cancel.ThrowIfCancellationRequested();
   // UVs project x and z at 0.03 per unit, so the texture repeats about every 33 units.
   for(int j=0;j<3;j++){Vector3 v=EmbankmentGeometry.LocalVertex(shift,geometry.Vertices[i+j]);f.Vertices[i+j]=v;f.UV[i+j]=new Vector2(v.x*.03f,v.z*.03f);}
   Vector3d a=f.Vertices[i],b=f.Vertices[i+1],c=f.Vertices[i+2];
   Vector3 n=(Vector3)Vector3d.Cross(b-a,c-a).normalized;Vector3d t=(b-a).normalized;
   for(int j=0;j<3;j++){f.Normals[i+j]=n;f.Tangents[i+j]=new Vector4((float)t.x,(float)t.y,(float)t.z,1);}
  }
  f.SetBounds();return f;
 }
 internal PreparedFill Rebase(Vector3d oldAnchor,Vector3d anchor,CancellationToken cancel)
 {
  cancel.ThrowIfCancellationRequested();
  // delta is the part of the new shift lost when it is rounded to single precision. If the old
  // shift lost exactly the same amount, the existing instance is returned as is.
  Vector3d oldShift=Geometry.Origin-oldAnchor,newShift=Geometry.Origin-anchor,delta=newShift-(Vector3d)(Vector3)newShift;
  if(delta==oldShift-(Vector3d)(Vector3)oldShift)return this;
  PreparedFill f=new PreparedFill
  {
   Geometry=Geometry,Normals=Normals,Tangents=Tangents,Vertices=new Vector3[Vertices.Length],UV=new Vector2[UV.Length]
  };
  for(int i=0;i<f.Vertices.Length;i++)
  {
   if((i&4095)==0)cancel.ThrowIfCancellationRequested();
   Vector3 v=(Vector3)(delta+Geometry.Vertices[i]);f.Vertices[i]=v;f.UV[i]=new Vector2(v.x*.03f,v.z*.03f);
  }
  f.SetBounds();return f;
 }
}
sealed class EarthworkJobs
{
 internal EarthworkField Field;internal PreparedFill[][] Roads;internal long Milliseconds;
 internal static EarthworkJobs Build(EarthSegment[][] roads,Vector3d anchor,CancellationToken cancel)
 {return Build(roads,roads.SelectMany(r=>r),anchor,cancel);}
 internal static EarthworkJobs Build(EarthSegment[][] roads,IEnumerable<EarthSegment> all,Vector3d anchor,CancellationToken cancel,
  FillGeometryCache cache=null,bool force=false,EarthworkField preparedField=null)
 {
  System.Diagnostics.Stopwatch sw=System.Diagnostics.Stopwatch.StartNew();
  EarthworkJobs result=new EarthworkJobs{Field=preparedField??new EarthworkField(all),Roads=new PreparedFill[roads.Length][]};
  // Each iteration writes only its own Roads slot, so the array needs no locking. Cancellation
  // stops the loop with an exception.
  Parallel.For(0,roads.Length,new ParallelOptions{MaxDegreeOfParallelism=TerrainWorkBudget.Workers,CancellationToken=cancel},
   i=>
  {
   if(cache!=null)result.Roads[i]=cache.Build(roads[i],anchor,cancel,force);
   else
   {
    // The local origin is the first segment's start direction scaled to its start height.
    Vector3d localOrigin=roads[i][0].A.normalized*roads[i][0].HeightA;var prepared=new List<PreparedFill>();
    foreach(EmbankmentGeometry g in EmbankmentGeometry.Build(roads[i],localOrigin))
    {
     cancel.ThrowIfCancellationRequested();prepared.Add(PreparedFill.Build(g,anchor,cancel));
    }
    result.Roads[i]=prepared.ToArray();
   }
  });
  result.Milliseconds=sw.ElapsedMilliseconds;return result;
 }
}
}

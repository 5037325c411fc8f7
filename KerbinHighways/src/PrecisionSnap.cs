/*
 * Moves one road so that its connector lands exactly on another road's connector, and undoes
 * everything if the result misses. RoadFrame holds an orthonormal basis, used both to build the
 * matching rotation and to place connector points. PrecisionSnap solves for the position from that
 * rotation and applies it through a temporary group that copies the target's group and anchor
 * pose. It then measures the miss in anchor space. Pose, connections, placement and dirty flag are
 * captured first and restored on any failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KerbalKonstructs.Modules.Career;
namespace KerbinHighways
{
 internal struct RoadFrame
 {
  internal Vector3d X,Y,Z;
  /// <summary>
  /// Builds a right-handed basis with Z along forward. Up only fixes the roll and need not be
  /// perpendicular, but if it is parallel to forward the cross product is zero.
  /// </summary>
  internal RoadFrame(Vector3d forward,Vector3d up){Z=forward.normalized;X=Vector3d.Cross(up,Z).normalized;Y=Vector3d.Cross(Z,X).normalized;}
  /// <summary>
  /// Rotate maps local coordinates out by summing the scaled axes. Inverse projects onto the axes,
  /// which undoes Rotate because they are orthonormal.
  /// </summary>
  internal Vector3d Rotate(Vector3d p){return X*p.x+Y*p.y+Z*p.z;}
  internal Vector3d Inverse(Vector3d p){return new Vector3d(Vector3d.Dot(X,p),Vector3d.Dot(Y,p),Vector3d.Dot(Z,p));}
  internal static RoadFrame From(Quaternion q)
  {
   double x=q.x,y=q.y,z=q.z,w=q.w;
   return new RoadFrame{
    X=new Vector3d(1-2*(y*y+z*z),2*(x*y+w*z),2*(x*z-w*y)),
    Y=new Vector3d(2*(x*y-w*z),1-2*(x*x+z*z),2*(y*z+w*x)),
    Z=new Vector3d(2*(x*z+w*y),2*(y*z-w*x),1-2*(x*x+y*y))};
  }
  internal static Quaternion SavedRotation(Vector3 angles)
  {
   // Multiplying by π/180 turns the saved degrees into radians. The product applies the z rotation
   // first, then x, then y.
   const float toRad=(float)(Math.PI/180.0);
   float pitch=angles.x*toRad,yaw=angles.y*toRad,roll=angles.z*toRad;
   var yawRotation=new Quaternion(0,(float)Math.Sin(yaw*0.5),0,(float)Math.Cos(yaw*0.5));
   var pitchRotation=new Quaternion((float)Math.Sin(pitch*0.5),0,0,(float)Math.Cos(pitch*0.5));
   var rollRotation=new Quaternion(0,0,(float)Math.Sin(roll*0.5),(float)Math.Cos(roll*0.5));
   return yawRotation*pitchRotation*rollRotation;
  }
internal static RoadFrame Match(RoadFrame target,Connector source,Connector end)
  {
   var start=new RoadFrame(source.Direction,source.Up);
   var goal=new RoadFrame(-target.Rotate(end.Direction),target.Rotate(end.Up));
   // The result is goal times the transpose of start: a source-local vector is expressed in the
   // source connector's frame, then rebuilt in the goal frame. The source connector thus faces
   // opposite the target connector with a matching up. If the source connector points along +Z
   // with up +Y, start is the identity and the result is simply goal.
   return new RoadFrame{X=goal.Rotate(start.Inverse(Vector3d.right)),Y=goal.Rotate(start.Inverse(Vector3d.up)),Z=goal.Rotate(start.Inverse(Vector3d.forward))};
  }
 }
 internal static class PrecisionSnap
 {
  /// <summary>
  /// Lengths 1200 and 50 give 0.01, and two pieces of 200 give 0.002.
  /// </summary>
  internal static double Tolerance(RoadDefinition a,RoadDefinition b){return Math.Max(a.Length,b.Length)>=1000?0.01:0.002;}
  internal static Vector3d Position(Vector3d targetPosition,RoadFrame target,Connector end,RoadFrame rotation,Connector source)
  {
   // Solves p plus the rotated source connector equals the target's rotated connector point, so
   // Error of this p is zero up to rounding.
   return targetPosition+target.Rotate(end.Position)-rotation.Rotate(source.Position);
  }
  internal static double Error(Vector3d p,RoadFrame rotation,Connector source,Vector3d targetPosition,RoadFrame target,Connector end)
  {
   return (p+rotation.Rotate(source.Position)-targetPosition-target.Rotate(end.Position)).magnitude;
  }
  internal static double AnchoredError(Vector3d sourceOrigin,RoadFrame sourceAnchor,Vector3d sourcePoint,
                                       Vector3d targetOrigin,RoadFrame targetAnchor,Vector3d targetPoint)
  {
   return (sourceOrigin+sourceAnchor.Rotate(sourcePoint)-targetOrigin-targetAnchor.Rotate(targetPoint)).magnitude;
  }
  internal static void Apply(StaticInstance source,RoadDefinition definition,Connector start,StaticInstance target,RoadDefinition other,Connector end)
  {
   KKAdapter.EnsureSaveLocalGroup(source);KKAdapter.EnsureSaveLocalGroup(target);
   if(source.CelestialBody!=target.CelestialBody)throw new InvalidOperationException("Roads must be on the same celestial body.");
   var oldGroup=KKAdapter.Member(source,"groupCenter") as GroupCenter;
   var otherGroup=KKAdapter.Member(target,"groupCenter") as GroupCenter;
   if(oldGroup==null||otherGroup==null)throw new InvalidOperationException("A road's save-local group is missing.");
   var sourceT=source.gameObject.transform;
   var targetT=target.gameObject.transform;
   // Frames ignore scale, so any scale other than 1 on either road or group would misplace the
   // connector points.
   if(Math.Abs(source.ModelScale-1)>0.000001||Math.Abs(target.ModelScale-1)>0.000001||
      Math.Abs(oldGroup.ModelScale-1)>0.000001||Math.Abs(otherGroup.ModelScale-1)>0.000001)
    throw new InvalidOperationException("Precision snapping needs road scale 1.");
   var oldPosition=sourceT.localPosition;var oldRotation=sourceT.localRotation;
   // Every road's connections are deep-copied so that the rollback can refill them entry by entry.
   var oldConnections=HighwaysSave.Current.Roads.ToDictionary(x=>x.Key,x=>new Dictionary<string,string>(x.Value.Connections));
   var oldState=HighwaysSave.State(source);var oldPlacement=oldState.Placement;bool oldDirty=oldState.Dirty;
   // The target's group is cloned under a fresh unique name, giving the source a group with the
   // target's settings without joining it.
   var targetGroup=KKAdapter.CaptureGroup(otherGroup);var name="KH"+Guid.NewGuid().ToString("N");
   targetGroup.SetValue("Group",name,true);GroupCenter tempGroup=null;
   try
   {
    CareerGroups.LoadGroup(targetGroup);
    tempGroup=KKAdapter.FindGroup(name);if(tempGroup==null)throw new InvalidOperationException("Could not create the precision placement frame.");
    MoveToMatchingAnchor(source,tempGroup,target);
    var targetFrame=RoadFrame.From(targetT.localRotation);
    var frame=RoadFrame.Match(targetFrame,start,end);
    // Rebuild from scratch rather than composing a delta with the current pose.
    var rot=Quaternion.LookRotation(frame.Z,frame.Y);
    sourceT.localRotation=rot;
    sourceT.localEulerAngles=sourceT.localEulerAngles; // Match the relocation path's quaternion normalization.
    // The position is computed from the rotation as read back, so any rounding in the applied
    // rotation is absorbed into the position.
    var applied=RoadFrame.From(sourceT.localRotation);
    sourceT.localPosition=Position(targetT.localPosition,targetFrame,end,applied,start);
    // Exact zero is interpreted by KK as a save load and resets the road local into the group.
    if(sourceT.localPosition==Vector3.zero)sourceT.localPosition=new Vector3(0.0001f,0,0);
    if(definition.Shape=="KinkFixer"||definition.Shape=="RailKinkFixer")KinkFixer.Profile(source,definition);
    source.Update();
    // KK stores the offset immediately under CELESTIALBODY/ANCHOR. The visible road
    // mesh is a child of that anchor, so its transform is not the internal offset.
    var sourceAnchor=KKAdapter.SurfaceParent(sourceT);
    var targetAnchor=KKAdapter.SurfaceParent(targetT);
    // Each connector point is placed in its road's local frame, then carried through its anchor's
    // pose, and the two results are compared.
    double internalError=AnchoredError(sourceAnchor.localPosition,RoadFrame.From(sourceAnchor.localRotation),
                                       sourceT.localPosition+RoadFrame.From(sourceT.localRotation).Rotate(start.Position),
                                       targetAnchor.localPosition,RoadFrame.From(targetAnchor.localRotation),
                                       targetT.localPosition+RoadFrame.From(targetT.localRotation).Rotate(end.Position));
    double tol=Tolerance(definition,other);
    if(internalError>tol)throw new InvalidOperationException("KK placement exceeded the snap tolerance ("+(internalError*1000).ToString("F2")+" mm); the move was undone.");
    HighwaysSave.State(source).Placement=KKAdapter.CapturePlacement(source);
   }catch{
    // Move only the already-created placement; no model mesh is touched during a rollback.
    if(tempGroup!=null)KKAdapter.MoveToGroup(source,oldGroup);
    sourceT.localPosition=oldPosition;sourceT.localRotation=oldRotation;source.Update();
    foreach(var item in oldConnections){var stored=HighwaysSave.Current.Roads[item.Key].Connections;stored.Clear();foreach(var pair in item.Value)stored[pair.Key]=pair.Value;}
    oldState.Placement=oldPlacement;oldState.Dirty=oldDirty;
    KKAdapter.RemoveEmptyGroup(tempGroup);throw;
   }
   KKAdapter.RemoveEmptyGroup(oldGroup);
  }
  static void MoveToMatchingAnchor(StaticInstance source,GroupCenter tempGroup,StaticInstance target)
  {
   // The temporary group takes the parent and local pose of the target's anchor, so the source and
   // target compare in the same frame. An anchor outside the body's surface hierarchy refuses the
   // snap.
   var targetAnchor=KKAdapter.SurfaceParent(target.gameObject.transform);
   if(targetAnchor!=null&&KKAdapter.IsInSurfaceHierarchy(targetAnchor,target.CelestialBody.transform))
   {var parent=KKAdapter.SurfaceParent(targetAnchor);
    if(parent!=null)
    {var anchor=tempGroup.gameObject.transform;anchor.SetParent(parent,false);
     anchor.localPosition=targetAnchor.localPosition;anchor.localRotation=targetAnchor.localRotation;
     KKAdapter.MoveToGroup(source,tempGroup);return;}}
   throw new InvalidOperationException("The snap target's KK anchor is unavailable. Reload the scene and try again.");
  }
 }
}

/*
 * Drives a road-building library entirely through reflection, reading its save state, road
 * catalogue and earthwork services by member name. The constructor captures the current save and
 * its load generation, then picks a 250 m connector template and the straight, transition and
 * bridge pieces of matching half-width. A build plans Segments with StraightFrom, RoundaboutFrom
 * or Prepare, places each with Place into one shared created list, joins neighbours with Link and
 * checks direct joins with VerifyRigidJoin. If a step throws, Rollback removes everything in that
 * list in reverse order and refreshes collision and terrain.
 */
using KerbalKonstructs.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace KerbinHighwaysConnected {internal sealed class Highways {
    /// <summary>
    /// Lets every reflective lookup reach private and static members as well as public instance
    /// ones.
    /// </summary>
    const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Static;
    internal readonly object Save,Template,Roundabout;
    internal readonly Straight[] Straights,Transitions,Bridges;
    internal readonly double HalfWidth,MaxConnectorLength;
    internal readonly Func<CelestialBody,Vector3d,double> NaturalHeight;
    readonly int generation;
    readonly System.Reflection.Assembly assembly=typeof(KerbinHighways.HighwaysSave).Assembly;
    readonly string folder=HighLogic.SaveFolder;
    /// <summary>
    /// Describes a piece in its own frame: it starts at the origin heading along +z. Angle is the
    /// pitch of the end direction, positive when the road ends pointing down (negative y), and
    /// Radius is length over angle, so an exactly flat piece gets an unbounded radius.
    /// </summary>
    internal sealed class Straight { internal readonly object Definition; internal readonly double Length,Radius,Angle; internal readonly Vector3d End,Forward; internal readonly bool Bridge; internal readonly string Shape; readonly Vector3d[] stations;
        internal Straight(object definition):this(definition,false){}
        /// <summary>
        /// Single throws unless exactly one connector is named End; a null Shape value is treated
        /// as Straight.
        /// </summary>
        internal Straight(object definition,bool bridge){Definition=definition;Shape=(string)get(definition,"Shape")??"Straight";Bridge=bridge;Length=(double)get(definition,"Length");var end=((IEnumerable)get(definition,"Connectors")).Cast<object>().Single(c=>(string)get(c,"Name")=="End");End=(Vector3d)(Vector3)get(end,"Position");Forward=((Vector3d)(Vector3)get(end,"Direction")).normalized;Angle=Math.Atan2(-Forward.y,Forward.z);Radius=Length/Angle;}
        /// <summary>
        /// Tabulates the centre line at stations at most 0.5 m apart with at least four intervals,
        /// so a 250 m transition gets n = 500. Station 0 stays the zero vector, the piece's own
        /// start, and the last station is End, so the table ends on the connector.
        /// </summary>
        internal Straight(object definition,Func<double,Vector3d> centre):this(definition){int n=Math.Max(4,(int)Math.Ceiling(Length/.5));stations=new Vector3d[n+1];for(int k=1;k<n;k++)stations[k]=centre(Length*k/n);stations[n]=End;}
        /// <summary>
        /// Interpolates linearly between stations: with n = 500, t = 0.5 gives scaled = 250 and i =
        /// 250, and the Math.Min keeps t = 1 on the last interval instead of reading past the
        /// array. The tangent is the unnormalised chord, except +z at t = 0 and Forward at t = 1.
        /// </summary>
        internal void Geometry(double t,out Vector3d point,out Vector3d tangent){if(stations!=null){double scaled=t*(stations.Length-1);int i=Math.Min((int)scaled,stations.Length-2);point=stations[i]+(stations[i+1]-stations[i])*(scaled-i);tangent=t==0?Vector3d.forward:t==1?Forward:stations[i+1]-stations[i];return;}
            // Otherwise follows a vertical circular arc, using 2 sin²(a/2) = 1 - cos a for the
            // drop: Length 250 and Angle 0.1 give Radius 2500, and t = 0.5 gives a = 0.05 and a
            // point near (0, -3.125, 124.95).
            double a=Angle*t;point=t==1?End:Angle==0?new Vector3d(0,0,Length*t):new Vector3d(0,-2*Radius*Math.Pow(Math.Sin(a/2),2),Radius*Math.Sin(a));tangent=new Vector3d(0,-Math.Sin(a),Math.Cos(a));}}
    /// <summary>
    /// Holds one piece's planned and placed state in body-centred coordinates. Sample and Place
    /// treat it as a junction when Junction is set, otherwise as a straight when Straight is set,
    /// otherwise as a connector using Curve. Place fills the Placed fields; the Local fields keep a
    /// junction's connector markers in its own frame.
    /// </summary>
    internal sealed class Segment{internal Vector3d Start,End,Forward,EndForward,PlacedStart,PlacedEnd,PlacedEndForward;internal object Curve,Frame;internal Straight Straight;internal object Junction;internal Vector3d Pivot,PivotForward,LocalStart,LocalEnd,LocalExit,Branch,BranchForward;internal string BranchPort;internal Segment FeedFrom;internal string FeedPort;internal string Entry="Start",Exit="End";}
    /// <summary>
    /// Matches the signature of the library curve's Frame method, so that method can be bound once
    /// and called in the sampling loop.
    /// </summary>
    delegate void CurveFrame(double distance,out Vector3d point,out Vector3d forward,out Vector3d right,out Vector3d up);
    /// <summary>
    /// Throws rather than returning null when the library has no type of that name.
    /// </summary>
    Type Type(string name)=>assembly.GetType("KerbinHighways."+name,true);
    /// <summary>
    /// A missing field makes GetField return null, so these helpers fail with a
    /// NullReferenceException.
    /// </summary>
    static object get(object obj,string name)=>obj.GetType().GetField(name,Flags).GetValue(obj);
    static void set(object obj,string name,object value)=>obj.GetType().GetField(name,Flags).SetValue(obj,value);
    /// <summary>
    /// Invokes a static method with a null target; exceptions from inside arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    object call(string type,string name,params object[] args)=>Type(type).GetMethod(name,Flags).Invoke(null,args);
    static object call(object obj,string name,params object[] args)=>obj.GetType().GetMethod(name,Flags).Invoke(obj,args);
    object make(string type,params object[] args)=>Activator.CreateInstance(Type(type),Flags,null,args,null);
    object Current=>Type("HighwaysSave").GetField("Current",Flags).GetValue(null);
    int Generation=>(int)Save.GetType().GetProperty("LoadGeneration",Flags).GetValue(Save);
    bool ready=>!(bool)get(Save,"IsRestoring")&&string.IsNullOrEmpty((string)get(Save,"RestoreError"));
    /// <summary>
    /// Stays true only while the same save object is still current, the save folder and load
    /// generation are unchanged and no restore is running or has failed.
    /// </summary>
    internal bool IsCurrent=>Current==Save&&folder==HighLogic.SaveFolder&&generation==Generation&&ready;
    internal bool TerrainBuilding=>(bool)Type("Earthworks").GetProperty("IsBuilding",Flags).GetValue(null);
    internal string TerrainError=>(string)Type("Earthworks").GetProperty("Error",Flags).GetValue(null);
    internal string TerrainStatus=>(string)Type("Earthworks").GetProperty("Status",Flags).GetValue(null);

    /// <summary>
    /// Throws unless the save is loaded and restored; the connector length limit is probed before
    /// the catalogue is loaded.
    /// </summary>
    internal Highways(){Save=Current;if(Save==null||!ready)throw new InvalidOperationException("Highways is still loading or could not restore this save.");generation=Generation;MaxConnectorLength=SupportedConnectorLength();NaturalHeight=(Func<CelestialBody,Vector3d,double>)Delegate.CreateDelegate(typeof(Func<CelestialBody,Vector3d,double>),Type("NativeCuttings").GetMethod("Natural",Flags));call("Catalogue","Load");
        var all=(IEnumerable)Type("Catalogue").GetField("All",Flags).GetValue(null);
        // Looks up the 250 m S2 connector template; its half-width becomes the width every other
        // chosen piece must match within 1 cm.
        Template=all.Cast<object>().FirstOrDefault(d=>(string)get(d,"Family")=="S2"&&(string)get(d,"Shape")=="KinkFixer"&&(double)get(d,"Length")==250);
        if(Template==null) throw new InvalidOperationException("The S2 250 m connector template is missing.");
        HalfWidth=(double)get(Template,"HalfWidth");
        // Keeps straights of at least 250 m, ordered longest first.
        Straights=all.Cast<object>().Where(d=>(string)get(d,"Family")=="S2"&&(string)get(d,"Shape")=="Straight"&&(double)get(d,"Length")>=250&&Math.Abs((double)get(d,"HalfWidth")-HalfWidth)<0.01).Select(d=>new Straight(d)).OrderByDescending(d=>d.Length).ToArray();
        // Keeps visible curves and grade pieces whose Id ends in _transition, up to 1000 m long,
        // each tabulated from its earthwork centre line.
        Transitions=all.Cast<object>().Where(d=>(string)get(d,"Family")=="S2"&&!(bool)get(d,"Hidden")&&(double)get(d,"Length")>0&&(double)get(d,"Length")<=1000&&Math.Abs((double)get(d,"HalfWidth")-HalfWidth)<.01&&((string)get(d,"Shape")=="Curve"||((string)get(d,"Shape")=="Grade"&&((string)get(d,"Id")).EndsWith("_transition",StringComparison.Ordinal)))).Select(TransitionFromDefinition).OrderByDescending(d=>d.Length).ToArray();
        Bridges=all.Cast<object>().Where(d=>(string)get(d,"Family")=="S2"&&(string)get(d,"Shape")=="Bridge").Where(d=>(double)get(d,"Length")>0&&(double)get(d,"Length")<1000&&Math.Abs((double)get(d,"HalfWidth")-HalfWidth)<.01).Select(d=>new Straight(d,true)).OrderByDescending(d=>d.Length).ToArray();
        // May stay null; RoundaboutFrom throws when it is used without one.
        Roundabout=all.Cast<object>().FirstOrDefault(d=>(string)get(d,"Id")=="S2Roundabout__Standard");}

    internal Straight TransitionFromDefinition(object definition)=>new Straight(definition,station=>(Vector3d)(Vector3)call("Earthworks","Centre",definition,station));

    internal IDictionary Roads=>(IDictionary)get(Save,"Roads");
    /// <summary>
    /// Builds an oriented frame at the roundabout centre.
    /// </summary>
    internal Segment RoundaboutFrom(Vector3d origin,Vector3d direction,Vector3d site){if(Roundabout==null) throw new InvalidOperationException("The S2 urban roundabout is missing from the Highways catalogue.");var frame=make("RoadFrame",direction,RoadUp(direction,origin));
        object Marker(string name)=>((IEnumerable)get(Roundabout,"Connectors")).Cast<object>().Single(k=>(string)get(k,"Name")==name);
        Vector3d Local(object marker,string field)=>(Vector3d)(Vector3)get(marker,field);
        Vector3d Rotate(Vector3d local)=>(Vector3d)call(frame,"Rotate",local);
        // Takes the East exit when the site lies on or to the right of the heading, West when it
        // lies to the left.
        var south=Marker("South");var north=Marker("North");var exitName=Vector3d.Dot(site-origin,Rotate(Vector3d.right))>=0?"East":"West";var exit=Marker(exitName);
        var sLocal=Local(south,"Position");var nLocal=Local(north,"Position");var nDir=Local(north,"Direction");
        // Forward is the reversed South marker direction, so the road arrives at the entrance
        // heading inward; End and EndForward come from the North marker.
        return new Segment{Junction=Roundabout,Frame=frame,Pivot=origin,PivotForward=direction,Start=origin+Rotate(sLocal),End=origin+Rotate(nLocal),Forward=-Rotate(Local(south,"Direction")).normalized,EndForward=Rotate(nDir).normalized,LocalStart=sLocal,LocalEnd=nLocal,LocalExit=nDir,Entry="South",Exit="North",BranchPort=exitName,Branch=origin+Rotate(Local(exit,"Position")),BranchForward=Rotate(Local(exit,"Direction")).normalized};}

    /// <summary>
    /// Removes the forward component from the radial up: forward (0,0,1) at point (0,10,10) gives
    /// (0,1,0). Forward parallel to the radial has no valid result.
    /// </summary>
    static Vector3d RoadUp(Vector3d forward,Vector3d point){var upward=point.normalized;return (upward-forward*Vector3d.Dot(upward,forward)).normalized;}
    /// <summary>
    /// Repeats the bend check and applies a looser 7.5% gradient and 10° bank limit at 1025 evenly
    /// spaced samples, throwing on the first failure.
    /// </summary>
    void ValidateSteepConnector(object curve,Vector3d origin,object frame){Type type=curve.GetType();
        Func<double,Vector3d> Function(string name)=>(Func<double,Vector3d>)Delegate.CreateDelegate(typeof(Func<double,Vector3d>),curve,type.GetMethod(name,Flags));
        Func<double,Vector3d> point=Function("Point"),first=Function("Derivative"),second=Function("Second");
        CurveFrame localFrame=(CurveFrame)Delegate.CreateDelegate(typeof(CurveFrame),curve,type.GetMethod("Frame",Flags));
        double length=(double)type.GetProperty("Length",Flags).GetValue(curve);
        Vector3d x=(Vector3d)get(frame,"X"),y=(Vector3d)get(frame,"Y"),z=(Vector3d)get(frame,"Z");
        Vector3d Rotate(Vector3d local)=>x*local.x+y*local.y+z*local.z;
        // HalfWidth 5 gives a 20 m minimum radius; half-widths below 3.75 use 15 m.
        double minimumRadius=Math.Max(15,HalfWidth*4);
        // Curvature is |r'×r''|/|r'|³, compared without division; a speed below 0.1 is rejected as
        // degenerate.
        for(int i=0;i<=1024;i++){double t=i/1024.0;Vector3d derivative=first(t);double speed=derivative.magnitude;if(speed<.1||Vector3d.Cross(derivative,second(t)).magnitude>speed*speed*speed/minimumRadius)throw new InvalidOperationException("The connector bend is too tight for S2.");
            var rolled=origin+Rotate(point(t));var up=rolled.normalized;var localForward=Rotate(derivative).normalized;double grade=Vector3d.Dot(localForward,up);
            // The dot with radial up is the sine of the slope, so this compares its tangent (rise
            // over run) with 7.5%.
            if(Math.Abs(grade)/Math.Sqrt(Math.Max(1e-12,1-grade*grade))>EarthworkLimits.MaximumGrade)throw new InvalidOperationException("The connector would exceed a 7.5% gradient.");
            localFrame(length*t,out _,out _,out _,out Vector3d localUp);
            // Bank is measured as the angle between the curve's up and the radial up.
            if(Vector3d.Dot(Rotate(localUp),up)<Math.Cos(10*Math.PI/180))throw new InvalidOperationException("The connector would bank more than 10 degrees.");
        }}
    /// <summary>
    /// Expresses a world vector in the frame's axes by Cramer's rule. The determinant is 1 for an
    /// orthonormal right-handed frame, so below 0.5 the axes are rejected as degenerate.
    /// </summary>
    internal static Vector3d Solve(object frame,Vector3d point){var x=(Vector3d)get(frame,"X");var y=(Vector3d)get(frame,"Y");var z=(Vector3d)get(frame,"Z");
        var py=Vector3d.Cross(y,z);double det=Vector3d.Dot(x,py);if(Math.Abs(det)<.5)throw new InvalidOperationException("The road frame is degenerate.");
        return new Vector3d(Vector3d.Dot(point,py),Vector3d.Dot(x,Vector3d.Cross(point,z)),Vector3d.Dot(x,Vector3d.Cross(y,point)))/det;}
    /// <summary>
    /// Builds a connector from the frame origin heading +z to the segment end, with end direction
    /// and up expressed in the frame.
    /// </summary>
    object Curve(Segment segment,Vector3d origin,object frame){var curve=make("JointCurve",Solve(frame,segment.End-origin),Vector3d.forward,call(frame,"Inverse",segment.EndForward),call(frame,"Inverse",RoadUp(segment.EndForward,segment.End)));
        // Only a failure for exceeding 5% gradient falls back to the steeper check; other failures
        // propagate wrapped.
        try{call(curve,"Validate",HalfWidth,origin,frame,"S2");}catch(System.Reflection.TargetInvocationException exception)when(exception.InnerException is InvalidOperationException error&&error.Message.StartsWith("The connector would exceed a 5% gradient",StringComparison.Ordinal))
        {ValidateSteepConnector(curve,origin,frame);}
        return curve;}
    internal void Prepare(Segment segment){segment.Frame=make("RoadFrame",segment.Forward,RoadUp(segment.Forward,segment.Start));segment.Curve=Curve(segment,segment.Start,segment.Frame);}
    internal Segment StraightFrom(Straight straight,Vector3d start,Vector3d forward){var frame=make("RoadFrame",forward,RoadUp(forward,start));
        return new Segment{Straight=straight,Frame=frame,Start=start,Forward=forward,End=start+(Vector3d)call(frame,"Rotate",straight.End),EndForward=((Vector3d)call(frame,"Rotate",straight.Forward)).normalized};}
    /// <summary>
    /// Junctions are sampled as a flat straight chord from entrance to exit.
    /// </summary>
    internal Vector3d Sample(Segment segment,double t,out Vector3d right,out double grade){if(segment.Junction!=null){var p=segment.Start*(1-t)+segment.End*t;right=Vector3d.Cross(p.normalized,segment.PivotForward).normalized;grade=0;return p;}
        Vector3d point,velocity;if(segment.Straight==null){point=(Vector3d)call(segment.Curve,"Point",t);velocity=(Vector3d)call(segment.Curve,"Derivative",t);}else segment.Straight.Geometry(t,out point,out velocity);
        // Grade is tan of the angle between the velocity and the local horizontal, as in the steep
        // check.
        var worldPoint=segment.Start+(Vector3d)call(segment.Frame,"Rotate",point);var worldVelocity=(Vector3d)call(segment.Frame,"Rotate",velocity);var up=worldPoint.normalized;right=Vector3d.Cross(up,worldVelocity).normalized;double gradeDot=Vector3d.Dot(up,worldVelocity.normalized);grade=Math.Abs(gradeDot)/Math.Sqrt(Math.Max(1e-12,1-gradeDot*gradeDot));return worldPoint;}
    /// <summary>
    /// Places a piece, then reads back where it landed and rejects the result if the start, heading
    /// or end drifted beyond tolerance.
    /// </summary>
    internal StaticInstance Place(Segment segment,CelestialBody body,List<StaticInstance> created,Vector3d? viewpoint){
        Vector3d anchor=segment.Junction==null?segment.Start:segment.Pivot,heading=segment.Junction==null?segment.Forward:segment.PivotForward;
        var surface=anchor.normalized;double lat=Math.Asin(surface.y)*180/Math.PI,lon=Math.Atan2(surface.z,surface.x)*180/Math.PI;
        // Added to created immediately, so a later throw here still lets Rollback remove the
        // instance.
        var instance=(StaticInstance)call("KKAdapter","Place",segment.Junction??segment.Straight?.Definition??Template,lat,lon,.2f,0f);created.Add(instance);
        var transform=instance.gameObject.transform;
        // BodyFrame fills its last two array slots as out arguments: the parent's origin and frame
        // relative to the body.
        object[] frame={transform.parent,body.transform,null,null};call("Earthworks","BodyFrame",frame);object localFrame=frame[3];Vector3d origin=(Vector3d)frame[2];
        transform.localPosition=(Vector3)(Vector3d)call(localFrame,"Inverse",anchor-origin);
        // An exactly zero local position is nudged 0.1 mm up, within the 1 mm shift check below.
        if(transform.localPosition==Vector3.zero)transform.localPosition=new Vector3(0f,.0001f,0f);
        Vector3d direction=(Vector3d)call(localFrame,"Inverse",heading),up=(Vector3d)call(localFrame,"Inverse",RoadUp(heading,anchor));
        transform.localRotation=Quaternion.LookRotation((Vector3)direction,(Vector3)up);
        var state=call("HighwaysSave","State",instance);
        bool connector=segment.Straight==null&&segment.Junction==null;
        // Long connectors far from the viewer become collision-only: 1200 m long, viewer 3000 m
        // from the start and visibility 1500 m gives 3000 > 2700.
        bool collisionOnly=connector&&(segment.End-segment.Start).magnitude>900&&(!viewpoint.HasValue||(viewpoint.Value-segment.Start).magnitude>instance.VisibilityRange+(segment.End-segment.Start).magnitude);
        if(connector&&!collisionOnly)set(state,"JointGeometry",call(segment.Curve,"Save"));
        if(connector)set(state,"JointElevated","no");
        // Update applies the transform, then the instance's own body frame gives its true start.
        instance.Update();object[] placedFrame={transform,body.transform,null,null};call("Earthworks","BodyFrame",placedFrame);Vector3d actual=(Vector3d)placedFrame[2];
        if((actual-anchor).magnitude>.001)throw new InvalidOperationException("KK shifted the road by more than 1 mm.");
        if(((Vector3d)call(placedFrame[3],"Rotate",Vector3d.forward)-heading).magnitude>.0001)throw new InvalidOperationException("KK did not keep the planned road heading.");
        Vector3d local,planned;double tolerance;
        // Rebuilds the connector from the actual start and frame, so the saved geometry matches
        // the placed piece and its end can be checked at 1 mm.
        if(connector){var repaired=Curve(segment,actual,placedFrame[3]);
            local=(Vector3d)get(repaired,"End");
            set(state,"JointGeometry",call(repaired,"Save"));}
        else local=segment.Junction==null?segment.Straight.End:segment.LocalEnd;
        planned=actual+(Vector3d)call(placedFrame[3],"Rotate",local);tolerance=connector?.001:.01;
        if((planned-segment.End).magnitude>tolerance)throw new InvalidOperationException("The road piece missed its planned endpoint tolerance.");
        segment.PlacedStart=actual;
        // For a roundabout the placed start is the entrance marker, not the centre.
        if(segment.Junction!=null){var placedJunction=actual+(Vector3d)call(placedFrame[3],"Rotate",segment.LocalStart);if((placedJunction-segment.Start).magnitude>tolerance)throw new InvalidOperationException("The roundabout missed its planned entrance tolerance.");segment.PlacedStart=placedJunction;}
        segment.PlacedEnd=planned;
        var endForward=segment.Junction==null?segment.Straight==null?segment.EndForward:segment.Straight.Forward:segment.LocalExit;
        // A connector's end direction is already in world space; other pieces rotate their local
        // direction.
        segment.PlacedEndForward=connector?endForward:((Vector3d)call(placedFrame[3],"Rotate",endForward)).normalized;
        if(!collisionOnly)foreach(var module in instance.gameObject.GetComponentsInChildren<KerbinHighways.RoadModule>(true))module.StaticObjectUpdate();
        var placement=call("Catalogue","Find",instance);
        set(state,"Placement",call("KKAdapter","CapturePlacement",instance));
        var changes=(IList)get(state,"Applied");
        // Earthwork previews are appended to the save state's applied list; an empty list is an
        // error except for bridges.
        foreach(var change in (IEnumerable)call("Earthworks","Preview",instance,placement))changes.Add(change);
        if(changes.Count==0&&segment.Straight?.Bridge!=true)throw new InvalidOperationException("Highways returned no earthwork guides for the new S2 road.");
        if(connector && (segment.End-segment.Start).magnitude>900)EarthworkPacking.Reduce(changes);
        set(state,"Dirty",false);
        // Collision-only pieces are despawned if spawned and deactivated after their state is
        // saved.
        if(collisionOnly){if(KKMember(instance,"isSpawned")is bool spawned&&spawned)call(instance,"Despawn");call(instance,"Deactivate");}
        return instance;}
    /// <summary>
    /// Checks only straight-to-straight joins: 1 cm if either is at least 1000 m long, otherwise 2
    /// mm; a 3.4 mm gap reports as 3.4 mm.
    /// </summary>
    internal static void VerifyRigidJoin(Segment a,Segment b){if(a.Straight==null||b.Straight==null)return;var limit=(a.Straight.Length>=1000||b.Straight.Length>=1000)?.01:.002;
        double deviation=(a.PlacedEnd-b.PlacedStart).magnitude;if(deviation>limit)throw new InvalidOperationException($"A direct S2 join missed its placement tolerance ({deviation*1000:F1} mm).");}
    /// <summary>
    /// Writes each side's port as UUID:port of the other, replacing any earlier link on those
    /// ports.
    /// </summary>
    internal void Link(StaticInstance a,string exit,StaticInstance b,string entry){var aConnections=(IDictionary)get(call("HighwaysSave","State",a),"Connections");var bConnections=(IDictionary)get(call("HighwaysSave","State",b),"Connections");aConnections[exit]=b.UUID+":"+entry;bConnections[entry]=a.UUID+":"+exit;}
    /// <summary>
    /// Reads each group before removal so a group left empty can be removed too.
    /// </summary>
    internal void Rollback(List<StaticInstance> created){var roads=get(Save,"Roads");foreach(var instance in created.AsEnumerable().Reverse()){var group=call("KKAdapter","Member",instance,"groupCenter");call("RoadRegistry","Remove",roads,instance.UUID);KerbalKonstructs.API.RemoveStatic(instance.UUID);call("KKAdapter","RemoveEmptyGroup",group);}Refresh();}
    internal void Refresh(){call("RoadCollision","RequestRefresh");call("Earthworks","Rebuild",false,false);}

    /// <summary>
    /// Parses four semicolon-separated fields, the first three being comma-separated vectors in
    /// invariant culture; anything else returns false with default bounds.
    /// </summary>
    internal static bool JointBounds(object state,double halfWidth,out Bounds bounds){bounds=default;string value=state==null?null:(string)get(state,"JointGeometry");if(string.IsNullOrWhiteSpace(value))return false;string[] fields=value.Split(';');if(fields.Length!=4)return false;
        bool Vector(int index,out Vector3d parsed){parsed=Vector3d.zero;var parts=fields[index].Split(',');if(parts.Length!=3||!double.TryParse(parts[0],NumberStyles.Float,CultureInfo.InvariantCulture,out double px)||!double.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out double py)||!double.TryParse(parts[2],NumberStyles.Float,CultureInfo.InvariantCulture,out double pz))return false;parsed=new Vector3d(px,py,pz);return true;}
        Vector3d start,first,second;if(!Vector(0,out start)||!Vector(1,out first)||!Vector(2,out second))return false;double scale=start.magnitude/3;
        // Control points scale with a third of the start length: start (0,0,300), first and second
        // (0,0,1) encapsulate z 0, 100, 200 and 300. Expand adds its amount to the total size, so
        // halfWidth 5 widens each side by 7 m.
        bounds=new Bounds(Vector3.zero,Vector3.zero);bounds.Encapsulate((Vector3)start);bounds.Encapsulate((Vector3)(first*scale));bounds.Encapsulate((Vector3)(start-second*scale));bounds.Expand((float)(2*(halfWidth+2)));return true;}

    /// <summary>
    /// Returns the first probe length, 5000 m, 2500 m then 900 m, that the library accepts; a
    /// rejection starting "Connector endpoint" tries the next, other errors propagate, and 250 m is
    /// the fallback.
    /// </summary>
    internal double SupportedConnectorLength(){foreach(var length in new double[]{5000,2500,900}){try{make("JointCurve",Vector3d.forward*length,Vector3d.forward,Vector3d.forward,Vector3d.up);return length;}catch(System.Reflection.TargetInvocationException e)when(e.InnerException is InvalidOperationException c&&c.Message.StartsWith("Connector endpoint",StringComparison.Ordinal)){}}return 250;}

    /// <summary>
    /// Tries a field first; a missing or null field falls through to a property of the same name,
    /// and null means neither gave a value.
    /// </summary>
    internal static object KKMember(object target,string name){if(target==null)return null;var type=target.GetType();var value=type.GetField(name,Flags)?.GetValue(target);if(value!=null)return value;var property=type.GetProperty(name,Flags);return property==null?null:property.GetValue(target);}
    /// <summary>
    /// A variant's newMeshName replaces the base mesh only when present and non-empty; with no mesh
    /// the result is an empty string.
    /// </summary>
    internal string PrefabUrl(object model,string variant){var mesh=KKMember(model,"mesh") as string;if(!String.IsNullOrEmpty(variant)){var variants=KKMember(model,"variants") as IDictionary;if(variants!=null&&variants.Contains(variant)){var changed=KKMember(variants[variant],"newMeshName") as string;if(!String.IsNullOrEmpty(changed))mesh=changed;}}
        return String.IsNullOrEmpty(mesh)?"":KKMember(model,"path")+"/"+mesh;}
}}

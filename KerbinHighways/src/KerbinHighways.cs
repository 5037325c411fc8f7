/*
 * Keeps save-owned highway pieces near the active vessel on Kerbin loaded and drawn, and holds a
 * waiting status after load until the nearest road and its terrain are ready. RoadVisibility runs
 * in LateUpdate and sorts road IDs nearest first. Over several frames it walks them in bounded
 * slices and passes each to Reconcile. Reconcile flips Kerbal Konstructs activation through
 * reflection and hands the spawned model to RoadPresentation, which re-enables essential
 * renderers. RoadStartupSafety is armed by Begin and ticked by its owning save, and it reads
 * ModelReady. RoadJoinSelection routes mouse events to one half of a joined mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KerbalKonstructs.UI;
using UnityEngine;
namespace KerbinHighways
{
    public sealed class RoadJoinSelection : MonoBehaviour
    {
        /// <summary>
        /// A and B are the two halves. Split and Direction describe a plane in the collider's local
        /// space, and B owns the side the Direction points into. hovered remembers the last pick so
        /// enter and exit events are only sent on change.
        /// </summary>
        internal StaticInstance A,B; internal Vector3 Split,Direction; MeshCollider surface; StaticInstance hovered;
        /// <summary>
        /// Example: split (0,0,0), direction (1,0,0). The point (2,0,0) gives a dot of 2, so it is
        /// on B's side. A point exactly on the plane gives 0 and goes to A.
        /// </summary>
        internal static bool OtherSide(Vector3 point,Vector3 split,Vector3 direction)=>Vector3.Dot(point-split,direction)>0;
        StaticInstance Pick()
        {
            if(surface==null)surface=GetComponent<MeshCollider>();
            var camera=FlightCamera.fetch==null?Camera.main:FlightCamera.fetch.mainCamera;
            // The hit is converted with InverseTransformPoint because Split and Direction are
            // local. When the ray misses, the current hovered half is kept, falling back to A, so
            // a miss does not make the highlight jump.
            if(surface!=null&&camera!=null&&surface.Raycast(camera.ScreenPointToRay(Input.mousePosition),out var hit,1e6f))return OtherSide(transform.InverseTransformPoint(hit.point),Split,Direction)?B:A;
            return hovered??A;
        }
        /// <summary>
        /// The exit for the old half is sent before the enter for the new one, so listeners never
        /// see two halves entered at once.
        /// </summary>
        void Hover() { var next=Pick(); if(next==hovered)return; if(hovered!=null)API.OnStaticMouseExit?.Invoke(hovered); hovered=next; if(hovered!=null)API.OnStaticMouseEnter?.Invoke(hovered); }
        public void OnMouseDown(){if(!GuiInputBlocker.PointerBlocked){var selected=Pick();if(selected!=null)API.OnStaticClicked?.Invoke(selected);}}
        public void OnMouseEnter(){Hover();}
        public void OnMouseOver(){Hover();}
        /// <summary>
        /// Disabling the component goes through the same path, so no half is left highlighted.
        /// </summary>
        public void OnMouseExit(){if(hovered!=null)API.OnStaticMouseExit?.Invoke(hovered);hovered=null;}
        public void OnDisable(){OnMouseExit();}
    }

    public sealed class RoadPresentation : MonoBehaviour
    {
        /// <summary>
        /// roads caches renderers whose material is essential; excluded holds the names of
        /// transforms that the current variant deactivates.
        /// </summary>
        Renderer[] roads=Array.Empty<Renderer>(); RoadModule[] modules=Array.Empty<RoadModule>();
        readonly HashSet<string> excluded=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// cursor is a round-robin index into roads. RenderMask ORs one bit per layer that a
        /// collected renderer sits on.
        /// </summary>
        GameObject model; string variant; int cursor; internal int RenderMask {get;private set;}
        /// <summary>
        /// Example: "Asphalt (Instance)" and "Verge" match, while "Grass" and null do not. The
        /// check is ordinal and case-sensitive.
        /// </summary>
        internal static bool Essential(string material)=>!String.IsNullOrEmpty(material)&&((material.StartsWith("Asphalt",StringComparison.Ordinal)||material.StartsWith("Paint",StringComparison.Ordinal))||material.StartsWith("Verge",StringComparison.Ordinal));
        /// <summary>
        /// Ready needs the model active and, when essential renderers exist, at least one of them
        /// enabled on an active object.
        /// </summary>
        internal bool Ready=>model!=null&&model.activeInHierarchy&&(roads.Length==0||Array.Exists(roads,renderer=>renderer!=null&&renderer.enabled&&renderer.gameObject.activeInHierarchy));
        /// <summary>
        /// Walks from the transform up to the model root, inclusive, so a deactivated ancestor name
        /// anywhere on that path excludes the renderer.
        /// </summary>
        bool Excluded(Transform tr){for(Transform item=tr;item!=null;item=item.parent){if(excluded.Contains(item.name))return true;if(item==model.transform)break;}return false;}
        internal bool Recover(StaticInstance instance,GameObject mesh)
        {
            bool changed=false;
            // Caches are rebuilt only when the mesh object or variant changes; otherwise the
            // cursor carries on from the previous call.
            if(model!=mesh||variant!=instance.VariantName)
            {
                model=mesh;variant=instance.VariantName;excluded.Clear();cursor=0;RenderMask=0;
                var configuration=KKAdapter.Member(instance,"model");
                // Only string entries are kept. A missing variant or dictionary leaves the
                // exclusion set empty.
                if(KKAdapter.Member(configuration,"variants") is IDictionary variants&&!String.IsNullOrEmpty(variant)&&variants.Contains(variant)&&KKAdapter.Member(variants[variant],"transforms2Deactivate") is IEnumerable disabled)
                    foreach(var item in disabled)if(item is string name)excluded.Add(name);
                var definition=Catalogue.Find(instance);var list=new List<Renderer>();
                // Inactive children are included. Rail definitions and unknown pieces collect no
                // renderers, so Ready then depends only on the model being active.
                if(definition!=null&&!definition.IsRail)foreach(var r in mesh.GetComponentsInChildren<Renderer>(true)){var m=r.sharedMaterial;if(m!=null&&Essential(m.name)&&!Excluded(r.transform)){list.Add(r);RenderMask|=1<<r.gameObject.layer;}}
                roads=list.ToArray();modules=mesh.GetComponentsInChildren<RoadModule>(true);
            }
            if(!mesh.activeSelf){mesh.SetActive(true);changed=true;}
            foreach(var m in modules)if(m!=null&&!m.enabled){m.enabled=true;changed=true;}
            // Restore a bounded slice of renderers per call.
            for(int n=0,limit=Math.Min(32,roads.Length);n<limit;n++)
            {
                // The modulo wraps the cursor. With 50 renderers the first call covers 0–31 and
                // the next covers 32–49 then 0–13. An empty array gives a limit of 0, so the
                // modulo never runs.
                var r=roads[cursor++%roads.Length];
                if(r==null||Excluded(r.transform))continue;
                // Enabling the renderer alone is not enough: every inactive ancestor up to the
                // mesh root must be activated too.
                for(Transform t=r.transform;t!=null;t=t.parent){if(!t.gameObject.activeSelf){t.gameObject.SetActive(true);changed=true;}if(t==mesh.transform)break;}
                if(!r.enabled){r.enabled=true;changed=true;}
            }
            return changed;
        }
    }

    internal static class RoadStartupSafety
    {
        /// <summary>
        /// Shared by all saves: owner, the target vessel, the chosen road UUID, its formation
        /// height and the CutOnly flag of the chosen segment.
        /// </summary>
        static HighwaysSave owner; static Vessel target; static string road; static double formation; static bool bridge,armed; static float nextCheck,started;
        internal static bool Waiting {get;private set;}
        internal static string Status {get;private set;}="";
        internal static bool CanObserve(bool landed,bool loaded)=>landed&&loaded;
        /// <summary>
        /// In a cutting, the local cutting collision must be ready; otherwise fills must exist. The
        /// road model is always required.
        /// </summary>
        internal static bool Ready(bool cutting,bool localCutting,bool fills,bool road)=>road&&(cutting?localCutting:fills);
        internal static bool Near(EarthSegment s,Vector3d point)=>TryFormation(s,point,out _);
        internal static bool TryFormation(EarthSegment s,Vector3d point,out double height)
        {
            // The point is first projected to the mean radius of the two ends. t is then clamped
            // to 0–1, so positions beyond an end use that end.
            var p=point.normalized*((s.A.magnitude+s.B.magnitude)*0.5);var along=s.B-s.A;
            double t=Math.Max(0d,Math.Min(1d,Vector3d.Dot(p-s.A,along)/Math.Max(0.01,along.sqrMagnitude)));
            var side=Vector3d.Cross((s.A+s.B).normalized,along).normalized;
            double slope=(s.HeightB-s.HeightA)/Math.Max(0.1,along.magnitude);
            // The lateral offset is clamped to the half width, and the height adds bank lift
            // scaled by the slope factor. Example: heights 10 and 20 at t 0.5 with no bank give
            // 15.
            double offset=Math.Max(-s.WidthAt(t),Math.Min(s.WidthAt(t),Vector3d.Dot(p-s.A-along*t,side)));
            height=s.HeightA+(s.HeightB-s.HeightA)*t+offset*Math.Tan(s.BankAt(t))*Math.Sqrt(1d+slope*slope);
            // Near means within width+8 of the centreline and at a distance from the body centre
            // from H−0.5 up to, but not including, H+100.
            return (p-s.A-along*t).sqrMagnitude<=Math.Pow(s.WidthAt(t)+8d,2d)&&point.magnitude>=height-0.5&&point.magnitude-height<100d;
        }
        /// <summary>
        /// Clearing first means only one save owns the observation. The immediate Tick may resolve
        /// or release it at once.
        /// </summary>
        internal static void Begin(HighwaysSave save){Clear();owner=save;armed=true;Tick(save);}
        /// <summary>
        /// A save that does not own the observation cannot clear it.
        /// </summary>
        internal static void Clear(HighwaysSave save=null){if(save!=null&&owner!=save)return;owner=null;target=null;road=null;armed=false;Waiting=false;Status="";}
        /// <summary>
        /// Release disarms but keeps owner, so later Ticks return early until Begin runs again.
        /// </summary>
        internal static void Release()
        {
            if(Waiting)Debug.Log("[KerbinHighways] Startup terrain observation finished after "+(Time.realtimeSinceStartup-started).ToString("F2")+" s.");
            armed=false;Waiting=false;Status="";target=null;
        }
        internal static void Tick(HighwaysSave save)
        {
            if(!armed||owner!=save)return;
            if(!HighLogic.LoadedSceneIsFlight){if(Waiting)Clear();return;}
            var vessel=FlightGlobals.ActiveVessel;if(vessel==null||!vessel.loaded)return;
            // Switching to another vessel ends the observation instead of retargeting it.
            if(target!=null&&target!=vessel){Release();return;}
            if(!CanObserve(vessel.Landed,vessel.loaded)||vessel.mainBody==null||vessel.mainBody.bodyName!="Kerbin"){Release();return;}
            try
            {
                var body=vessel.mainBody;var position=body.GetRelSurfacePosition(vessel.GetWorldPos3D());
                if(target==null)
                {
                    double best=double.PositiveInfinity;
                    // Across all roads, this picks the segment the vessel sits lowest above, and
                    // remembers its road key, height and CutOnly.
                    foreach(var pair in save.Roads)foreach(var segment in pair.Value.Applied)
                        if(TryFormation(segment,position,out var height)&&position.magnitude-height<best){best=position.magnitude-height;road=pair.Key;formation=height;bridge=segment.CutOnly;}
                    if(road==null){Release();return;}
                    target=vessel;Waiting=true;started=Time.realtimeSinceStartup;nextCheck=0;
                }
                // Checks are throttled to every 0.1 s of unscaled time and skipped while the save
                // is restoring or no native cuttings exist.
                if(Time.unscaledTime>=nextCheck&&!save.IsRestoring&&NativeCuttings.Count>0)
                {
                    nextCheck=Time.unscaledTime+0.1f;
                    var field=NativeCuttings.CurrentField(body);
                    if(field!=null)
                    {
                        double natural=NativeCuttings.Natural(body,position.normalized);
                        // The vessel is in a cutting when natural ground stands more than 5 cm
                        // above the formation.
                        bool cutting=natural-formation>0.05;
                        var instance=API.getStaticInstanceByUUID(road);
                        bool modelReady=RoadVisibility.ModelReady(instance);
                        // Readiness is sampled within 24 of the natural surface point below the
                        // vessel, converted to world space.
                        bool local=NativeCuttings.ReadyNear(body,body.transform.TransformPoint((Vector3)(position.normalized*natural)),24f);
                        // Bridge segments count as filled, so they only wait on the road model.
                        if(Ready(cutting,local,bridge||Earthworks.HasCommittedSurfaces,modelReady)){Release();return;}
                        Status=cutting?"Preparing nearby cutting collision loads…":"Preparing road foundations load…";
                    }
                }
                // This status is shown until the first check that finds a field.
                if(String.IsNullOrEmpty(Status))Status="Preparing nearby road terrain loads…";
            }
            catch(Exception ex){Debug.LogWarning("[KerbinHighways] Startup terrain status unavailable: "+ex.GetBaseException().Message);Release();}
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight,false)]
    public sealed class RoadVisibility : MonoBehaviour
    {
        /// <summary>
        /// Any of these handles may be null. Reconcile throws when activation members are missing,
        /// and LateUpdate returns when Range is missing.
        /// </summary>
        const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        static readonly FieldInfo Active=typeof(StaticInstance).GetField("isActive",Flags),Group=typeof(StaticInstance).GetField("groupCenter",Flags),MeshRoot=typeof(StaticInstance).GetField("_mesh",Flags);
        static readonly FieldInfo Spawned=typeof(StaticInstance).GetField("isSpawned",Flags),OriginalScale=typeof(StaticInstance).GetField("origScale",Flags);
        static readonly MethodInfo Activate=typeof(StaticInstance).GetMethod("Activate",Flags),Deactivate=typeof(StaticInstance).GetMethod("Deactivate",Flags);
        static readonly FieldInfo Range=typeof(global::KerbalKonstructs.KerbalKonstructs).GetField("localGroupRange",Flags|BindingFlags.Static);
        /// <summary>
        /// Static, so Request from anywhere forces a fresh sorted sweep.
        /// </summary>
        static bool requested=true;
        HighwaysSave observed;int generation=-1,cursor,repairs;float nextSweep,nextError;
        readonly List<string> ids=new List<string>();readonly Dictionary<string,double> distances=new Dictionary<string,double>();readonly System.Diagnostics.Stopwatch budget=new System.Diagnostics.Stopwatch();
        internal static void Request(){requested=true;}
        /// <summary>
        /// The group must be save-owned, owned by the add-on and hold exactly this one instance.
        /// </summary>
        internal static bool Owns(StaticInstance instance,GroupCenter group)=>instance!=null&&group!=null&&instance.isInSavegame&&group.isInSavegame&&KKAdapter.IsOwnedGroup(group.Group)&&instance.Group==group.Group&&group.childInstances.Count==1&&group.childInstances[0]==instance;
        internal static bool Reconcile(StaticInstance instance,GroupCenter group,bool wanted)
        {
            if(!Owns(instance,group)||instance.gameObject==null||group.gameObject==null)return false;
            // An inactive group is switched on only when the piece is wanted and the group's
            // parent is active; otherwise nothing changes.
            if(!group.gameObject.activeInHierarchy){if(!wanted||group.gameObject.transform.parent==null||!group.gameObject.transform.parent.gameObject.activeInHierarchy)return false;group.gameObject.SetActive(true);}
            if(Active==null||Activate==null||Deactivate==null)throw new NotSupportedException("KK activation lifecycle is unavailable.");bool changed=false;
            if(wanted&&Spawned!=null&&MeshRoot!=null)
            {
                // If the mesh is missing, EnsureModel can restore the saved scale and respawn by
                // clearing isActive and invoking Activate.
                changed|=VisibilityRecovery.EnsureModel((()=>MeshRoot.GetValue(instance) as GameObject!=null),(()=>(bool)Spawned.GetValue(instance)),(value=>Spawned.SetValue(instance,value)),(()=>
                {
                    if(OriginalScale?.GetValue(instance) is Vector3 saved&&saved!=Vector3.zero)instance.gameObject.transform.localScale=saved;
                }
                ),()=>{Active.SetValue(instance,false);Activate.Invoke(instance,null);});
            }
            // Repair runs only when the group flag, the instance flag or the object's active state
            // disagrees with wanted.
            if(group.isActive!=wanted||(bool)Active.GetValue(instance)!=wanted||instance.gameObject.activeSelf!=wanted)changed|=RepairMismatch(instance,group,wanted);
            if(wanted)
            {
                // One forced respawn is tried. If the mesh is still missing, the exception is
                // caught and throttled in LateUpdate.
                var root=MeshRoot?.GetValue(instance) as GameObject;if(root==null){Active.SetValue(instance,false);Activate.Invoke(instance,null);root=MeshRoot?.GetValue(instance) as GameObject;changed=true;if(root==null)throw new InvalidOperationException("KK road root is active but its model did not spawn: "+instance.UUID);}
                var presentation=instance.gameObject.GetComponent<RoadPresentation>()??instance.gameObject.AddComponent<RoadPresentation>();changed|=presentation.Recover(instance,root);
            }
            return changed;
        }
        internal static bool ModelReady(StaticInstance instance)
        {
            if(instance==null||instance.gameObject==null||!instance.gameObject.activeInHierarchy)return false;
            var root=MeshRoot?.GetValue(instance) as GameObject;if(root==null||!root.activeInHierarchy)return false;
            var presentation=instance.gameObject.GetComponent<RoadPresentation>();return presentation!=null&&presentation.Ready;
        }
        static bool RepairMismatch(StaticInstance instance,GroupCenter group,bool wanted)=>VisibilityRecovery.Repair(wanted,(()=>new VisibilityRecovery.State{Group=group.isActive,Instance=(bool)Active.GetValue(instance),Object=instance.gameObject.activeSelf}),group.SetInstancesEnabled,(()=>Activate.Invoke(instance,null)),(()=>Deactivate.Invoke(instance,null)),(value=>instance.gameObject.SetActive(value)));
        public void LateUpdate()
        {
            // Runs only on Kerbin, with the active vessel orbiting the current main body.
            var saved=HighwaysSave.Current;var vessel=FlightGlobals.ActiveVessel;var body=FlightGlobals.currentMainBody;if(saved==null||vessel==null||body==null||body!=vessel.mainBody||body.bodyName!="Kerbin"||Range==null)return;
            var pqs=body.pqsController;var editor=StaticsEditorGUI.instance!=null&&StaticsEditorGUI.instance.IsOpen();
            if(!VisibilityRecovery.Ready(HighLogic.LoadedSceneIsFlight,saved.IsRestoring,MapView.MapIsEnabled,vessel.loaded,vessel.packed,pqs!=null&&pqs.isAlive,pqs!=null&&pqs.isActive,pqs!=null&&pqs.target!=null,editor))return;
            // A different save or a reload resets the sweep and forces re-sorting.
            if(observed!=saved||generation!=saved.LoadGeneration){observed=saved;generation=saved.LoadGeneration;ids.Clear();cursor=0;repairs=0;requested=true;}
            // A new sweep starts only after the previous one finished, and then only on request or
            // 0.5 s later. IDs are sorted by distance from the vessel's surface point scaled to
            // the body radius.
            if(cursor>=ids.Count){if(!requested&&Time.unscaledTime<nextSweep)return;ids.Clear();ids.AddRange(saved.Roads.Keys);cursor=0;repairs=0;var position=body.GetRelSurfacePosition(vessel.GetWorldPos3D()).normalized*body.Radius;distances.Clear();foreach(var id in ids)distances[id]=TerrainPriority.RoadDistance(saved.Roads[id].Applied,position);ids.Sort((a,b)=>distances[a].CompareTo(distances[b]));requested=false;nextSweep=Time.unscaledTime+0.5f;}
            // Example: a pack range of 2000 plus 1.5 × a group range of 10000 gives 17000.
            var vesselPosition=vessel.GetWorldPos3D();var range=vessel.vesselRanges.flying.pack+Convert.ToDouble(Range.GetValue(null))*1.5;if(!VisibilityRecovery.Usable(vesselPosition.sqrMagnitude,range))return;
            budget.Restart();int processed=0;
            // At most 128 IDs per frame, stopping early after 2 ms. The cursor resumes from there
            // next frame.
            while(cursor<ids.Count&&processed++<128)
            {
                var id=ids[cursor++];if(!saved.Roads.ContainsKey(id))continue;
                try
                {
                    var instance=API.getStaticInstanceByUUID(id);if(instance==null||instance.gameObject==null||instance.CelestialBody!=body)continue;
                    var group=Group?.GetValue(instance) as GroupCenter;if(!Owns(instance,group)||group.gameObject==null)continue;
                    if(KKAdapter.ReanchorPrivateGroup(instance,group))repairs++;
                    var distance=((Vector3d)group.gameObject.transform.position-vesselPosition).sqrMagnitude;
                    // The group anchor is the pole base; vertical extent belongs on the authored model.
                    var definition=Catalogue.Find(instance);
                    // For an ElevatorPole, the vessel's local height is clamped to 0–Length.
                    // Example: Length 40 and local y 55 measure to the point at 40.
                    if(definition!=null&&definition.Shape=="ElevatorPole")
                    {
                        var tr=instance.gameObject.transform;
                        var local=tr.InverseTransformPoint(vessel.transform.position);
                        var visual=tr.TransformPoint(new Vector3(0,Mathf.Clamp(local.y,0,(float)definition.Length),0));
                        distance=((Vector3d)(visual-vessel.transform.position)).sqrMagnitude;
                    }
                    if(!VisibilityRecovery.Usable(distance,range))continue;
                    var wanted=VisibilityRecovery.InRange(distance,range);
                    if(Reconcile(instance,group,wanted))repairs++;
                }
                catch(Exception ex){if(Time.unscaledTime>=nextError){nextError=Time.unscaledTime+30;Debug.LogWarning("[KerbinHighways] Visibility recovery for "+id+": "+ex.GetBaseException().Message);}}
                // Per-road failures skip only that road, and their warnings are limited to one
                // every 30 s.
                if(budget.Elapsed.TotalMilliseconds>=2)break;
            }
            // Logged once per completed sweep, and only when something was changed.
            if(cursor==ids.Count&&repairs>0)Debug.Log("[KerbinHighways] Reconciled "+repairs+" road activation states after placement or terrain transition; "+ids.Count+" save-owned pieces checked.");
        }
    }

    /// <summary>
    /// Far uses squared distances: an object already far stays far until within 500, and a near one
    /// turns far beyond 650.
    /// </summary>
    internal static class DetailPolicy
    {
        // Hysteresis avoids toggling near the boundary.
        internal static bool Far(bool current,float distanceSquared)=>distanceSquared>(current?250000f:422500f);

        /// <summary>
        /// Empty names, exact deck objects and asphalt, paint, verge, sign or lamp materials are
        /// never cosmetic. Otherwise an object is cosmetic unless its name starts with KH_ or is
        /// SignFace or LampLens.
        /// </summary>
        internal static bool Cosmetic(string material,string objectName)
        {
            if(String.IsNullOrEmpty(material)||String.IsNullOrEmpty(objectName))return false;
            if(MeshDetail.ExactDeck(objectName))return false;
            foreach(var prefix in new[]{"Asphalt","Paint","Verge","Sign","Lamp"})if(material.StartsWith(prefix,StringComparison.Ordinal))return false;
            return !objectName.StartsWith("KH_",StringComparison.Ordinal)&&objectName!="SignFace"&&objectName!="LampLens";
        }
    }
}

/*
 * Gives road static instances continuous drivable collision. Ensure registers each road's
 * component in a static table keyed by instance UUID and raises a shared pending flag. The next
 * LateUpdate on any component then runs one Refresh for every road. Refresh collects connector
 * ends, pairs ends that match one-to-one, captures pavement and verge triangles, and rebuilds only
 * roads that are dirty or whose join key changed. Rebuild clips paired ends, adds ground ramps at
 * open ends, and creates a new collider, shared join meshes and edge skirts before destroying the
 * previous generation. Terrain edits clear the keys of nearby open-ended roads so they rebuild.
 */
using KerbalKonstructs.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace KerbinHighways {
    internal sealed class RoadCollision : MonoBehaviour {
        /// <summary>
        /// One record per instance UUID; a later Ensure for the same UUID replaces the entry, and
        /// OnDestroy removes it only while it still points at the destroyed record.
        /// </summary>
        static readonly Dictionary<string, RoadCollision> owners = new Dictionary<string, RoadCollision>();
        /// <summary>
        /// Shared by all components, so the first LateUpdate that sees it clears it and refreshes
        /// every road in a single pass.
        /// </summary>
        static bool pending;
        /// <summary>
        /// Refresh waits until Time.frameCount reaches this frame.
        /// </summary>
        static int terrainReadyFrame;
        /// <summary>
        /// Holds the last refresh summary or the last error message.
        /// </summary>
        internal static string Status = "";
        StaticInstance instance;
        RoadDefinition definition;
        /// <summary>
        /// Join key from the last rebuild; setting it to null guarantees a mismatch and therefore a
        /// rebuild on the next pass.
        /// </summary>
        string signature;
        bool dirty=true;
        GameObject nativeMesh;
        /// <summary>
        /// Incremented on every Capture and included in neighbours' join keys, so recapturing this
        /// road also rebuilds the roads paired with it.
        /// </summary>
        int revision;
        bool released;
        /// <summary>
        /// Set by Refresh with the same rule that decides ground ramps; TerrainChanged reads it to
        /// select roads.
        /// </summary>
        bool hasOpenEnds;
        /// <summary>
        /// Captured surface pieces, with points in this object's local space.
        /// </summary>
        readonly List<Part> parts=new List<Part>();
        /// <summary>
        /// Objects and meshes of the live generation and of any rebuild in progress; Rebuild and
        /// ClearGenerated destroy them.
        /// </summary>
        readonly List<GameObject> generated=new List<GameObject>();
        readonly List<Mesh> meshes=new List<Mesh>();
        internal static void RequestRefresh() { pending=true; }
        internal static void TerrainChanged(EarthworkRegion region){TerrainChanged(new[]{region});}
        /// <summary>
        /// Only open-ended roads are tested. Each connector is projected onto the body's radius
        /// sphere, so height is ignored. The first connector that touches any edited region clears
        /// the key and ends the checks for that road.
        /// </summary>
        internal static void TerrainChanged(IList<EarthworkRegion> regions){
            bool any=false;
            // Terrain edits next to an open road end invalidate its ground ramp.
            // Force a rebuild so the deck does not stay where the old ground was.
            foreach(var record in owners.Values.Where(o=>o!=null&&o.hasOpenEnds&&o.instance!=null&&o.instance.CelestialBody!=null)){
                foreach(var connector in record.definition.Connectors){
                    var body=record.instance.CelestialBody;
                    var point=body.GetRelSurfacePosition(record.transform.TransformPoint(connector.Position)).normalized*body.Radius;
                    var connectorRegion=EarthworkRegion.Points(new[]{point},4);
                    bool changed=false;
                    for(int i=0;i<regions.Count;i++) if(regions[i].Intersects(connectorRegion)){changed=true;break;}
                    if(changed){record.signature=null;any=true;break;}
                }
            }
            // A rebuild is only requested if some road was affected, and Refresh then waits two
            // more frames.
            if(any){pending=true;terrainReadyFrame=Time.frameCount+2;}
        }
        /// <summary>
        /// Rails, abutments and definitions without a road-profile connector get no component. An
        /// existing component is reused rather than duplicated.
        /// </summary>
        internal static void Ensure(StaticInstance instance,RoadDefinition definition) {
            if(definition==null||definition.IsRail||definition.Shape=="Abutment"||!definition.Connectors.Any(c=>RoadProfile(c.Profile))) return;
            var record=instance.gameObject.GetComponent<RoadCollision>() ?? instance.gameObject.AddComponent<RoadCollision>();
            // If this lookup yields no GameObject, nativeMesh is null and Refresh leaves the road
            // out.
            var mesh=KKAdapter.Member(instance,"_mesh") as GameObject;
            // Reapplying the same definition to the same native mesh keeps the
            // current collision state. A replaced native mesh, a changed
            // definition, kink fixers and connectors always force a rebuild.
            if(!(record.nativeMesh==mesh&&record.definition!=null&&record.definition.Id==definition.Id)||definition.Shape=="KinkFixer"||definition.Shape=="Connector") record.dirty=true;
            record.nativeMesh=mesh;record.instance=instance;record.definition=definition;
            owners[instance.UUID]=record;
            pending=true;
        }
        /// <summary>
        /// Exceptions end the pass and are reported through Status. Roads not yet rebuilt in that
        /// pass wait for the next request, because pending is already false.
        /// </summary>
        void LateUpdate() {
            if(!pending||HighwaysSave.Current==null||HighwaysSave.Current.IsRestoring||Time.frameCount<terrainReadyFrame) return;
            pending=false;
            try{Refresh();}catch(Exception ex){Status="Collision smoothing: "+ex.GetBaseException().Message;Debug.LogError("[KerbinHighways] "+Status);}
        }
        /// <summary>
        /// Example: ends of two roads with the same profile and half-widths within 0.02 pass if
        /// they are at most 0.2 apart, within 0.1 along a.Up, face opposite within 5 degrees (dot
        /// below about -0.996), and have ups within 5 degrees.
        /// </summary>
        static bool Compatible(End a,End b) {
            if(a.Owner==b.Owner||a.Connector.Profile!=b.Connector.Profile||Math.Abs(a.Connector.HalfWidth-b.Connector.HalfWidth)>0.02) return false;
            var gap=b.Point-a.Point; return gap.sqrMagnitude<=0.2f*0.2f&&Math.Abs(Vector3.Dot(gap,a.Up))<=0.1&&Vector3.Dot(a.Forward,b.Forward)<-(float)Math.Cos(5*Math.PI/180)&&Vector3.Dot(a.Up,b.Up)>(float)Math.Cos(5*Math.PI/180);
        }
        static bool RoadProfile(string profile){ return profile=="D3M"||profile=="D3"||profile=="D2"||profile=="S2"||profile=="Slip";}
        /// <summary>
        /// The steps are: collect ends, find compatible candidates, pair them, capture surfaces,
        /// shorten each end's run until it samples, then rebuild the roads whose key changed.
        /// </summary>
        static void Refresh() {
            // Batch placement can move several native meshes before this
            // deferred rebuild; push those transform changes to physics first.
            Physics.SyncTransforms();
            var roads=owners.Values.Where(o=>o!=null&&o.instance!=null&&o.instance.gameObject!=null&&o.instance.gameObject.activeInHierarchy&&o.nativeMesh!=null&&o.nativeMesh.activeInHierarchy).ToArray();
            var ends=new List<End>(); var byObject=new Dictionary<RoadCollision,List<End>>(); var index=new NearbyIndex<End>(1.0);
            foreach(var o in roads) {
                var d=Catalogue.Find(o.instance); if(d==null) continue;
                o.definition=d;
                var e=new List<End>(); byObject[o]=e;
                foreach(var c in d.Connectors.Where(c=>RoadProfile(c.Profile))) {
                    var p=new End{Owner=o,Connector=c,Point=o.transform.TransformPoint(c.Position),Forward=o.transform.TransformDirection(c.Direction).normalized,Up=o.transform.TransformDirection(c.Up).normalized};
                    ends.Add(p);e.Add(p);index.Add(p.Point,p);
                }
            }
            var compatible=new Dictionary<End,List<End>>();
            // The query returns the end itself, which Compatible rejects because the owner is the
            // same. Any end of another road within 0.5 (squared 0.25) marks this end Crowded, even
            // if it is a valid match.
            foreach(var e in ends){var list=new List<End>();compatible[e]=list;foreach(var p in index.Near(e.Point,0.5)){if(Compatible(e,p))list.Add(p);if(p.Owner!=e.Owner&&(p.Point-e.Point).sqrMagnitude<0.25f)e.Crowded=true;}}
            int joined=0,crowded=0;
            // An end is paired only when each side has exactly one candidate. With three matching
            // ends at one spot nobody pairs, and the nearby ends count as crowded.
            foreach(var e in ends){var mates=compatible[e];if(mates.Count==1&&compatible[mates[0]].Count==1)e.Mate=mates[0];if(e.Mate!=null)joined++;else if(e.Crowded)crowded++;}
            // Capture the surfaces of every road before any end is sampled.
            foreach(var o in roads)if(o.parts.Count==0||o.dirty)o.Capture();
            foreach(var e in ends){
                e.Run=SuggestedRun(e.Owner.definition,e.Connector);
                RoadSection reference; bool verges=e.Owner.parts.Any(p=>p.Verge!=null);
                while(e.Run>0.125f&&(!e.Owner.Sample(e.Connector,e.Run,out reference,0)||(verges&&(!e.Owner.Sample(e.Connector,e.Run,out reference,-1)||!e.Owner.Sample(e.Connector,e.Run,out reference,1))))) e.Run*=0.5f;
                // If even the shortened run fails, both partners are unpaired and marked crowded,
                // so neither gets a join or a ground ramp.
                if(e.Mate!=null&&!e.Owner.Sample(e.Connector,e.Run,out reference,0)){e.Mate.Crowded=e.Crowded=true;e.Mate.Mate=null;e.Mate=null;}
                e.Verges=e.Owner.Sample(e.Connector,e.Run,out reference,-1)&&e.Owner.Sample(e.Connector,e.Run,out reference,1);
            }
            // The counts are taken again because the unpairing above can change them; each join is
            // counted from both ends, hence the halving in Status.
            joined=ends.Count(e=>e.Mate!=null);
            crowded=ends.Count(e=>e.Mate==null&&e.Crowded);
            foreach(var o in roads) {
                var own=byObject.TryGetValue(o,out var owned)?owned.ToArray():new End[0];
                o.hasOpenEnds=!o.definition.Elevated&&own.Any(e=>e.Mate==null&&!e.Crowded);
                // The key covers this road's pose and group, plus for each connector either its
                // crowded flag or the mate's UUID, revision, group and pose. Moving a neighbour
                // therefore rebuilds this road.
                var joinKey=o.instance.Group+Numbers.S(o.instance.RelativePosition)+Numbers.S(o.instance.Orientation)+string.Join(";",own.Select(e=>e.Connector.Name+":"+(e.Mate==null?e.Crowded.ToString():e.Mate.Owner.instance.UUID+e.Mate.Owner.revision+e.Mate.Owner.instance.Group+Numbers.S(e.Mate.Owner.instance.RelativePosition)+Numbers.S(e.Mate.Owner.instance.Orientation))));
                if(!o.dirty&&joinKey==o.signature) continue;
                o.Rebuild(own);o.signature=joinKey;o.dirty=false;
            }
            Status=(joined/2)+" smooth road joins"+(crowded>0?"; "+crowded+" nearby ends need alignment":"");
        }
        /// <summary>
        /// Native colliders were disabled by an earlier Rebuild. The enabled state recorded then is
        /// reused here, so that disabling is not taken for the collider's own setting. Inactive
        /// children are scanned too.
        /// </summary>
        void Capture() {
            revision++;
            var enabledState=new Dictionary<MeshCollider,bool>();
            foreach(var p in parts) if(p.Collider!=null) { if(p.Created)Object.Destroy(p.Collider);else enabledState[p.Collider]=p.Enabled; }
            parts.Clear();
            var filters=GetComponentsInChildren<MeshFilter>(true);
            for(int i=0;i<filters.Length;i++) {
                // Skips the children this component generated itself.
                var filter=filters[i]; if(filter.sharedMesh==null||filter.gameObject.name.StartsWith("KH_Collision")) continue;
                var renderer=filter.GetComponent<MeshRenderer>();
                var verge=renderer==null?null:renderer.sharedMaterials.FirstOrDefault(m=>m!=null&&m.name.StartsWith("Verge",StringComparison.Ordinal));
                var collider=filter.GetComponent<MeshCollider>();
                var pavement=renderer==null?null:renderer.sharedMaterials.FirstOrDefault(m=>m!=null&&m.name.StartsWith("Asphalt",StringComparison.Ordinal));
                bool surfaced=pavement!=null||verge!=null;
                bool deckSurface=filter.name.StartsWith("Deck")||filter.name.StartsWith("RampDeck");
                // A piece is kept if it has a collider or a verge material, and it is pavement,
                // verge, or a mesh named as a deck or ramp deck.
                if(collider==null&&verge==null) continue;
                if(!surfaced&&!deckSurface) continue;
                // The collider's mesh is preferred to the rendered mesh.
                var source=collider!=null?collider.sharedMesh:filter.sharedMesh; if(source==null) continue;
                var points=source.vertices.Select(v=>ToRoot(filter.transform,v)).ToArray();
                bool enabled=collider!=null&&(enabledState.TryGetValue(collider,out var wasEnabled)?wasEnabled:collider.enabled);
                parts.Add(new Part{Collider=collider,Original=source,Enabled=enabled,Created=false,Points=points,Indices=source.triangles,Verge=verge,SurfaceMaterial=verge??pavement,Pavement=surfaced});
            }
        }
        /// <summary>
        /// Composes each ancestor's scale, rotation and translation up to, but not including, this
        /// root, so the points land in the root's local space. A mesh outside this hierarchy
        /// throws.
        /// </summary>
        Vector3 ToRoot(Transform child,Vector3 point) {
            while(child!=transform) { if(child==null) throw new InvalidOperationException("Road mesh is outside its owner."); point=child.localPosition+child.localRotation*Vector3.Scale(child.localScale,point); child=child.parent; }
            return point;
        }
        /// <summary>
        /// Kind 0 uses pavement without verge material; any other kind uses verge pieces.
        /// </summary>
        internal bool Section(Connector connector,float inset,out Vector3 left,out Vector3 right,int kind=0) { return CollisionSurface.Section(parts.Where(p => p.Pavement&&(kind==0?p.Verge==null:p.Verge!=null)).Select(p=>Tuple.Create(p.Points,p.Indices)),connector,inset,out left,out right,kind,kind==0); }
        bool Sample(Connector connector,double inset,out RoadSection section,int kind=0) => CollisionSurface.PreciseSection(parts.Where(p => p.Pavement&&(kind==0?p.Verge==null:p.Verge!=null)).Select(p=>Tuple.Create(p.Points,p.Indices)),connector,inset,out section,kind,kind==0);
        /// <summary>
        /// Example: another road connector 20 away gives a run of 8. A lone connector with Length 0
        /// gives 30 × 0.4 = 12. The result is clamped to between 0.05 and 12.
        /// </summary>
        internal static float SuggestedRun(RoadDefinition definition,Connector connector) {
            double nearest=definition.Length>0?definition.Length:30; foreach(var c in definition.Connectors) if(c!=connector&&RoadProfile(c.Profile)) nearest=Math.Min(nearest,((Vector3d)c.Position-connector.Position).magnitude);
            return (float)Math.Max(0.05,Math.Min(12,nearest*0.4));
        }
        /// <summary>
        /// Only the road with the ordinally smaller UUID builds the shared join, so each join is
        /// built once.
        /// </summary>
        internal static bool OwnsJoin(string a,string b) { return string.CompareOrdinal(a,b)<0; }
        Mesh MakeMesh(string name,CollisionSurface surface,bool normals=false) {
            // 32-bit indices are used above 65535 vertices. The mesh is tracked for destruction
            // with its generation.
            var mesh=new Mesh();mesh.name=name;mesh.indexFormat=surface.Vertices.Count>65535?IndexFormat.UInt32:IndexFormat.UInt16;meshes.Add(mesh);mesh.SetVertices(surface.Vertices);mesh.SetTriangles(surface.Triangles,0);if(normals)mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }
        static void Cook(MeshCollider collider,Mesh mesh){collider.convex=false;collider.cookingOptions=MeshColliderCookingOptions.CookForFasterSimulation|MeshColliderCookingOptions.WeldColocatedVertices|MeshColliderCookingOptions.EnableMeshCleaning|MeshColliderCookingOptions.UseFastMidphase;collider.sharedMesh=mesh;}
        /// <summary>
        /// Created inactive and tracked, so nothing is live until Rebuild commits and activates the
        /// whole generation together.
        /// </summary>
        GameObject Child(string name){var child=new GameObject(name);child.SetActive(false);child.layer=gameObject.layer;child.transform.SetParent(transform,false);generated.Add(child);return child;}
        /// <summary>
        /// Colliders are disabled first, because Object.Destroy only takes effect at the end of the
        /// frame.
        /// </summary>
        void ClearGenerated() { foreach(var g in generated) if(g!=null){foreach(var c in g.GetComponents<Collider>())c.enabled=false;Object.Destroy(g); } foreach(var m in meshes) if(m!=null)Object.Destroy(m); generated.Clear();meshes.Clear(); }
        /// <summary>
        /// Paired ends are cut back by their run along the connector direction, leaving room for
        /// the shared join. Verge triangles are only cut where both partners have verges.
        /// </summary>
        void Rebuild(End[] ends) {
            var surface=new CollisionSurface(Vector3d.zero);
            var clips=new List<Tuple<Vector3,Vector3,float,bool>>();
            foreach(var e in ends.Where(e=>e.Mate!=null))clips.Add(Tuple.Create(e.Connector.Position,e.Connector.Direction.normalized,e.Run,e.Verges&&e.Mate.Verges));
            foreach(var p in parts) { for(int i=0;i<p.Indices.Length;i+=3){var triangle=new List<Vector3>{p.Points[p.Indices[i]],p.Points[p.Indices[i+1]],p.Points[p.Indices[i+2]]};foreach(var clip in clips)if(p.Verge==null||clip.Item4)triangle=CollisionSurface.Clip(triangle,clip.Item1,clip.Item2,clip.Item3);surface.Polygon(triangle); } }
            foreach(var e in ends) {
                if(e.Mate==null&&!e.Crowded&&!definition.Elevated)AddGroundRamp(surface,e);
            }
            if(surface.Triangles.Count==0) throw new InvalidOperationException("No drivable collision surface for "+definition.Id);
            // These counts mark where the previous generation ends; new objects are appended after
            // it.
            int committedGenerated=generated.Count,committedMeshes=meshes.Count;
            try {
                var target=Child("KH_Collision_DrivingSurface");
                var collider=target.AddComponent<MeshCollider>();
                Cook(collider,MakeMesh("KH collision: "+definition.Id,surface));
                // The type is looked up by name and GetType throws if it is missing. Its
                // staticInstance field is set to this road's instance.
                var marker=target.AddComponent(typeof(StaticInstance).Assembly.GetType("KerbalKonstructs.Core.KKMouseUtility",true));
                marker.GetType().GetField("staticInstance",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).SetValue(marker,instance);
                foreach(var e in ends)if(e.Mate!=null&&OwnsJoin(instance.UUID,e.Mate.Owner.instance.UUID))AddSharedJoin(e,e.Mate);
                AddSkirts();
                // The new surfaces are complete; drop the previous generation.
                for (int i=0;i<committedGenerated;i++) if(generated[i]!=null){generated[i].SetActive(false);Object.Destroy(generated[i]);}
                for (int i=0;i<committedMeshes;i++) if(meshes[i]!=null)Object.Destroy(meshes[i]);
                generated.RemoveRange(0,committedGenerated);meshes.RemoveRange(0,committedMeshes);
                // Native colliders are disabled only after the replacement surfaces exist.
                foreach(var p in parts)if(p.Collider!=null)p.Collider.enabled=false;
                foreach(var g in generated)g.SetActive(true);
            } catch {
                // Only the objects from this attempt are removed. The previous generation and
                // native colliders stay as they were, and the exception goes on to Refresh.
                for(int i=committedGenerated;i<generated.Count;i++) if(generated[i]!=null)Object.Destroy(generated[i]);
                for(int i=committedMeshes;i<meshes.Count;i++) if(meshes[i]!=null)Object.Destroy(meshes[i]);
                if(generated.Count>=committedGenerated)generated.RemoveRange(committedGenerated,generated.Count-committedGenerated);
                if(meshes.Count>=committedMeshes)meshes.RemoveRange(committedMeshes,meshes.Count-committedMeshes);
                throw;
            }
        }
        /// <summary>
        /// The join is built in this road's local frame around a's connector. Centre and verge
        /// strips are joined, and the mate's side is negated because the mate faces the opposite
        /// way.
        /// </summary>
        void AddSharedJoin(End a,End b) {
            // Evaluate both segments at the declared point on their shared
            // boundary so the join has no elevation step between them.
            var map=CollisionFrame.Between(b.Owner.transform,transform);
            var center=a.Connector.Position;
            var surface=new CollisionSurface(center);
            foreach(var inset in new[]{0,-1,1}){
                if(inset!=0&&(!a.Verges||!b.Verges))continue;
                RoadSection reference,convertedSection;
                // A failed verge strip is skipped, but a failed centre strip aborts the rebuild.
                if(!Sample(a.Connector,a.Run,out reference,inset)||!b.Owner.Sample(b.Connector,b.Run,out convertedSection,-inset)) {if(inset!=0)continue;throw new InvalidOperationException("Cannot sample a road-end collision section.");}
                // This end stays in its own frame; the mate's section is
                // converted into this frame and reversed to face it.
                var toA=new CollisionFrame.Mapping{X=Vector3d.right,Y=Vector3d.up,Z=Vector3d.forward};
                surface.SmoothJoin(reference.Mapped(toA,false),convertedSection.Mapped(map,true));
            }
            // Throwing here reaches Rebuild's handler, which keeps the previous generation.
            if(!surface.FacesUp((Vector3d)a.Connector.Up))
                throw new InvalidOperationException("Road join would create a folded or invalid driving surface; previous collision retained.");
            var g=Child("KH_Collision_ContinuousJoin");g.transform.localPosition=center;
            Cook(g.AddComponent<MeshCollider>(),MakeMesh("KH continuous road join",surface));
            var marker=g.AddComponent<RoadJoinSelection>();
            // Example: a direction (0,0,1) and a mapped mate direction (0,0,-1) give (0,0,2),
            // normalized to (0,0,1). Split is the midpoint of both connector points, relative to
            // the centre.
            marker.A=instance;marker.B=b.Owner.instance;marker.Split=(Vector3)(((Vector3d)a.Connector.Position+map.Point((Vector3d)b.Connector.Position))*0.5-center);marker.Direction=(Vector3)(((Vector3d)a.Connector.Direction-map.Vector((Vector3d)b.Connector.Direction)).normalized);
        }
        /// <summary>
        /// Centre and both verge strips; each strip returns silently when it cannot find a section
        /// or ground.
        /// </summary>
        void AddGroundRamp(CollisionSurface surface,End end){AddGroundStrip(surface,end,0);AddGroundStrip(surface,end,-1);AddGroundStrip(surface,end,1);}
        /// <summary>
        /// Takes the section at the connector, moves each edge 3 along the end's forward direction,
        /// and finds the ground below each side. It accepts small rises only, measures the ground
        /// slope over ±0.1 around the midpoint, and passes all of this to Transition.
        /// </summary>
        void AddGroundStrip(CollisionSurface surface,End end,int kind){
            var body=instance.CelestialBody;
            if(body==null||body.pqsController==null)return;
            Vector3 leftEdge,rightEdge;if(!Section(end.Connector,0,out leftEdge,out rightEdge,kind))return;
            var leftOut=transform.TransformPoint(leftEdge)+end.Forward*3;var rightOut=transform.TransformPoint(rightEdge)+end.Forward*3;
            Vector3 leftGround,rightGround;if(!Ground(leftOut,out leftGround)||!Ground(rightOut,out rightGround))return;
            var leftRise=Vector3.Dot(leftOut-leftGround,end.Up);var rightRise=Vector3.Dot(rightOut-rightGround,end.Up);
            // Do not replace uncertain terrain support with clipped geometry.
            if(!GroundRampAllowed(leftRise,rightRise))return;
            var middle=(leftGround+rightGround)*0.5f;Vector3 ahead,behind;
            if(!Ground(middle+end.Forward*0.1f,out ahead)||!Ground(middle-end.Forward*0.1f,out behind))return;
            var tangent=transform.InverseTransformDirection((ahead-behind).normalized);
            surface.Transition((Vector3d)leftEdge,(Vector3d)rightEdge,(Vector3d)transform.InverseTransformPoint(leftGround),(Vector3d)transform.InverseTransformPoint(rightGround),(Vector3d)end.Connector.Direction.normalized,(Vector3d)tangent,24,1);
            // The ray starts 0.5 above the point and is 2 long, so ground from 0.5 above to 1.5
            // below can be found. Only terrain and embankment colliders count.
            bool Ground(Vector3 world,out Vector3 point) {
                point=Vector3.zero;float best=2f;
                // Terrain and embankments can overlap. Use the closest terrain
                // or embankment hit rather than the first one reported.
                var ray=new Ray(world+end.Up*0.5f,-end.Up);
                bool found=false;
                foreach(var h in Physics.RaycastAll(ray,2f,-1,QueryTriggerInteraction.Ignore)) {
                    if(h.distance>=best||h.collider==null)continue;
                    if(h.collider.GetComponentInParent<PQ>()==null&&h.collider.GetComponent<EmbankmentMesh>()==null)continue;
                    best=h.distance;point=h.point;found=true;
                }
                return found;
            }
        }
        /// <summary>
        /// The rise is the height of the offset edge above the ground along Up. Example: 0.05 and
        /// 0.08 pass, while -0.02, 0.2 or NaN reject the ramp.
        /// </summary>
        internal static bool GroundRampAllowed(double a,double b)=>a>=-0.01&&b>=-0.01&&a<=0.1&&b<=0.1&&!double.IsNaN(a)&&!double.IsNaN(b);
        /// <summary>
        /// Skirts are rendered only and get no collider. UVs are planar, using x+z and y at a scale
        /// of 0.1.
        /// </summary>
        void AddSkirts() {
            // Every pavement or verge part with a surface material gets a
            // rendered edge skirt in that material.
            foreach(var p in parts.Where(p=>p.Pavement&&p.SurfaceMaterial!=null)) {
                var skirt=CollisionSurface.EdgeSkirt(p.Points,p.Indices);
                if(skirt.Triangles.Count==0) continue;
                var host=Child("KH_Collision_EdgeSkirt");
                var mesh=MakeMesh(p.Verge==null?"KH asphalt edge extrusion":"KH verge skirt",skirt,true);
                mesh.uv=skirt.Vertices.Select(v=>new Vector2((v.x+v.z)*0.1f,v.y*0.1f)).ToArray();
                host.AddComponent<MeshFilter>().sharedMesh=mesh;host.AddComponent<MeshRenderer>().sharedMaterial=p.SurfaceMaterial;
            }
        }
        /// <summary>
        /// Restores the native colliders' recorded enabled states and requests a refresh, so former
        /// partners rebuild with their ends open.
        /// </summary>
        public void OnDestroy() {
            if(released)return;released=true;
            RoadCollision owner;if(instance!=null&&owners.TryGetValue(instance.UUID,out owner)&&owner==this)owners.Remove(instance.UUID);
            ClearGenerated();
            foreach(var p in parts)if(p.Collider!=null){p.Collider.enabled=p.Enabled; if(p.Created)Object.Destroy(p.Collider);}
            RequestRefresh();
        }
        sealed class Part {
            internal MeshCollider Collider;
            internal Mesh Original;
            internal bool Enabled,Created;
            internal Vector3[] Points;
            internal int[] Indices;
            internal Material Verge;
            internal Material SurfaceMaterial;
            internal bool Pavement;
        }
        sealed class End {
            internal RoadCollision Owner;
            internal Connector Connector;
            internal Vector3 Point,Forward,Up;
            internal End Mate;
            internal bool Crowded;
            /// <summary>
            /// Distance from the connector used both for cutting back the road and for sampling
            /// sections.
            /// </summary>
            internal float Run;
            internal bool Verges;
            internal float Width { get { return (float)Connector.HalfWidth+(Owner.definition.Shape=="Bridge"?0:2);}}
        }
    }
}

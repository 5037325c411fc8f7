/*
 * Wraps Kerbal Konstructs static-instance internals through reflection handles that are resolved
 * once, when the class is first used. It places a road on Kerbin in a fresh save-local group,
 * swaps a road's model or variant with rollback, moves roads between groups, re-anchors a drifted
 * group, and captures placements for saving. Placement and variant swaps check that the model
 * prefab was imported before they touch any instance. After a failure, they undo what they
 * created. Only groups named "KH" plus a 32-digit GUID and left with no children are ever deleted.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KerbalKonstructs;
using KerbalKonstructs.Core;

namespace KerbinHighways
{
    static class KKAdapter
    {
        /// <summary>
        /// Public and non-public instance members are both included so that KK's internal lifecycle
        /// methods and fields can be reached.
        /// </summary>
        internal const BindingFlags Flags = BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// Each handle is null when KK lacks that member, so SetVariant and Place test several of
        /// them up front and throw NotSupportedException rather than failing partway through a
        /// change.
        /// </summary>
        static readonly MethodInfo Despawn = typeof(StaticInstance).GetMethod("Despawn", Flags);
        static readonly MethodInfo TrySpawn = typeof(StaticInstance).GetMethod("TrySpawn", Flags);
        static readonly ConstructorInfo Create = typeof(StaticInstance).GetConstructor(Flags, null, Type.EmptyTypes, null);
        static readonly MethodInfo Orientate = typeof(StaticInstance).GetMethod("Orientate", Flags);
        static readonly MethodInfo Activate = typeof(StaticInstance).GetMethod("Activate", Flags);
        static readonly MethodInfo Deactivate = typeof(StaticInstance).GetMethod("Deactivate", Flags);
        static readonly MethodInfo DestroyInstance = typeof(StaticInstance).GetMethod("Destroy", Flags);
        static readonly FieldInfo ModelField = typeof(StaticInstance).GetField("model", Flags);
        /// <summary>
        /// The enum type is taken from the heighReference property, and its "Terrain" member is
        /// parsed to an int, so the enum type itself is never named in this code.
        /// </summary>
        static readonly int TerrainReference = Convert.ToInt32(Enum.Parse(typeof(StaticInstance).GetProperty("heighReference", Flags).PropertyType, "Terrain"));
        /// <summary>
        /// StaticDatabase is internal to KK; it supplies ChangeGroup, HasGroupCenter and the
        /// allStaticInstances list used below.
        /// </summary>
        static readonly Type Database = typeof(API).Assembly.GetType("KerbalKonstructs.Core.StaticDatabase");
        static readonly MethodInfo SpawnGroup = typeof(GroupCenter).GetMethod("Spawn", Flags);
        static readonly MethodInfo ChangeGroup = Database.GetMethod("ChangeGroup", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly MethodInfo WriteInstance = typeof(API).Assembly.GetType("KerbalKonstructs.Core.ConfigParser").GetMethod("WriteInstanceConfig", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly MethodInfo WriteGroup = typeof(GroupCenter).GetMethod("WriteConfig", Flags);

        /// <summary>
        /// The null-conditional calls make this return null when the StaticDatabase type or
        /// GetModelByName is not found, and callers treat null as an unavailable model.
        /// </summary>
        internal static object GetModel(string name) { var db = typeof(API).Assembly.GetType("KerbalKonstructs.Core.StaticDatabase"); var method = db?.GetMethod("GetModelByName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); return method?.Invoke(null, new object[] { name }); }
        /// <summary>
        /// A field is tried before a property of the same name, both public and non-public; a null
        /// object or an unknown name yields null.
        /// </summary>
        internal static object Member(object o, string name) { if (o == null) return null; var t = o.GetType(); var f = t.GetField(name, Flags); if (f != null) return f.GetValue(o); var p = t.GetProperty(name, Flags); return p?.GetValue(o, null); }
        internal static string ModelName(StaticInstance instance) => Member(Member(instance, "model"), "name") as string;
        /// <summary>
        /// Builds "path/mesh", and a variant's newMeshName overrides the base mesh. For example,
        /// path "A/B", mesh "road" and variant mesh "road_v" give "A/B/road_v". The variant is only
        /// checked when the model reports hasVariants and has a variants dictionary; otherwise it
        /// is ignored.
        /// </summary>
        internal static string PrefabUrl(object model, string variant)
        {
            if (model == null) throw new InvalidOperationException("The requested KK model is unavailable.");
            string mesh = Member(model, "mesh") as string;
            object hasVariants = Member(model, "hasVariants");
            if (hasVariants is bool && (bool)hasVariants && Member(model, "variants") is System.Collections.IDictionary variants)
            {
                if (string.IsNullOrEmpty(variant) || !variants.Contains(variant)) throw new InvalidOperationException("KK model " + Member(model, "name") + " has no variant named " + variant + ".");
                var data = variants[variant];
                string variantMesh = Member(data, "newMeshName") as string;
                if (!string.IsNullOrEmpty(variantMesh)) mesh = variantMesh;
            }
            if (string.IsNullOrEmpty(mesh)) throw new InvalidOperationException("The requested KK variant has no mesh.");
            return Member(model, "path") + "/" + mesh;
        }
        /// <summary>
        /// Confirms that the game database holds an imported prefab at that URL, so a missing model
        /// throws before any instance is changed.
        /// </summary>
        static void RequirePrefab(object model, string variant) { string url = PrefabUrl(model, variant); if (GameDatabase.Instance.GetModelPrefab(url) == null) throw new InvalidOperationException("KSP could not import " + url + ". Check KSP.log for model import errors."); }
        /// <summary>
        /// Swaps the model and variant while keeping the instance's active and spawned state and
        /// its scale. If the swap throws, the original model and variant are applied the same way
        /// and the first exception is rethrown. If that restoration also throws, both exceptions
        /// are wrapped in an AggregateException.
        /// </summary>
        internal static void SetVariant(StaticInstance instance, RoadDefinition def)
        {
            // Preserve and restore physical state around the model swap.
            if (Despawn == null || TrySpawn == null || Activate == null || Deactivate == null) throw new NotSupportedException("This KK version does not expose the expected variant lifecycle.");
            var modelField = typeof(StaticInstance).GetField("model", Flags);
            object originalModel = modelField.GetValue(instance);
            string originalVariant = instance.VariantName;
            object targetModel = originalModel;
            // A new model is only looked up when the name differs, so a variant-only change reuses
            // the current model object.
            if (ModelName(instance) != def.Model)
            {
                targetModel = GetModel(def.Model);
                if (targetModel == null) throw new InvalidOperationException("KK model is unavailable: " + def.Model);
            }
            // Runs before any state change, so a missing import leaves the road untouched.
            RequirePrefab(targetModel, def.Variant);
            // These values are captured once, so both the attempt and the rollback restore the
            // same pre-swap state; a spawned instance uses origScale instead of its live transform
            // scale.
            bool wasActive = (bool)Member(instance, "isActive");
            bool wasSpawned = (bool)Member(instance, "isSpawned");
            var baseScale = wasSpawned ? (Vector3)Member(instance, "origScale") : instance.gameObject.transform.localScale;
            try { Apply(targetModel, def.Variant); }
            catch (Exception first)
            {
                try { Apply(originalModel, originalVariant); }
                catch (Exception recovery) { throw new AggregateException("Variant change failed, and KK could not restore the previous road.", first, recovery); }
                throw;
            }

            // The order is deactivate, despawn, swap, restore scale, then Activate if it was
            // active, or else TrySpawn if it was only spawned. An instance that was neither stays
            // despawned, and Update runs last in every case.
            void Apply(object model, string variant)
            {
                if ((bool)Member(instance, "isActive")) Deactivate.Invoke(instance, null);
                if ((bool)Member(instance, "isSpawned")) Despawn.Invoke(instance, null);
                modelField.SetValue(instance, model);
                instance.VariantName = variant;
                instance.gameObject.transform.localScale = baseScale;
                if (wasActive) Activate.Invoke(instance, null);
                else if (wasSpawned) TrySpawn.Invoke(instance, null);
                instance.Update();
            }
        }
        /// <summary>
        /// Requires Kerbin among the loaded bodies and a loadable model with an imported prefab. It
        /// creates and configures the instance, spawns its own group, orients the instance,
        /// verifies KK's registration and activates it. Any exception destroys the instance,
        /// removes the empty groups it made and rethrows.
        /// </summary>
        internal static StaticInstance Place(RoadDefinition def, double lat, double lon, float offset, float heading)
        {
            if (Create == null || Orientate == null || Activate == null || DestroyInstance == null || ModelField == null) throw new NotSupportedException("This KK version lacks the expected placement lifecycle.");
            var body = FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == "Kerbin"); if (body == null) throw new InvalidOperationException("Kerbin is unavailable. Place roads in a flight on Kerbin.");
            var model = GetModel(def.Model); if (model == null) throw new InvalidOperationException("KK could not load " + def.Model + ". Check KSP.log for model import errors."); RequirePrefab(model, def.Variant);
            var instance = (StaticInstance)Create.Invoke(null); GroupCenter newGroup = null;
            try
            {
                // The radial is the unit surface vector scaled to the PQS radius, so the instance
                // starts on the sea-level sphere at that latitude and longitude.
                ConfigurePlacement(instance, def, body, (Vector3)(body.GetRelSurfaceNVector(lat, lon).normalized * (float)body.pqsController.radius), lat, lon, offset, heading, model);
                // Resting the group on sea level keeps neighbouring road segments at one elevation.
                double seaLevel = body.pqsController.GetSurfaceHeight(instance.RadialPosition.normalized) - body.pqsController.radius;
                // seaLevel is the terrain height above the PQS radius at the spot. For example, a
                // surface height of radius + 70 gives 70, which becomes the group's RadiusOffset
                // from sea level under the instance's fresh KH name.
                newGroup = FixedGroupDefinition(instance, seaLevel, instance.Group);
                SpawnGroup.Invoke(newGroup, null);
                Orientate.Invoke(instance, null);
                var attachedGroup = Member(instance, "groupCenter") as GroupCenter;
                // The instance must end up attached to a group with its own group name that is
                // saved with the game, and KK's UUID lookup must return this same object;
                // otherwise the catch below unwinds everything.
                if (attachedGroup == null || attachedGroup.Group != instance.Group || !attachedGroup.isInSavegame || KerbalKonstructs.API.getStaticInstanceByUUID(instance.UUID) != instance) throw new InvalidOperationException("KK did not register the requested save-local road group.");
                Activate.Invoke(instance, null); instance.Update();
                RoadVisibility.Request();
                return instance;
            }
            catch
            {
                // A failed first placement cannot enter the save, and a pre-existing group is never removed.
                var spawnedGroup = Member(instance, "groupCenter") as GroupCenter;
                DestroyInstance.Invoke(instance, null);
                // RemoveEmptyGroup only deletes KH-named, save-local groups with no children, so
                // the group the instance was attached to goes only if this placement emptied it.
                RemoveEmptyGroup(spawnedGroup);
                if (newGroup != spawnedGroup) RemoveEmptyGroup(newGroup);
                throw;
            }
        }
        /// <summary>
        /// Every call assigns a new KH group name. VisibilityRange is at least 25000, or Length +
        /// 5000 for longer roads; for example, Length 30000 gives 35000.
        /// </summary>
        internal static void ConfigurePlacement(StaticInstance instance, RoadDefinition def, CelestialBody body, Vector3 radial, double lat, double lon, float offset, float heading, object model)
        {
            instance.isInSavegame = true; instance.Group = "KH" + Guid.NewGuid().ToString("N"); instance.CelestialBody = body; instance.RadialPosition = radial; instance.RefLatitude = lat; instance.RefLongitude = lon; instance.RadiusOffset = offset; instance.RotationAngle = heading; instance.Orientation = Vector3.up; instance.IsRelativeToTerrain = TerrainReference; instance.VariantName = def.Variant; instance.configPath = null; instance.configUrl = null; instance.VisibilityRange = (float)Math.Max(25000, def.Length + 5000); ModelField.SetValue(instance, model);
        }
        /// <summary>
        /// 34 characters are "KH" plus the 32 hex digits of a GUID in "N" format, parsed exactly. A
        /// hyphenated GUID after "KH" is 38 characters long and is rejected.
        /// </summary>
        internal static bool IsOwnedGroup(string name) => name != null && name.Length == 34 && name.StartsWith("KH", StringComparison.Ordinal) && Guid.TryParseExact(name.Substring(2), "N", out _);
        /// <summary>
        /// Only builds the group object; callers must invoke SpawnGroup before any instance can
        /// join it.
        /// </summary>
        internal static GroupCenter FixedGroupDefinition(StaticInstance instance, double altitude, string name) => new GroupCenter { Group = name, CelestialBody = instance.CelestialBody, RadialPosition = instance.RadialPosition, isInSavegame = true, SeaLevelAsReference = true, RadiusOffset = (float)altitude };
        /// <summary>
        /// KK writes the group record first, and then RadialPosition is overwritten with the
        /// Numbers.S text of the vector.
        /// </summary>
        internal static ConfigNode CaptureGroup(GroupCenter center) { var n = new ConfigNode("GROUP"); WriteGroup.Invoke(center, new object[] { n }); n.SetValue("RadialPosition", Numbers.S(center.RadialPosition), true); return n; }
        /// <summary>
        /// KK's existence check keys groups as body name, underscore, group name; a missing group
        /// returns null without calling GetGroupCenter.
        /// </summary>
        internal static GroupCenter FindGroup(string name) { return (bool)Database.GetMethod("HasGroupCenter", BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).Invoke(null, new object[] { "Kerbin_" + name }) ? KerbalKonstructs.API.GetGroupCenter(name, "Kerbin") : null; }
        internal static void MoveToGroup(StaticInstance instance, GroupCenter center) => ChangeGroup.Invoke(null, new object[] { instance, center });
        /// <summary>
        /// Null-safe. It deletes only a live, save-local, KH-named group that has no child
        /// instances.
        /// </summary>
        internal static void RemoveEmptyGroup(GroupCenter center) { if (center != null && center.gameObject != null && center.isInSavegame && IsOwnedGroup(center.Group) && center.childInstances.Count == 0) center.DeleteGroupCenter(); }
        /// <summary>
        /// Returns early when the instance is already the only child of a save-local,
        /// sea-level-referenced KH group. Otherwise it spawns a new group at the instance's current
        /// altitude minus 1, moves the instance into it and removes the old group if it is now
        /// empty and owned. For example, a distance of radius + 80.5 from the body centre gives an
        /// altitude of 79.5.
        /// </summary>
        internal static void EnsureSaveLocalGroup(StaticInstance instance)
        {
            instance.isInSavegame = true;
            var current = Member(instance, "groupCenter") as GroupCenter;
            if (current != null && current.isInSavegame && current.SeaLevelAsReference && IsOwnedGroup(current.Group) && current.childInstances.Count == 1 && current.childInstances[0] == instance) return;
            Vector3 local = instance.CelestialBody.transform.InverseTransformPoint(instance.gameObject.transform.position);
            double altitude = ((Vector3d)local).magnitude - instance.CelestialBody.Radius - 1;
            var replacement = FixedGroupDefinition(instance, altitude, "KH" + Guid.NewGuid().ToString("N"));
            SpawnGroup.Invoke(replacement, null);
            ChangeGroup.Invoke(null, new object[] { instance, replacement });
            RemoveEmptyGroup(current);
        }
        // An anchored root is the private road group's visibility contract. It must never move a
        // merely labelled or unrelated local group.
        internal static bool ReanchorPrivateGroup(StaticInstance instance, GroupCenter center)
        {
            // Returns false unless RoadVisibility.Owns accepts the pair, the group measures from
            // sea level and both game objects exist.
            if (!RoadVisibility.Owns(instance, center) || !center.SeaLevelAsReference || instance.gameObject == null || center.gameObject == null) return false;
            var road = instance.gameObject.transform; var anchor = center.gameObject.transform;
            // The test is made on the squared distance between the road and its group anchor, so
            // no square root is taken.
            if (!VisibilityRecovery.AnchorNeedsMove(((Vector3d)(road.position - anchor.position)).sqrMagnitude)) return false;
            var city = Member(center, "pqsCity") as PQSCity; if (city == null || instance.CelestialBody?.pqsController == null) return false;
            var position = road.position; var rotation = road.rotation; var body = instance.CelestialBody;
            var local = (Vector3d)body.transform.InverseTransformPoint(position);
            // Positions within 1 m of the body centre, and NaN or infinite positions, are rejected
            // before they can become an anchor.
            if (local.sqrMagnitude < 1 || double.IsNaN(local.sqrMagnitude) || double.IsInfinity(local.sqrMagnitude)) return false;
            // Update both the serialized group anchor and the live city cache, then let PQSCity
            // reorient while the road itself keeps its world position.
            center.RadialPosition = (Vector3)VisibilityRecovery.AnchorRadial(local, body.pqsController.radius); center.RadiusOffset = (float)VisibilityRecovery.AnchorAltitude(local, body.pqsController.radius);
            // Latitude and longitude are taken from the road's world position, so they agree with
            // the new radial.
            center.RefLatitude = body.GetLatitude(position); center.RefLongitude = body.GetLongitude(position);
            // The city is told to reposition onto the sphere at the new radial and offset, with
            // all surface-snapping flags cleared.
            city.repositionRadial = center.RadialPosition; city.repositionRadiusOffset = center.RadiusOffset; city.repositionToSphere = true; city.repositionToSphereSurface = false; city.repositionToSphereSurfaceAddHeight = false;
            // The finally block puts the road back at its saved world position and rotation even
            // if Orientate throws.
            try { city.Orientate(true); } finally { road.SetPositionAndRotation(position, rotation); }
            // Local position and angles are re-read after the parent moved, so the values KK saves
            // reproduce the same world placement.
            instance.RelativePosition = road.localPosition; instance.Orientation = road.localEulerAngles;
            // Every RoadModule under the road is notified, including inactive ones, because true
            // is passed.
            foreach (var module in instance.gameObject.GetComponentsInChildren<RoadModule>(true)) module.AnchorChanged();
            return true;
        }
        /// <summary>
        /// A definition is required. Non-rail roads are always managed; a rail road counts only in
        /// a KH group or when registered in the save. For example, a rail in an unrelated group
        /// that is not registered returns false.
        /// </summary>
        internal static bool IsManagedDefinition(RoadDefinition definition, string group, bool registered) => definition != null && ((!definition.IsRail || IsOwnedGroup(group)) || registered);
        internal static StaticInstance[] ManagedInstances()
        {
            var all = (StaticInstance[])Database.GetField("allStaticInstances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            // Only instances saved with the game are considered; "registered" also needs a current
            // HighwaysSave with the UUID in Roads.
            return all.Where(instance => instance.isInSavegame && IsManagedDefinition(Catalogue.Find(instance), instance.Group, HighwaysSave.Current != null && HighwaysSave.Current.Roads.ContainsKey(instance.UUID))).ToArray();
        }
        internal static StaticInstance[] ServiceInstances()
        {
            // Collects model names whose ServiceAction is fuel, charge or weigh, then keeps only
            // live instances that are active in the hierarchy; a null static list yields an empty
            // array.
            var models = new System.Collections.Generic.HashSet<string>(Catalogue.All.Where(d => d.ServiceAction == "fuel" || d.ServiceAction == "charge" || d.ServiceAction == "weigh").Select(d => d.Model));
            var all = (StaticInstance[])Database.GetField("allStaticInstances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            return (all ?? new StaticInstance[0]).Where(instance => instance != null && instance.gameObject != null && instance.gameObject.activeInHierarchy && models.Contains(ModelName(instance))).ToArray();
        }
        /// <summary>
        /// A missing variant is filled from the definition first so the saved record names it. The
        /// instance record starts with ModelName, and KK writes the rest; a road without a group
        /// throws.
        /// </summary>
        internal static PlacementSnapshot CapturePlacement(StaticInstance instance)
        {
            var def = Catalogue.Find(instance); if (def != null && string.IsNullOrEmpty(instance.VariantName)) instance.VariantName = def.Variant;
            var center = Member(instance, "groupCenter") as GroupCenter; if (center == null) throw new InvalidOperationException("Road group is not available for saving.");
            var group = CaptureGroup(center); var record = new ConfigNode("INSTANCE"); record.AddValue("ModelName", ModelName(instance)); WriteInstance.Invoke(null, new object[] { instance, record });
            var snapshot = new PlacementSnapshot { Group = group, Instance = record }; snapshot.NormalizeZeroPosition(); return snapshot;
        }
        /// <summary>
        /// Normally returns the plain parent. When that parent is a root object carrying the named
        /// anchor component with a non-null owner, the owner's transform is returned instead, so
        /// hierarchy walks continue through the anchor.
        /// </summary>
        internal static UnityEngine.Transform SurfaceParent(UnityEngine.Transform child)
        {
            var parent = child.parent;
            if (parent == null || parent.parent != null) return parent;
            var anchor = parent.GetComponent("KSP.Retooled.Fixes.Pqs.SurfaceObjectAnchor"); if (anchor == null) return parent;
            var field = anchor.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.GetValue(anchor) is UnityEngine.Component owner && owner != null) return owner.transform;
            return parent;
        }
        /// <summary>
        /// Walks upward through SurfaceParent; the child itself counts as inside when it equals the
        /// ancestor.
        /// </summary>
        internal static bool IsInSurfaceHierarchy(UnityEngine.Transform child, UnityEngine.Transform ancestor)
        {
            while (child != null) { if (child == ancestor) return true; child = SurfaceParent(child); }
            return false;
        }
    }
}

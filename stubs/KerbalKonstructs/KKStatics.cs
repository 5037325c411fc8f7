// Stand-in for Kerbal Konstructs: static models, instances, groups, their database and config records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KerbalKonstructs.Core
{
    public enum HeightReference { Sphere, Terrain }

    public class ModelVariant { public string newMeshName; public List<string> transforms2Deactivate = new List<string>(); }

    // One STATIC config: prefab url is path + "/" + mesh (or the variant's newMeshName).
    public class StaticModel
    {
        public string name, mesh, path;
        public Dictionary<string, ModelVariant> variants = new Dictionary<string, ModelVariant>();
        public bool hasVariants => variants.Count > 0;
        public List<ConfigNode> modules = new List<ConfigNode>();
    }

    public class StaticModule : MonoBehaviour
    {
        public StaticInstance staticInstance;
        public virtual void StaticObjectUpdate() { }
    }

    public class StaticInstance
    {
        public string UUID = Guid.NewGuid().ToString(), Group, VariantName, configPath;
        public UrlDir.UrlConfig configUrl;
        public CelestialBody CelestialBody;
        public Vector3 RadialPosition, RelativePosition, Orientation;
        public double RefLatitude, RefLongitude;
        public float RadiusOffset, RotationAngle, VisibilityRange = 25000, ModelScale = 1;
        public int IsRelativeToTerrain;
        public bool isInSavegame;
        public GameObject gameObject;
        internal StaticModel model;
        internal GroupCenter groupCenter;
        internal GameObject _mesh;
        internal bool isActive, isSpawned;
        internal Vector3 origScale = Vector3.one;
        internal HeightReference heighReference { get => (HeightReference)IsRelativeToTerrain; set => IsRelativeToTerrain = (int)value; }

        internal StaticInstance() { }

        // Joins the group named Group (made on the spot if missing) and places the object: from
        // RelativePosition/Orientation, or, when RelativePosition is zero, from RadialPosition (or the
        // reference lat/lon) at RadiusOffset above sea level or terrain, turned by RotationAngle from north.
        internal void Orientate()
        {
            if (groupCenter == null || groupCenter.Group != Group)
            {
                var group = StaticDatabase.GetGroupCenter(CelestialBody.bodyName + "_" + Group);
                if (group == null) { group = new GroupCenter { Group = Group, CelestialBody = CelestialBody, RadialPosition = RadialPosition, RefLatitude = RefLatitude, RefLongitude = RefLongitude, isInSavegame = isInSavegame }; group.Spawn(); }
                StaticDatabase.ChangeGroup(this, group);
            }
            StaticDatabase.Add(this);
            if (gameObject == null) { gameObject = new GameObject(model?.name ?? "KKStatic"); gameObject.SetActive(isActive); }
            var t = gameObject.transform;
            t.SetParent(groupCenter.gameObject.transform, false);
            if (RelativePosition != Vector3.zero) { t.localPosition = RelativePosition; t.localEulerAngles = Orientation; return; }
            var body = CelestialBody;
            Vector3d dir = ((Vector3d)RadialPosition).normalized;
            if (dir.sqrMagnitude < .5) dir = body.GetRelSurfaceNVector(RefLatitude, RefLongitude);
            double r = (heighReference == HeightReference.Terrain && body.pqsController != null ? body.pqsController.GetSurfaceHeight(dir) : body.Radius) + RadiusOffset;
            Vector3 up = body.transform.TransformDirection(dir), north = body.transform.TransformDirection(Vector3d.up - dir * dir.y);
            if (north.sqrMagnitude < 1e-8f) north = body.transform.TransformDirection(Vector3.forward);
            t.SetPositionAndRotation((Vector3d)body.transform.position + (Vector3d)body.transform.TransformDirection(dir) * r,
                Quaternion.AngleAxis(RotationAngle, up) * Quaternion.LookRotation(north, up));
            RelativePosition = t.localPosition; Orientation = t.localEulerAngles;
        }

        internal void TrySpawn()
        {
            if ((isSpawned && _mesh != null) || model == null) return;
            if (gameObject == null) Orientate();
            string mesh = model.mesh; ModelVariant variant = null;
            if (!string.IsNullOrEmpty(VariantName) && model.variants.TryGetValue(VariantName, out variant) && !string.IsNullOrEmpty(variant.newMeshName)) mesh = variant.newMeshName;
            var prefab = GameDatabase.Instance.GetModelPrefab(model.path + "/" + mesh);
            if (prefab == null) { Debug.LogError("[KK] No model prefab " + model.path + "/" + mesh + " for " + model.name); return; }
            _mesh = Object.Instantiate(prefab); _mesh.name = model.name;
            _mesh.transform.SetParent(gameObject.transform, false);
            _mesh.transform.localPosition = Vector3.zero; _mesh.transform.localRotation = Quaternion.identity; _mesh.transform.localScale = Vector3.one;
            if (variant != null) foreach (var tr in _mesh.GetComponentsInChildren<Transform>(true)) if (variant.transforms2Deactivate.Contains(tr.name)) tr.gameObject.SetActive(false);
            foreach (var node in model.modules)
            {
                string full = node.GetValue("namespace") + "." + node.GetValue("name");
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full, false)).FirstOrDefault(x => x != null);
                if (type == null) { Debug.LogWarning("[KK] Module type not found: " + full); continue; }
                var module = (StaticModule)_mesh.AddComponent(type); module.enabled = false; module.staticInstance = this;
            }
            _mesh.AddComponent<KKMouseUtility>().staticInstance = this;
            origScale = gameObject.transform.localScale; gameObject.transform.localScale = origScale * ModelScale;
            _mesh.SetActive(true);
            isSpawned = true;
        }

        internal void Despawn()
        {
            if (_mesh != null) { _mesh.SetActive(false); _mesh.transform.SetParent(null, true); Object.Destroy(_mesh); }
            if (isSpawned && gameObject != null) gameObject.transform.localScale = origScale;
            _mesh = null; isSpawned = false;
        }

        internal void Activate()
        {
            TrySpawn();
            if (gameObject == null) return;
            gameObject.SetActive(true);
            if (_mesh != null) foreach (var m in _mesh.GetComponentsInChildren<StaticModule>(true)) m.enabled = true;
            isActive = true;
            if (groupCenter != null) groupCenter.isActive = true;
            Broadcast();
        }

        internal void Deactivate()
        {
            if (_mesh != null) foreach (var m in _mesh.GetComponentsInChildren<StaticModule>(true)) m.enabled = false;
            if (gameObject != null) gameObject.SetActive(false);
            isActive = false;
            if (groupCenter != null && !groupCenter.childInstances.Any(c => c.isActive)) groupCenter.isActive = false;
        }

        internal void Destroy()
        {
            Deactivate(); Despawn();
            groupCenter?.childInstances.Remove(this); groupCenter = null;
            StaticDatabase.Remove(this);
            if (gameObject != null) Object.Destroy(gameObject);
            gameObject = null;
        }

        // Takes the object's current local pose as the stored one (an exactly zero local position
        // re-places it from RadialPosition as for a fresh static), refreshes the surface reference
        // and tells the modules.
        public void Update()
        {
            if (gameObject == null) return;
            var t = gameObject.transform;
            if (t.localPosition == Vector3.zero) { RelativePosition = Vector3.zero; Orientate(); }
            else { RelativePosition = t.localPosition; Orientation = t.localEulerAngles; }
            var body = CelestialBody;
            RadialPosition = (Vector3)(body.GetRelSurfacePosition(t.position).normalized * body.Radius);
            RefLatitude = body.GetLatitude(t.position, true); RefLongitude = body.GetLongitude(t.position, true);
            Broadcast();
        }

        void Broadcast() { if (_mesh != null) foreach (var m in _mesh.GetComponentsInChildren<StaticModule>(true)) m.StaticObjectUpdate(); }
    }

    // A surface anchor (a PQSCity under the body's PQS) that its statics are children of.
    public class GroupCenter
    {
        public string Group;
        public CelestialBody CelestialBody;
        public Vector3 RadialPosition;
        public double RefLatitude, RefLongitude;
        public float RadiusOffset, ModelScale = 1;
        public bool SeaLevelAsReference, isInSavegame, isActive;
        public List<StaticInstance> childInstances = new List<StaticInstance>();
        public GameObject gameObject;
        internal PQSCity pqsCity;
        internal string Key => CelestialBody.bodyName + "_" + Group;

        internal void Spawn()
        {
            if (gameObject != null) return;
            var body = CelestialBody;
            if (RadialPosition == Vector3.zero) RadialPosition = (Vector3)(body.GetRelSurfaceNVector(RefLatitude, RefLongitude) * body.Radius);
            else if (RefLatitude == 0 && RefLongitude == 0) { var w = (Vector3d)body.transform.position + (Vector3d)RadialPosition; RefLatitude = body.GetLatitude(w, true); RefLongitude = body.GetLongitude(w, true); }
            gameObject = new GameObject(Group);
            gameObject.transform.SetParent(body.pqsController != null ? body.pqsController.transform : body.transform, false);
            pqsCity = gameObject.AddComponent<PQSCity>();
            pqsCity.sphere = body.pqsController; pqsCity.modEnabled = false;
            pqsCity.repositionRadial = RadialPosition; pqsCity.repositionRadiusOffset = RadiusOffset;
            pqsCity.repositionToSphere = SeaLevelAsReference; pqsCity.repositionToSphereSurface = pqsCity.repositionToSphereSurfaceAddHeight = !SeaLevelAsReference;
            if (body.pqsController != null) pqsCity.Orientate(true);
            StaticDatabase.groups[Key] = this;
        }

        public void SetInstancesEnabled(bool enabled)
        {
            foreach (var child in childInstances.ToArray()) if (enabled) child.Activate(); else child.Deactivate();
            isActive = enabled;
        }

        public void DeleteGroupCenter()
        {
            foreach (var child in childInstances.ToArray()) child.Destroy();
            if (CelestialBody != null && StaticDatabase.groups.TryGetValue(Key, out var g) && g == this) StaticDatabase.groups.Remove(Key);
            if (gameObject != null) Object.Destroy(gameObject);
            gameObject = null; pqsCity = null;
        }

        internal void WriteConfig(ConfigNode node)
        {
            node.AddValue("Group", Group); node.AddValue("CelestialBody", CelestialBody.bodyName);
            node.AddValue("RadialPosition", ConfigParser.S(RadialPosition));
            node.AddValue("RefLatitude", ConfigParser.S(RefLatitude)); node.AddValue("RefLongitude", ConfigParser.S(RefLongitude));
            node.AddValue("RadiusOffset", ConfigParser.S(RadiusOffset)); node.AddValue("SeaLevelAsReference", SeaLevelAsReference);
            node.AddValue("ModelScale", ConfigParser.S(ModelScale));
        }
    }

    public static class StaticDatabase
    {
        public static StaticInstance[] allStaticInstances = new StaticInstance[0];
        internal static readonly Dictionary<string, GroupCenter> groups = new Dictionary<string, GroupCenter>();
        internal static readonly Dictionary<string, StaticModel> models = new Dictionary<string, StaticModel>();

        public static StaticInstance[] GetAllStatics() => allStaticInstances;
        internal static StaticModel GetModelByName(string name) => name != null && models.TryGetValue(name, out var m) ? m : null;
        internal static bool HasGroupCenter(string key) => groups.ContainsKey(key);
        internal static GroupCenter GetGroupCenter(string key) => groups.TryGetValue(key, out var g) ? g : null;
        internal static StaticInstance GetByUUID(string uuid) => allStaticInstances.FirstOrDefault(i => i.UUID == uuid);
        internal static void Add(StaticInstance i) { if (!allStaticInstances.Contains(i)) allStaticInstances = allStaticInstances.Concat(new[] { i }).ToArray(); }
        internal static void Remove(StaticInstance i) => allStaticInstances = allStaticInstances.Where(x => x != i).ToArray();

        // Moves the static into another group, keeping its place in the world.
        internal static void ChangeGroup(StaticInstance i, GroupCenter group)
        {
            i.groupCenter?.childInstances.Remove(i);
            i.groupCenter = group; i.Group = group.Group;
            if (!group.childInstances.Contains(i)) group.childInstances.Add(i);
            group.isActive |= i.isActive;
            if (i.gameObject == null) return;
            i.gameObject.transform.SetParent(group.gameObject.transform, true);
            i.RelativePosition = i.gameObject.transform.localPosition; i.Orientation = i.gameObject.transform.localEulerAngles;
        }

        // STATIC nodes: name, mesh, VARIANT { name, newMeshName, transforms2Deactivate = a, b }, MODULE { namespace, name }.
        internal static void LoadModels()
        {
            foreach (var url in GameDatabase.Instance.GetConfigs("STATIC"))
            {
                var n = url.config; string file = url.parent?.url ?? "";
                var model = new StaticModel { name = n.GetValue("name"), mesh = n.GetValue("mesh"), path = file.Contains("/") ? file.Substring(0, file.LastIndexOf('/')) : "" };
                if (model.name == null) continue;
                foreach (var v in n.GetNodes("VARIANT"))
                    model.variants[v.GetValue("name") ?? ""] = new ModelVariant { newMeshName = v.GetValue("newMeshName"),
                        transforms2Deactivate = (v.GetValue("transforms2Deactivate") ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList() };
                // Instances subnodes inside a STATIC node are not read in this stub, so config
                // files place no statics and only save loading creates them. Kerbal Konstructs
                // also places the instances listed in STATIC configs.
                model.modules.AddRange(n.GetNodes("MODULE"));
                models[model.name] = model;
            }
        }
    }

    public static class ConfigParser
    {
        internal static string S(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static string S(Vector3 v) => S(v.x) + "," + S(v.y) + "," + S(v.z);
        static double D(ConfigNode n, string key, double fallback = 0) => double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        static Vector3 V(ConfigNode n, string key) { var p = (n.GetValue(key) ?? "0,0,0").Split(','); return p.Length < 3 ? Vector3.zero : new Vector3((float)D(p[0]), (float)D(p[1]), (float)D(p[2])); }
        static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        internal static CelestialBody Body(string name) => FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == name);

        internal static void WriteInstanceConfig(StaticInstance i, ConfigNode node)
        {
            node.AddValue("UUID", i.UUID); node.AddValue("Group", i.Group); node.AddValue("CelestialBody", i.CelestialBody.bodyName);
            node.AddValue("VariantName", i.VariantName ?? "");
            node.AddValue("RadialPosition", S(i.RadialPosition)); node.AddValue("RelativePosition", S(i.RelativePosition)); node.AddValue("Orientation", S(i.Orientation));
            node.AddValue("RefLatitude", S(i.RefLatitude)); node.AddValue("RefLongitude", S(i.RefLongitude));
            node.AddValue("RadiusOffset", S(i.RadiusOffset)); node.AddValue("RotationAngle", S(i.RotationAngle));
            node.AddValue("IsRelativeToTerrain", i.IsRelativeToTerrain); node.AddValue("VisibilityRange", S(i.VisibilityRange)); node.AddValue("ModelScale", S(i.ModelScale));
        }

        internal static void ReadInstanceConfig(StaticInstance i, ConfigNode n)
        {
            i.UUID = n.GetValue("UUID") ?? i.UUID; i.Group = n.GetValue("Group"); i.CelestialBody = Body(n.GetValue("CelestialBody"));
            i.VariantName = n.GetValue("VariantName");
            i.RadialPosition = V(n, "RadialPosition"); i.RelativePosition = V(n, "RelativePosition"); i.Orientation = V(n, "Orientation");
            i.RefLatitude = D(n, "RefLatitude"); i.RefLongitude = D(n, "RefLongitude");
            i.RadiusOffset = (float)D(n, "RadiusOffset"); i.RotationAngle = (float)D(n, "RotationAngle");
            i.IsRelativeToTerrain = (int)D(n, "IsRelativeToTerrain"); i.VisibilityRange = (float)D(n, "VisibilityRange", 25000); i.ModelScale = (float)D(n, "ModelScale", 1);
        }

        internal static GroupCenter ReadGroupConfig(ConfigNode n) => new GroupCenter
        {
            Group = n.GetValue("Group"), CelestialBody = Body(n.GetValue("CelestialBody")), RadialPosition = V(n, "RadialPosition"),
            RefLatitude = D(n, "RefLatitude"), RefLongitude = D(n, "RefLongitude"), RadiusOffset = (float)D(n, "RadiusOffset"),
            SeaLevelAsReference = bool.TryParse(n.GetValue("SeaLevelAsReference"), out var sea) && sea, ModelScale = (float)D(n, "ModelScale", 1)
        };
    }

    // Marks a clickable static; a click on it reports the static to API.OnStaticClicked.
    public class KKMouseUtility : MonoBehaviour
    {
        public StaticInstance staticInstance;
        void OnMouseDown() { if (staticInstance != null) API.OnStaticClicked?.Invoke(staticInstance); }
    }

    // Takes the flight camera off the vessel and points it at a target object while active (a pose only).
    public class CameraController
    {
        public bool active;
        GameObject target;
        public void enable(GameObject target) { this.target = target; active = true; if (FlightCamera.fetch != null) FlightCamera.fetch.enabled = false; }
        public void disable()
        {
            active = false; target = null;
            var flight = FlightCamera.fetch;
            if (flight != null) { flight.enabled = true; if (FlightGlobals.ActiveVessel != null) flight.SetTargetVessel(FlightGlobals.ActiveVessel); }
        }
        internal void updateCamera()
        {
            var camera = FlightCamera.fetch?.mainCamera;
            if (!active || target == null || camera == null) return;
            var t = target.transform; Vector3 at = t.position + t.up * 40 - t.forward * 80;
            camera.transform.SetPositionAndRotation(at, Quaternion.LookRotation(t.position - at, t.up));
        }
    }
}

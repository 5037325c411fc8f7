// Stand-in for Kerbal Konstructs: the add-on itself (model loading, range activation), its API,
// career loading, launch sites, editor window state and the example's click hook.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KerbalKonstructs.Core;

namespace KerbalKonstructs
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KerbalKonstructs : MonoBehaviour
    {
        public static KerbalKonstructs instance;
        internal static float localGroupRange = 10000;
        internal static CameraController camControl = new CameraController();

        public void Awake()
        {
            instance = this; DontDestroyOnLoad(gameObject);
            StaticDatabase.LoadModels();
            GameLoop.GameLoading += RemoveSaved;
            Debug.Log("[KK] Loaded " + StaticDatabase.models.Count + " static models.");
        }
        public void Start() => LaunchSiteManager.Load();
        public void Update() => UpdateCache();
        public void LateUpdate() { if (camControl.active) camControl.updateCamera(); }
        public void OnDestroy() => GameLoop.GameLoading -= RemoveSaved;

        // Activates statics within their visibility range of the vessel (or the camera outside flight)
        // and deactivates those well beyond it and beyond twice the group range.
        public void UpdateCache()
        {
            if (!HighLogic.LoadedSceneIsGame) return;
            var vessel = FlightGlobals.ActiveVessel;
            var camera = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera : Camera.main;
            var eye = HighLogic.LoadedSceneIsFlight && vessel != null ? vessel.transform : camera != null ? camera.transform : null;
            if (eye == null) return;
            var p = eye.position;
            foreach (var i in StaticDatabase.allStaticInstances)
            {
                if (i.gameObject == null) continue;
                float d = Vector3.Distance(p, i.gameObject.transform.position);
                if (!i.isActive && d < Mathf.Min(i.VisibilityRange, localGroupRange)) i.Activate();
                else if (i.isActive && d > Mathf.Max(i.VisibilityRange, 2 * localGroupRange)) i.Deactivate();
            }
        }

        // A game load drops every static and group kept in the save; their owners restore them.
        static void RemoveSaved()
        {
            foreach (var i in StaticDatabase.allStaticInstances.Where(s => s.isInSavegame).ToArray()) i.Destroy();
            foreach (var g in StaticDatabase.groups.Values.Where(g => g.isInSavegame).ToArray()) g.DeleteGroupCenter();
        }
    }

    public static class API
    {
        /// <summary>
        /// OnStaticMouseEnter and OnStaticMouseExit are declared here, but nothing in this stub
        /// raises them: KKMouseUtility only reacts to a click. Kerbal Konstructs fires these when
        /// the pointer enters or leaves a static.
        /// </summary>
        public static Action<StaticInstance> OnStaticClicked, OnStaticMouseEnter, OnStaticMouseExit;
        public static StaticInstance getStaticInstanceByUUID(string uuid) => StaticDatabase.GetByUUID(uuid);
        public static void RemoveStatic(string uuid) => StaticDatabase.GetByUUID(uuid)?.Destroy();
        public static GroupCenter GetGroupCenter(string name, string bodyName) => StaticDatabase.GetGroupCenter(bodyName + "_" + name);
        public static void RegisterOnStaticClicked(Action<StaticInstance> action) => OnStaticClicked += action;
        public static void UnRegisterOnStaticClicked(Action<StaticInstance> action) => OnStaticClicked -= action;
    }

    // Stand-in hook: a world click on a placed static (by UUID, else model name, else group name).
    public static class KKClicks
    {
        public static void Pick(string nameOrUuid)
        {
            var i = API.getStaticInstanceByUUID(nameOrUuid) ?? StaticDatabase.allStaticInstances.FirstOrDefault(s => s.model?.name == nameOrUuid || s.Group == nameOrUuid);
            if (i?.gameObject == null) { Debug.LogWarning("[KK] No placed static " + nameOrUuid); return; }
            var mouse = i.gameObject.GetComponentsInChildren<KKMouseUtility>(true).FirstOrDefault(m => m.staticInstance == i) ?? i.gameObject.AddComponent<KKMouseUtility>();
            mouse.staticInstance = i;
            typeof(KKMouseUtility).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mouse, null);
        }
    }
}

namespace KerbalKonstructs.Core
{
    public class KKLaunchSite
    {
        public string LaunchSiteName, Category;
        public CelestialBody body;
        public StaticInstance staticInstance;
        public bool LaunchSiteIsHidden;
        public float LaunchSiteWidth, refLat, refLon;
    }

    public static class LaunchSiteManager
    {
        public static KKLaunchSite[] allLaunchSites = new KKLaunchSite[0];
        // KK_LAUNCHSITE nodes: LaunchSiteName, Category, LaunchSiteWidth, refLat, refLon, body (default Kerbin), LaunchSiteIsHidden.
        internal static void Load()
        {
            float F(ConfigNode n, string key) => float.TryParse(n.GetValue(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
            allLaunchSites = GameDatabase.Instance.GetConfigNodes("KK_LAUNCHSITE").Select(n => new KKLaunchSite
            {
                LaunchSiteName = n.GetValue("LaunchSiteName"), Category = n.GetValue("Category") ?? "RocketPad", body = ConfigParser.Body(n.GetValue("body") ?? "Kerbin"),
                LaunchSiteIsHidden = n.GetValue("LaunchSiteIsHidden") == "True", LaunchSiteWidth = F(n, "LaunchSiteWidth"), refLat = F(n, "refLat"), refLon = F(n, "refLon")
            }).ToArray();
        }
    }
}

namespace KerbalKonstructs.Modules
{
    public static class CareerObjects
    {
        // Recreates a save-kept static from its instance record (ModelName plus the ConfigParser keys).
        public static void LoadBuilding(ConfigNode node)
        {
            var model = StaticDatabase.GetModelByName(node.GetValue("ModelName"));
            if (model == null) { Debug.LogWarning("[KK] Unknown static model " + node.GetValue("ModelName")); return; }
            var i = new StaticInstance { model = model, isInSavegame = true };
            ConfigParser.ReadInstanceConfig(i, node);
            if (i.CelestialBody == null || StaticDatabase.GetByUUID(i.UUID) != null) return;
            i.Orientate();
        }
    }
}

namespace KerbalKonstructs.Modules.Career
{
    public static class CareerGroups
    {
        public static void LoadGroup(ConfigNode node)
        {
            var group = ConfigParser.ReadGroupConfig(node); group.isInSavegame = true;
            if (group.CelestialBody == null || group.Group == null || StaticDatabase.HasGroupCenter(group.Key)) return;
            group.Spawn();
        }
    }
}

namespace KerbalKonstructs.UI
{
    /// <summary>
    /// Nothing in this stub ever sets open, so IsOpen always gives false, including for
    /// StaticsEditorGUI. The add-on's editor window reports true while the player has it open.
    /// </summary>
    public abstract class KKWindow { protected bool open; public bool IsOpen() => open; }
    public class StaticsEditorGUI : KKWindow { public static readonly StaticsEditorGUI instance = new StaticsEditorGUI(); }
}

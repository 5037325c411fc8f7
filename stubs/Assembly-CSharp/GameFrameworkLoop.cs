// Stand-in for the game's API: game state, parameters, scenes, add-ons and scenario modules,
// events, the application launcher and small UI holders, and the game loop (GameLoop) that the
// example and the tests drive instead of the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

public delegate void Callback();

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }
public enum SaveMode { OVERWRITE }
public enum TransactionReasons { None }
[Flags] public enum ScenarioCreationOptions { AddToAllGames = 1 }
[Flags] public enum ControlTypes : ulong { KSC_UI = 1UL << 40 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class Game
{
    public enum Modes { CAREER }
    public Modes Mode;
    public string Title;
    public GameParameters Parameters = new GameParameters();
    internal double funds;
    internal readonly Dictionary<string, ConfigNode> scenarios = new Dictionary<string, ConfigNode>();

    internal ConfigNode Save()
    {
        var node = new ConfigNode("GAME");
        node.AddValue("Title", Title);
        node.AddValue("Mode", Mode);
        node.AddNode(Parameters.Save());
        if (Mode == Modes.CAREER)
        {
            var funding = scenarios["Funding"] = Scenario("Funding", GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.EDITOR, GameScenes.TRACKSTATION);
            funding.AddValue("funds", funds.ToString("R", CultureInfo.InvariantCulture));
        }
        foreach (var s in scenarios.Values) node.AddNode(s.CreateCopy());
        return node;
    }
    internal static Game Load(ConfigNode node)
    {
        var game = new Game { Title = node.GetValue("Title"), Mode = (Modes)Enum.Parse(typeof(Modes), node.GetValue("Mode") ?? "CAREER") };
        game.Parameters.Load(node.GetNode("PARAMETERS"));
        foreach (var s in node.GetNodes("SCENARIO")) game.scenarios[s.GetValue("name") ?? ""] = s;
        game.funds = double.Parse(game.scenarios.TryGetValue("Funding", out var f) ? f.GetValue("funds") ?? "0" : "0", CultureInfo.InvariantCulture);
        return game;
    }
    internal static ConfigNode Scenario(string name, params GameScenes[] scenes)
    {
        var node = new ConfigNode("SCENARIO");
        node.AddValue("name", name);
        node.AddValue("scene", string.Join(", ", scenes.Select(s => (int)s)));
        return node;
    }
}

public class GameParameters
{
    [Flags] public enum GameMode { SANDBOX = 1, CAREER = 2, SCIENCE = 4, MISSION = 8 }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract GameMode GameMode { get; }
        public abstract string Section { get; }
        public abstract string DisplaySection { get; }
        public abstract int SectionOrder { get; }
        public abstract bool HasPresets { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CustomParameterUI : Attribute
    {
        public string title, toolTip;
        public CustomParameterUI(string title) { this.title = title; }
    }
    public class CustomFloatParameterUI : CustomParameterUI
    {
        public float minValue, maxValue;
        public int stepCount;
        public CustomFloatParameterUI(string title) : base(title) { }
    }

    /// <summary>One instance of every parameter page in the loaded plug-ins.</summary>
    readonly Dictionary<Type, CustomParameterNode> custom = GameLoop.Types()
        .Where(t => t.IsSubclassOf(typeof(CustomParameterNode)) && !t.IsAbstract)
        .ToDictionary(t => t, t => (CustomParameterNode)Activator.CreateInstance(t));

    public T CustomParams<T>() where T : CustomParameterNode
    {
        if (!custom.TryGetValue(typeof(T), out var node)) custom[typeof(T)] = node = Activator.CreateInstance<T>();
        return (T)node;
    }

    static IEnumerable<MemberInfo> Settings(Type t) => t.GetMembers(BindingFlags.Public | BindingFlags.Instance)
        .Where(m => (m is FieldInfo || m is PropertyInfo) && m.IsDefined(typeof(CustomParameterUI), true));
    internal ConfigNode Save()
    {
        var node = new ConfigNode("PARAMETERS");
        foreach (var pair in custom)
        {
            var page = node.AddNode(pair.Key.Name);
            foreach (var m in Settings(pair.Key))
                page.AddValue(m.Name, Convert.ToString(m is FieldInfo f ? f.GetValue(pair.Value) : ((PropertyInfo)m).GetValue(pair.Value), CultureInfo.InvariantCulture));
        }
        return node;
    }
    internal void Load(ConfigNode node)
    {
        if (node == null) return;
        foreach (var pair in custom)
        {
            var page = node.GetNode(pair.Key.Name);
            if (page == null) continue;
            foreach (var m in Settings(pair.Key))
            {
                string text = page.GetValue(m.Name);
                if (text == null) continue;
                var type = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                var value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                if (m is FieldInfo field) field.SetValue(pair.Value, value); else ((PropertyInfo)m).SetValue(pair.Value, value);
            }
        }
    }
}

public static class HighLogic
{
    public static Game CurrentGame { get; set; }
    public static GameScenes LoadedScene { get; internal set; }
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsGame => LoadedScene == GameScenes.SPACECENTER || LoadedScene == GameScenes.EDITOR || LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.TRACKSTATION;
    public static string SaveFolder { get; set; }
    static GUISkin skin;
    public static GUISkin Skin => skin ?? (skin = new GUISkin());
    public static UISkinDef UISkin { get; } = new UISkinDef();
}

public static class KSPUtil { public static string ApplicationRootPath { get; internal set; } }

public class Funding
{
    public static Funding Instance { get; internal set; }
    public double Funds { get; private set; }
    internal Funding(double funds) { Funds = funds; }
    /// <summary>
    /// Only changes the balance: the reason is ignored and no funds-changed event fires, whereas
    /// the game raises one for each change.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason) => Funds += value;
}

public static class GamePersistence
{
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode saveMode) { GameLoop.Write(saveFileName, saveFolder); return saveFileName; }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire()
    {
        foreach (var h in handlers.ToArray())
            try { h(); } catch (Exception e) { Debug.LogException(e); }
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid(), onGUIApplicationLauncherDestroyed = new EventVoid(),
        onHideUI = new EventVoid(), onShowUI = new EventVoid();
    static GameEvents()
    {
        onHideUI.Add(() => UIMasterController.Instance.IsUIShowing = false);
        onShowUI.Add(() => UIMasterController.Instance.IsUIShowing = true);
    }
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID) => lockStack[lockID] = controlTypes;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public class UISkinDef { }

public class PopupDialog
{
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message, string buttonMessage,
        bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        // Only logs the title and message and returns an empty dialog, where the game opens a
        // dialog window.
        Debug.Log("[Popup] " + title + ": " + message);
        return new PopupDialog();
    }
}

/// <summary>
/// Never set, so always false in this stub, unlike the game, where it is true while map view is
/// open; in flight, Visible therefore shows FLIGHT buttons and never MAPVIEW ones.
/// </summary>
public static class MapView { public static bool MapIsEnabled { get; } }

namespace KSP.UI
{
    public class UIMasterController
    {
        public static UIMasterController Instance { get; } = new UIMasterController();
        public bool IsUIShowing { get; internal set; } = true;
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        /// <summary>
        /// Holds three of the game's launcher scenes; the game's enum also has others, such as the
        /// editors and the tracking station.
        /// </summary>
        [Flags] public enum AppScenes { SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4 }
        public static ApplicationLauncher Instance { get; } = new ApplicationLauncher();
        public static bool Ready { get; internal set; }
        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// onHover, onHoverOut, onEnable and onDisable are dropped and never called here, unlike
        /// the game's launcher, which calls them on hover and when the button is enabled or
        /// disabled.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            buttons.Add(button);
            return button;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);

        internal IEnumerable<ApplicationLauncherButton> Visible() => buttons.Where(b =>
            HighLogic.LoadedScene == GameScenes.SPACECENTER ? (b.scenes & AppScenes.SPACECENTER) != 0
            : HighLogic.LoadedScene == GameScenes.FLIGHT && (b.scenes & (MapView.MapIsEnabled ? AppScenes.MAPVIEW : AppScenes.FLIGHT)) != 0);
    }

    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        internal ApplicationLauncher.AppScenes scenes;
        internal Texture texture;
        internal bool IsOn;
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }
    }
}

/// <summary>Stand-in hook: plays the game's part (boot, scenes, saves, toolbar) for the example and the tests.</summary>
public static class GameLoop
{
    public static event Action GameLoading;
    static readonly List<Assembly> plugins = new List<Assembly>();
    static List<Type> types = new List<Type>();
    static readonly HashSet<Type> createdOnce = new HashSet<Type>();
    static readonly List<ScenarioModule> scenarios = new List<ScenarioModule>();

    internal static IEnumerable<Type> Types() => types;

    /// <summary>Loads GameData (plug-in assemblies, cfg nodes, textures, models), the world and the Instantly add-ons, then the main menu.</summary>
    public static void Boot(string gameRoot)
    {
        KSPUtil.ApplicationRootPath = gameRoot.TrimEnd('/', '\\') + "/";
        string gameData = Path.Combine(gameRoot, "GameData");
        plugins.Clear(); createdOnce.Clear();
        AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        if (Directory.Exists(gameData))
            foreach (var dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                plugins.Add(LoadAssembly(dll));
        types = plugins.Distinct().SelectMany(a =>
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }).ToList();
        HighLogic.LoadedScene = GameScenes.LOADING;
        GameDatabase.Instance = new GameDatabase(gameData);
        Universe.Boot();
        CreateAddons(KSPAddon.Startup.Instantly);
        LoadScene(GameScenes.MAINMENU);
    }
    static Assembly LoadAssembly(string path)
    {
        // An assembly of the same name already loaded, or found by the application, is used instead of a second copy.
        var name = AssemblyName.GetAssemblyName(path);
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        if (loaded != null) return loaded;
        try { return Assembly.Load(name); } catch (IOException) { return Assembly.LoadFrom(path); }
    }
    static Assembly Resolve(object sender, ResolveEventArgs e) => plugins.FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

    /// <summary>Starts a career in saves/saveName (or resumes its persistent.sfs when there is one) at the space centre.</summary>
    public static void StartCareer(string saveName)
    {
        string path = SavePath("persistent", saveName);
        var game = File.Exists(path) ? Read(path) : new Game { Title = saveName, Mode = Game.Modes.CAREER, funds = 100000 };
        HighLogic.SaveFolder = saveName;
        Switch(GameScenes.SPACECENTER, game);
    }

    public static void LoadScene(GameScenes scene) => Switch(scene, null);

    /// <summary>Unloads the scene (keeping its scenario state in the game unless a new game replaces it) and loads the next.</summary>
    static void Switch(GameScenes scene, Game next)
    {
        if (next == null) StoreScenarios();
        if (ApplicationLauncher.Ready) { GameEvents.onGUIApplicationLauncherDestroyed.Fire(); ApplicationLauncher.Ready = false; }
        ApplicationLauncher.Instance.buttons.Clear();
        EngineLoop.UnloadScene();
        scenarios.Clear();
        if (next != null)
        {
            HighLogic.CurrentGame = next;
            Funding.Instance = next.Mode == Game.Modes.CAREER ? new Funding(next.funds) : null;
            GameLoading?.Invoke();
        }
        HighLogic.LoadedScene = scene;
        Universe.EnterScene(scene);
        var startup = scene == GameScenes.MAINMENU ? KSPAddon.Startup.MainMenu : scene == GameScenes.SPACECENTER ? KSPAddon.Startup.SpaceCentre
            : scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight : (KSPAddon.Startup?)null;
        if (startup != null) CreateAddons(startup.Value);
        var game = HighLogic.CurrentGame;
        if (game != null)
            foreach (var t in types.Where(t => t.IsSubclassOf(typeof(ScenarioModule)) && !t.IsAbstract))
            {
                var a = t.GetCustomAttribute<KSPScenario>();
                if (a == null || !a.tgtScenes.Contains(scene)) continue;
                var module = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
                scenarios.Add(module);
                try { module.OnLoad(game.scenarios.TryGetValue(t.Name, out var node) ? node : new ConfigNode("SCENARIO")); }
                catch (Exception e) { Debug.LogException(e); }
            }
        if (scene != GameScenes.MAINMENU) { ApplicationLauncher.Ready = true; GameEvents.onGUIApplicationLauncherReady.Fire(); }
    }

    static void CreateAddons(KSPAddon.Startup startup)
    {
        foreach (var t in types.Where(t => t.IsSubclassOf(typeof(MonoBehaviour)) && !t.IsAbstract))
        {
            var a = t.GetCustomAttribute<KSPAddon>();
            if (a == null || a.startup != startup || a.once && !createdOnce.Add(t)) continue;
            new GameObject(t.Name).AddComponent(t);
        }
    }

    static void StoreScenarios()
    {
        var game = HighLogic.CurrentGame;
        if (game == null) return;
        foreach (var module in scenarios.Where(m => m != null))
        {
            var t = module.GetType();
            var node = Game.Scenario(t.Name, t.GetCustomAttribute<KSPScenario>().tgtScenes);
            module.OnSave(node);
            game.scenarios[t.Name] = node;
        }
        if (Funding.Instance != null) game.funds = Funding.Instance.Funds;
    }

    static string SavePath(string name, string folder) => Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath + "saves", folder), name + ".sfs");
    static Game Read(string path) => Game.Load(ConfigNode.Load(path).GetNode("GAME"));
    internal static void Write(string name, string folder)
    {
        var game = HighLogic.CurrentGame ?? throw new InvalidOperationException("No game is running.");
        StoreScenarios();
        string path = SavePath(name, folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var root = new ConfigNode("root");
        root.AddNode(game.Save());
        root.Save(path);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }
    public static void QuickSave() => GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
    /// <summary>Reads persistent.sfs back and reloads the current scene with it.</summary>
    public static void QuickLoad() => Switch(HighLogic.LoadedScene, Read(SavePath("persistent", HighLogic.SaveFolder)));

    /// <summary>Toggles the n-th (1-based) application-launcher button shown in the current scene.</summary>
    public static void PressToolbar(int n)
    {
        var button = ApplicationLauncher.Instance.Visible().ElementAtOrDefault(n - 1) ?? throw new ArgumentOutOfRangeException(nameof(n), "No toolbar button " + n + ".");
        if (button.IsOn) button.SetFalse(true); else button.SetTrue(true);
    }
}

/*
 * Runs the in-flight road editor as a Unity component: it draws one IMGUI window, tracks the piece
 * selected by a world click or the Placed list, and sends edits to KK statics and to the per-save
 * records in HighwaysSave. Update watches for a save switch or reload and clears every
 * selection-bound field when one happens. Move, snap, variant and sign changes go to the selected
 * static first and then mark its record Dirty or repaint it. Earthwork previews are built by a
 * frame-budgeted coroutine that is cancelled through a generation counter. Every user action runs
 * inside Safe, which turns exceptions into the footer status text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using KKStatic = KerbalKonstructs.Core.StaticInstance;
using CameraController = KerbalKonstructs.Core.CameraController;

namespace KerbinHighways
{
    /// <summary>
    /// Runtime editor. Geometry is persisted by KK statics; road identity and
    /// links are tiny per-save records attached to the object.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RoadEditor : MonoBehaviour
    {
        /// <summary>
        /// Initial window rectangle. OnGUI passes it through EditorBrowser.Fit every frame, and the
        /// rectangle returned by the input blocker's window call is stored back, so dragging the
        /// window persists here.
        /// </summary>
        private Rect window = new Rect(25, 45, 940, 620);
        /// <summary>
        /// Index into the Library / Placed / Terrain toolbar. Snap and joint workflows set it to 1
        /// so the user lands on the Placed list to pick a target.
        /// </summary>
        private int browserTab;
        private string librarySearch = "";
        private string objectSearch = "";
        /// <summary>
        /// Both sizes are recomputed from the window in every OnGUI, so these starting values only
        /// matter before the first GUI pass.
        /// </summary>
        private float sidebarWidth = 330f;
        private float contentHeight = 440f;
        /// <summary>
        /// Mutually exclusive pickers in the library. While either one is open, the variant list is
        /// replaced by the picker, and Place and Apply library variant refuse to run.
        /// </summary>
        private bool chooseFamily, chooseShape;
        /// <summary>
        /// Released whenever the window closes, the UI hides or the component is disabled or
        /// destroyed; Update feeds it the current window rectangle and whether the editor is
        /// active.
        /// </summary>
        private readonly GuiInputBlocker inputBlocker = new GuiInputBlocker(19760219, "KerbinHighwaysUI");
        private string family = "D3M";
        private string shape = "Straight";
        private bool visible;
        /// <summary>
        /// Footer message. Safe overwrites it with the base exception message whenever an action
        /// throws.
        /// </summary>
        private string status = "Choose a road, then place it near your active vessel.";
        /// <summary>
        /// Snap mode: while true, the next piece picked (world click or Placed list) other than the
        /// selected one becomes the snap target for Snap.
        /// </summary>
        private bool waitingForTarget;
        private Vector2 libraryScroll, objectsScroll, inspectorScroll, flagsScroll, terrainScroll;
        /// <summary>
        /// Step values are kept as raw text so partial input can be typed; EditorSteps.TryParse
        /// validates them on every draw.
        /// </summary>
        private string moveStep = "1";
        private string rotateStep = "5";
        /// <summary>
        /// Previous sign drafts for Undo edit. Cleared on every selection change, so undo never
        /// crosses pieces.
        /// </summary>
        private readonly Stack<RoadState> signUndo = new Stack<RoadState>();
        /// <summary>
        /// Text currently typed into numeric sign fields, keyed by field label plus element index.
        /// A cached entry survives only while its control has keyboard focus, so half-typed numbers
        /// are not reset from the model.
        /// </summary>
        private readonly Dictionary<string, string> signInputs = new Dictionary<string, string>();
        /// <summary>
        /// overflow is filled by SignPainter.Compose; while it is non-empty the Apply sign button
        /// is disabled and the message is shown.
        /// </summary>
        private string overflow = "", placementStatus = "";
        private bool flagBrowser;
        /// <summary>
        /// Index into choices. It is clamped after every rebuild of choices, giving 0 when the list
        /// is empty.
        /// </summary>
        private int variantIndex;
        /// <summary>
        /// Index into the selected definition's Connectors, clamped wherever it is used.
        /// </summary>
        private int sourceEnd;
        /// <summary>
        /// 0 means the nearest matching target connector; n &gt; 0 means the target's Connectors[n
        /// - 1] in Snap.
        /// </summary>
        private int targetEnd;
        /// <summary>
        /// Piece under edit, or null. It is dropped on a save change, on delete, and when the
        /// periodic check in Update no longer finds its UUID in KK.
        /// </summary>
        private KKStatic selected;
        /// <summary>
        /// List the library shows and that Place and Apply library variant read through
        /// variantIndex; DrawLibrary replaces it with the current search result on every draw.
        /// </summary>
        private List<RoadDefinition> choices = new List<RoadDefinition>();
        /// <summary>
        /// Earthwork preview meshes. They are hidden and shown with the game UI and disposed by
        /// ClearPreview.
        /// </summary>
        private readonly List<GameObject> previewObjects = new List<GameObject>();
        /// <summary>
        /// Joint workflow state: waitingForJoint while choosing the other road, then jointTarget,
        /// then jointPlan plus its cyan jointPreview object once an endpoint is previewed.
        /// </summary>
        private bool waitingForJoint;
        private bool jointElevated;
        private KKStatic jointTarget;
        private JointPlan jointPlan;
        private GameObject jointPreview;
        /// <summary>
        /// Next unscaled time at which Update re-checks that the previewed plan still matches both
        /// endpoints, every 0.25 s.
        /// </summary>
        private float jointCheckTime;
        /// <summary>
        /// Working copy of the selected piece's record. Sign edits change only this copy until
        /// Apply sign text / image copies its appearance into the real state.
        /// </summary>
        private RoadState signDraft;
        /// <summary>
        /// Index of the freeform element being edited. dragSign is true from a mouse-down on an
        /// element on the canvas until mouse-up.
        /// </summary>
        private int signElement;
        private bool dragSign;
        /// <summary>
        /// Painted sign texture created at runtime. It is destroyed whenever it is replaced and on
        /// save change or destroy.
        /// </summary>
        private Texture2D preview;
        /// <summary>
        /// Segments of the last finished earthwork preview. Apply reuses them instead of sampling
        /// again; null when there is no finished preview.
        /// </summary>
        private List<EarthSegment> earthPreview;
        /// <summary>
        /// Incremented by ClearPreview. A running preview coroutine compares its captured value
        /// against it and stops once they differ.
        /// </summary>
        private int previewGeneration;
        private float nextRefresh;
        /// <summary>
        /// -1 pairs with a null observedSave, so Update's first frame only resets state when a save
        /// already exists.
        /// </summary>
        private int observedLoadGeneration = -1;
        /// <summary>
        /// Mirrors the save's AutoCentreCamera flag; it is reloaded whenever the observed save
        /// changes.
        /// </summary>
        private bool autoCentreCamera = true;
        private HighwaysSave observedSave;
        private ApplicationLauncherButton launcherButton;
        private Texture2D launcherIcon;
        /// <summary>
        /// Set by the game's hide-UI event and cleared by its show-UI event.
        /// </summary>
        private bool uiHidden;
        private bool UiShowing
        {
            // A missing UIMasterController counts as showing, so the editor still works when that
            // controller is absent.
            get { return !uiHidden && (UIMasterController.Instance == null || UIMasterController.Instance.IsUIShowing); }
        }
        /// <summary>
        /// KK camera controller that FocusSelected enabled. Non-null means this editor owns the
        /// camera until ReleaseCamera runs.
        /// </summary>
        private CameraController focusedCamera;
        /// <summary>
        /// Empty object parented to the selected piece for the camera to orbit. Because it is a
        /// child of the piece, it must be destroyed before the piece is.
        /// </summary>
        private GameObject cameraAnchor;

        /// <summary>
        /// Subscribes to launcher, UI visibility, geometry and static-click events; OnDestroy
        /// removes each one of them.
        /// </summary>
        public void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveLauncher);
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            RoadModule.GeometryChanged += OnGeometryChanged;
            // Loads the catalogue before RefreshChoices, which reads Catalogue.Visible.
            Catalogue.Load();
            KerbalKonstructs.API.RegisterOnStaticClicked(OnClicked);
            RefreshChoices();
            // Covers the case where the launcher was already ready before the subscription above,
            // so the ready event will not arrive for this component.
            if (ApplicationLauncher.Ready)
                AddLauncher();
            Debug.Log("[KerbinHighways] Flight editor " + typeof(RoadEditor).Assembly.GetName().Version + " ready. Alt+H opens the road library.");
        }

        /// <summary>
        /// Tears down in reverse of Start: camera and click routing first, then event handlers, the
        /// launcher button, the input lock and the preview objects.
        /// </summary>
        public void OnDestroy()
        {
            ReleaseCamera();
            StaticClickRouting.ConstructionOpen = false;
            GameEvents.onGUIApplicationLauncherReady.Remove(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveLauncher);
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
            RemoveLauncher();
            RoadModule.GeometryChanged -= OnGeometryChanged;
            KerbalKonstructs.API.UnRegisterOnStaticClicked(OnClicked);
            inputBlocker.Release();
            ClearJoint();
            ClearPreview();
            // A runtime-created Texture2D is not freed with the component, so it is destroyed
            // explicitly.
            if (preview != null) Destroy(preview);
        }

        /// <summary>
        /// Drops only the input lock and the joint preview; the selection, sign draft and earth
        /// preview survive a disable.
        /// </summary>
        public void OnDisable()
        {
            inputBlocker.Release();
            ClearJoint();
        }

        /// <summary>
        /// Guards against adding the button twice. SetTrue(false) syncs the button to an already
        /// open window without calling back into SetVisible.
        /// </summary>
        private void AddLauncher()
        {
            if (launcherButton != null || ApplicationLauncher.Instance == null) return;
            launcherIcon = GameDatabase.Instance.GetTexture("KerbinHighways/Assets/ToolbarIcon", false);
            launcherButton = ApplicationLauncher.Instance.AddModApplication(() => SetVisible(true), () => SetVisible(false),
                null, null, null, null, ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW, launcherIcon);
            if (visible) launcherButton.SetTrue(false);
        }

        private void RemoveLauncher()
        {
            if (launcherButton != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(launcherButton);
            launcherButton = null;
        }

        /// <summary>
        /// Single place that opens or closes the editor for the hotkey, the launcher and Close.
        /// Closing releases the camera and joint first; opening recentres on an existing selection
        /// when auto-centre is on.
        /// </summary>
        private void SetVisible(bool value)
        {
            if (!value) { ReleaseCamera(); ClearJoint(); }
            visible = value;
            StaticClickRouting.ConstructionOpen = value;
            if (value && autoCentreCamera && selected != null) Safe(FocusSelected);
            // Button state is changed with callbacks suppressed, so this cannot recurse into
            // SetVisible.
            if (launcherButton != null) { if (value) launcherButton.SetTrue(false); else launcherButton.SetFalse(false); }
            if (!value) inputBlocker.Release();
        }

        /// <summary>
        /// Preview objects are only deactivated, not destroyed, so ShowUI can bring them back
        /// unchanged.
        /// </summary>
        private void HideUI()
        {
            uiHidden = true;
            inputBlocker.Release();
            if (jointPreview != null) jointPreview.SetActive(false);
            foreach (var gameObj in previewObjects) if (gameObj != null) gameObj.SetActive(false);
        }

        private void ShowUI()
        {
            uiHidden = false;
            if (jointPreview != null) jointPreview.SetActive(true);
            foreach (var gameObj in previewObjects) if (gameObj != null) gameObj.SetActive(true);
        }

        /// <summary>
        /// A joint plan becomes stale if either of its endpoints changed. The earth preview only
        /// depends on the selected piece, so changes to other pieces leave it alone.
        /// </summary>
        private void OnGeometryChanged(string uuid)
        {
            if (jointPlan != null && (jointPlan.Source.UUID == uuid || jointPlan.Target.UUID == uuid)) ClearJointPreview();
            if (selected == null || selected.UUID != uuid) return;
            // Records whether a preview existed before clearing, so the warning appears only when
            // there was something to invalidate.
            bool hadEarthPreview = earthPreview != null || previewObjects.Count > 0;
            ClearPreview();
            if (hadEarthPreview) status = "Road geometry changed. Preview again before applying earthworks.";
        }

        /// <summary>
        /// Runs every frame: it resets on a save switch, handles the Alt+H toggle, prunes a
        /// vanished selection, validates the joint plan and refreshes the input blocker.
        /// </summary>
        public void Update()
        {
            HighwaysSave current = HighwaysSave.Current;
            // && binds tighter than ||: the reset runs when the save object itself changed, or
            // when the same non-null save reports a different load generation after a reload.
            if (current != observedSave || current != null && current.LoadGeneration != observedLoadGeneration)
            {
                // Everything here refers to statics and records of the previous save, so all of it
                // is dropped together.
                ReleaseCamera(); ClearJoint(); ClearPreview(); selected = null; signDraft = null; waitingForTarget = false;
                if (preview != null) { Destroy(preview); preview = null; }
                autoCentreCamera = current == null || current.AutoCentreCamera;
                observedSave = current;
                observedLoadGeneration = current != null ? current.LoadGeneration : -1;
            }
            // Respects the hidden UI, so the hotkey does nothing while the game UI is hidden.
            if (UiShowing && Input.GetKeyDown(KeyCode.H) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                SetVisible(!visible);
            if (visible && Time.unscaledTime > nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 2f;
                // Checked only every 2 s while the window is open. It catches pieces removed
                // outside this editor by testing both the Unity object and a UUID lookup in KK.
                if (selected != null && (selected.gameObject == null || KerbalKonstructs.API.getStaticInstanceByUUID(selected.UUID) == null)) selected = null;
            }
            if (jointPlan != null && Time.unscaledTime >= jointCheckTime)
            {
                jointCheckTime = Time.unscaledTime + .25f;
                // JointConnector.Current returns false once an endpoint no longer matches the
                // plan, so a stale preview cannot be placed.
                if (!JointConnector.Current(jointPlan)) { ClearJointPreview(); status = "An endpoint moved. Preview the connector again."; }
            }
            // If the selection disappeared while the camera was focused on it, the camera is
            // handed back before its anchor is destroyed with the piece.
            if (focusedCamera != null && (selected == null || selected.gameObject == null)) ReleaseCamera();
            inputBlocker.Update(window, HighLogic.LoadedSceneIsFlight && UiShowing && visible);
        }

        /// <summary>
        /// Handles clicks on KK statics in the world. Clicks are ignored while the window is closed
        /// or hidden, when the pointer is blocked, or when the cursor is over the window.
        /// </summary>
        private void OnClicked(KKStatic instance)
        {
            if (!visible || !UiShowing || GuiInputBlocker.PointerBlocked) return;
            // Input.mousePosition has its origin at the bottom left and GUI rectangles at the top
            // left; on a 1080 px screen, mouse y 1000 becomes GUI y 80.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (window.Contains(mouse)) return;
            Safe(() =>
            {
                // Statics that are not catalogue pieces are ignored entirely.
                if (Catalogue.Find(instance) == null) return;
                // Priority is joint target, then snap target, then plain selection. Clicking the
                // selected piece itself falls through to re-selecting it.
                if (waitingForJoint && selected != null && instance != selected)
                {
                    jointTarget = instance; waitingForJoint = false; ClearJointPreview();
                    status = "Choose the target endpoint to preview a connecting road.";
                }
                else if (waitingForTarget && selected != null && instance.UUID != selected.UUID) { Snap(instance); }
                else Select(instance);
            });
        }

        /// <summary>
        /// Resets all per-selection state (undo, numeric caches, element index, joint, snap mode,
        /// connector choices and earth preview) before switching pieces.
        /// </summary>
        private void Select(KKStatic instance)
        {
            signUndo.Clear(); signInputs.Clear(); signElement = 0; dragSign = false; ClearJoint();
            selected = instance; waitingForTarget = false; sourceEnd = targetEnd = 0; ClearPreview();
            var state = HighwaysSave.State(instance);
            // The draft is an independent copy of the saved record, so sign edits stay local until
            // applied; it is null for statics without a record.
            signDraft = state?.Copy(instance.UUID);
            if (signDraft != null && Catalogue.ById[signDraft.Definition].HasEditableSign) PaintPreview();
            // Refocuses when auto-centre is on or when the camera is already following a piece, so
            // a manual focus carries over to the new selection.
            if (autoCentreCamera || focusedCamera != null) Safe(FocusSelected);
        }

        /// <summary>
        /// Throws on failure so the Safe wrapper shows the message. The KK camera controller is
        /// read through reflection from the KerbalKonstructs static field camControl, whatever its
        /// visibility.
        /// </summary>
        private void FocusSelected()
        {
            if (selected == null || selected.gameObject == null || FlightCamera.fetch == null)
                throw new InvalidOperationException("Select a loaded road in flight first.");
            FieldInfo camera = typeof(KerbalKonstructs.KerbalKonstructs).GetField("camControl", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            CameraController control = camera?.GetValue(null) as CameraController;
            if (control == null) throw new InvalidOperationException("KK camera controls are unavailable.");
            if (cameraAnchor == null) cameraAnchor = new GameObject("KH selected-road camera centre");
            // The anchor is re-parented on every call, so one anchor follows each newly selected
            // piece.
            cameraAnchor.transform.SetParent(selected.gameObject.transform, false);
            RoadDefinition definition = Catalogue.Find(selected);
            // Rail pieces and connectors use the definition's own Focus point. Other pieces use
            // the centreline midpoint, for example station 20 on a 40 m piece, or the local origin
            // when their length is zero.
            Vector3 focus = (definition.IsRail || definition.Shape == "Connector") ? definition.Focus
                : definition.Length > 0 ? Earthworks.Centre(definition, definition.Length * 0.5) : Vector3.zero;
            // Kink fixers are banked, so the point is deformed with the same profile as the
            // surface to stay on the road.
            if (definition.Shape == "KinkFixer") focus = KinkFixer.Profile(selected, definition).Deform(focus);
            cameraAnchor.transform.localPosition = focus;
            // The controller is only restarted when it is a different one or inactive; an active
            // controller is disabled first so enable can take the new anchor.
            if (!ReferenceEquals(focusedCamera, control) || !control.active)
            {
                if (control.active) control.disable();
                control.enable(cameraAnchor);
            }
            focusedCamera = control;
            status = "Camera centred on the selected piece. Use Return to vessel to resume the normal camera.";
        }

        /// <summary>
        /// Gives the camera back. If disabling the KK controller throws, the KKCamControls lock is
        /// removed and the flight camera is pointed back at the active vessel.
        /// </summary>
        private void ReleaseCamera()
        {
            if (focusedCamera != null)
            {
                try
                {
                    if (FlightCamera.fetch != null) focusedCamera.disable();
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[KerbinHighways] Camera release: " + exception.Message);
                    InputLockManager.RemoveControlLock("KKCamControls");
                    if (FlightCamera.fetch != null && FlightGlobals.ActiveVessel != null) FlightCamera.fetch.SetTargetVessel(FlightGlobals.ActiveVessel);
                }
                focusedCamera = null;
            }
            // The anchor is destroyed even when no controller was held, so nothing stays parented
            // to the piece.
            if (cameraAnchor != null) Destroy(cameraAnchor);
            cameraAnchor = null;
        }

        /// <summary>
        /// Repairs family and shape when they are no longer visible, falling back to the first
        /// available family and that family's first shape. It then rebuilds choices and clamps
        /// variantIndex, which becomes 0 for an empty list.
        /// </summary>
        private void RefreshChoices()
        {
            if (!Catalogue.Visible.Any(d => d.Family == family))
                family = Catalogue.AvailableFamilies(Catalogue.Visible).FirstOrDefault();
            if (!Catalogue.Visible.Any(d => d.Family == family && d.Shape == shape))
                shape = Catalogue.Visible.Where(d => d.Family == family).FirstOrDefault()?.Shape;
            choices = Catalogue.Visible.Where(d => d.Family == family && d.Shape == shape).ToList();
            variantIndex = Mathf.Clamp(variantIndex, 0, Math.Max(0, choices.Count - 1));
        }

        /// <summary>
        /// Layout sizes follow the window: the sidebar is the smaller of 350 and 43% of the width
        /// (940 wide gives 350, 700 wide gives 301), and the content is the window height minus 125
        /// with a floor of 180 (620 gives 495).
        /// </summary>
        public void OnGUI()
        {
            if (!HighLogic.LoadedSceneIsFlight || !UiShowing || !visible) return;
            GUI.skin = HighLogic.Skin;
            window = EditorBrowser.Fit(window, Screen.width, Screen.height);
            sidebarWidth = Math.Min(350f, window.width * .43f);
            contentHeight = Math.Max(180f, window.height - 125f);
            window = inputBlocker.Window(window, DrawWindow, "Kerbin Highways · save-local road editor");
        }

        /// <summary>
        /// Header with save and close controls. While the save is missing, restoring or failed, it
        /// shows only a message and returns early; GUI.DragWindow is still called so the window can
        /// be moved.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Alt+H to toggle", GUILayout.Width(140));
            GUILayout.FlexibleSpace();
            // Saving is blocked until restore has finished without error, so a half-restored road
            // state is never written.
            GUI.enabled = HighwaysSave.Current != null && !HighwaysSave.Current.IsRestoring && string.IsNullOrEmpty(HighwaysSave.Current.RestoreError);
            if (GUILayout.Button("Save game", GUILayout.Width(100)))
                Safe(() => { GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE); status = "Saved roads, signs and earthworks to this save."; });
            GUI.enabled = true;
            if (GUILayout.Button("Close", GUILayout.Width(70))) SetVisible(false);
            GUILayout.EndHorizontal();
            if (HighwaysSave.Current == null)
            {
                GUILayout.Label("Waiting for save-local road state…");
                GUI.DragWindow();
                return;
            }
            if (HighwaysSave.Current.IsRestoring)
            {
                GUILayout.Label("Restoring this save's roads and earthworks…");
                GUI.DragWindow();
                return;
            }
            if (!string.IsNullOrEmpty(HighwaysSave.Current.RestoreError))
            {
                GUILayout.Label("Road restore failed: " + HighwaysSave.Current.RestoreError);
                if (GUILayout.Button("Retry road restore")) HighwaysSave.Current.BeginRestore();
                GUI.DragWindow();
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(sidebarWidth), GUILayout.Height(contentHeight));
            var newTab = GUILayout.Toolbar(browserTab, new[] { "Library", "Placed", "Terrain" }, GUILayout.Height(30));
            // Clearing focus stops a text field from the previous tab keeping keyboard input.
            if (newTab != browserTab) { browserTab = newTab; GUI.FocusControl(null); }
            // Snap mode needs a target from the Placed list, so other tabs offer a jump there.
            if (waitingForTarget && browserTab != 1) { if (GUILayout.Button("Choose snap target from placed pieces")) browserTab = 1; }
            if (browserTab == 0) DrawLibrary();
            else if (browserTab == 1) DrawObjects();
            else DrawTerrainTools();
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(window.width - sidebarWidth - 30), GUILayout.Height(contentHeight));
            GUILayout.Label(selected == null ? "Piece inspector" : "Selected piece", GUI.skin.box);
            inspectorScroll = GUILayout.BeginScrollView(inspectorScroll, false, true, GUILayout.Height(contentHeight - 40));
            DrawInspector();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            var style = new GUIStyle(GUI.skin.label) { wordWrap = true };
            string footer = Earthworks.IsBuilding ? Earthworks.Status : status;
            GUILayout.Label(footer, style, GUILayout.Width(window.width - 24), GUILayout.Height(40));
            // Only the top 25 px strip drags, so the controls below still receive mouse events.
            GUI.DragWindow(new Rect(0, 0, window.width, 25));
        }

        private static string Friendly(string value) { return EditorBrowser.Friendly(value); }

        /// <summary>
        /// Family and shape pickers plus a search over the whole catalogue. When neither picker is
        /// open, the filtered list becomes choices, so Place always uses what is on screen.
        /// </summary>
        private void DrawLibrary()
        {
            string[] families = Catalogue.AvailableFamilies(Catalogue.All);
            if (families.Length == 0) { GUILayout.Label("No installed pieces are available."); return; }
            // Repairs a family that is no longer installed before any button labels are drawn from
            // it.
            if (!families.Contains(family)) RefreshChoices();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Friendly(family) + " ▾", GUILayout.Height(30))) { chooseFamily = !chooseFamily; chooseShape = false; libraryScroll = Vector2.zero; }
            if (GUILayout.Button(Friendly(shape) + " ▾", GUILayout.Height(30))) { chooseShape = !chooseShape; chooseFamily = false; libraryScroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(48));
            string searchValue = GUILayout.TextField(librarySearch);
            // Any change to the search text restarts the list at the first variant and closes both
            // pickers.
            if (searchValue != librarySearch)
            {
                librarySearch = searchValue;
                variantIndex = 0;
                libraryScroll = Vector2.zero;
                chooseFamily = chooseShape = false;
            }
            if (GUILayout.Button("Clear", GUILayout.Width(48))) { librarySearch = ""; variantIndex = 0; }
            GUILayout.EndHorizontal();
            GUIStyle choiceStyle = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft, fixedHeight = 0 };
            bool wideSearch = !string.IsNullOrWhiteSpace(librarySearch);
            // Filtered again on every draw. A non-blank search matches across all categories,
            // which is why each row then shows its family and shape.
            List<RoadDefinition> matched = EditorBrowser.Filter(Catalogue.All, family, shape, librarySearch).ToList();
            GUILayout.Label(chooseFamily ? "Choose a category"
                : chooseShape ? "Choose a piece type"
                : wideSearch ? matched.Count + " matches across all categories"
                : matched.Count + " variants");
            libraryScroll = GUILayout.BeginScrollView(libraryScroll, false, true, GUILayout.ExpandHeight(true));
            if (chooseFamily)
            {
                foreach (var familyName in families)
                    if (GUILayout.Button(Friendly(familyName), choiceStyle, GUILayout.Height(34), GUILayout.Width(sidebarWidth - 36)))
                    {
                        family = familyName;
                        // Choosing a family moves the shape to the first visible piece of that
                        // family and clears the search.
                        shape = Catalogue.Visible.First(d => d.Family == family).Shape;
                        variantIndex = 0;
                        librarySearch = "";
                        chooseFamily = false;
                        RefreshChoices();
                        libraryScroll = Vector2.zero;
                    }
            }
            else if (chooseShape)
            {
                foreach (var shapeName in Catalogue.Visible.Where(d => d.Family == family).Select(d => d.Shape).Distinct())
                    if (GUILayout.Button(Friendly(shapeName), choiceStyle, GUILayout.Height(38), GUILayout.Width(sidebarWidth - 36)))
                    {
                        shape = shapeName;
                        variantIndex = 0;
                        librarySearch = "";
                        chooseShape = false;
                        RefreshChoices();
                        libraryScroll = Vector2.zero;
                    }
            }
            else
            {
                // Replacing choices with the current matches keeps variantIndex pointing into
                // exactly the rows shown.
                choices = matched;
                variantIndex = Mathf.Clamp(variantIndex, 0, Math.Max(0, choices.Count - 1));
                for (int i = 0; i < choices.Count; i++)
                {
                    var definition = choices[i];
                    string text = (wideSearch ? Friendly(definition.Family) + " / " + Friendly(definition.Shape) + "\n" : "") + definition.SelectionLabel;
                    // Toggle returns true for the highlighted row on every draw, so assigning i
                    // here only changes anything when a different row is clicked.
                    if (GUILayout.Toggle(variantIndex == i, text, choiceStyle, GUILayout.MinHeight(wideSearch ? 48 : 36), GUILayout.Width(sidebarWidth - 36))) variantIndex = i;
                }
                if (choices.Count == 0) GUILayout.Label("No matching pieces. Try a shorter search or Clear.", GUILayout.Width(sidebarWidth - 36));
            }
            GUILayout.EndScrollView();
            // Placing needs an open variant list with entries, an active vessel, and a vessel
            // orbiting the body named Kerbin.
            GUI.enabled = !chooseFamily && !chooseShape && choices.Count > 0 &&
                          FlightGlobals.ActiveVessel != null &&
                          FlightGlobals.currentMainBody.bodyName == "Kerbin";
            // The inner catch records the failure in placementStatus and rethrows, so Safe still
            // logs it and shows the message.
            if (GUILayout.Button("Place selected piece", GUILayout.Height(34))) Safe(() =>
            {
                placementStatus = "";
                try
                {
                    Place(choices[variantIndex]);
                    placementStatus = "Placed " + choices[variantIndex].Label + ".";
                }
                catch (Exception exception)
                {
                    placementStatus = "Placement failed: " + exception.GetBaseException().Message;
                    throw;
                }
            });
            GUI.enabled = true;
            GUILayout.Label("Places 20 m north of your vessel.", GUILayout.Width(sidebarWidth - 24));
        }

        /// <summary>
        /// Lists loaded pieces from the save's records and routes a click to joint target, snap
        /// target or selection, with the same priority as world clicks.
        /// </summary>
        private void DrawObjects()
        {
            GUILayout.Label(waitingForTarget ? "Select a target to complete the snap" : "Click a piece here or in the world to edit it.", GUILayout.Width(sidebarWidth - 24));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(48));
            objectSearch = GUILayout.TextField(objectSearch);
            if (GUILayout.Button("Clear", GUILayout.Width(48))) objectSearch = "";
            GUILayout.EndHorizontal();
            if (waitingForTarget && GUILayout.Button("Cancel snapping")) waitingForTarget = false;
            objectsScroll = GUILayout.BeginScrollView(objectsScroll, false, true, GUILayout.ExpandHeight(true));
            int shown = 0;
            // Iterates over a copy of the records, so any change the actions below make to Roads
            // cannot break the enumeration.
            foreach (var state in HighwaysSave.Current.Roads.Values.ToArray())
            {
                var instance = KerbalKonstructs.API.getStaticInstanceByUUID(state.Uuid);
                RoadDefinition definition;
                // Records whose static is not loaded or whose definition is unknown are skipped,
                // so the count covers loaded, known pieces only.
                if (instance == null || !Catalogue.ById.TryGetValue(state.Definition, out definition)) continue;
                // Connector records take their definition from the instance rather than the stored
                // id, matching DrawInspector and FocusSelected.
                if (JointConnector.Is(state)) definition = Catalogue.Find(instance);
                if (!EditorBrowser.Matches(definition, objectSearch)) continue;
                shown++;
                // The toggle of the selected row reports true on every draw; the selected !=
                // instance tests keep that from re-selecting or snapping each frame.
                if (GUILayout.Toggle(instance == selected, definition.Label,
                        new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft }, GUILayout.MinHeight(40), GUILayout.Width(sidebarWidth - 36)))
                {
                    if (waitingForJoint && selected != instance) { jointTarget = instance; waitingForJoint = false; ClearJointPreview(); }
                    else if (waitingForTarget && selected != instance) Safe(() => Snap(instance));
                    else if (selected != instance) Select(instance);
                }
            }
            if (shown == 0) GUILayout.Label("No loaded pieces match.");
            GUILayout.EndScrollView();
            GUILayout.Label(shown + " loaded pieces");
        }


        /// <summary>
        /// Terrain tab: startup status, earthwork status and retry, the fill highlight toggle, and
        /// the full terrain rebuild.
        /// </summary>
        private void DrawTerrainTools()
        {
            terrainScroll = GUILayout.BeginScrollView(terrainScroll, false, true, GUILayout.ExpandHeight(true));
            GUILayout.Label("Terrain and diagnostics", GUI.skin.box);
            if (RoadStartupSafety.Waiting)
            {
                GUILayout.Label(RoadStartupSafety.Status, new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (GUILayout.Button("Dismiss startup status")) RoadStartupSafety.Release();
            }
            GUILayout.Label(string.IsNullOrEmpty(Earthworks.Status) ? "No terrain updates pending." : Earthworks.Status,
                new GUIStyle(GUI.skin.label) { wordWrap = true }, GUILayout.Width(sidebarWidth - 36));
            if (!Earthworks.IsBuilding && !string.IsNullOrEmpty(Earthworks.Error))
                if (GUILayout.Button("Retry applied earthworks", GUILayout.Height(34))) Safe(() => Earthworks.Rebuild(true));
            GUILayout.Space(12);
            bool highlight = GUILayout.Toggle(Earthworks.HighlightFill, "Highlight fill meshes (diagnostic)");
            // The toggle value is compared first, so SetHighlight runs only on an actual click.
            if (highlight != Earthworks.HighlightFill) Safe(() => Earthworks.SetHighlight(highlight));
            GUILayout.Space(12);
            GUILayout.Label("Remove generated terrain and rebuild every terrain-capable piece from scratch, including unapplied pieces. Large networks can take a while.",
                new GUIStyle(GUI.skin.label) { wordWrap = true }, GUILayout.Width(sidebarWidth - 36));
            GUI.enabled = !Earthworks.IsBuilding;
            // The earth preview is cleared first because RedoAll replaces the terrain it was
            // sampled against; its returned text becomes the status.
            if (GUILayout.Button("Redo all terrain", GUILayout.Height(36))) Safe(() => { ClearPreview(); status = Earthworks.RedoAll(); });
            GUILayout.Label("(Dangerous) Clears generated fills, cuttings and caches first. Vehicles may fall while surfaces are absent. Save first.",
                new GUIStyle(GUI.skin.label) { wordWrap = true, normal = { textColor = new Color(1, .4f, .2f) } }, GUILayout.Width(sidebarWidth - 36));
            GUI.enabled = true;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Creates a KK static 20 m north of the active vessel, selects it, and adds piers for
        /// elevated pieces.
        /// </summary>
        private void Place(RoadDefinition def)
        {
            var vessel = FlightGlobals.ActiveVessel;
            // 20 m of arc is 20 / R radians of latitude, converted to degrees; on a 600 km radius
            // that is about 0.0019°.
            double lat = vessel.latitude + (20.0 / vessel.mainBody.Radius) * 180.0 / Math.PI;
            KKStatic created = KKAdapter.Place(def, lat, vessel.longitude, .2f, 90f);
            // Selecting before building piers resets any earlier selection state and focuses the
            // camera on the new piece.
            Select(created);
            if (def.Elevated) BuildPiers(created, def);
            status = "Placed " + def.Label + ". It belongs only to this save.";
        }

        /// <summary>
        /// Inspector for the selected piece: camera, variant, duplicate, delete, step moves,
        /// snapping, joints, then the section for its kind (rail, elevator, sign, furniture,
        /// elevated deck or earthworks).
        /// </summary>
        private void DrawInspector()
        {
            if (selected == null)
            {
                GUILayout.Space(24);
                GUILayout.Label("Choose a piece to get started");
                GUILayout.Label("Library: choose a category and type, or search all installed pieces.\n\nPlaced: select an existing piece to move, snap or edit. You can also click it in the world.\n\nTerrain: rebuild applied earthworks and access diagnostics.",
                    new GUIStyle(GUI.skin.label) { wordWrap = true });
                return;
            }
            var state = HighwaysSave.State(selected);
            // Draws nothing when the piece has no record or its stored definition id is not in the
            // catalogue.
            if (state == null || !Catalogue.ById.TryGetValue(state.Definition, out RoadDefinition def)) return;
            // Connectors and kink fixers take their definition from the instance, not the stored
            // id, so the inspector describes the actual geometry.
            if (JointConnector.Is(state)) def = Catalogue.Find(selected);
            if (def.Shape == "RailKinkFixer")
            {
                def = Catalogue.Find(selected);
                GUILayout.Label("Rail kink fixer: snap a Start track to the incoming mainline; pitch and roll level out at End.");
            }
            if (def.Shape == "KinkFixer")
            {
                def = Catalogue.Find(selected);
                KinkProfile profile = KinkFixer.Profile(selected, def);
                // Profile angles are in radians and are shown in degrees; a pitch of 0.05 rad
                // reads 2.86.
                GUILayout.Label("Kink fixer: pitch " + (profile.Pitch * 180 / Math.PI).ToString("F2") + " degrees, roll " +
                    (profile.Roll * 180 / Math.PI).ToString("F2") + " degrees -> level exit. Heading retained.");
                GUILayout.Label("Snap Start to the incoming road. Snap the next road to End. Earthworks follow the banked surface.");
            }
            GUILayout.Label(def.Label);
            GUILayout.BeginHorizontal();
            bool followSelection = GUILayout.Toggle(autoCentreCamera, "Auto-centre camera");
            // The camera preference is saved into the current save, and switching it takes effect
            // at once.
            if (followSelection != autoCentreCamera)
            {
                autoCentreCamera = followSelection;
                if (HighwaysSave.Current != null) HighwaysSave.Current.AutoCentreCamera = followSelection;
                if (followSelection) Safe(FocusSelected); else ReleaseCamera();
            }
            if (!autoCentreCamera && GUILayout.Button("Centre camera")) Safe(FocusSelected);
            if (focusedCamera != null && GUILayout.Button("Return to vessel")) ReleaseCamera();
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(RoadCollision.Status)) GUILayout.Label("Collision: " + RoadCollision.Status);
            GUILayout.BeginHorizontal();
            // Generated connectors cannot switch variants, so the button is disabled for them.
            GUI.enabled = !JointConnector.Is(state);
            if (GUILayout.Button("Apply library variant")) Safe(() =>
            {
                // A variant must share the family and shape, and for rail also the model, because
                // only that kind of swap keeps the piece's start fixed.
                if (choices.Count == 0 || chooseFamily || chooseShape) throw new InvalidOperationException("Choose a library variant first.");
                var variant = choices[variantIndex];
                if (variant.Family != def.Family || variant.Shape != def.Shape)
                    throw new InvalidOperationException("Choose a variant of this road family and shape. Different road types need a new piece.");
                if (def.IsRail && variant.Model != def.Model)
                    throw new InvalidOperationException("Choose a variant of this CXK model, or place the other piece separately.");
                KKAdapter.SetVariant(selected, variant);
                // The old connection records no longer match the new geometry, so they are dropped
                // and the earthworks marked for recalculation.
                HighwaysSave.Disconnect(selected.UUID);
                state.Definition = variant.Id; state.Dirty = true;
                ClearPreview();
                if (variant.Elevated) BuildPiers(selected, variant);
                if (variant.HasEditableSign)
                {
                    state.SignBoard = variant.SignBoard ?? "Portrait";
                    // Re-selecting rebuilds the sign draft from the updated record and repaints
                    // its preview.
                    Select(selected);
                }
                status = "Variant changed; the starting connection stayed fixed. Recalculate applied earthworks.";
            });
            GUI.enabled = true;
            if (GUILayout.Button("Duplicate")) Safe(() => Duplicate(state, def));
            // Camera and joint go first because the camera anchor and preview are children of the
            // static about to be removed; the static is removed from KK, then its record, and the
            // terrain is rebuilt without it.
            if (GUILayout.Button("Delete")) Safe(() =>
            {
                ReleaseCamera(); ClearJoint();
                string uuid = selected.UUID;
                KerbalKonstructs.API.RemoveStatic(uuid);
                RoadRegistry.Remove(HighwaysSave.Current.Roads, uuid);
                selected = null; ClearPreview();
                Earthworks.Rebuild();
                status = "Removed the piece and its earthworks from this save.";
            });
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Move (m)", GUILayout.Width(65));
            moveStep = GUILayout.TextField(moveStep, GUILayout.Width(90));
            GUILayout.Label("Rotate (°)", GUILayout.Width(70));
            rotateStep = GUILayout.TextField(rotateStep, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            // Both steps must parse as positive values up to the given caps (100000 m, 180°); the
            // movement and rotation rows are disabled separately when their value is invalid.
            bool moveStepOk = EditorSteps.TryParse(moveStep, 100000, out double moveMetres);
            bool rotateStepOk = EditorSteps.TryParse(rotateStep, 180, out double rotateDegrees);
            if (!moveStepOk || !rotateStepOk) GUILayout.Label("Enter a positive movement up to 100000 m and rotation up to 180°. Decimals are allowed.");
            GUI.enabled = moveStepOk;
            GUILayout.BeginHorizontal();
            // Move takes right, forward, up and yaw in that order, all in the piece's own axes.
            if (GUILayout.Button("←")) Move(-(float)moveMetres, 0, 0, 0);
            if (GUILayout.Button("→")) Move((float)moveMetres, 0, 0, 0);
            if (GUILayout.Button("Forward")) Move(0, (float)moveMetres, 0, 0);
            if (GUILayout.Button("Back")) Move(0, -(float)moveMetres, 0, 0);
            if (GUILayout.Button("Up")) Move(0, 0, (float)moveMetres, 0);
            if (GUILayout.Button("Down")) Move(0, 0, -(float)moveMetres, 0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUI.enabled = rotateStepOk;
            if (GUILayout.Button("Rotate −" + rotateStep + "°")) Move(0, 0, 0, -(float)rotateDegrees);
            if (GUILayout.Button("Rotate +" + rotateStep + "°")) Move(0, 0, 0, (float)rotateDegrees);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // Connector choice and snap controls appear only for pieces that have connectors.
            if (def.Connectors.Count > 0)
            {
                GUILayout.Label("Source connection");
                int previousSourceEnd = sourceEnd;
                sourceEnd = GUILayout.SelectionGrid(Mathf.Clamp(sourceEnd, 0, def.Connectors.Count - 1), def.Connectors.Select(c => c.Name).ToArray(), 3);
                // A joint is built from the chosen source end, so changing the end discards it.
                if (previousSourceEnd != sourceEnd) ClearJoint();
                // Index 0 is always the nearest matching target; the other entries map to the
                // target's connectors in order, with eight for rail and four for roads.
                string[] targets = def.IsRail
                    ? new[] { "Nearest target" }.Concat(Enumerable.Range(1, 8).Select(i => "Target " + i)).ToArray()
                    : new[] { "Nearest target", "First target", "Second target", "Third target", "Fourth target" };
                targetEnd = GUILayout.SelectionGrid(Mathf.Clamp(targetEnd, 0, targets.Length - 1), targets, 3);
                if (GUILayout.Button(waitingForTarget ? "Cancel snapping" : "Snap this end to another piece…"))
                {
                    ClearJoint();
                    waitingForTarget = !waitingForTarget;
                    // Entering snap mode opens the Placed tab with the search cleared so every
                    // loaded target is listed.
                    if (waitingForTarget) { browserTab = 1; objectSearch = ""; objectsScroll = Vector2.zero; }
                }
            }
            DrawJointTools(def);
            if (def.IsRail)
            {
                GUILayout.Label("CXK track: snap matching Railway or Subway connections. Original switch controls remain clickable.");
                GUILayout.Label("Uses CXK's own colliders, foundations and supports.");
            }
            else if (def.Shape == "ElevatorPole" || def.Shape == "ElevatorStation")
            {
                GUILayout.Label("3.75 m elevator pole. Match Bottom and Top; stations connect to Services on the east side.");
                if (def.Shape == "ElevatorStation") GUILayout.Label("Close the editor and click the station to control its support mode and landing arms in Kerbin Services.");
            }
            else
            {
            // Sign pieces stop after the sign editor, except Services pieces, which go on to the
            // earthworks section.
            if (def.HasEditableSign) { DrawSign(state); if (def.Family != "Services") return; }
            if (def.Family == "Services") GUILayout.Label("Grey concrete foundations and cuttings follow this module's paving footprint.");
            if (def.Family == "Furniture")
            {
                // Lamps only offer the lighting choice; other furniture has no further controls.
                if (def.Shape == "Lamp") { GUILayout.Label("Night lighting"); Choice(ref state.Lighting, "Auto", "On", "Off"); }
                return;
            }
            if (def.Elevated)
            {
                if (GUILayout.Button("Rebuild concrete piers to terrain")) Safe(() => BuildPiers(selected, def));
                GUILayout.Label(def.Shape == "Bridge" ? "Bridge decks preserve terrain below them. Use grade pieces at approaches." : "Junction decks use cutting clearance; open space below stays unfilled.");
                // Bridges keep the terrain below them and return before the earthworks section;
                // other elevated decks continue into it.
                if (def.Shape == "Bridge") return;
            }
            // Pieces that cannot carry earthworks stop here.
            if (!Earthworks.CanApply(def)) return;
            GUILayout.Label("Earthworks: " + state.Applied.Count + " applied segments" + (state.Dirty ? " · needs recalculation" : ""));
            GUILayout.BeginHorizontal();
            // ClearPreview raises previewGeneration first, so an older preview coroutine stops and
            // the new one runs with the fresh value.
            if (GUILayout.Button("Preview")) Safe(() =>
            {
                ClearPreview();
                var segments = Earthworks.Preview(selected, def);
                if (segments.Count == 0) { status = "This piece has no ground footprint."; return; }
                StartCoroutine(DrawEarthPreview(segments, previewGeneration));
            });
            GUI.enabled = !Earthworks.IsBuilding;
            if (GUILayout.Button("Apply / recalculate")) Safe(() =>
            {
                // Reuses a finished preview so the applied result is exactly what was shown;
                // without one it samples again.
                var applied = earthPreview ?? Earthworks.Preview(selected, def);
                if (applied.Count == 0) throw new InvalidOperationException("This piece has no ground footprint.");
                // Applied segments are replaced, not merged, so recalculating never duplicates old
                // segments.
                state.Applied.Clear();
                state.Applied.AddRange(applied);
                state.Dirty = false;
                ClearPreview();
                Earthworks.Rebuild();
                status = def.Family == "Services" ? "Building grey concrete foundations and refreshing Services cuttings." : "Building closed fill 250 m below the road and refreshing KK cuttings.";
            });
            GUI.enabled = true;
            // Clears this piece's segments and rebuilds, which removes only its earthworks.
            if (GUILayout.Button("Remove")) Safe(() =>
            {
                state.Applied.Clear();
                state.Dirty = false;
                ClearPreview();
                Earthworks.Rebuild();
                status = "Removed this piece's earthworks.";
            });
            GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Steps the selected piece in its local frame. For example, Forward with step 10 moves it
        /// 10 m along its own forward axis; rotation turns it about its local up.
        /// </summary>
        private void Move(float right, float forward, float up, float yaw)
        {
            Safe(() =>
            {
                Transform tr = selected.gameObject.transform;
                // A moved piece no longer sits on its snapped ends, so its connection records are
                // dropped before the move.
                HighwaysSave.Disconnect(selected.UUID);
                tr.position += tr.right * right + tr.forward * forward + tr.up * up;
                if (yaw != 0) tr.Rotate(Vector3.up, yaw, Space.Self);
                // The static's Update runs after the transform has changed, then the record is
                // flagged for earthwork recalculation and the stale preview cleared.
                selected.Update();
                RoadState state = HighwaysSave.State(selected);
                if (state != null) state.Dirty = true;
                ClearPreview();
            });
        }

        /// <summary>
        /// Places a new static of the same definition, then overrides its transform to sit 8 m to
        /// the right of the original with the same rotation.
        /// </summary>
        private void Duplicate(RoadState state, RoadDefinition def)
        {
            var original = selected;
            var tr = original.gameObject.transform;
            var clone = KKAdapter.Place(def, original.RefLatitude, original.RefLongitude, .2f, 0f);
            clone.gameObject.transform.SetPositionAndRotation(tr.position + tr.right * 8, tr.rotation);
            clone.Update();
            // The clone gets a copy of the record under its own UUID, so its text and settings can
            // change without touching the original.
            HighwaysSave.Current.Roads[clone.UUID] = state.Copy(clone.UUID);
            // Every RoadModule on the clone is told about the static update so it reflects the
            // copied record.
            foreach (var module in clone.gameObject.GetComponentsInChildren<RoadModule>(true)) module.StaticObjectUpdate();
            Select(clone);
            status = "Duplicated piece. Text and settings can now be edited independently.";
        }

        /// <summary>
        /// Deactivates before Destroy because Destroy only takes effect at the end of the frame, so
        /// the preview vanishes at once.
        /// </summary>
        private void ClearJointPreview()
        {
            if (jointPreview != null) { jointPreview.SetActive(false); UnityEngine.Object.Destroy(jointPreview); }
            jointPreview = null; jointPlan = null;
        }

        /// <summary>
        /// Clears the preview, the target and the choosing flag together.
        /// </summary>
        private void ClearJoint()
        {
            ClearJointPreview(); jointTarget = null; waitingForJoint = false;
        }

        /// <summary>
        /// Joint tools for road profiles only: rail pieces, pieces without connectors, and source
        /// ends whose profile is not in the listed set get nothing.
        /// </summary>
        private void DrawJointTools(RoadDefinition definition)
        {
            if (definition.IsRail || definition.Connectors.Count == 0) return;
            Connector source = definition.Connectors[Mathf.Clamp(sourceEnd, 0, definition.Connectors.Count - 1)];
            if (new[] { "D3M", "D3", "D2", "S2", "Slip" }.Contains(source.Profile) == false) return;
            GUILayout.Space(8);
            GUILayout.Label("Joint connector", GUI.skin.box);
            GUILayout.Label("Generate a road between exposed ends. Matching profile, 2–250 m gap, up to 5% grade. Existing pieces stay in place.",
                new GUIStyle(GUI.skin.label) { wordWrap = true });
            bool elevated = GUILayout.Toggle(jointElevated, "Bridge supports (keep the space below open)");
            // Bridge supports change the plan, so toggling them discards the preview.
            if (elevated != jointElevated) { jointElevated = elevated; ClearJointPreview(); }
            if (GUILayout.Button(waitingForJoint ? "Cancel choosing target" : "Choose another road to connect…"))
            {
                // The toggle result is taken before ClearJoint, which resets waitingForJoint;
                // starting a joint also cancels snap mode.
                bool start = !waitingForJoint;
                ClearJoint();
                waitingForJoint = start;
                waitingForTarget = false;
                if (start) { browserTab = 1; objectSearch = ""; objectsScroll = Vector2.zero; status = "Click the other road, or choose it in Placed. Then choose its endpoint below."; }
            }
            if (jointTarget?.gameObject != null)
            {
                RoadDefinition targetDefinition = Catalogue.Find(jointTarget);
                if (targetDefinition == null) { ClearJoint(); return; }
                GUILayout.Label("Target: " + targetDefinition.Label);
                // Only target ends with the same profile and a half-width within 0.001 are
                // offered.
                Connector[] targets = targetDefinition.Connectors.Where(c => c.Profile == source.Profile && Math.Abs(c.HalfWidth - source.HalfWidth) < .001).ToArray();
                if (targets.Length == 0) GUILayout.Label("No matching endpoints on that piece.");
                foreach (Connector end in targets)
                    if (GUILayout.Button("Preview to " + end.Name)) Safe(() => PreviewJoint(source, end));
            }
            if (jointPlan != null)
            {
                GUILayout.Label("Preview: " + jointPlan.Curve.Length.ToString("F1") + " m · cyan road has no collision until placed.");
                if (GUILayout.Button("Place connecting road", GUILayout.Height(32))) Safe(() =>
                {
                    KKStatic placed = JointConnector.Place(jointPlan);
                    Select(placed);
                    status = "Placed connecting road, collision and terrain. Both existing roads stayed in place.";
                });
            }
            // Cancel appears once a target or plan exists and clears the whole joint workflow.
            if ((jointTarget != null || jointPlan != null) && GUILayout.Button("Cancel connector")) ClearJoint();
        }

        /// <summary>
        /// Builds the connector plan and a cyan preview from the plan's template model, parented to
        /// the source piece at the start connector. If anything fails after instantiation, the
        /// half-built object is destroyed and the error is rethrown for Safe.
        /// </summary>
        private void PreviewJoint(Connector start, Connector end)
        {
            ClearJointPreview();
            JointPlan plan = JointConnector.Plan(selected, start, jointTarget, end, jointElevated);
            var prefab = GameDatabase.Instance.GetModelPrefab(KKAdapter.PrefabUrl(KKAdapter.GetModel(plan.Template.Model), plan.Template.Variant));
            if (prefab == null) throw new InvalidOperationException("The connector preview template is unavailable.");
            var gameObj = UnityEngine.Object.Instantiate(prefab);
            gameObj.name = "KH joint connector preview";
            // The object is kept inactive while it is configured, so it is never shown half set
            // up.
            gameObj.SetActive(false);
            try
            {
                gameObj.transform.SetParent(selected.gameObject.transform, false);
                gameObj.transform.localPosition = start.Position;
                gameObj.transform.localRotation = Quaternion.LookRotation(start.Direction, start.Up);
                gameObj.transform.localScale = Vector3.one;
                // Layer 2 is Unity's Ignore Raycast layer; together with the disabled colliders,
                // the preview cannot be clicked or collided with.
                foreach (var child in gameObj.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 2;
                foreach (var collider in gameObj.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                // JointMesh reshapes the template along the planned curve.
                var mesh = gameObj.AddComponent<JointMesh>(); mesh.Apply(plan.Curve, plan.Curve.Save());
                foreach (var renderer in gameObj.GetComponentsInChildren<MeshRenderer>(true))
                    OwnedMaterial.For(renderer).color = new Color(.2f, 1, 1);
                // jointPreview and jointPlan are set only after every step has succeeded, so a
                // failure leaves no stale plan behind.
                jointPreview = gameObj; jointPlan = plan; gameObj.SetActive(true);
                status = "Preview ready. Check the route, then place the connecting road.";
            }
            catch
            {
                UnityEngine.Object.Destroy(gameObj); throw;
            }
        }

        /// <summary>
        /// Aligns the selected piece's chosen end to a target connector, then rewrites the link
        /// records in both directions. It throws with a user message when the pieces or ends cannot
        /// be joined.
        /// </summary>
        private void Snap(KKStatic target)
        {
            RoadDefinition sourceDefinition = Catalogue.Find(selected), targetDefinition = Catalogue.Find(target);
            if (sourceDefinition == null || targetDefinition == null || sourceDefinition.Connectors.Count == 0 || targetDefinition.Connectors.Count == 0)
                throw new InvalidOperationException("Both pieces need compatible road connections.");
            var source = sourceDefinition.Connectors[Mathf.Clamp(sourceEnd, 0, sourceDefinition.Connectors.Count - 1)];
            // Kink fixers must attach their Start first; rail fixers accept any connector whose
            // name begins with Start.
            if (sourceDefinition.Shape == "RailKinkFixer" && !source.Name.StartsWith("Start"))
                throw new InvalidOperationException("Snap a Start track to the incoming mainline first.");
            if (sourceDefinition.Shape == "KinkFixer" && source.Name != "Start")
                throw new InvalidOperationException("Snap the kink fixer's Start to the incoming road, then attach the next road to its level End.");
            // Candidates share the source profile and a half-width within 0.02.
            var candidates = targetDefinition.Connectors.Where(c => c.Profile == source.Profile && Math.Abs(c.HalfWidth - source.HalfWidth) < .02).ToArray();
            if (candidates.Length == 0) throw new InvalidOperationException("No matching target connection. Use a transition piece.");
            Vector3 sourcePoint = selected.gameObject.transform.TransformPoint(source.Position);
            // With targetEnd 0, the candidate nearest in world space is chosen by squared
            // distance. Otherwise the explicit connector is taken from all target connectors, for
            // example targetEnd 2 gives Connectors[1], which is why it is checked again below.
            var targetConnector = targetEnd == 0
                ? candidates.OrderBy(c => (target.gameObject.transform.TransformPoint(c.Position) - sourcePoint).sqrMagnitude).First()
                : targetDefinition.Connectors[Mathf.Clamp(targetEnd - 1, 0, targetDefinition.Connectors.Count - 1)];
            if (source.Profile != targetConnector.Profile || Math.Abs(source.HalfWidth - targetConnector.HalfWidth) > 0.02)
                throw new InvalidOperationException("Connection widths do not match. Use a road transition piece.");
            // PrecisionSnap moves the selected piece; the target stays where it is.
            PrecisionSnap.Apply(selected, sourceDefinition, source, target, targetDefinition, targetConnector);
            // Old links are cleared on all of the selected piece's ends and on the chosen target
            // end, so neither end keeps a link to a third piece.
            HighwaysSave.Disconnect(selected.UUID);
            HighwaysSave.DisconnectEnd(selected.UUID, source.Name);
            HighwaysSave.DisconnectEnd(target.UUID, targetConnector.Name);
            // Links are stored on both pieces as "uuid:connectorName", each pointing at the other.
            HighwaysSave.State(selected).Connections[source.Name] = target.UUID + ":" + targetConnector.Name;
            HighwaysSave.State(target).Connections[targetConnector.Name] = selected.UUID + ":" + source.Name;
            HighwaysSave.State(selected).Dirty = true;
            ClearPreview();
            waitingForTarget = false;
            // Only the moved piece is flagged for earthwork recalculation; collision is refreshed
            // because geometry changed.
            RoadCollision.RequestRefresh();
            status = "Snapped " + source.Name + " to " + targetConnector.Name + " in a shared precision frame. Recalculate earthworks if needed.";
        }


        /// <summary>
        /// Sign editor working on signDraft. A copy is taken before the controls each frame and
        /// pushed to undo only if a control changed something, so one undo step covers one edit.
        /// </summary>
        private void DrawSign(RoadState state)
        {
            if (signDraft == null) signDraft = state.Copy(state.Uuid);
            var before = signDraft.Copy(signDraft.Uuid);
            bool changed = false;
            bool flagMode = GUILayout.Toggle(signDraft.FlagMode, "Use a flag image instead of editable text");
            if (flagMode != signDraft.FlagMode) { signDraft.FlagMode = flagMode; changed = true; }
            // Choice returns whether it changed the value, and each result is ORed into changed so
            // any control triggers a repaint.
            changed |= Choice(ref signDraft.Background, "Blue", "Green", "White", "Black");
            if (flagMode)
            {
                GUILayout.Label("Flag texture URL (GameData-relative, without extension)");
                string value = GUILayout.TextField(signDraft.Flag ?? "");
                if (value != signDraft.Flag) { signDraft.Flag = value; changed = true; }
                if (GUILayout.Button(flagBrowser ? "Close flag picker" : "Choose an installed flag…")) flagBrowser = !flagBrowser;
                if (flagBrowser)
                {
                    flagsScroll = GUILayout.BeginScrollView(flagsScroll, GUILayout.Height(130));
                    // Lists every loaded texture whose path contains /Flags/, labelled by the part
                    // after the last slash; picking one stores the full texture name.
                    foreach (var texture in GameDatabase.Instance.databaseTexture.Where(t => t.name.IndexOf("/Flags/", StringComparison.OrdinalIgnoreCase) >= 0))
                        if (GUILayout.Button(texture.name.Substring(texture.name.LastIndexOf('/') + 1)))
                        {
                            signDraft.Flag = texture.name;
                            changed = true;
                            flagBrowser = false;
                        }
                    GUILayout.EndScrollView();
                }
            }
            else
            {
                string[] layouts = SignDesign.Layouts(signDraft.SignKind);
                // A layout missing from the list shows as the first entry, but nothing is written
                // until another layout is clicked.
                int current = Math.Max(0, Array.IndexOf(layouts, signDraft.Layout));
                int chosen = GUILayout.SelectionGrid(current, layouts, 2, new GUIStyle(GUI.skin.button) { wordWrap = true });
                if (chosen != current)
                {
                    signDraft.Layout = layouts[chosen];
                    // A new layout gets its defaults first; Countdown and Motorway restrictions
                    // then seed their own values on top.
                    SignExpansion.Defaults(signDraft);
                    if (signDraft.Layout == "Countdown") signDraft.SignValue = "3";
                    if (signDraft.Layout == "Motorway restrictions") SignDesign.MotorwayRestrictions(signDraft);
                    changed = true;
                }
                bool fork = signDraft.Layout == "Fork";
                if (signDraft.Layout == "Freeform") changed |= DrawFreeform();
                else if (SignExpansion.IsInformation(signDraft.SignKind))
                {
                    changed |= TextField("Heading (up to two short lines)", ref signDraft.Destinations, true);
                    changed |= TextField("Distance / secondary text", ref signDraft.Distance);
                    changed |= TextField("Bottom line", ref signDraft.Supplement);
                    if (signDraft.Layout.StartsWith("Services") || signDraft.Layout == "Next services distance" || signDraft.Layout == "Combined services")
                        changed |= TextField("Facilities, separated by commas", ref signDraft.Facilities);
                    // The lambda sets the captured changed flag synchronously inside Safe, so the
                    // conversion is recorded in the same frame.
                    if (GUILayout.Button("Copy this preset into a freeform layout")) Safe(() =>
                    {
                        SignDesign.MakeFreeform(signDraft);
                        signElement = 0;
                        changed = true;
                    });
                }
                else if (signDraft.Layout == "Motorway restrictions")
                {
                    changed |= TextField("Heading", ref signDraft.Junction);
                    changed |= TextField("Prefix (for example NO)", ref signDraft.Supplement);
                    changed |= TextField("Restrictions (up to 10 lines)", ref signDraft.Destinations, true);
                    if (GUILayout.Button("Copy this preset into a freeform layout")) Safe(() =>
                    {
                        SignDesign.MakeFreeform(signDraft);
                        signElement = 0;
                        changed = true;
                    });
                }
                else if (signDraft.Layout == "Motorway route")
                {
                    changed |= TextField("Route text", ref signDraft.Route);
                    if (GUILayout.Button("Copy this preset into a freeform layout")) Safe(() =>
                    {
                        SignDesign.MakeFreeform(signDraft);
                        signElement = 0;
                        changed = true;
                    });
                }
                else if (SignDesign.Legacy.Contains(signDraft.Layout) || signDraft.Layout == "Roundabout diagram" || signDraft.Layout == "Destination list" || SignDesign.Direction.Contains(signDraft.Layout))
                {
                    // One set of fields serves several layouts with different labels: Fork uses
                    // left and right forks, Roundabout diagram uses ahead, exit and right.
                    changed |= TextField(fork ? "Left fork destinations" : signDraft.Layout == "Roundabout diagram" ? "Ahead destinations" : "Destinations / road name", ref signDraft.Destinations, true);
                    changed |= TextField(fork ? "Left fork route" : signDraft.Layout == "Roundabout diagram" ? "Ahead route" : "Route", ref signDraft.Route);
                    if (signDraft.Layout == "Fork" || signDraft.Layout == "Left exit" || signDraft.Layout == "Right exit" || signDraft.Layout == "Roundabout diagram")
                    {
                        changed |= TextField(fork ? "Right fork destinations" : "Exit / left destinations", ref signDraft.Exit, true);
                        changed |= TextField(fork ? "Right fork route" : "Exit / left route", ref signDraft.ExitRoute);
                    }
                    if (signDraft.Layout == "Roundabout diagram") { changed |= TextField("Right destinations", ref signDraft.RightDestinations, true); changed |= TextField("Right route", ref signDraft.RightRoute); }
                    if (signDraft.Layout == "Confirmation" || signDraft.Layout == "Destination list") changed |= TextField("Distances (one per destination line)", ref signDraft.Distance, true);
                    if (signDraft.Layout == "Destination list") GUILayout.Label("Up to 12 destination lines at the fixed letter size.");
                    if (signDraft.Layout == "Exit board" || signDraft.Layout == "Junction plate") changed |= TextField("Junction number", ref signDraft.Junction);
                    if (signDraft.Layout == "Countdown") { changed |= TextField("Countdown bars (1, 2 or 3)", ref signDraft.SignValue); changed |= TextField("Distance label (optional)", ref signDraft.Supplement); }
                    // Clears the text fields of these layouts in one step; Supplement and
                    // SignValue are kept.
                    if (GUILayout.Button("Clear sign text")) { signDraft.Destinations = signDraft.Route = signDraft.Exit = signDraft.ExitRoute = signDraft.RightDestinations = signDraft.RightRoute = signDraft.Junction = signDraft.Distance = ""; changed = true; }
                    if (GUILayout.Button("Copy this preset into a freeform layout")) Safe(() =>
                    {
                        SignDesign.MakeFreeform(signDraft);
                        signElement = 0;
                        changed = true;
                    });
                }
                else
                {
                    // Value field for speed limits, for layouts ending in limit other than End
                    // limit, and for Steep hill, which takes a gradient.
                    if (signDraft.Layout == "Speed limit" || (signDraft.Layout.EndsWith("limit") && signDraft.Layout != "End limit") || signDraft.Layout == "Steep hill")
                        changed |= TextField(signDraft.Layout == "Steep hill" ? "Gradient (%)" : "Value (include units for restrictions)", ref signDraft.SignValue);
                    changed |= TextField("Supplementary plate (up to two short lines)", ref signDraft.Supplement, true);
                }
            }
            changed |= Choice(ref signDraft.Lighting, "Auto", "On", "Off");
            // Control edits push their own undo entry here; canvas drags do not, because
            // DrawSignCanvas pushes once on mouse-down.
            if (changed) { signUndo.Push(before); Safe(PaintPreview); }
            changed = DrawSignCanvas();
            if (changed) Safe(PaintPreview);
            GUILayout.BeginHorizontal();
            GUI.enabled = signUndo.Count > 0;
            // Numeric caches are cleared so the fields re-read the restored values.
            if (GUILayout.Button("Undo edit")) { signDraft = signUndo.Pop(); signInputs.Clear(); Safe(PaintPreview); }
            GUI.enabled = true;
            // The current draft is pushed first, so returning to the applied sign can itself be
            // undone.
            if (GUILayout.Button("Reset to applied sign")) { signUndo.Push(signDraft.Copy(signDraft.Uuid)); signDraft = state.Copy(state.Uuid); signInputs.Clear(); Safe(PaintPreview); }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(overflow)) GUILayout.Label(overflow);
            // Applying is blocked while the painter reports overflow.
            GUI.enabled = string.IsNullOrEmpty(overflow);
            if (GUILayout.Button("Apply sign text / image")) Safe(() =>
            {
                // Only appearance is copied into the saved record, and every RoadModule on the
                // piece is repainted from it.
                signDraft.CopyAppearanceTo(state);
                foreach (var module in selected.gameObject.GetComponentsInChildren<RoadModule>(true)) { module.Repaint(state); }
                status = "Sign updated. Text size stays fixed; changes belong to this sign and save.";
            });
            GUI.enabled = true;
        }

        /// <summary>
        /// Freeform element editor. Elements are drawn in list order, so a later element is painted
        /// over an earlier one; the list is capped at 64.
        /// </summary>
        private bool DrawFreeform()
        {
            bool changed = false;
            var elements = signDraft.SignElements;
            GUILayout.Label("Freeform: select an element to drag it on the preview. List order is back to front.");
            GUILayout.BeginHorizontal();
            foreach (string add in new[] { "Text", "Route", "Arrow", "Symbol", "Panel" })
                if (GUILayout.Button("+ " + add) && elements.Count < 64)
                {
                    SignElement fresh = add == "Arrow" ? SignDesign.Arrow(420, 250, 140, 250, -90)
                        : add == "Panel" ? SignDesign.Panel(60, 60, 400, 150, "Green") : add == "Symbol" ? SignDesign.Symbol("Roundabout diagram", 300, 100, 350, 350, "Ink") : SignDesign.Text(add == "Route" ? "M1" : "Space Centre", 60, 70, 900, .75f, add, "Left", "Ink");
                    // New text and route elements are made as tall as the board minus 140.
                    if (add == "Text" || add == "Route") fresh.Height = SignDesign.Height(signDraft) - 140;
                    elements.Add(fresh);
                    signElement = elements.Count - 1;
                    changed = true;
                }
            GUILayout.EndHorizontal();
            if (elements.Count == 0) { GUILayout.Label("Blank board. Add an element above."); return changed; }
            signElement = Mathf.Clamp(signElement, 0, elements.Count - 1);
            // Rows are labelled with a 1-based index, the kind and the first line of the text.
            signElement = GUILayout.SelectionGrid(signElement, elements.Select((e, i) => (i + 1) + " " + e.Kind + " " + (e.Text ?? "").Split('\n')[0]).ToArray(), 2, new GUIStyle(GUI.skin.button) { wordWrap = true });
            var current = elements[signElement];
            if (current.Kind == "Text" || current.Kind == "Route")
            {
                changed |= TextField("Text (fixed size)", ref current.Text, true);
                string key = "LetterSize" + signElement;
                GUILayout.Label("Letter size (0.25–4)");
                // The cache is refreshed from the element unless this field is focused, so typing
                // "0." is not reset to the stored number mid-edit.
                if (!signInputs.ContainsKey(key) || GUI.GetNameOfFocusedControl() != key) signInputs[key] = Numbers.S(current.Size);
                GUI.SetNextControlName(key);
                var output = GUILayout.TextField(signInputs[key]);
                if (output != signInputs[key])
                {
                    signInputs[key] = output;
                    // Text that is unparsable, NaN, infinite or outside the accepted range stays
                    // in the box but leaves the element unchanged.
                    if (double.TryParse(output, NumberStyles.Float, Numbers.Culture, out double size) && !double.IsNaN(size) && !double.IsInfinity(size) && size >= .25 && size <= 4)
                        { current.Size = (float)size; changed = true; }
                }
                changed |= Choice(ref current.Align, "Left", "Centre", "Right");
            }
            if (current.Kind == "Symbol")
            {
                string[] symbols = new[] { "Motorway", "Roundabout diagram", "Slash" }
                    .Concat(SignDesign.Warning).Concat(SignDesign.Regulatory).Concat(SignDesign.Mandatory)
                    .Concat(new[] { "Stop", "Give way", "Telephone", "Refuge", "Exit chevrons", "Motorway end slash" })
                    .Concat(SignExpansion.FacilitySymbols).Concat(SignExpansion.Lanes).ToArray();
                string[] names = symbols.Select(symbol => symbol == "Motorway" ? "Preston By-pass" : symbol).ToArray();
                int previous = Math.Max(0, Array.IndexOf(symbols, current.Text));
                int chosen = GUILayout.SelectionGrid(previous, names, 3, new GUIStyle(GUI.skin.button) { wordWrap = true });
                if (chosen != previous) { current.Text = symbols[chosen]; changed = true; }
            }
            changed |= Choice(ref current.Style, SignDesign.Colours);
            changed |= ElementNumber("X", ref current.X);
            changed |= ElementNumber("Y", ref current.Y);
            changed |= ElementNumber("Width", ref current.Width);
            changed |= ElementNumber("Height", ref current.Height);
            if (current.Kind == "Arrow") changed |= ElementNumber("Arrow angle (−90 = up)", ref current.Angle);
            GUILayout.BeginHorizontal();
            // The board is 1024 units wide; an element 400 wide gets X = 312.
            if (GUILayout.Button("Centre horizontally")) { current.X = (1024 - current.Width) / 2; changed = true; }
            if (GUILayout.Button("Centre vertically")) { current.Y = (SignDesign.Height(signDraft) - current.Height) / 2; changed = true; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Moving one step back means one place earlier in the list, so it is drawn beneath its
            // neighbour; the index follows the element.
            if (GUILayout.Button("Back one") && signElement > 0) { elements.RemoveAt(signElement); elements.Insert(--signElement, current); changed = true; }
            if (GUILayout.Button("Forward one") && signElement < elements.Count - 1) { elements.RemoveAt(signElement); elements.Insert(++signElement, current); changed = true; }
            // The copy is offset 12 units right and down so it is visible, and becomes the current
            // element.
            if (GUILayout.Button("Copy element") && elements.Count < 64) { var copy = current.Copy(); copy.X += 12; copy.Y += 12; elements.Add(copy); signElement = elements.Count - 1; changed = true; }
            // The index can now be past the end; it is clamped on the next draw before use.
            if (GUILayout.Button("Remove element")) { elements.RemoveAt(signElement); changed = true; }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>
        /// Integer field for an element property using the same focus-aware cache as the letter
        /// size. It returns true only when the text parses and differs from the current value.
        /// </summary>
        private bool ElementNumber(string label, ref int value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(195));
            string key = label + signElement;
            if (!signInputs.ContainsKey(key) || GUI.GetNameOfFocusedControl() != key) signInputs[key] = value.ToString(Numbers.Culture);
            GUI.SetNextControlName(key);
            string output = GUILayout.TextField(signInputs[key]);
            signInputs[key] = output;
            GUILayout.EndHorizontal();
            if (!int.TryParse(output, NumberStyles.Integer, Numbers.Culture, out int parsed) || parsed == value) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Shows the painted sign at 320 px wide and lets freeform elements be picked and dragged.
        /// Board units map to screen with scale 320 / 1024 = 0.3125, so a board 512 high is drawn
        /// 160 px high.
        /// </summary>
        private bool DrawSignCanvas()
        {
            if (preview == null) return false;
            float width = 320f, height = width * SignDesign.Height(signDraft) / 1024f;
            Rect area = GUILayoutUtility.GetRect(width, height, GUILayout.Width(width), GUILayout.Height(height));
            GUI.DrawTexture(area, preview);
            // Picking and dragging are only offered for freeform text signs, not flags or presets.
            if (signDraft.Layout != "Freeform" || signDraft.FlagMode) return false;
            var elements = signDraft.SignElements;
            signElement = Mathf.Clamp(signElement, 0, Math.Max(0, elements.Count - 1));
            if (elements.Count > 0)
            {
                var selectedElement = elements[signElement];
                float scale = width / 1024f;
                Rect rect = new Rect(area.x + selectedElement.X * scale, area.y + selectedElement.Y * scale, selectedElement.Width * scale, selectedElement.Height * scale);
                Color oldColour = GUI.color; GUI.color = Color.yellow;
                // Four 1 px strips draw a yellow outline of the selected element.
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.yMax, rect.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 1, rect.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax, rect.y, 1, rect.height), Texture2D.whiteTexture);
                GUI.color = oldColour;
            }
            Event input = Event.current;
            if (input.type == EventType.MouseDown && input.button == 0 && area.Contains(input.mousePosition))
            {
                // Converts the click back to board units; one factor serves both axes because the
                // height is scaled by the same ratio as the width.
                float x = (input.mousePosition.x - area.x) * 1024f / width, y = (input.mousePosition.y - area.y) * 1024f / width;
                // Hit-testing runs from the end of the list, so the topmost element wins; one undo
                // entry is pushed per drag.
                for (int i = elements.Count - 1; i >= 0; i--)
                    if (new Rect(elements[i].X, elements[i].Y, elements[i].Width, elements[i].Height).Contains(new Vector2(x, y)))
                        { signElement = i; dragSign = true; signUndo.Push(signDraft.Copy(signDraft.Uuid)); input.Use(); break; }
            }
            if (input.type == EventType.MouseUp) dragSign = false;
            if (input.type != EventType.MouseDrag || !dragSign || elements.Count == 0) return false;
            SignElement current = elements[signElement];
            // Screen deltas are scaled by 1024 / 320 = 3.2, so a 5 px drag moves the element 16
            // units.
            current.X += (int)Math.Round(input.delta.x * 1024f / width);
            current.Y += (int)Math.Round(input.delta.y * 1024f / width);
            input.Use();
            return true;
        }

        /// <summary>
        /// Draws a labelled text field or area and writes back only when the text changed.
        /// Multi-line areas are taller for destination lists and freeform text.
        /// </summary>
        private bool TextField(string label, ref string value, bool multiline = false)
        {
            GUILayout.Label(label);
            string output = multiline ? GUILayout.TextArea(value ?? "", GUILayout.Height(signDraft?.Layout == "Destination list" ? 160 : signDraft?.Layout == "Freeform" ? 110 : 52))
                                      : GUILayout.TextField(value ?? "");
            if (output == value) return false;
            value = output;
            return true;
        }

        /// <summary>
        /// Draws the options as one row. A value not among the options shows the first option but
        /// is left unchanged until a different one is clicked.
        /// </summary>
        private bool Choice(ref string value, params string[] options)
        {
            int current = Math.Max(0, Array.IndexOf(options, value));
            int selected = GUILayout.SelectionGrid(current, options, options.Length);
            if (selected == current) return false;
            value = options[selected];
            return true;
        }

        /// <summary>
        /// Renders the draft into a new texture and records any overflow message; the previous
        /// texture is destroyed so each repaint frees the old one.
        /// </summary>
        private void PaintPreview()
        {
            if (signDraft == null) return;
            var image = SignPainter.Compose(signDraft, out overflow);
            if (preview != null) Destroy(preview);
            preview = image;
        }

        private IEnumerator DrawEarthPreview(List<EarthSegment> segments, int generation)
        {
            // Include every applied segment so boundary smoothing matches the
            // later applied state. Exclude only the selected piece, because its
            // preview supersedes its old applied segments.
            var combined = new List<EarthSegment>(segments);
            foreach (var road in HighwaysSave.Current.Roads.Values)
                if (road.Uuid != selected.UUID) combined.AddRange(road.Applied);
            // The first segment seeds the builder; the combined field holds every other piece's
            // applied segments plus this preview.
            var builder = new EarthPreviewBuilder(selected.CelestialBody, segments[0], new EarthworkField(combined), .2);
            // Sampling yields back to Unity once 8 ms have been spent, keeping frames responsive
            // on large pieces.
            var budget = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < segments.Count; i++)
            {
                using (var work = builder.AddSteps(segments[i]).GetEnumerator())
                    while (true)
                    {
                        // A newer preview, a move or a new selection raises the generation, and
                        // this coroutine then stops without touching the preview state.
                        if (generation != previewGeneration) yield break;
                        // A failed step clears the partial preview; the failure itself is reported
                        // by AdvancePreview.
                        if (!AdvancePreview(work, out bool more)) { ClearPreview(); yield break; }
                        if (!more) break;
                        if (budget.ElapsedMilliseconds < 8) continue;
                        status = "Sampling earthworks preview: " + (i + 1) + " / " + segments.Count + ". Move or select another piece to cancel.";
                        yield return null;
                        budget.Restart();
                    }
            }
            if (generation != previewGeneration) yield break;
            Safe(() =>
            {
                // The finished objects follow the current UI visibility, and earthPreview is set
                // so Apply reuses these exact segments.
                previewObjects.AddRange(builder.Finish());
                earthPreview = segments;
                foreach (var gameObj in previewObjects) if (gameObj != null) gameObj.SetActive(UiShowing);
                status = "Preview: green estimates exposed fill; orange estimates KK cuttings. Apply builds closed fill 250 m below the road. Preview is optional.";
            });
        }

        /// <summary>
        /// Steps the sampling enumerator inside a try/catch. This is a separate method because C#
        /// does not allow yield return inside a try block that has a catch clause. It returns false
        /// after reporting a failure.
        /// </summary>
        private bool AdvancePreview(IEnumerator<int> work, out bool more)
        {
            try { more = work.MoveNext(); return true; }
            catch (Exception exception)
            {
                more = false;
                status = "Terrain preview failed: " + exception.Message;
                Debug.LogError("[KerbinHighways] " + exception);
                return false;
            }
        }

        /// <summary>
        /// Raising the generation cancels any running preview coroutine, then all preview objects
        /// are disposed.
        /// </summary>
        private void ClearPreview()
        {
            previewGeneration++;
            earthPreview = null;
            foreach (var gameObj in previewObjects) EarthPreviewBuilder.Dispose(gameObj);
            previewObjects.Clear();
        }


        /// <summary>
        /// Pier positions in the piece's local space. Connectors sample their joint curve every 25
        /// m, other non-bridge pieces use children named KH_PierAnchor, and bridges sample the
        /// centreline every 25 m. Both sampled kinds place two points at 55% of the half-width
        /// either side, so a 60 m bridge yields stations 0, 25 and 50 and six points.
        /// </summary>
        private static IEnumerable<Vector3> PierPositions(Transform tr, RoadDefinition def)
        {
            if (def.Shape == "Connector")
            {
                if (def.Joint != null)
                {
                    for (double station = 0; station <= def.Length; station += 25)
                        foreach (double across in new[] { -.55, .55 })
                            yield return def.Joint.Vertex(station, def.HalfWidth * across) + Vector3.up * 1.4f;
                }
            }
            else if (def.Shape != "Bridge")
                foreach (var anchor in tr.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("KH_PierAnchor")))
                    yield return tr.InverseTransformPoint(anchor.position) + Vector3.up * 1.4f;
            else
                for (double station = 0; station <= def.Length; station += 25)
                    foreach (float across in new[] { -def.HalfWidth * .55f, def.HalfWidth * .55f })
                        yield return Earthworks.Centre(def, station) + Vector3.right * across;
        }

        /// <summary>
        /// Reports whether any pier footprint lies inside an earthwork update, so callers can tell
        /// when piers need rebuilding.
        /// </summary>
        internal static bool PiersAffected(KKStatic instance, RoadDefinition def, EarthworkUpdate update)
        {
            CelestialBody body = instance.CelestialBody;
            Transform tr = instance.gameObject.transform;
            foreach (Vector3 center in PierPositions(tr, def))
            {
                // Callers subtract the same 1.4 m lift that PierPositions adds to non-bridge
                // points.
                Vector3 surface = tr.TransformPoint(center - Vector3.up * 1.4f);
                // Projects the footprint onto a sphere of the body's radius before testing it
                // against a point region with size argument 2.
                Vector3d point = body.GetRelSurfacePosition((Vector3d)surface).normalized * body.Radius;
                if (update.Touches(EarthworkRegion.Points(new Vector3d[] { point }, 2))) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the piece's piers with boxes that run from the underside down to the support
        /// found below each position, all sharing one owned material and batched together.
        /// </summary>
        internal static void BuildPiers(KKStatic instance, RoadDefinition def)
        {
            // Old piers are removed first, so calling this again after a move or variant change
            // does not stack piers.
            RemovePiers(instance);
            Transform tr = instance.gameObject.transform;
            var root = new GameObject("KHConcretePiers");
            root.transform.SetParent(tr, false);
            root.layer = 15;
            var batchMembers = new List<Transform>();
            var material = new Material(Shader.Find("KSP/Diffuse")) { color = new Color(.50f, .49f, .46f) };
            root.AddComponent<OwnedMaterial>().Value = material;
            CelestialBody body = instance.CelestialBody;
            foreach (Vector3 center in PierPositions(tr, def))
            {
                Vector3 surface = tr.TransformPoint(center - Vector3.up * 1.4f);
                Vector3d localSurface = body.transform.InverseTransformPoint(surface);
                BridgeSupport support = BridgeSupport.FromUnderside(localSurface, body.pqsController.GetSurfaceHeight(localSurface.normalized));
                // Positions where BridgeSupport finds no support get no pier.
                if (support == null) continue;
                var pier = new GameObject("ConcretePier");
                pier.AddComponent<BoxCollider>();
                pier.layer = 15;
                pier.transform.SetParent(root.transform, false);
                Vector3 up = body.transform.TransformDirection((Vector3)support.Up);
                // The box is centred half its height below the underside and turned so its up axis
                // follows the support's up direction.
                pier.transform.SetPositionAndRotation(surface - up * (float)(support.Height * .5),
                    Quaternion.FromToRotation(Vector3.up, up));
                Vector3 scale = root.transform.lossyScale;
                // Dividing by the root's world scale keeps each pier 1.2 m square in the world; on
                // a static scaled by 2 the local x becomes 0.6.
                pier.transform.localScale = new Vector3(1.2f / scale.x, (float)support.Height / scale.y, 1.2f / scale.z);
                batchMembers.Add(pier.transform);
            }
            PierBatch.Build(root, material, batchMembers);
        }

        /// <summary>
        /// Renames and deactivates the pier root before Destroy, because Destroy is deferred to the
        /// end of the frame. A BuildPiers in the same frame therefore will not find the old root by
        /// name, and it stops rendering and colliding at once.
        /// </summary>
        internal static void RemovePiers(KKStatic instance)
        {
            if (instance?.gameObject == null) return;
            var existing = instance.gameObject.transform.Find("KHConcretePiers");
            if (existing == null) return;
            existing.name = "KHConcretePiersRetired";
            existing.gameObject.SetActive(false);
            Destroy(existing.gameObject);
        }

        /// <summary>
        /// Runs an action and turns any exception into the footer status (base message) plus a full
        /// error log, so failures never escape into Unity's GUI or event callbacks.
        /// </summary>
        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                status = exception.GetBaseException().Message;
                Debug.LogError("[KerbinHighways] " + exception);
            }
        }
    }
}

/*
 * Keeps the add-on's windows from passing mouse input to the game world. Each GuiInputBlocker
 * tracks one window: Window or Update records its rect and adds it to a static set of active
 * blockers. It also notes whether a button press began inside the window and sets or removes a
 * control lock named for that window, and Consume then marks mouse and scroll events as used. On
 * first use EnsureSupport looks up Click Through Blocker and Harmony by reflection; windows are
 * then drawn through the former, and Kerbal Konstructs' camera update and click handler get a
 * prefix that reads the shared active set. Release must run when a window hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs.Core;

using UnityEngine;

namespace KerbinHighways
{
    // This window is the one supported by ClickThroughFix. ControlLock only
    // protects Squad controls, so KK's camera receives input from its own GUI.
    internal sealed class GuiInputBlocker
    {
        /// <summary>
        /// Lock mask set under this window's lockName while the pointer is blocked and removed
        /// otherwise; every blocker uses the same mask.
        /// </summary>
        internal const ControlTypes Controls = (ControlTypes)884957326778185407UL;

        /// <summary>
        /// Matches the overload that WindowMethod looks up, so Delegate.CreateDelegate can bind the
        /// static window method once and later draws need no reflection.
        /// </summary>
        private delegate Rect BlockedWindow(int id, Rect rect, GUI.WindowFunction draw,
                                            string title, GUILayoutOption[] options);

        /// <summary>
        /// Filled once by EnsureSupport and left null when the library or member is absent; every
        /// use checks for null, so drawing falls back to GUILayout.Window.
        /// </summary>
        private static BlockedWindow ctbWindow;
        private static System.Reflection.FieldInfo ctbWindows;
        private static System.Reflection.MethodInfo ctbDestroy;
        /// <summary>
        /// Set before the lookups run, so a failed lookup is not retried every frame.
        /// </summary>
        private static bool supportReady;
        private readonly int id;
        private readonly string lockName;
        private Rect rect;
        /// <summary>
        /// True from a press that started inside the window until a frame where no button is held
        /// or released, so a drag that leaves the window stays blocked.
        /// </summary>
        private bool captured;

        internal GuiInputBlocker(int id, string lockName) { this.id = id; this.lockName = lockName; }
        internal static bool Contains(Rect rect, Vector2 mouse) { return rect.Contains(mouse); }

        /// <summary>
        /// Input.mousePosition counts y up from the screen bottom while GUI rects count down from
        /// the top, so y is flipped; on a 1080-pixel screen a mouse at y 1000 becomes GUI y 80.
        /// </summary>
        private static Vector2 Mouse
        {
            get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }
        }
        private static bool Held
        {
            get { return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2); }
        }
        private static bool Released
        {
            get { return Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2); }
        }

        /// <summary>
        /// Rule shared by Update, Consume and PointerBlocked: a shown window blocks when hovered,
        /// or when it captured a press that is still held or released this frame. Example: a drag
        /// started inside with the pointer now outside and the button down gives true; the next
        /// frame with nothing held or released gives false.
        /// </summary>
        internal static bool Blocks(bool shown, bool hover, bool captured, bool held,
                                    bool released)
        {
            return shown && (hover || (captured && (held | released)));
        }

        /// <summary>
        /// True if any active window blocks; the Harmony prefix reads it from the camera and click
        /// handlers, so it spans all windows.
        /// </summary>
        internal static bool PointerBlocked
        {
            get
            {
                return active.Any(g => Blocks(true, Contains(g.rect, Mouse),
                    g.captured, Held, Released));
            }
        }

        internal void Update(Rect area, bool shown)
        {
            // Hiding drops the lock and the active entry at once, so a hidden window cannot keep
            // blocking.
            if (!shown) { Release(); return; }
            EnsureSupport();
            rect = area;
            active.Add(this);
            bool hover = Contains(rect, Mouse);
            if (hover && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)
                      || Input.GetMouseButtonDown(2))) captured = true;
            // Runs after the press check and also tests Released, so capture lasts through the
            // release frame and that final mouse-up is still blocked.
            if (!Held && !Released) captured = false;
            if (Blocks(true, hover, captured, Held, Released))
                InputLockManager.SetControlLock(Controls, lockName);
            else InputLockManager.RemoveControlLock(lockName);
        }

        /// <summary>
        /// Update runs before drawing so the lock already holds for the requested rect. If the draw
        /// callback released this blocker it is not re-added; otherwise it is updated with the rect
        /// the window actually returned and its events are consumed.
        /// </summary>
        internal Rect Window(Rect area, GUI.WindowFunction draw, string title)
        {
            Update(area, true);
            Rect next = ctbWindow != null ? ctbWindow(id, area, draw, title, noOptions)
                                          : GUILayout.Window(id, area, draw, title);
            if (active.Contains(this)) { Update(next, true); Consume(); }
            else Release();
            return next;
        }

        /// <summary>
        /// Only mouse button, drag and scroll events are used up, and only while this window
        /// blocks; key and repaint events pass through. Event.Use marks the event so later GUI code
        /// ignores it.
        /// </summary>
        internal void Consume()
        {
            if (!active.Contains(this) || !Blocks(true, Contains(rect, Mouse), captured, Held,
                                                  Released)) return;
            Event ev = Event.current;
            if (ev != null && (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp
                           || ev.type == EventType.MouseDrag || ev.type == EventType.ScrollWheel))
                ev.Use();
        }

        /// <summary>
        /// When both lookups succeeded, also calls OnDestroy on Click Through Blocker's entry for
        /// this id, found in its private winList dictionary.
        /// </summary>
        internal void Release()
        {
            active.Remove(this); captured = false;
            InputLockManager.RemoveControlLock(lockName);
            System.Collections.IDictionary windows = ctbWindows?.GetValue(null) as System.Collections.IDictionary;
            if (windows != null && windows.Contains(id)) ctbDestroy?.Invoke(windows[id], null);
        }

        /// <summary>
        /// Shared by all instances: Update adds, Release removes, and PointerBlocked reads it from
        /// the patched handlers.
        /// </summary>
        private static readonly HashSet<GuiInputBlocker> active = new HashSet<GuiInputBlocker>();
        private static readonly GUILayoutOption[] noOptions = new GUILayoutOption[0];

        /// <summary>
        /// Searches every loaded assembly by full name, so the optional libraries need no
        /// compile-time reference; returns null when no assembly defines the type.
        /// </summary>
        private static Type LoadedType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false))
                       .FirstOrDefault(t => t != null);
        }
        /// <summary>
        /// Returns null for a null type or when the exact five-parameter overload is absent.
        /// </summary>
        internal static System.Reflection.MethodInfo WindowMethod(Type type)
        {
            return type?.GetMethod("GUILayoutWindow", new[] { typeof(int), typeof(Rect), typeof(GUI.WindowFunction), typeof(string), typeof(GUILayoutOption[]) });
        }
        internal static System.Reflection.MethodInfo CameraMethod
        {
            get { return typeof(CameraController).GetMethod("updateCamera", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); }
        }
        internal static System.Reflection.MethodInfo ClickMethod
        {
            get
            {
                Type mouse = typeof(CameraController).Assembly.GetType("KerbalKonstructs.Core.KKMouseUtility");
                return mouse?.GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            }
        }
        /// <summary>
        /// Harmony prefix: returning false skips the original camera update or click handler while
        /// any add-on window blocks the pointer.
        /// </summary>
        private static bool AllowWorldPointer() { return !PointerBlocked; }
        /// <summary>
        /// Two separate try blocks keep a failure in the window hookup from disabling the camera
        /// guard, and the reverse; either failure only logs a warning.
        /// </summary>
        private static void EnsureSupport()
        {
            if (supportReady) return;
            supportReady = true;
            try
            {
                Type blocker = LoadedType("ClickThroughFix.ClickThruBlocker");
                System.Reflection.MethodInfo method = WindowMethod(blocker);
                if (method != null)
                {
                    ctbWindow = (BlockedWindow)Delegate.CreateDelegate(typeof(BlockedWindow), method);
                    ctbWindows = blocker.GetField("winList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    ctbDestroy = blocker.GetNestedType("CTBWin")?.GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    Debug.Log("[KerbinHighways] Click Through Blocker window support enabled.");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KerbinHighways] Optional CTB support: " + e.GetBaseException().Message);
            }
            try
            {
                Type harmony = LoadedType("HarmonyLib.Harmony");
                Type harmonyMethod = LoadedType("HarmonyLib.HarmonyMethod");
                // If Harmony or the camera method is missing, the guard is skipped without a
                // warning.
                if (harmony == null || harmonyMethod == null || CameraMethod == null) return;
                System.Reflection.MethodInfo prefix = typeof(GuiInputBlocker).GetMethod("AllowWorldPointer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                object guard = Activator.CreateInstance(harmonyMethod, prefix);
                object patcher = Activator.CreateInstance(harmony, "KerbinHighways.GUIInput");
                // Chooses the Patch overload taking prefix, postfix, transpiler and finalizer, and
                // fills only the prefix slot.
                System.Reflection.MethodInfo patch = harmony.GetMethod("Patch", new[] { typeof(System.Reflection.MethodBase), harmonyMethod, harmonyMethod, harmonyMethod, harmonyMethod });
                patch.Invoke(patcher, new object[] { CameraMethod, guard, null, null, null });
                // The click handler is patched only when found, after the camera patch has already
                // been applied.
                if (ClickMethod != null) patch.Invoke(patcher, new object[] { ClickMethod, guard, null, null, null });
                Debug.Log("[KerbinHighways] KK camera scroll/drag and world-click guards enabled.");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KerbinHighways] Optional KK camera guard: " + e.GetBaseException().Message);
            }
        }
    }
}

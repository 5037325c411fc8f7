/*
 * Replaces the road editor's sidebar. Bind resolves, by reflection, the editor's fields and
 * methods and the save, catalogue and filter members in the Highways assembly, and it must run
 * before Draw. Draw is handed the editor object. On Layout events it rebuilds the static row
 * cache through Refresh when the query, the road count or the timer changes, and it works out
 * which rows are in view. Other events reuse the rows and range from the last layout, so a click
 * is matched against the rows that were drawn. Clicking a row joins, snaps or selects through the
 * editor's own methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighwaysConnected;

/// <summary>Engineering's road browser. Rows are built from the save with the same filter the original uses, and
/// only the rows in view are laid out.</summary>
internal static class EditorList
{
    /// <summary>
    /// Fixed row height. Added to the larger button margin, it gives the pitch used to place rows
    /// without measuring them.
    /// </summary>
    private const float RowHeight = 40f;
    private static FieldInfo search, scroll, selected, waitingForTarget, waitingForJoint, jointTarget,
        sidebarWidth, contentHeight;
    private static Action<object, StaticInstance> select, snap;
    private static Action<object> clearJointPreview;
    private static Action<object, Action> safe;
    private static FieldInfo roadsField, uuidField, definitionField;
    private static MemberInfo currentSave;
    /// <summary>
    /// The catalogue dictionary object is read once in Bind and then looked up by definition id in
    /// Refresh.
    /// </summary>
    private static IDictionary byId;
    private static MethodInfo isJoint, find, matches;
    private static PropertyInfo label;
    private static readonly List<Row> rows = new();
    private static string cachedSearch;
    /// <summary>
    /// Starts at -1, which no road count can equal, so the first layout always refreshes.
    /// </summary>
    private static int cachedRoads = -1;
    private static float nextRefresh;
    private static GUIStyle style;
    private static GUISkin styleSkin;
    /// <summary>
    /// Index range of the rows that are laid out. It is set only on Layout and reused by the
    /// events that follow.
    /// </summary>
    private static int first, last;

    /// <summary>
    /// The label is cached so that drawing a row needs no reflection.
    /// </summary>
    private struct Row { internal StaticInstance Instance; internal string Label; }

    internal static void Bind(Assembly highways)
    {
        // Both helpers search static and instance members of any visibility. They throw with the
        // member's name when it is absent, so a renamed member stops Bind instead of leaving a
        // null handle.
        FieldInfo Field(Type owner, string name) => owner.GetField(name, BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException($"{owner.Name}.{name}");
        MethodInfo Method(Type owner, string name) => owner.GetMethod(name, BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMethodException($"{owner.Name}.{name}");
        var editor = highways.GetType("KerbinHighways.RoadEditor", true);
        search = Field(editor, "objectSearch");
        scroll = Field(editor, "objectsScroll");
        selected = Field(editor, "selected");
        waitingForTarget = Field(editor, "waitingForTarget");
        waitingForJoint = Field(editor, "waitingForJoint");
        jointTarget = Field(editor, "jointTarget");
        sidebarWidth = Field(editor, "sidebarWidth");
        contentHeight = Field(editor, "contentHeight");
        var selectMethod = Method(editor, "Select");
        var snapMethod = Method(editor, "Snap");
        var clearMethod = Method(editor, "ClearJointPreview");
        var safeMethod = Method(editor, "Safe");
        // The wrappers call through MethodInfo.Invoke with the editor as target, so an exception
        // thrown inside arrives wrapped in a TargetInvocationException.
        select = (o, i) => selectMethod.Invoke(o, new object[] { i });
        snap = (o, i) => snapMethod.Invoke(o, new object[] { i });
        clearJointPreview = o => clearMethod.Invoke(o, null);
        safe = (o, a) => safeMethod.Invoke(o, new object[] { a });
        var save = highways.GetType("KerbinHighways.HighwaysSave", true);
        roadsField = Field(save, "Roads");
        // Current may be a property or a field. Whichever exists is kept, and Current() reads it
        // accordingly.
        currentSave = save.GetProperty("Current", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
            | BindingFlags.NonPublic) ?? (MemberInfo)Field(save, "Current");
        var state = highways.GetType("KerbinHighways.RoadState", true);
        uuidField = Field(state, "Uuid");
        definitionField = Field(state, "Definition");
        var catalogue = highways.GetType("KerbinHighways.Catalogue", true);
        byId = (IDictionary)Field(catalogue, "ById").GetValue(null);
        find = Method(catalogue, "Find");
        isJoint = Method(highways.GetType("KerbinHighways.JointConnector", true), "Is");
        matches = Method(highways.GetType("KerbinHighways.EditorBrowser", true), "Matches");
        label = highways.GetType("KerbinHighways.RoadDefinition", true)
            .GetProperty("Label", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            ?? throw new MissingMemberException("RoadDefinition.Label");
    }

    private static object Current() =>
        currentSave is PropertyInfo property ? property.GetValue(null) : ((FieldInfo)currentSave).GetValue(null);

    private static void Refresh(string query)
    {
        rows.Clear();
        // The count, query and next deadline are recorded before the rows are built, so Draw's
        // change test compares against the state this pass started from.
        var roads = (IDictionary)roadsField.GetValue(Current());
        cachedRoads = roads.Count;
        cachedSearch = query;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        // The values are copied out so the loop, which calls into Highways through reflection,
        // does not enumerate the live dictionary.
        var snapshot = new object[roads.Count];
        roads.Values.CopyTo(snapshot, 0);
        foreach (var state in snapshot)
        {
            var instance = KerbalKonstructs.API.getStaticInstanceByUUID((string)uuidField.GetValue(state));
            var definitionId = (string)definitionField.GetValue(state);
            // A state is dropped when Kerbal Konstructs has no instance for its UUID, or when its
            // definition id is null or unknown to the catalogue.
            if (instance is null || definitionId is null || !byId.Contains(definitionId)) continue;
            var definition = byId[definitionId];
            // For a joint, the catalogue entry is replaced by the definition that Find returns for
            // the placed instance. That definition is then used for both the filter and the label.
            if ((bool)isJoint.Invoke(null, new object[] { state }))
                definition = find.Invoke(null, new object[] { instance });
            if (!(bool)matches.Invoke(null, new[] { definition, query })) continue;
            rows.Add(new Row { Instance = instance, Label = (string)label.GetValue(definition) });
        }
    }

    /// <summary>
    /// How long a row list is kept before a periodic rebuild. The rebuild also catches changes that
    /// leave the road count unchanged.
    /// </summary>
    private const float RefreshSeconds = 5f;

    /// <summary>Draws the editor's sidebar. Returns <c>false</c> so the original method does not also run.</summary>
    public static bool Draw(object editor)
    {
        var width = (float)sidebarWidth.GetValue(editor);
        var waiting = (bool)waitingForTarget.GetValue(editor);
        GUILayout.Label(waiting
            ? "Select a target to complete the snap"
            : "Click a piece here or in the world to edit it.", GUILayout.Width(width - 24));
        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", GUILayout.Width(48));
        // The search text is read and written back on every event, with null shown as empty. Clear
        // empties it within this same pass.
        var query = GUILayout.TextField((string)search.GetValue(editor) ?? "");
        if (GUILayout.Button("Clear", GUILayout.Width(48))) query = "";
        search.SetValue(editor, query);
        GUILayout.EndHorizontal();
        if (waiting && GUILayout.Button("Cancel snapping"))
            waitingForTarget.SetValue(editor, false);
        // The rows and their visible range change only in the layout pass, so the events after it
        // draw the same controls that it laid out.
        if (Event.current.type == EventType.Layout)
        {
            // The road count catches adding or removing roads without waiting for the refresh interval.
            var roads = (IDictionary)roadsField.GetValue(Current());
            // The query is never null, so it always differs from the initial null cachedSearch. A
            // nextRefresh of 0, set after a dead row is clicked, also passes the time test.
            if (query != cachedSearch || roads.Count != cachedRoads || Time.unscaledTime >= nextRefresh)
                Refresh(query);
        }
        // The style copies the skin's button, so it is rebuilt whenever GUI.skin changes.
        if (style is null || styleSkin != GUI.skin)
        {
            styleSkin = GUI.skin;
            style = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
        }
        // GUILayout separates neighbouring controls by the larger of the two facing margins, so
        // each row advances by RowHeight plus that margin. With margins of 4, the pitch is 44.
        var pitch = RowHeight + Math.Max(style.margin.top, style.margin.bottom);
        var sidebarScroll = (Vector2)scroll.GetValue(editor);
        sidebarScroll = GUILayout.BeginScrollView(sidebarScroll, false, true, GUILayout.ExpandHeight(true));
        scroll.SetValue(editor, sidebarScroll);
        // The rows outside the view are replaced by two spacers of the right height, which keeps both the
        // scrollbar and the clicks on the visible rows right. At a fixed pitch this is two divisions.
        if (Event.current.type == EventType.Layout)
        {
            var viewHeight = Math.Max(200, (float)contentHeight.GetValue(editor));
            // With a pitch of 44, a scroll of 440 and a view of 400: first = 440/44 - 2 = 8 and
            // last = 8 + 9 + 5 = 22, both clamped to the row count. The two extra rows above and
            // five below keep rows at the edges laid out while scrolling. View heights below 200
            // are raised to 200.
            first = Mathf.Clamp((int)(sidebarScroll.y / pitch) - 2, 0, rows.Count);
            last = Mathf.Clamp(first + (int)(viewHeight / pitch) + 5, first, rows.Count);
        }
        var low = Math.Min(first, rows.Count);
        var high = Math.Min(last, rows.Count);
        // The top spacer stands in for rows 0 to low-1. For example, 8 rows at a pitch of 44 take
        // 352 pixels.
        if (low > 0) GUILayout.Space(low * pitch);
        var current = (StaticInstance)selected.GetValue(editor);
        for (var i = low; i < high; i++)
        {
            var instance = rows[i].Instance;
            // Toggle returns the state after this event: the selected row returns true on every
            // event, and other rows only when clicked. Every branch below except the first
            // requires a row other than the selected one. So the selected row's repeated true does
            // nothing, and clicking it cannot deselect it.
            if (!GUILayout.Toggle(instance == current, rows[i].Label, style,
                GUILayout.Height(RowHeight), GUILayout.Width(width - 36)))
                continue;
            // A row can outlive its instance between refreshes; refresh then so it drops off immediately.
            if (instance is null || instance.gameObject == null)
                nextRefresh = 0;
            else if ((bool)waitingForJoint.GetValue(editor) && current != instance)
            {
                // A pending joint takes precedence over a pending snap. The clicked instance
                // becomes the joint target, the wait ends, and the preview is cleared, in that
                // order.
                jointTarget.SetValue(editor, instance);
                waitingForJoint.SetValue(editor, false);
                clearJointPreview.Invoke(editor);
            }
            else if ((bool)waitingForTarget.GetValue(editor) && current != instance)
                safe(editor, () => snap(editor, instance));
            else if (current != instance)
                select(editor, instance);
        }
        // The bottom spacer covers the rows after high, so the scroll view's content height
        // matches the full list.
        if (high < rows.Count) GUILayout.Space((rows.Count - high) * pitch);
        if (rows.Count == 0) GUILayout.Label("No loaded pieces match.");
        GUILayout.EndScrollView();
        // This counts the rows that passed the filter, not all roads.
        GUILayout.Label($"{rows.Count} loaded pieces");
        return false;
    }
}

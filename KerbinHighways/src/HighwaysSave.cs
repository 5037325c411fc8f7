/*
 * Keeps each road's saved state with the game and puts the roads back after a load. OnLoad reads
 * every ROAD node into Roads, keyed by uuid, and migrates the applied earthwork segments. It then
 * starts a coroutine that, two frames later, loads the catalogue, restores placements and rebuilds
 * earthworks. OnSave first flushes any queued removals, then writes the settings and the latest
 * placement of each live instance. Removals are queued when instances go away and finished one
 * frame later in Update, once the instance is confirmed gone. A generation counter makes older
 * restore runs give up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public sealed class HighwaysSave : ScenarioModule
    {
        /// <summary>
        /// Set in OnLoad and read by the static helpers; OnDestroy clears it only while it still
        /// points at this module.
        /// </summary>
        internal static HighwaysSave Current;
        internal bool IsRestoring;
        /// <summary>
        /// Raised by each BeginRestore; a running restore compares its own number against it to
        /// tell whether it is stale.
        /// </summary>
        private int restoreGeneration;
        internal int LoadGeneration => restoreGeneration;
        internal readonly Dictionary<string, RoadState> Roads = new Dictionary<string, RoadState>();
        private readonly Dictionary<string, PendingRemoval> pendingRemoval = new Dictionary<string, PendingRemoval>();
        internal bool AutoCentreCamera = true;
        internal string RestoreError = "";

        public override void OnLoad(ConfigNode node)
        {
            Earthworks.Clear();
            Current = this;
            Roads.Clear();
            pendingRemoval.Clear();
            // Any value other than "false", in any letter case, turns centring on, and so does a
            // missing value.
            AutoCentreCamera = !string.Equals(node.GetValue("autoCentreCamera"), "false", StringComparison.OrdinalIgnoreCase);
            foreach (ConfigNode child in node.GetNodes("ROAD"))
            {
                RoadState state = RoadState.Load(child);
                // Entries with no uuid are dropped; for a duplicate uuid, the last node read wins.
                if (!string.IsNullOrEmpty(state.Uuid)) Roads[state.Uuid] = state;
            }
            // Migration runs only after every road has been read, and all roads get a value taken
            // from the same schemaVersion of this node.
            foreach (RoadState state in Roads.Values)
                foreach (EarthSegment segment in state.Applied)
                    Earthworks.MigrateClearance(segment, (int)Numbers.D(node.GetValue("schemaVersion"), 0));
            // Reset scene memoisation so current geometry is rescanned after loading.
            RoadCollision.RequestRefresh();
            Debug.Log("[KerbinHighways] Save-local state loaded: " + Roads.Count);
            RoadStartupSafety.Begin(this);
            BeginRestore();
        }

        internal void BeginRestore()
        {
            RestoreError = "";
            IsRestoring = true;
            // Raising the generation makes any restore coroutine that is still waiting bail out at
            // its check.
            int generation = ++restoreGeneration;
            StartCoroutine(RestoreTerrain(generation));
        }

        IEnumerator RestoreTerrain(int generation)
        {
            // The restore starts only after two frames have passed.
            yield return null;
            yield return null;
            // Quits if another module has become Current or a newer restore has begun; the newer
            // run then owns IsRestoring.
            if (Current != this || generation != restoreGeneration) yield break;
            try
            {
                Catalogue.Load();
                PlacementRestorer.Restore(Roads);
                Earthworks.Rebuild(false, false);
            }
            catch (Exception ex)
            {
                // While RestoreError is set, OnSave skips removals and placement capture, so the
                // roads are written back exactly as they were loaded.
                RestoreError = ex.GetBaseException().Message;
                Debug.LogError("[KerbinHighways] Road restore failed: " + ex);
            }
            finally
            {
                // Only the newest run clears the flag, so an older run can't end a restore that is
                // still going.
                if (generation == restoreGeneration) IsRestoring = false;
            }
        }

        public override void OnSave(ConfigNode node)
        {
            // Saving flushes removals at once instead of waiting for the next frame.
            if (!IsRestoring && string.IsNullOrEmpty(RestoreError)) ProcessRemovals(false);
            node.AddValue("schemaVersion", 6);
            node.AddValue("autoCentreCamera", AutoCentreCamera);
            node.AddValue("earthworksBackend", "MeshFill_KKCuttings");
            foreach (var state in Roads.Values.ToArray())
            {
                // During a restore, or after one failed, each road keeps the placement it was
                // loaded with.
                if (!IsRestoring && string.IsNullOrEmpty(RestoreError))
                {
                    StaticInstance current = API.getStaticInstanceByUUID(state.Uuid);
                    if (current != null)
                    {
                        KKAdapter.EnsureSaveLocalGroup(current);
                        state.Placement = CaptureAttachedPlacement(state, current);
                    }
                }
                node.AddNode(state.Save());
            }
        }

        private static PlacementSnapshot CaptureAttachedPlacement(RoadState state, StaticInstance instance)
        {
            // Without a live body hierarchy, the last stored snapshot is kept rather than
            // capturing a fresh one.
            if (!JointConnector.HasLiveBodyHierarchy(instance)) return state.Placement;
            return KKAdapter.CapturePlacement(instance);
        }

        internal static RoadState State(StaticInstance instance)
        {
            if (Current == null || instance == null) return null;
            RoadState state;
            // Creates state on first use, but only for instances the catalogue recognises; for
            // unknown ones it returns null and stores nothing.
            if (!Current.Roads.TryGetValue(instance.UUID, out state))
            {
                RoadDefinition definition = Catalogue.Find(instance); if (definition == null) return null;
                Current.Roads[instance.UUID] = state = new RoadState { Uuid = instance.UUID, Definition = definition.Id };
                if (definition.HasEditableSign) SignDesign.Initialize(state, definition);
            }
            return state;
        }

        internal static void Disconnect(string uuid)
        {
            if (Current != null) RoadRegistry.Disconnect(Current.Roads, uuid);
        }

        private sealed class PendingRemoval
        {
            internal int Frame;
            internal GroupCenter Center;
        }

        internal void QueueRemoval(string uuid, GroupCenter center)
        {
            // Ignored while restoring and for untracked uuids; queueing the same uuid again resets
            // its frame.
            if (!IsRestoring && Roads.ContainsKey(uuid)) pendingRemoval[uuid] = new PendingRemoval { Frame = Time.frameCount, Center = center };
        }

        public void Update()
        {
            RoadStartupSafety.Tick(this);
            ProcessRemovals(true);
        }

        void ProcessRemovals(bool waitForNextFrame)
        {
            if (Current != this || IsRestoring || pendingRemoval.Count == 0 || !HighLogic.LoadedSceneIsGame) return;
            bool removed = false;
            foreach (var entry in pendingRemoval.ToArray())
            {
                // In Update, an entry waits until at least one frame after it was queued.
                if (waitForNextFrame && Time.frameCount <= entry.Value.Frame) continue;
                pendingRemoval.Remove(entry.Key);
                // The entry has already left the queue; if an instance with this uuid exists
                // again, the road is kept and nothing is removed.
                if (API.getStaticInstanceByUUID(entry.Key) != null) continue;
                GroupCenter center = entry.Value.Center;
                KKAdapter.RemoveEmptyGroup(center);
                RoadState state = RoadRegistry.Remove(Roads, entry.Key);
                if (state == null) continue;
                // Earthworks are rebuilt once, after the loop, and only if a removed road had
                // applied segments.
                removed |= state.Applied.Count > 0;
                RoadModule.NotifyGeometryChanged(entry.Key);
            }
            if (removed) Earthworks.Rebuild(false, false);
        }

        internal static void DisconnectEnd(string uuid, string end)
        {
            if (Current == null) return;
            foreach (RoadState state in Current.Roads.Values)
                foreach (string own in state.Connections.Keys.ToArray())
                    if ((state.Uuid == uuid && own == end) || state.Connections[own] == uuid + ":" + end) state.Connections.Remove(own);
        }

        public void OnDestroy()
        {
            RoadStartupSafety.Clear(this);
            if (Current == this) Current = null;
        }
    }
}

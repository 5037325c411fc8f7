/*
 * Animates the support arms of space-elevator stations between a top mode and a bottom mode, and
 * moves the landing arms in or out. Apply attaches one ElevatorStationMotion per station and feeds
 * it the road state. Configure finds the named child transforms once, snaps the arms to the
 * current mode, and starts a timed swing when the mode changes. FixedUpdate then advances that
 * swing using poses from ElevatorSupportPose.
 */
using UnityEngine;

namespace KerbinHighways
{
    internal struct ElevatorSupportPose
    {
        /// <summary>
        /// Yaw angles in degrees for the top and bottom arm pairs.
        /// </summary>
        internal float Top, Bottom;
        /// <summary>
        /// Smoothstep: eases from 0 to 1 as t goes from 0 to 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }
        internal static ElevatorSupportPose At(bool fromTop, bool toTop, float time)
        {
            // Steady states put the chosen side's arms at 0 and the other side's at 90.
            if (fromTop == toTop) return new ElevatorSupportPose { Top = toTop ? 0 : 90, Bottom = toTop ? 90 : 0 };
            // During a swing, the side being reached goes from 90 to 0 over the first second, and
            // the other side goes from 0 to 90 between 1.3 and 2.3 seconds, so the two pairs never
            // move together. At time 0.5 the moving pair sits at 45 and the other is still at 0.
            float start = 90 * (1 - Smooth(time)), end = 90 * Smooth(time - 1.3f);
            return toTop ? new ElevatorSupportPose { Top = start, Bottom = end }
                         : new ElevatorSupportPose { Top = end, Bottom = start };
        }
    }

    internal static class ElevatorStation
    {
        internal static bool SupportsTop(string mode) { return mode == "top"; }
        /// <summary>
        /// Landing arms sit 4 out on each side when extended is "no", and at the centre otherwise.
        /// </summary>
        internal static float ArmOffset(string extended) { return extended == "no" ? 4f : 0f; }
        internal static ElevatorStationMotion Apply(KerbalKonstructs.Core.StaticInstance instance, RoadState state)
        {
            if (instance == null || instance.gameObject == null || state == null) return null;
            // A missing mode defaults from the model, and the default is written back into the
            // state.
            if (string.IsNullOrEmpty(state.ElevatorMode))
                state.ElevatorMode = Catalogue.Find(instance)?.Model == "KHSpaceElevatorTop" ? "top" : "bottom";
            var motion = instance.gameObject.GetComponent<ElevatorStationMotion>() ?? instance.gameObject.AddComponent<ElevatorStationMotion>();
            motion.Configure(state);
            return motion;
        }
    }

    public sealed class ElevatorStationMotion : MonoBehaviour
    {
        private Transform topEast, topWest, bottomEast, bottomWest, landingEast, landingWest;
        private RoadState state;
        private bool initialized, fromTop, targetTop;
        private float elapsed;
        internal bool Busy { get; private set; }
        /// <summary>
        /// Keeps the state and, on first success, finds the six named children. If any is missing
        /// it returns before initializing, so a later call tries again and FixedUpdate stays idle
        /// meanwhile.
        /// </summary>
        internal void Configure(RoadState value)
        {
            state = value;
            if (!initialized)
            {
                foreach (var transform in GetComponentsInChildren<Transform>(true))
                    switch (transform.name)
                    {
                        case "SupportTopEast": topEast = transform; break;
                        case "SupportTopWest": topWest = transform; break;
                        case "SupportBottomEast": bottomEast = transform; break;
                        case "SupportBottomWest": bottomWest = transform; break;
                        case "LandingEast": landingEast = transform; break;
                        case "LandingWest": landingWest = transform; break;
                    }
                if (topEast == null || topWest == null || bottomEast == null || bottomWest == null ||
                    landingEast == null || landingWest == null) return;
                targetTop = fromTop = ElevatorStation.SupportsTop(state.ElevatorMode);
                initialized = true;
                SetPose(ElevatorSupportPose.At(targetTop, targetTop, 0));
            }
            bool desired = ElevatorStation.SupportsTop(state.ElevatorMode);
            // A mode change while a swing runs is ignored here and is only picked up by a
            // Configure call after the swing ends.
            if (!Busy && desired != targetTop) { fromTop = targetTop; targetTop = desired; elapsed = 0; Busy = true; }
            float offset = ElevatorStation.ArmOffset(state.ElevatorExtended);
            // Landing positions are rewritten only when they differ from the wanted offset.
            if (landingEast.localPosition.x != offset || landingWest.localPosition.x != -offset)
            {
                landingEast.localPosition = new Vector3(offset, 0f, 0f);
                landingWest.localPosition = new Vector3(-offset, 0f, 0f);
                Physics.SyncTransforms();
            }
        }
        /// <summary>
        /// East and west arms turn by opposite angles about the vertical axis; SyncTransforms
        /// updates the colliders immediately.
        /// </summary>
        private void SetPose(ElevatorSupportPose pose)
        {
            topEast.localRotation = Quaternion.Euler(0, -pose.Top, 0);
            topWest.localRotation = Quaternion.Euler(0, pose.Top, 0);
            bottomEast.localRotation = Quaternion.Euler(0, pose.Bottom, 0);
            bottomWest.localRotation = Quaternion.Euler(0, -pose.Bottom, 0);
            Physics.SyncTransforms();
        }
        public void FixedUpdate()
        {
            if (!initialized || !Busy) return;
            elapsed += Time.fixedDeltaTime;
            SetPose(ElevatorSupportPose.At(fromTop, targetTop, elapsed));
            // At 2.3 s the second pair's smoothstep reaches 1, so the last pose set equals the
            // steady pose for the target mode.
            if (elapsed >= 2.3f) { Busy = false; fromTop = targetTop; }
        }
    }
}

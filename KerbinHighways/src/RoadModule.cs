/*
 * The Kerbal Konstructs module on every road static. KK attaches it through the MODULE node of each
 * road model, enables it when the static activates and calls StaticObjectUpdate then. That call
 * brings the piece in line with its definition and its saved record: shaped pieces get their bent
 * meshes, roads their collision and scenery merging, elevator stations their arms. Update paints a
 * sign's face from the record once there is one, and keeps the sign and lamp lighting in line with
 * the record's setting, where Auto lights up once the sun is below the horizon. When the module goes away its road is queued
 * for removal; HighwaysSave drops the record a frame later if the static is gone for good.
 */
using System;
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;

namespace KerbinHighways
{
    public sealed class RoadModule : StaticModule
    {
        internal static event Action<string> GeometryChanged;
        internal static void NotifyGeometryChanged(string uuid) { GeometryChanged?.Invoke(uuid); }
        /// <summary>
        /// Found by name in the body list; a game without a body named Sun keeps Auto lamps off.
        /// </summary>
        static CelestialBody sun;
        SceneryLighting lighting;
        /// <summary>
        /// The sign texture this module painted last; it is destroyed when replaced or with the module.
        /// </summary>
        Texture2D painted;
        /// <summary>
        /// Set for a sign not painted yet; Update paints it once the piece has a record.
        /// </summary>
        bool paintPending;

        /// <summary>
        /// Only an existing record is read, so activating a static never registers it in the save.
        /// </summary>
        RoadState Record()
        {
            RoadState state = null;
            if (HighwaysSave.Current != null && staticInstance != null) HighwaysSave.Current.Roads.TryGetValue(staticInstance.UUID, out state);
            return state;
        }

        /// <summary>
        /// Meshes are shaped before collision and scenery merging, so both capture the bent copies.
        /// A sign is painted only once per module; later edits arrive through Repaint.
        /// </summary>
        public override void StaticObjectUpdate()
        {
            var instance = staticInstance;
            if (instance == null || instance.gameObject == null) return;
            Catalogue.Load();
            var definition = Catalogue.Find(instance);
            if (definition == null) return;
            var state = Record();
            if (JointConnector.Is(state)) JointConnector.Apply(instance, state);
            else if (definition.Shape == "KinkFixer") KinkFixer.Apply(instance, definition);
            else if (definition.Shape == "RailKinkFixer") RailKinkFixer.Apply(instance, definition);
            RoadCollision.Ensure(instance, definition);
            SceneryDetail.Ensure(instance, definition);
            if (state != null && definition.Shape == "ElevatorStation") ElevatorStation.Apply(instance, state);
            if (lighting == null) lighting = gameObject.GetComponent<SceneryLighting>() ?? gameObject.AddComponent<SceneryLighting>();
            paintPending = definition.HasEditableSign && painted == null;
        }

        /// <summary>
        /// Paints the record's sign on every SignFace under the piece; a piece without one is left alone.
        /// </summary>
        internal void Repaint(RoadState state)
        {
            var faces = GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "SignFace").ToArray();
            if (faces.Length == 0) return;
            var texture = SignPainter.Compose(state, out _);
            foreach (var face in faces) OwnedMaterial.For(face).mainTexture = texture;
            if (painted != null) Destroy(painted);
            painted = texture;
        }

        /// <summary>
        /// The road already kept its world pose; everything derived from the pose is brought up to date.
        /// </summary>
        internal void AnchorChanged() { StaticObjectUpdate(); }

        public void Update()
        {
            var state = Record();
            if (state == null) return;
            if (paintPending) { paintPending = false; Repaint(state); }
            if (lighting != null) lighting.Apply(state.Lighting == "On" || (state.Lighting != "Off" && Night()));
        }

        /// <summary>
        /// Night once the sun stands less than about 3 degrees above this piece's horizon.
        /// </summary>
        bool Night()
        {
            var body = staticInstance.CelestialBody;
            if (sun == null) sun = FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == "Sun");
            if (sun == null || body == null) return false;
            Vector3d position = transform.position;
            return Vector3d.Dot((position - body.position).normalized, (sun.position - position).normalized) < .05;
        }

        public void OnDestroy()
        {
            if (painted != null) Destroy(painted);
            if (HighwaysSave.Current != null && staticInstance != null)
                HighwaysSave.Current.QueueRemoval(staticInstance.UUID, KKAdapter.Member(staticInstance, "groupCenter") as GroupCenter);
        }
    }
}

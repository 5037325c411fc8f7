/*
 * Record with no behaviour, pairing source and target static instances with each side's connector
 * and stamp, plus the road template, joint curve, elevated flag, origin and frame.
 */
using KerbalKonstructs.Core;


using UnityEngine;

namespace KerbinHighways
{
    internal sealed class JointPlan
    {
        internal StaticInstance Source;
        internal StaticInstance Target;
        internal Connector SourceEnd;
        internal Connector TargetEnd;
        internal RoadDefinition Template;
        internal JointCurve Curve;
        internal bool Elevated;
        internal Vector3d Origin;
        internal RoadFrame Frame;
        internal string SourceStamp;
        internal string TargetStamp;
    }
}

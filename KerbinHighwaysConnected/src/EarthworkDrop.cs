/*
 * Lowers both ends of an earthwork segment by the drop configured in Edition, except under
 * cut-only guides. Bind must run first to find the height and cut-only fields by reflection, and
 * it throws if any is absent.
 */
using System.Reflection;

namespace KerbinHighwaysConnected
{
    internal static class EarthworkDrop
    {
        static FieldInfo heightA;
        static FieldInfo heightB;
        static FieldInfo cutOnly;

        internal static void Bind(System.Reflection.Assembly highways)
        {
            System.Type segmentType = highways.GetType("KerbinHighways.EarthSegment", true);
            System.Type guideType = highways.GetType("KerbinHighways.EarthGuide", true);
            heightA = segmentType.GetField("HeightA", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new System.MissingFieldException("EarthSegment.HeightA");
            heightB = segmentType.GetField("HeightB", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new System.MissingFieldException("EarthSegment.HeightB");
            cutOnly = guideType.GetField("CutOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new System.MissingFieldException("EarthGuide.CutOnly");
        }

        /// <summary>
        /// Each call subtracts again, so a segment must pass through once; with the default drop of
        /// 0.25, heights of 10.0 and 12.0 become 9.75 and 11.75. A zero drop or a null argument
        /// leaves the segment untouched.
        /// </summary>
        internal static void Lower(object guide, object segment)
        {
            double drop = Edition.EarthworkDrop;
            if (segment == null || guide == null || drop <= 0.0
                || (bool)cutOnly.GetValue(guide))
            {
                return;
            }

            heightA.SetValue(segment, (double)heightA.GetValue(segment) - drop);
            heightB.SetValue(segment, (double)heightB.GetValue(segment) - drop);
        }
    }
}

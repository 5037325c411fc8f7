/*
 * Shrinks a list of earthwork guides in place by merging runs of consecutive guides that form one
 * straight, linearly varying section. Each guide's endpoints, heights, banks, widths and flags are
 * first copied into Station and option arrays, so extending a merged guide never disturbs later
 * checks. Reduce walks the list greedily and CanMerge tests each candidate run. The first guide of
 * an accepted run absorbs the last one's end, and the others are dropped. All guides must share
 * the first guide's type.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace KerbinHighwaysConnected
{
    internal static class EarthworkPacking
    {
        const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// A merged section spans at most this many guides.
        /// </summary>
        const int MaxSections = 24;
        const double PositionTolerance = 0.02;
        const double HeightTolerance = 0.01;
        const double BankTolerance = 1e-3;

        internal static void Reduce(IList guides)
        {
            if (guides.Count < 2)
            {
                return;
            }

            // Fields are looked up on the first guide's type and then read from every guide.
            System.Type type = guides[0].GetType();
            FieldInfo Field(string name) { return type.GetField(name, Fields); }
            FieldInfo a = Field("A");
            FieldInfo b = Field("B");
            FieldInfo heightA = Field("HeightA");
            FieldInfo heightB = Field("HeightB");
            FieldInfo bankA = Field("BankA");
            FieldInfo bankB = Field("BankB");
            FieldInfo width = Field("Width");
            FieldInfo widthB = Field("WidthB");
            FieldInfo roundStart = Field("RoundStart");
            FieldInfo roundEnd = Field("RoundEnd");
            FieldInfo concrete = Field("Concrete");
            FieldInfo cutOnly = Field("CutOnly");

            int count = guides.Count;
            Station[] starts = new Station[count];
            Station[] ends = new Station[count];
            (bool Cut, bool Concrete, bool RoundStart, bool RoundEnd)[] options =
                new (bool, bool, bool, bool)[count];
            for (int index = 0; index < count; index++)
            {
                object guide = guides[index];
                double profileWidth = (double)width.GetValue(guide);
                double profileWidthB = (double)widthB.GetValue(guide);
                starts[index] = new Station((Vector3d)a.GetValue(guide),
                    (double)heightA.GetValue(guide), (double)bankA.GetValue(guide), profileWidth);
                ends[index] = new Station((Vector3d)b.GetValue(guide),
                    (double)heightB.GetValue(guide), (double)bankB.GetValue(guide),
                    double.IsNaN(profileWidthB) ? profileWidth : profileWidthB);
                options[index] = ((bool)cutOnly.GetValue(guide), (bool)concrete.GetValue(guide),
                    (bool)roundStart.GetValue(guide), (bool)roundEnd.GetValue(guide));
            }

            // True when guides first through last can become one guide from first's start to
            // last's end. Neighbours must join smoothly and share first's cut and concrete flags,
            // and each interior knot must lie on the chord with height, bank and width on the
            // straight line between the run's end values.
            bool CanMerge(int first, int last)
            {
                Station start = starts[first];
                Station end = ends[last];
                Vector3d chord = end.Point - start.Point;
                double sqrLength = chord.sqrMagnitude;
                // A near-zero chord cannot parametrise the profile.
                if (sqrLength < 1e-3)
                {
                    return false;
                }
                for (int index = first; index < last; index++)
                {
                    // Both sides of every joint must be rounded.
                    if (!options[index].RoundEnd || !options[index + 1].RoundStart
                        || options[index + 1].Cut != options[first].Cut
                        || options[index + 1].Concrete != options[first].Concrete)
                    {
                        return false;
                    }
                    Station knot = ends[index];
                    Station next = starts[index + 1];
                    // Consecutive guides must meet within 1e-4 in position and in each profile
                    // value.
                    if ((knot.Point - next.Point).sqrMagnitude > 1e-8
                        || System.Math.Abs(knot.Height - next.Height) > 1e-4
                        || System.Math.Abs(knot.Bank - next.Bank) > 1e-4
                        || System.Math.Abs(knot.Width - next.Width) > 1e-4)
                    {
                        return false;
                    }
                    Vector3d toKnot = knot.Point - start.Point;
                    // The fraction is where the knot projects along the chord; it must fall
                    // strictly inside, so a knot at or beyond an end fails.
                    double fraction = Vector3d.Dot(toKnot, chord) / sqrLength;
                    if (fraction <= 0.0 || fraction >= 1.0)
                    {
                        return false;
                    }
                    // 0.0004 is 0.02 squared, so the knot may sit at most 0.02 off the chord.
                    // Example: a 100-long chord along x with a knot at (40, 0.01) gives fraction
                    // 0.4 and a squared offset of 0.0001, which passes.
                    if ((toKnot - chord * fraction).sqrMagnitude > 0.0004)
                    {
                        return false;
                    }
                    // Example: heights of 10 at the start and 12 at the end expect 10.8 at
                    // fraction 0.4, so a knot height of 10.805 passes the 0.01 tolerance.
                    if (System.Math.Abs(knot.Height
                            - (start.Height + (end.Height - start.Height) * fraction)) > HeightTolerance
                        || System.Math.Abs(knot.Bank
                            - (start.Bank + (end.Bank - start.Bank) * fraction)) > BankTolerance
                        || System.Math.Abs(knot.Width
                            - (start.Width + (end.Width - start.Width) * fraction)) > PositionTolerance)
                    {
                        return false;
                    }
                }
                return true;
            }

            List<object> packed = new List<object>();
            int position = 0;
            while (position < count)
            {
                // Spans shrink by halving rounded up, 24, 12, 6, 3, 2, 1, until one merges; a
                // single guide needs no test, so the walk advances every round.
                int span = System.Math.Min(MaxSections, count - position);
                while (span > 1 && !CanMerge(position, position + span - 1))
                {
                    span = (span + 1) / 2;
                }
                int last = position + span - 1;
                object first = guides[position];
                if (last != position)
                {
                    // The first guide takes the last one's end values while its start and
                    // RoundStart stay; WidthB is written explicitly even where it was NaN.
                    b.SetValue(first, ends[last].Point);
                    heightB.SetValue(first, ends[last].Height);
                    bankB.SetValue(first, ends[last].Bank);
                    widthB.SetValue(first, ends[last].Width);
                    roundEnd.SetValue(first, options[last].RoundEnd);
                }
                packed.Add(first);
                position = last + 1;
            }

            // The list is refilled with the kept guides, so callers holding it see the reduced
            // contents.
            guides.Clear();
            foreach (object guide in packed)
            {
                guides.Add(guide);
            }
        }

        /// <summary>
        /// An immutable copy of one guide end, taken before any merging.
        /// </summary>
        readonly struct Station
        {
            internal readonly Vector3d Point;
            internal readonly double Height;
            internal readonly double Bank;
            internal readonly double Width;

            internal Station(Vector3d point, double height, double bank, double width)
            {
                Point = point;
                Height = height;
                Bank = bank;
                Width = width;
            }
        }
    }
}

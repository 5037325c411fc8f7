/*
 * Pure functions for earthwork planning: costs for grade and for cut or fill depth, a test that a
 * depth is allowed, a smoothed formation height across neighbouring columns, and the running
 * length of a deep cut. Negative offsets are cut and positive ones are fill.
 */
namespace KerbinHighwaysConnected
{
    // Limits and costs for earthwork.
    internal static class EarthworkLimits
    {
        internal const double MaxCut = 16.0;
        internal const double MaxFill = 8.0;
        internal const double DeepCut = 8.0;
        internal const double DeepCutLength = 300.0;
        internal const double PreferredGrade = 0.05;
        internal const double MaximumGrade = 0.075;
        internal const double SurveyGrade = 0.067;

        /// <summary>
        /// Quadratic in grade plus a linear penalty above PreferredGrade: 0.04 costs 0.272, while
        /// 0.06 costs 0.612 + 1.6 = 2.212.
        /// </summary>
        internal static double GradeCost(double grade)
        {
            return 170.0 * grade * grade + 160.0 * System.Math.Max(0.0, grade - PreferredGrade);
        }

        internal static double Cost(double offset)
        {
            // Fill weighs more than cut: an offset of 4 costs 0.608 and one of -4 costs 0.448.
            return offset * offset * (offset > 0.0 ? 0.038 : 0.028);
        }

        internal static bool Allows(double ground, double offset)
        {
            // Ground below 0.1, or NaN, marks no valid sample and is refused.
            return ground >= 0.1 && offset >= -MaxCut && offset <= MaxFill;
        }

        // The built profile at one station: the ground averaged with up to two valid lateral
        // neighbours on each side, clamped to 12 below and 5 above; edge columns keep their own.
        internal static double Formation(double[,] ground, int col, int row)
        {
            double own = ground[col, row];
            if (!(own >= 0.1) || col == 0 || col == ground.GetLength(0) - 1)
            {
                return own;
            }

            // The station's own sample counts twice. Example: 10, 12, 20, 14, 16 around an own
            // value of 20 give 92 / 6 ≈ 15.33, a move of -4.67 inside the clamp.
            double sum = own * 2.0;
            int count = 2;
            for (int d = -2; d <= 2; d++)
            {
                if (d == 0)
                {
                    continue;
                }
                int index = col + d;
                if (index < 0 || index >= ground.GetLength(0))
                {
                    continue;
                }
                if (ground[index, row] >= 0.1)
                {
                    sum += ground[index, row];
                    count++;
                }
            }
            return own + System.Math.Max(-12.0, System.Math.Min(5.0, sum / count - own));
        }

        // The running length of a deep cut up to this station; zero outside one.
        internal static double DeepRun(double previous, double cut, double distance)
        {
            // A cut of exactly 8 ends the run; previous 250, cut 9 and distance 60 give 310.
            return cut > DeepCut ? previous + distance : 0.0;
        }
    }
}

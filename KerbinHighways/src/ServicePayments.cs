/*
 * Prices and pays for resource deliveries so that only what was actually delivered stays charged.
 * Quote totals amount times price after checking every value. Purchase debits that total up front,
 * runs the delivery callback for each resource and refunds whatever was not delivered, including
 * when delivery throws part way.
 */
using System;

namespace KerbinHighways
{
    internal static class ServicePayments
    {
        internal static double Quote(double[] amounts, double[] prices)
        {
            // Arrays are matched by index; any NaN, infinite or negative value throws before a
            // total is returned.
            if (amounts.Length != prices.Length) throw new ArgumentException("Resource prices do not match amounts.");
            double total = 0;
            for (int index = 0; index < amounts.Length; ++index)
            {
                if (!Valid(amounts[index]) || !Valid(prices[index]))
                    throw new InvalidOperationException("Invalid service amount or price.");
                total += amounts[index] * prices[index];
            }
            if (!Valid(total)) throw new InvalidOperationException("Invalid service total.");
            return total;
        }

        internal static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }

        internal static double[] Purchase(double[] amounts, double[] prices, double balance,
            Action<double> funds, Func<int, double, double> deliver, out double charged)
        {
            charged = 0;
            double expected = Quote(amounts, prices);
            // A zero total needs no funds callback and no balance check; a nonzero one throws
            // here, before any funds change.
            if (expected > 0 && (!Valid(balance) || balance < expected || funds == null))
                throw new InvalidOperationException("Insufficient Funds or payment unavailable. No resources added.");

            var transferred = new double[amounts.Length];
            // funds takes a signed change: negative debits, positive refunds.
            if (expected > 0) funds(-expected);
            try
            {
                for (int index = 0; index < amounts.Length; ++index)
                {
                    if (amounts[index] == 0) continue;
                    double moved = deliver(index, amounts[index]);
                    // A delivery above the requested amount, or an invalid one, throws; the
                    // finally block still refunds.
                    if (!Valid(moved) || moved > amounts[index])
                        throw new InvalidOperationException("Invalid resource transfer result.");
                    transferred[index] = moved;
                    charged += moved * prices[index];
                }
                return transferred;
            }
            finally
            {
                // Refunds the undelivered part. For amounts [100, 50] at prices [0.8, 0.2], 90 is
                // debited; if 60 and 50 arrive, charged is 58 and 32 is returned.
                if (expected > charged) funds(expected - charged);
            }
        }
    }
}

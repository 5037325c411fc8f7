/*
 * Holds the toll rules: finiteness and fee-range checks, when payment applies, and the charge
 * itself. It also holds the per-lane permit that records which vessel paid. Purchase runs Charge
 * and, on success, binds the permit to a vessel until Observe or Reset clears it.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class TollPassage
    {
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Fees run from 0 to 1,000,000 inclusive; NaN and infinities fail.
        /// </summary>
        internal static bool ValidFee(double value) =>
            Finite(value) && value >= 0 && value <= 1_000_000;

        /// <summary>Career, the global setting, a toll plaza, and a nonzero fee must coincide.</summary>
        internal static bool PaymentRequired(bool career, bool global, bool plaza, double fee) =>
            career && global && plaza && fee != 0;

        internal static TollPayment Charge(bool career, bool enabled, double fee,
            double balance, Action<double> debit)
        {
            // Free cases are checked before any validation, so a zero fee succeeds even with no
            // funds source.
            if (!career || enabled == false || fee == 0) return TollPayment.Free;
            if (!ValidFee(fee) || !Finite(balance) || debit == null) return TollPayment.Unavailable;
            if (balance < fee) return TollPayment.Insufficient;
            // Example: a balance of 15 and a fee of 10 calls debit(-10) and returns Paid; a
            // balance of 5 returns Insufficient without debiting.
            debit(-fee);
            return TollPayment.Paid;
        }

        internal static bool ValidPoint(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);
    }

    /// <summary>A paid permit. Re-entry after a genuine exit needs a new payment.</summary>
    internal sealed class TollPermit
    {
        internal bool Paid { get; private set; }
        internal Guid Vessel { get; private set; }

        internal bool Purchase(Guid vessel, bool career, bool required, double fee,
            double funds, Action<double> debit, out TollPayment result)
        {
            // An existing permit is never charged again; it answers true only for the vessel that
            // holds it.
            if (Paid) { result = TollPayment.Paid; return Vessel == vessel; }
            result = TollPassage.Charge(career, required, fee, funds, debit);
            // A Free result grants a permit as well.
            if (result != TollPayment.Paid && result != TollPayment.Free) return false;
            Paid = true; Vessel = vessel;
            return true;
        }

        internal void Reset() { Paid = false; Vessel = Guid.Empty; }
        internal void Restore(Guid vessel) { Paid = true; Vessel = vessel; }

        /// <summary>Clears the permit once the vessel leaves its side's stretch of the plaza.</summary>
        internal void Observe(float z, int side)
        {
            // Side -1 keeps its permit while plaza z stays within 8 to 96, and side 1 while it
            // stays within 44 to 132; leaving in either direction resets it.
            if (Paid && (side < 0 && (z > 96 || z < 8) || side > 0 && (z < 44 || z > 132)))
                Reset();
        }
    }
}

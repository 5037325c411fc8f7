/*
 * Equality comparer for ulong edge keys: equality is plain value equality, and the hash folds the
 * mixed 64 bits to 32 by XOR of the two halves.
 */
using System.Collections.Generic;

namespace KerbinHighways;

// Hashes 64-bit edge keys with the MurmurHash3 finalizer so every key bit affects the hash.
internal sealed class TerrainEdgeComparer : IEqualityComparer<ulong> {
    /// <summary>
    /// Stateless, so one shared instance serves every collection.
    /// </summary>
    internal static readonly TerrainEdgeComparer Instance = new();
    public bool Equals(ulong a, ulong b) => a == b;
    public int GetHashCode(ulong value) {
        unchecked {
            value ^= value >> 33; value *= 0xff51afd7ed558ccdUL;
            value ^= value >> 33; value *= 0xc4ceb9fe1a85ec53UL;
            value ^= value >> 33;
            return (int)(value ^ (value >> 32));
        }
    }
}

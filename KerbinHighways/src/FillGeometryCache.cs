/*
 * Caches prepared embankment fills for a road so unchanged terrain is not rebuilt. Build hashes
 * the road into a key and tries the in-memory table, then a compressed file under the cache
 * directory, and runs the geometry build only on a miss. Results from disk or a build are
 * remembered in memory, built ones are also written to disk, and every result is moved from the
 * road's own origin to the caller's anchor by Frame. The lock guards the table, its eviction
 * order, the byte total and the store counter, while the hit and miss counters use Interlocked.
 * Retire empties memory and turns later builds into cancellations and stores into no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class FillGeometryCache
    {
        /// <summary>
        /// Limits are 128 MiB of estimated memory, 512 MiB of cache files and 64 MiB of
        /// uncompressed payload per file; the payload limit is checked both when storing and when
        /// reading.
        /// </summary>
        private const long MemoryLimit = 128L << 20;
        private const long DiskLimit = 512L << 20;
        private const int PayloadLimit = 64 << 20;
        private readonly object gate = new object();
        private readonly Dictionary<string, PreparedFill[]> memory = new Dictionary<string, PreparedFill[]>();
        /// <summary>
        /// Keys in the order they were remembered; eviction takes from the front, and a memory hit
        /// does not move a key.
        /// </summary>
        private readonly LinkedList<string> order = new LinkedList<string>();
        private readonly string directory;
        /// <summary>
        /// Sum of Size over the values held in memory, kept in step by Remember and reset by
        /// Retire.
        /// </summary>
        private long bytes;
        /// <summary>
        /// Counts stores that reached the move; the first store and every 32nd after it trim the
        /// directory.
        /// </summary>
        private int written;
        /// <summary>
        /// Volatile because Build and Store also read it outside the lock.
        /// </summary>
        private volatile bool retired;
        /// <summary>
        /// Updated with Interlocked; Invalid counts rejected files and failed stores.
        /// </summary>
        internal long Hits;
        internal long DiskHits;
        internal long Misses;
        internal long Invalid;

        internal FillGeometryCache(string directory) { this.directory = directory; }
        /// <summary>
        /// Build, Remember and Store all check the flag, so no memory entry is added and no file
        /// moved into place after this runs.
        /// </summary>
        internal void Retire() { lock (gate) { retired = true; memory.Clear(); order.Clear(); bytes = 0; } }

        private static void WriteVector(BinaryWriter w, Vector3d v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Serialises a format tag, the anchor, the segment count and every segment field, then
        /// returns the lowercase hex SHA-256 of those bytes (64 characters), so a change to any
        /// field or to the tag gives a new key and older files simply miss. GetBuffer is hashed
        /// only up to Length because the buffer can be longer than the data.
        /// </summary>
        internal static string Key(EarthSegment[] road, Vector3d anchor)
        {
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write("KH fill geometry v2 stable road frame"); WriteVector(w, anchor);
                w.Write(road.Length);
                foreach (var s in road)
                {
                    WriteVector(w, s.A); WriteVector(w, s.B); w.Write(s.HeightA); w.Write(s.HeightB);
                    w.Write(s.Width); w.Write(s.EndWidth); w.Write(s.BankA); w.Write(s.BankB);
                    w.Write(s.RoundStart); w.Write(s.RoundEnd); w.Write(s.CutOnly); w.Write(s.Concrete);
                }
                w.Flush();
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream.GetBuffer(), 0, (int)stream.Length)).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Rough estimate, not an exact size: 512 per fill plus a cost per element. Example: a fill
        /// with 3000 prepared vertices, 3000 geometry vertices, 3000 triangle indices and 1000 top
        /// faces costs 512 + 216000 + 36000 + 12000 + 4000 = 268512.
        /// </summary>
        private static long Size(PreparedFill[] fills) => fills.Sum(f => 512L + f.Vertices.Length * 72L + f.Geometry.Vertices.Count * 12L + f.Geometry.Triangles.Count * 4L + f.Geometry.TopFaces.Count * 4L);
        /// <summary>
        /// Cost is computed before taking the lock, and a value larger than the whole limit is
        /// never kept. A replaced key gives back its old cost first, then the oldest entries are
        /// dropped until the new one fits and fewer than 256 remain.
        /// </summary>
        private void Remember(string key, PreparedFill[] value)
        {
            long cost = Size(value); if (cost > MemoryLimit) return;
            lock (gate)
            {
                if (retired) return;
                PreparedFill[] old; if (memory.TryGetValue(key, out old)) { bytes -= Size(old); memory.Remove(key); order.Remove(key); }
                while ((bytes + cost > MemoryLimit || memory.Count >= 256) && order.First != null) { string k = order.First.Value; order.RemoveFirst(); bytes -= Size(memory[k]); memory.Remove(k); }
                memory.Add(key, value); order.AddLast(key); bytes += cost;
            }
        }
        internal PreparedFill[] Build(EarthSegment[] road, Vector3d anchor, CancellationToken cancel, bool force = false)
        {
            cancel.ThrowIfCancellationRequested(); if (retired) throw new OperationCanceledException("Terrain cache was reset.");
            // The key and geometry use a local origin, the first segment's start direction scaled
            // by HeightA, rather than the caller's anchor, so the same road hits the cache from
            // any anchor; road must hold at least one segment.
            Vector3d localOrigin = road[0].A.normalized * road[0].HeightA;
            string key = Key(road, localOrigin);
            // force skips both lookups, but the rebuilt result still replaces the memory entry and
            // the file.
            if (!force)
            {
                PreparedFill[] result; bool hit;
                lock (gate) hit = memory.TryGetValue(key, out result);
                if (hit) { Interlocked.Increment(ref Hits); return Frame(result, localOrigin, anchor, cancel); }
                // Disk reads and builds run outside the lock, so two threads can load the same key
                // at once; Remember keeps whichever arrives last.
                result = Read(key, cancel);
                if (result != null) { Remember(key, result); Interlocked.Increment(ref DiskHits); cancel.ThrowIfCancellationRequested(); return Frame(result, localOrigin, anchor, cancel); }
            }
            Interlocked.Increment(ref Misses);
            PreparedFill[] local = EmbankmentGeometry.Build(road, localOrigin).Select(g => PreparedFill.Build(g, localOrigin, cancel)).ToArray();
            // Checked again so a build cancelled part way is neither remembered nor stored.
            cancel.ThrowIfCancellationRequested();
            Remember(key, local); Store(key, local); return Frame(local, localOrigin, anchor, cancel);
        }
        /// <summary>
        /// Cached arrays are shared and never written here. The array is cloned the first time
        /// Rebase returns a different instance than it was given, and it is returned as is when the
        /// origins are equal or every element comes back unchanged.
        /// </summary>
        private static PreparedFill[] Frame(PreparedFill[] result, Vector3d localOrigin, Vector3d anchor, CancellationToken cancel)
        {
            if (localOrigin == anchor) return result;
            PreparedFill[] copy = null;
            for (int i = 0; i < result.Length; i++)
            {
                PreparedFill next = result[i].Rebase(localOrigin, anchor, cancel);
                if (copy == null && !ReferenceEquals(next, result[i])) copy = (PreparedFill[])result.Clone();
                if (copy != null) copy[i] = next;
            }
            return copy ?? result;
        }
        /// <summary>
        /// Missing, unreadable or malformed files count as Invalid and return null, so Build falls
        /// through to a rebuild; cancellation is not in the filter and still propagates.
        /// </summary>
        private PreparedFill[] Read(string key, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(directory)) return null;
            string path = Path.Combine(directory, key + ".khf"); if (!File.Exists(path)) return null;
            try { using (FileStream file = File.OpenRead(path)) return ReadPayload(file, key, cancel); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is UnauthorizedAccessException) { Interlocked.Increment(ref Invalid); return null; }
        }
        /// <summary>
        /// File layout: the key as a length-prefixed string, the uncompressed payload length, a
        /// 32-byte SHA-256 of the payload, then the gzip body. Both readers leave the stream open
        /// so the caller's using closes it.
        /// </summary>
        internal static PreparedFill[] ReadPayload(Stream file, string key, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            int length; byte[] expected; byte[] payload;
            using (BinaryReader r = new BinaryReader(file, Encoding.UTF8, true))
            {
                if (r.ReadString() != key) throw new InvalidDataException();
                length = r.ReadInt32(); if (length < 1 || length > PayloadLimit) throw new InvalidDataException();
                expected = r.ReadBytes(32); payload = new byte[length];
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress, true))
                {
                    int n = 0;
                    while (n < length)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Reads at most 64 KiB at a time so cancellation is checked between
                        // chunks.
                        int read = gzip.Read(payload, n, Math.Min(65536, length - n));
                        if (read == 0) break; n += read;
                    }
                    // Requires exactly length bytes with nothing left in the gzip body; a short or
                    // overlong body is rejected.
                    if (n != length || gzip.ReadByte() != -1) throw new InvalidDataException();
                }
            }
            cancel.ThrowIfCancellationRequested();
            // The hash is compared before any parsing, so a payload that differs from what Store
            // hashed is never parsed.
            using (SHA256 sha = SHA256.Create()) if (!sha.ComputeHash(payload).SequenceEqual(expected)) throw new InvalidDataException();
            using (MemoryStream content = new MemoryStream(payload)) using (BinaryReader r = new BinaryReader(content))
            {
                int count = Count(r, 100000); PreparedFill[] result = new PreparedFill[count];
                for (int i = 0; i < count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    EmbankmentGeometry g = new EmbankmentGeometry { Origin = new Vector3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()), Concrete = r.ReadBoolean(), SectionCount = r.ReadInt32() };
                    g.Vertices.AddRange(V3(r, cancel)); g.Triangles.AddRange(Ints(r, cancel)); g.TopFaces.AddRange(Ints(r, cancel));
                    PreparedFill f = new PreparedFill { Geometry = g, Vertices = V3(r, cancel), Normals = V3(r, cancel) };
                    f.Tangents = new Vector4[Count(r, 2000000, 16)]; for (int t = 0; t < f.Tangents.Length; t++) { if ((t & 4095) == 0) cancel.ThrowIfCancellationRequested(); f.Tangents[t] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                    f.UV = new Vector2[Count(r, 2000000, 8)]; for (int u = 0; u < f.UV.Length; u++) { if ((u & 4095) == 0) cancel.ThrowIfCancellationRequested(); f.UV[u] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
                    int n = f.Vertices.Length;
                    // Geometry is unindexed triangles. The vertex count must be a positive
                    // multiple of 3 and equal every per-vertex array and the triangle index count.
                    // Every index must be in range, and each top face must be a triangle start: a
                    // multiple of 3 no higher than the last triangle. Any breach rejects the whole
                    // file.
                    if (n == 0 || n % 3 != 0 || n != g.Vertices.Count || f.Normals.Length != n || f.Tangents.Length != n || f.UV.Length != n || g.Triangles.Count != n || g.TopFaces.Count == 0 || g.Triangles.Any(v => v < 0 || v >= n) || g.TopFaces.Any(v => v < 0 || v % 3 != 0 || v > g.Triangles.Count - 3))
                        throw new InvalidDataException();
                    f.SetBounds(); result[i] = f;
                }
                // Bytes left after the last fill also reject the file.
                if (content.Position != content.Length) throw new InvalidDataException();
                return result;
            }
        }
        /// <summary>
        /// Bounds a count by max and by the bytes left divided by the element size, so a corrupt
        /// count cannot allocate beyond what the stream could fill; 1200 bytes left with 12-byte
        /// elements allows at most 100.
        /// </summary>
        private static int Count(BinaryReader r, int max, int elementBytes = 1)
        { int n = r.ReadInt32(); if (n < 0 || n > max || n > (r.BaseStream.Length - r.BaseStream.Position) / elementBytes) throw new InvalidDataException(); return n; }
        /// <summary>
        /// Cancellation is checked once every 4096 elements, when the low twelve bits of the index
        /// are zero.
        /// </summary>
        private static Vector3[] V3(BinaryReader r, CancellationToken cancel) { Vector3[] a = new Vector3[Count(r, 2000000, 12)]; for (int i = 0; i < a.Length; i++) { if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested(); a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); } return a; }
        private static int[] Ints(BinaryReader r, CancellationToken cancel) { int[] a = new int[Count(r, 6000000, 4)]; for (int i = 0; i < a.Length; i++) { if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested(); a[i] = r.ReadInt32(); } return a; }
        /// <summary>
        /// Uses the count of an ICollection when possible and otherwise copies to an array, because
        /// the count is written before the items.
        /// </summary>
        private static void V3(BinaryWriter w, IEnumerable<Vector3> values) { var a = values as ICollection<Vector3> ?? values.ToArray(); w.Write(a.Count); foreach (var v in a) { w.Write(v.x); w.Write(v.y); w.Write(v.z); } }
        private static void Ints(BinaryWriter w, ICollection<int> a) { w.Write(a.Count); foreach (int v in a) w.Write(v); }
        /// <summary>
        /// Builds the whole payload in memory first, so its size and hash are known before any file
        /// is opened.
        /// </summary>
        private void Store(string key, PreparedFill[] fills)
        {
            if (retired || string.IsNullOrEmpty(directory)) return; string temp = null;
            try
            {
                using (MemoryStream content = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(content, Encoding.UTF8, true))
                {
                    w.Write(fills.Length); foreach (var f in fills)
                    { var g = f.Geometry; WriteVector(w, g.Origin); w.Write(g.Concrete); w.Write(g.SectionCount); V3(w, g.Vertices); Ints(w, g.Triangles); Ints(w, g.TopFaces); V3(w, f.Vertices); V3(w, f.Normals); w.Write(f.Tangents.Length); foreach (var t in f.Tangents) { w.Write(t.x); w.Write(t.y); w.Write(t.z); w.Write(t.w); } w.Write(f.UV.Length); foreach (var u in f.UV) { w.Write(u.x); w.Write(u.y); } }
                    // Matches the reader's limit, so no file is written that ReadPayload would
                    // reject for size.
                    if (content.Length > PayloadLimit) return;
                    // A unique temporary name keeps concurrent stores of the same key from writing
                    // into one file.
                    Directory.CreateDirectory(directory); string path = Path.Combine(directory, key + ".khf"); temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    // The header is flushed before the gzip stream so it stays uncompressed and
                    // comes first; the gzip stream leaves the file open, and disposing it writes
                    // out the rest of the body.
                    using (FileStream file = File.Create(temp)) using (BinaryWriter header = new BinaryWriter(file)) { header.Write(key); header.Write((int)content.Length); using (SHA256 sha = SHA256.Create()) header.Write(sha.ComputeHash(content.GetBuffer(), 0, (int)content.Length)); header.Flush(); using (GZipStream gz = new GZipStream(file, CompressionLevel.Fastest, true)) gz.Write(content.GetBuffer(), 0, (int)content.Length); }
                    lock (gate)
                    {
                        if (retired) return;
                        // File.Move fails when the target exists, so the old file is deleted
                        // first; clearing temp stops the finally block from deleting the moved
                        // file. This runs under the lock after the retired check, so a reset
                        // cannot interleave with a move.
                        if (File.Exists(path)) File.Delete(path); File.Move(temp, path); temp = null;
                        if (written++ % 32 == 0)
                        {
                            var oldest = new DirectoryInfo(directory).GetFiles("*.khf").OrderBy(f => f.LastWriteTimeUtc).ToArray(); long total = oldest.Sum(f => f.Length);
                            // Deletes the oldest-written files first until the total is at most
                            // 512 MiB.
                            foreach (var item in oldest) { if (total <= DiskLimit) break; total -= item.Length; item.Delete(); }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Interlocked.Increment(ref Invalid); }
            finally
            {
                // Removes the temporary file whenever the move did not happen, whether after a
                // retire or after an error while writing or moving.
                if (temp != null) try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}

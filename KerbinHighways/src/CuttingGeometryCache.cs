/*
 * Turns a cutting input and the earthwork segments near it into a SHA-256 key, then serves the
 * refined mesh for that key from memory, from disk, or by building it. Build and Prepare compute
 * the key and consult TryGet; on a miss they call CuttingRefinement and hand the result to Store,
 * which records it in memory and queues it for background Drain workers. All shared state is
 * guarded by gate, and Monitor pulses on gate let a blocked Store resume when a write finishes or
 * the cache is retired. Each disk file holds a header, a digest and a gzip payload that Read
 * validates fully before use. Retire empties memory so later lookups miss and builds cancel, and
 * Flush waits for the current writer group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace KerbinHighways
{
    // Exact terrain CSG builds are too expensive to repeat on same-world scene
    // changes, but terrain features can be created/destroyed later.
    internal sealed class CuttingGeometryCache
    {
        /// <summary>
        /// Keeps the node in lru so a hit or replacement can move or unlink it without searching
        /// the list; Bytes is the Size estimate summed into bytes.
        /// </summary>
        private sealed class Entry { internal CuttingRefinement.Output Value; internal long Bytes; internal LinkedListNode<string> Node; }
        /// <summary>
        /// Bytes is added to pendingBytes when queued and subtracted in Drain's finally, whatever
        /// the outcome; Replace lets a forced rebuild overwrite an existing file.
        /// </summary>
        private sealed class Write { internal string Key; internal CuttingRefinement.Output Value; internal long Bytes; internal bool Replace; }
        /// <summary>
        /// Written first in every file and checked before anything else is read; a mismatch makes
        /// TryGet treat the file as corrupt.
        /// </summary>
        private const int Magic = 0x4B484331;
        /// <summary>
        /// MemoryLimit caps the summed Size estimates held in entries; DiskLimit caps the summed
        /// length of .khc files during Drain's periodic trim.
        /// </summary>
        internal const long MemoryLimit = 128L * 1024 * 1024, DiskLimit = 512L * 1024 * 1024;
        // Bounds any one entry's memory and disk footprint.
        private const int EntryLimit = 64 * 1024 * 1024;
        private readonly object gate = new object();
        private readonly string directory;
        /// <summary>
        /// entries and lru always hold the same keys; the lru front is the most recently used and
        /// the last node is evicted first.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly LinkedList<string> lru = new LinkedList<string>();
        private readonly Queue<Write> writes = new Queue<Write>();
        /// <summary>
        /// bytes sums Entry.Bytes for entries in memory; pendingBytes sums queued or in-progress
        /// writes and is what throttles Store.
        /// </summary>
        private long bytes, pendingBytes;
        /// <summary>
        /// True while a group of Drain tasks exists; activeWriters counts the members still
        /// running, and the last one to find the queue empty clears writing so the next Store
        /// starts a new group.
        /// </summary>
        private bool writing;
        private int activeWriters;
        /// <summary>
        /// Volatile so Build, Prepare and TryGet can check it without taking gate.
        /// </summary>
        private volatile bool retired;
        private Task writer;
        /// <summary>
        /// Incremented only after a file is published, so the disk trim runs on the 1st, 33rd, 65th
        /// and later publications.
        /// </summary>
        private int written;
        /// <summary>
        /// Updated with Interlocked; Invalid counts both unreadable files and failed writes.
        /// </summary>
        internal long Hits, DiskHits, Misses, Invalid, Forced;
        internal CuttingGeometryCache(string directory) { this.directory = directory; }
        // Once terrain features can disappear, cached cut geometry is no
        // longer an immutable fact of the installation. Files on disk are
        // not deleted here.
        internal void Retire()
        {
            lock (gate)
            {
                retired = true;
                entries.Clear();
                lru.Clear();
                bytes = 0;
                // Wakes any Store blocked on a full queue so it sees retired and returns without
                // queueing.
                Monitor.PulseAll(gate);
            }
        }
        private static void V(BinaryWriter w, Vector3d v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Each array is prefixed with its length, so arrays that split the same values differently
        /// still produce different hash input.
        /// </summary>
        private static void Floats(BinaryWriter w, Vector3[] values) { w.Write(values.Length); foreach (var v in values) { w.Write(v.x); w.Write(v.y); w.Write(v.z); } }
        private static void Floats(BinaryWriter w, Vector4[] values) { w.Write(values.Length); foreach (var v in values) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); } }
        private static void Floats(BinaryWriter w, Vector2[] values) { w.Write(values.Length); foreach (var v in values) { w.Write(v.x); w.Write(v.y); } }
        private static void Colours(BinaryWriter w, Color[] values) { w.Write(values.Length); foreach (var v in values) { w.Write(v.r); w.Write(v.g); w.Write(v.b); w.Write(v.a); } }
        private static void Ints(BinaryWriter w, int[] values) { w.Write(values.Length); foreach (var v in values) w.Write(v); }
        // Includes vertices and the exact terrain dependencies that can affect
        // output.
        internal static string Key(CuttingRefinement.Input input, EarthworkField field)
        { return Key(input, field, out _); }
        /// <summary>
        /// Hashes the mesh input together with the earthwork segments overlapping the mesh's
        /// bounds, so a change to either yields a different key; region receives those bounds
        /// padded by 4 on every axis.
        /// </summary>
        internal static string Key(CuttingRefinement.Input input, EarthworkField field, out EarthworkRegion region)
        {
            using (var m = new MemoryStream()) using (var w = new BinaryWriter(m))
            {
                // Fixed strings at the head of the hash input; changing either changes every key,
                // leaving older files unreachable by name.
                w.Write("KH cutting geometry v2");
                w.Write("0.6.4.0");
                w.Write(input.Radius); V(w, input.Origin); V(w, input.X); V(w, input.Y); V(w, input.Z);
                Floats(w, input.Vertices); Floats(w, input.Normals); Floats(w, input.Tangents); Colours(w, input.Colours);
                foreach (var uv in input.UV) Floats(w, uv);
                Ints(w, input.Triangles);
                // lo starts at double.MaxValue on each axis and hi at its negation, so the first
                // vertex sets both; with no vertices lo stays above hi.
                var lo = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue); var hi = -lo;
                foreach (var v in input.Vertices)
                {
                    // Maps the local vertex through Origin and the X, Y, Z axes, then rescales it
                    // to length Radius; a point 600010 from the centre with Radius 600000 moves
                    // inward along the same direction.
                    var p = (input.Origin + input.X * v.x + input.Y * v.y + input.Z * v.z).normalized * input.Radius;
                    lo = new Vector3d(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                    hi = new Vector3d(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
                }
                // The padded region is only handed back to the caller; the query below uses the
                // unpadded bounds.
                var pad = Vector3d.one * 4.0; region = new EarthworkRegion { Min = lo - pad, Max = hi + pad };
                // The returned segments enter the hash in the order the field gives them, preceded
                // by their count.
                var segments = field.Query(new EarthworkRegion { Min = lo, Max = hi }, 1006d);
                w.Write(segments.Length);
                foreach (var s in segments)
                {
                    V(w, s.A); V(w, s.B); w.Write(s.HeightA); w.Write(s.HeightB); w.Write(s.Width); w.Write(s.EndWidth);
                    w.Write(s.BankA); w.Write(s.BankB); w.Write(s.RoundStart); w.Write(s.RoundEnd); w.Write(s.CutOnly); w.Write(s.Concrete);
                }
                w.Flush();
                // GetBuffer may be longer than the data, so only the first m.Length bytes are
                // hashed; the 32-byte digest becomes 64 lowercase hex characters, the form TryGet
                // checks before deleting a file.
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(m.GetBuffer(), 0, (int)m.Length)).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// A non-null knownKey is used as given without rehashing; force skips the lookup,
        /// rebuilds, and makes Store overwrite any file for the key.
        /// </summary>
        internal CuttingRefinement.Output Build(CuttingRefinement.Input input, EarthworkField field, CancellationToken cancel, bool force = false, string knownKey = null, Action<string> progress = null)
        {
            cancel.ThrowIfCancellationRequested();
            if (retired) throw new OperationCanceledException("Terrain cache was reset.");
            var key = knownKey ?? Key(input, field); if (progress != null) progress("reading full cache");
            if (force) Interlocked.Increment(ref Forced);
            CuttingRefinement.Output value;
            // Cancellation is checked again after a hit, so a cancelled caller never receives a
            // value.
            if (!force && TryGet(key, out value)) { cancel.ThrowIfCancellationRequested(); return value; }
            Interlocked.Increment(ref Misses);
            value = CuttingRefinement.Build(input, field, cancel, progress);
            cancel.ThrowIfCancellationRequested(); if (progress != null) progress("saving full cache");
            Store(key, value, force, cancel); return value;
        }
        /// <summary>
        /// On a hit the cached mesh is returned as a final Prepared; on a miss only a result
        /// CuttingRefinement.Initial marks Final is stored, so partial meshes never enter the
        /// cache.
        /// </summary>
        internal CuttingRefinement.Prepared Prepare(CuttingRefinement.Input input, EarthworkField field, CancellationToken cancel, bool force = false, string knownKey = null, Action<string> progress = null)
        {
            cancel.ThrowIfCancellationRequested(); if (retired) throw new OperationCanceledException("Terrain cache was reset.");
            var key = knownKey ?? Key(input, field); if (progress != null) progress("reading full cache");
            if (force) Interlocked.Increment(ref Forced);
            CuttingRefinement.Output value;
            if (!force && TryGet(key, out value)) { cancel.ThrowIfCancellationRequested(); return new CuttingRefinement.Prepared { Mesh = value, Final = true }; }
            Interlocked.Increment(ref Misses);
            var prepared = CuttingRefinement.Initial(input, field, cancel, progress);
            cancel.ThrowIfCancellationRequested();
            if (prepared.Final) { if (progress != null) progress("saving full cache"); Store(key, prepared.Mesh, force, cancel); }
            return prepared;
        }
        /// <summary>
        /// 512 bytes plus 88 per vertex plus 4 per index; natural indices count only when they are
        /// a separate array. Example: 1000 vertices, 3000 triangle indices, 600 concrete and shared
        /// natural gives 512 + 88000 + 14400 = 102912.
        /// </summary>
        private static long Size(CuttingRefinement.Output value)
        { return value == null ? 512L : 512L + value.Vertices.Length * 88L + 4L * ((long)value.Triangles.Length + value.ConcreteTriangles.Length + (value.Triangles == value.NaturalTriangles ? 0 : value.NaturalTriangles.Length)); }
        /// <summary>
        /// Replaces any entry for key, puts it at the lru front, then evicts from the back until
        /// within MemoryLimit and 1024 entries; since EntryLimit is half of MemoryLimit, the new
        /// entry is never evicted by its own insertion.
        /// </summary>
        private void Remember(string key, CuttingRefinement.Output value)
        {
            var size = Size(value); if (size > EntryLimit) return;
            lock (gate)
            {
                // Checked under gate so nothing is added after Retire has cleared the dictionary.
                if (retired) return;
                Entry old; if (entries.TryGetValue(key, out old)) { lru.Remove(old.Node); bytes -= old.Bytes; entries.Remove(key); }
                var e = new Entry { Value = value, Bytes = size, Node = lru.AddFirst(key) }; entries.Add(key, e); bytes += size;
                while ((bytes > MemoryLimit || entries.Count > 1024) && lru.Last != null) { var oldest = entries[lru.Last.Value]; entries.Remove(lru.Last.Value); lru.RemoveLast(); bytes -= oldest.Bytes; }
            }
        }
        internal bool TryGet(string key, out CuttingRefinement.Output value)
        {
            if (retired) { value = null; return false; }
            lock (gate) { Entry e; if (entries.TryGetValue(key, out e)) { lru.Remove(e.Node); lru.AddFirst(e.Node); value = e.Value; Interlocked.Increment(ref Hits); return true; } }
            // Without a directory the cache is memory-only.
            value = null; if (string.IsNullOrEmpty(directory)) return false;
            try
            {
                var path = Path.Combine(directory, key + ".khc"); if (!File.Exists(path)) return false;
                // Decompress and verify the whole payload before parsing.
                using (var f = File.OpenRead(path)) using (var r = new BinaryReader(f))
                {
                    // The stored key must equal the requested one, so a file under the wrong name
                    // is rejected.
                    if (r.ReadInt32() != Magic || r.ReadString() != key) throw new InvalidDataException();
                    // Payloads over EntryLimit are treated as corrupt/untrusted before allocation.
                    int n = r.ReadInt32(); if (n < 1 || n > EntryLimit) throw new InvalidDataException();
                    // digest is the SHA-256 of the uncompressed payload as Drain wrote it.
                    byte[] digest = r.ReadBytes(32), payload = new byte[n]; int read;
                    using (var z = new GZipStream(f, CompressionMode.Decompress, true))
                    { int got = 0; while (got < n && (read = z.Read(payload, got, n - got)) > 0) got += read; if (got != n || z.ReadByte() != -1) throw new InvalidDataException(); }
                    using (var sha = SHA256.Create()) if (!System.Linq.Enumerable.SequenceEqual<byte>(sha.ComputeHash(payload), digest)) throw new InvalidDataException();
                    // Read must consume the whole payload; leftover bytes count as corrupt.
                    using (var m = new MemoryStream(payload)) using (var p = new BinaryReader(m)) { value = Read(p); if (m.Position != m.Length) throw new InvalidDataException(); }
                }
                // A disk hit is promoted into memory so later lookups skip the file.
                Remember(key, value); Interlocked.Increment(ref DiskHits); return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is OverflowException)
            {
                Interlocked.Increment(ref Invalid); value = null;
                // Do not leave a corrupt file around to fail every time.
                // The key is a SHA-256 hex name, so this cannot touch an
                // unrelated path.
                if (key.Length == 64 && System.Linq.Enumerable.All(key, c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    try { File.Delete(Path.Combine(directory, key + ".khc")); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                return false;
            }
        }
        /// <summary>
        /// Always records the value in memory first; with a directory it may block before queueing,
        /// rechecking cancellation and retirement every 100 ms or on each pulse.
        /// </summary>
        internal void Store(string key, CuttingRefinement.Output value, bool replace = false, CancellationToken cancel = default(CancellationToken)) {
            var size = Size(value); if (size > EntryLimit) return;
            Remember(key, value); if (string.IsNullOrEmpty(directory)) return;
            lock (gate) {
                // Waits while 16 writes are queued or pending bytes plus this one exceed half
                // EntryLimit; with 20 MB pending, a 15 MB value waits since 35 MB exceeds 32 MB,
                // but with nothing pending any size up to EntryLimit passes.
                while (writes.Count >= 16 || (pendingBytes > 0 && pendingBytes + size > EntryLimit / 2)) {
                    if (retired) return;
                    cancel.ThrowIfCancellationRequested();
                    Monitor.Wait(gate, 100);
                }
                cancel.ThrowIfCancellationRequested();
                if (retired) return;
                writes.Enqueue(new Write { Key = key, Value = value, Bytes = size, Replace = replace }); pendingBytes += size;
                // Only a Store arriving when no group runs starts workers; otherwise the running
                // group picks up the new write.
                if (!writing) {
                    writing = true;
                    // Run up to two writers while leaving other CPUs free.
                    activeWriters = Math.Max(1, Math.Min(2, Environment.ProcessorCount - 2));
                    // With 3 processors this gives one writer and with 8 it gives two; the count
                    // stays fixed for the group.
                    var workers = new Task[activeWriters];
                    for (int i = 0; i < workers.Length; i++)
                        workers[i] = Task.Factory.StartNew(Drain, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    // Flush waits on this combined task.
                    writer = Task.WhenAll(workers);
                }
            }
        }
        /// <summary>
        /// Each worker takes writes until the queue is empty; the last to leave clears writing
        /// under gate, so any later write starts a fresh group.
        /// </summary>
        private void Drain() {
            for (;;) {
                Write w; lock (gate) { if (writes.Count == 0) { if (--activeWriters == 0) writing = false; return; } w = writes.Dequeue(); }
                // A private sibling temp file keeps readers from seeing a
                // partially written file.
                string temporaryPath = null;
                try {
                    Directory.CreateDirectory(directory);
                    var path = Path.Combine(directory, w.Key + ".khc");
                    // An existing file is kept unless Replace is set; continue still runs the
                    // finally, which releases pendingBytes.
                    if (File.Exists(path) && !w.Replace) continue;
                    using (var m = new MemoryStream())
                    {
                        // Build the payload in memory first.
                        using (var p = new BinaryWriter(m, Encoding.UTF8, true)) WritePayload(p, w.Value);
                        // Payloads over EntryLimit are dropped, since TryGet would reject them.
                        if (m.Length > EntryLimit) continue;
                        // A unique name per attempt also keeps two writers of the same key from
                        // sharing a temp file.
                        temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        using (var f = File.Create(temporaryPath)) using (var h = new BinaryWriter(f)) {
                            // Header order matches what TryGet reads: magic, key, uncompressed
                            // length, digest.
                            h.Write(Magic); h.Write(w.Key); h.Write((int)m.Length);
                            using (var sha = SHA256.Create()) h.Write(sha.ComputeHash(m.GetBuffer(), 0, (int)m.Length));
                            // The header is flushed before the gzip stream writes to f; leaveOpen
                            // leaves f for the outer using to close.
                            h.Flush(); using (var z = new GZipStream(f, CompressionLevel.Fastest, true)) z.Write(m.GetBuffer(), 0, (int)m.Length);
                        }
                        // Without replacement, a file published first by
                        // another writer is kept.
                        if (w.Replace && File.Exists(path)) { File.Replace(temporaryPath, path, null); temporaryPath = null; }
                        else { try { File.Move(temporaryPath, path); temporaryPath = null; } catch (IOException) { if (!File.Exists(path)) throw; } }
                    }
                    // Trim deletes files oldest by write time until the total is within DiskLimit
                    // and at most 2048 files remain; 2050 small files lose their two oldest.
                    if (Interlocked.Increment(ref written) % 32 == 1) { var files = new DirectoryInfo(directory).GetFiles("*.khc").OrderBy(f => f.LastWriteTimeUtc).ToArray(); var total = files.Sum(f => f.Length); var count = files.Length; foreach (var f in files) { if (total <= DiskLimit && count <= 2048) break; total -= f.Length; count--; f.Delete(); } }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Interlocked.Increment(ref Invalid); }
                finally { if (temporaryPath != null) try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    // Runs for every dequeued write, so blocked Stores are woken whether the write
                    // succeeded, was skipped or failed.
                    lock (gate) { pendingBytes -= w.Bytes; Monitor.PulseAll(gate); } }
            }
        }
        /// <summary>
        /// Waits for the group that was current when writer was read; GetResult rethrows any
        /// exception a worker ended with.
        /// </summary>
        internal void Flush() { Task task; lock (gate) task = writer; if (task != null) task.GetAwaiter().GetResult(); }
        /// <summary>
        /// Layout mirrors Read: a null flag, Lowered, the per-vertex arrays, each UV array, the
        /// triangles, a shared-natural flag, then concrete triangles.
        /// </summary>
        private static void WritePayload(BinaryWriter w, CuttingRefinement.Output value) { w.Write(value != null); if (value == null) return; w.Write(value.Lowered); Floats(w, value.Vertices); Floats(w, value.Normals); Floats(w, value.Tangents); Colours(w, value.Colours); foreach (var uv in value.UV) Floats(w, uv); Ints(w, value.Triangles); var sharedNatural = value.Triangles == value.NaturalTriangles; w.Write(sharedNatural); if (!sharedNatural) Ints(w, value.NaturalTriangles); Ints(w, value.ConcreteTriangles); }
        /// <summary>
        /// Rejects negative counts, counts above maximum, and counts above remaining bytes divided
        /// by 4, so nothing is allocated beyond what the stream could hold; with 40 bytes left, at
        /// most 10 are allowed.
        /// </summary>
        private static int Count(BinaryReader r, int maximum) { var n = r.ReadInt32(); if (n < 0 || n > maximum || n > (r.BaseStream.Length - r.BaseStream.Position) / 4) throw new InvalidDataException(); return n; }
        private static Vector3[] V3(BinaryReader r) { var v = new Vector3[Count(r, 2000000)]; for (int i = 0; i < v.Length; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); return v; }
        private static Vector4[] V4(BinaryReader r) { var v = new Vector4[Count(r, 2000000)]; for (int i = 0; i < v.Length; i++) v[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); return v; }
        private static Vector2[] V2(BinaryReader r) { var v = new Vector2[Count(r, 2000000)]; for (int i = 0; i < v.Length; i++) v[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); return v; }
        private static Color[] Colours(BinaryReader r) { var v = new Color[Count(r, 2000000)]; for (int i = 0; i < v.Length; i++) v[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); return v; }
        /// <summary>
        /// Index arrays allow up to 12,000,000 entries, vertex arrays 2,000,000.
        /// </summary>
        private static int[] Ints(BinaryReader r) { var v = new int[Count(r, 12000000)]; for (int i = 0; i < v.Length; i++) v[i] = r.ReadInt32(); return v; }
        private static CuttingRefinement.Output Read(BinaryReader r)
        {
            // Exactly four UV arrays are read, in stored order.
            if (!r.ReadBoolean()) return null; var value = new CuttingRefinement.Output { Lowered = r.ReadInt32(), Vertices = V3(r), Normals = V3(r), Tangents = V4(r), Colours = Colours(r), UV = new[] { V2(r), V2(r), V2(r), V2(r) }, Triangles = Ints(r) };
            // The flag marks natural triangles shared with the full triangle list.
            if (r.ReadBoolean()) value.NaturalTriangles = value.Triangles; else value.NaturalTriangles = Ints(r);
            value.ConcreteTriangles = Ints(r); var vertexCount = value.Vertices.Length;
            // Per-vertex arrays must match the vertex count, indices must be in range, triangles
            // must be a multiple of 3, and natural plus concrete must equal all triangles, so a
            // shared natural list requires an empty concrete list.
            if (value.Normals.Length != vertexCount || value.Tangents.Length != vertexCount || value.Colours.Length != vertexCount || value.UV.Any(uv => uv.Length != vertexCount) || value.Triangles.Length % 3 != 0 || value.NaturalTriangles.Length + value.ConcreteTriangles.Length != value.Triangles.Length || value.Triangles.Any(i => i < 0 || i >= vertexCount) || value.NaturalTriangles.Any(i => i < 0 || i >= vertexCount) || value.ConcreteTriangles.Any(i => i < 0 || i >= vertexCount)) throw new InvalidDataException(); return value;
        }
    }
}

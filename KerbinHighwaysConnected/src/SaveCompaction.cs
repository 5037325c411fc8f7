/*
 * Converts a road's list of applied earth segments to and from one compact string on the saved
 * road node. Bind resolves the types by reflection and compiles two delegates, write and read,
 * which must stay in step field for field because the stream carries no names. Saved packs every
 * segment and swaps the EARTH nodes for the packed value. Loaded unpacks into the road's Applied
 * list and rolls back on failure. Bind must run before either.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace KerbinHighwaysConnected
{
    // Packs the applied earthworks into one value, and reads it back.
    //
    // The segments are written as doubles into a raw deflate stream, which is
    // stored as URL-safe base64 without padding behind a short prefix. The
    // pack replaces the EARTH nodes of the saved road.
    internal static class SaveCompaction
    {
        internal const string Key = "earthPack";
        /// <summary>
        /// Checked first by Unpack; a value without it is rejected before any decoding.
        /// </summary>
        private const string Prefix = "z1:";
        /// <summary>
        /// Written as the first byte inside the compressed stream; Unpack rejects any other.
        /// </summary>
        private const byte Version = 1;

        private static Type segmentType;
        private static FieldInfo appliedField;
        private static Action<object, BinaryWriter> write;
        private static Func<BinaryReader, object> read;

        // Segments packed and unpacked so far.
        internal static int Packed, Unpacked;

        internal static void Bind(Assembly highways)
        {
            segmentType = highways.GetType("KerbinHighways.EarthSegment", true);
            appliedField = highways.GetType("KerbinHighways.RoadState", true)
                          .GetField("Applied", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? throw new MissingFieldException("RoadState.Applied");

            var a = SegmentField("A");
            var b = SegmentField("B");
            // The order of this array is the order of the doubles in the stream; writer and reader
            // both walk it, so reordering it makes packs already saved read into the wrong fields.
            var bankHeight = new[] { SegmentField("BankA"), SegmentField("BankB"), SegmentField("HeightA"), SegmentField("HeightB"), SegmentField("Width") };
            // The reader stores its twelfth double here, the slot where the writer put EndWidth.
            var widthB = SegmentField("WidthB");
            // A flag's index is its bit in the flags byte: RoundStart 1, RoundEnd 2, CutOnly 4,
            // Concrete 8.
            var flags = new[] { SegmentField("RoundStart"), SegmentField("RoundEnd"), SegmentField("CutOnly"), SegmentField("Concrete") };
            var endWidth = segmentType.GetProperty("EndWidth", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                           ?? throw new MissingMemberException("EarthSegment.EndWidth");

            // The vector type is taken from the field, and its parts are
            // looked up by name.
            var vector = a.FieldType;
            // Each part is passed to BinaryWriter.Write(double), so building the writer fails
            // unless the parts are doubles.
            var parts = new[] { "x", "y", "z" }
                       .Select(n => vector.GetField(n) ?? throw new MissingFieldException(vector.Name + "." + n))
                       .ToArray();

            {
                var s = Expression.Parameter(typeof(object));
                var writer = Expression.Parameter(typeof(BinaryWriter));
                var seg = Expression.Variable(segmentType);
                var writeDouble = typeof(BinaryWriter).GetMethod("Write", new[] { typeof(double) });
                var writeByte = typeof(BinaryWriter).GetMethod("Write", new[] { typeof(byte) });
                var body = new List<Expression>
                {
                    Expression.Assign(seg, Expression.Convert(s, segmentType))
                };
                // Per segment: A.x, A.y, A.z, B.x, B.y, B.z, the five bank and height values, then
                // EndWidth, which is twelve doubles or 96 bytes, then the flags byte.
                foreach (var v in new[] { a, b })
                    foreach (var part in parts)
                        body.Add(Expression.Call(writer, writeDouble,
                            Expression.Field(Expression.Field(seg, v), part)));
                foreach (var f in bankHeight)
                    body.Add(Expression.Call(writer, writeDouble, Expression.Field(seg, f)));
                body.Add(Expression.Call(writer, writeDouble, Expression.Property(seg, endWidth)));
                // Example: RoundStart and Concrete set give 1 | 8 = 9, written as one byte.
                Expression bits = Expression.Constant(0);
                for (int i = 0; i < flags.Length; i++)
                    bits = Expression.Or(bits, Expression.Condition(
                        Expression.Field(seg, flags[i]),
                        Expression.Constant(1 << i), Expression.Constant(0)));
                body.Add(Expression.Call(writer, writeByte, Expression.Convert(bits, typeof(byte))));
                write = Expression.Lambda<Action<object, BinaryWriter>>(
                    Expression.Block(new[] { seg }, body), s, writer).Compile();
            }

            {
                var reader = Expression.Parameter(typeof(BinaryReader));
                // This call node is reused, and every place it appears reads the next double, so
                // the order of the assignments below is the stream's order.
                var readDouble = Expression.Call(reader, typeof(BinaryReader).GetMethod("ReadDouble"));
                var bits = Expression.Variable(typeof(int));
                var seg = Expression.Variable(segmentType);
                var body = new List<Expression>
                {
                    Expression.Assign(seg, Expression.New(segmentType))
                };
                foreach (var v in new[] { a, b })
                {
                    var pt = Expression.Variable(vector);
                    body.Add(Expression.Block(new[] { pt },
                        Expression.Assign(Expression.Field(pt, parts[0]), readDouble),
                        Expression.Assign(Expression.Field(pt, parts[1]), readDouble),
                        Expression.Assign(Expression.Field(pt, parts[2]), readDouble),
                        Expression.Assign(Expression.Field(seg, v), pt)));
                }
                foreach (var f in bankHeight)
                    body.Add(Expression.Assign(Expression.Field(seg, f), readDouble));
                body.Add(Expression.Assign(Expression.Field(seg, widthB), readDouble));
                // Bit i of the byte sets flag i, the reverse of the mask built when writing.
                body.Add(Expression.Assign(bits,
                    Expression.Convert(Expression.Call(reader, typeof(BinaryReader).GetMethod("ReadByte")), typeof(int))));
                for (int i = 0; i < flags.Length; i++)
                    body.Add(Expression.Assign(Expression.Field(seg, flags[i]), Expression.NotEqual(
                        Expression.And(bits, Expression.Constant(1 << i)), Expression.Constant(0))));
                // The block's last expression is its value, so the lambda returns the boxed
                // segment.
                body.Add(Expression.Convert(seg, typeof(object)));
                read = Expression.Lambda<Func<BinaryReader, object>>(
                    Expression.Block(new[] { seg, bits }, body), reader).Compile();
            }
        }

        internal static string Pack(IList segments)
        {
            using (var raw = new MemoryStream())
            {
                // leaveOpen keeps raw usable; disposing the deflate stream at the end of this
                // inner block flushes its last compressed bytes, so raw is read only after that.
                using (var deflate = new DeflateStream(raw, CompressionMode.Compress, true))
                using (var writer = new BinaryWriter(deflate))
                {
                    // Header: one version byte, then the segment count as a four-byte integer,
                    // which Unpack uses to know how many segments follow.
                    writer.Write(Version);
                    writer.Write(segments.Count);
                    foreach (var segment in segments)
                        write(segment, writer);
                }
                // GetBuffer may be longer than the data, so only raw.Length bytes are encoded.
                // Example: 2 bytes encode to four characters ending in one '=', stored as three.
                return Prefix + Convert.ToBase64String(raw.GetBuffer(), 0, (int)raw.Length)
                              .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        // Appends the unpacked segments to `into`. A malformed pack throws;
        // the caller takes out again whatever was added before that.
        internal static void Unpack(string text, IList into)
        {
            if (!text.StartsWith(Prefix))
                throw new FormatException("Unknown earthwork pack " + text.Substring(0, Math.Min(8, text.Length)));
            // The padding is restored: a body of length 3 gets (4 - 3) % 4 = 1 '=', and a multiple
            // of four gets none.
            var body = text.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(body)), CompressionMode.Decompress))
            using (var reader = new BinaryReader(deflate))
            {
                if (reader.ReadByte() != Version)
                    throw new FormatException("Unsupported earthwork pack version");
                // The count comes from the pack itself; a stream that ends early makes the reader
                // throw partway, after some segments were already appended.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    into.Add(read(reader));
            }
        }

        public static void Saved(object road, ConfigNode node)
        {
            var applied = (IList)appliedField.GetValue(road);
            // Nothing recorded leaves the save as it is.
            if (applied.Count == 0)
                return;
            // Packed before the EARTH nodes are removed, so a throw from Pack leaves the node
            // unchanged.
            string packed = Pack(applied);
            // The packed value takes the place of the EARTH nodes.
            node.RemoveNodes("EARTH");
            node.AddValue(Key, packed);
            Packed += applied.Count;
        }

        public static void Loaded(object road, ConfigNode node)
        {
            // A node without the packed value is passed over, and Applied is left as it is.
            if (road == null || node == null || !node.HasValue(Key))
                return;
            var applied = (IList)appliedField.GetValue(road);
            // Recorded so that a failure removes exactly what this call appended and the counter
            // counts only new segments.
            int before = applied.Count;
            try
            {
                Unpack(node.GetValue(Key), applied);
            }
            catch (Exception e)
            {
                // What the pack added before it failed is taken out again.
                while (applied.Count > before)
                    applied.RemoveAt(applied.Count - 1);
                Debug.LogError("[KerbinHighwaysConnected] Could not read a road's packed earthworks; " +
                               "the road will need its earthworks recalculated: " + e);
                return;
            }
            Unpacked += applied.Count - before;
        }

        /// <summary>
        /// Relies on segmentType, so Bind sets that before its first call here.
        /// </summary>
        internal static FieldInfo SegmentField(string name)
            => segmentType.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
               ?? throw new MissingFieldException("EarthSegment." + name);
    }
}

/*
 * Reduces bridge mesh parts by name. Parts whose name contains "Deck" pass through unchanged. The
 * main cable tube keeps its sides but can lose rings, hanger tubes keep their two rings but lose
 * every other side, and any other part is tried as a swept four-cornered profile. Each reducer
 * first checks that the mesh has the exact vertex and triangle layout it expects and returns null
 * if not, so Reduce falls back to the source. Both reducers choose rings through Stations, and
 * Select builds the result by copying every attribute of the chosen source vertices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal static class MeshDetail
    {
        /// <summary>
        /// Returns the same source instance whenever no reduction applies or the mesh does not fit
        /// the expected layout; only a reduced mesh is a new object. The deck test runs first, so
        /// no name containing "Deck" reaches a reducer.
        /// </summary>
        internal static Data Reduce(string name, Data source)
        {
            if (ExactDeck(name)) return source;
            // One continuous 8-sided tube: all sides stay and only rings along its length can be
            // dropped.
            if (name == "MainSuspensionCable") return Tube(source, 8, false) ?? source;
            // Every hanger is its own 6-sided, two-ring tube, so all rings stay and 3 of the 6
            // sides are used. For example, 10 hangers of 12 vertices and 360 triangle indices
            // become 60 vertices and 180 indices.
            if (name == "SuspensionHangers") return Tube(source, 6, true) ?? source;
            return Swept(source) ?? source;
        }
        /// <summary>
        /// A null or empty name is never exact; the match is a case-insensitive substring anywhere
        /// in the name.
        /// </summary>
        internal static bool ExactDeck(string name) => !string.IsNullOrEmpty(name) && name.IndexOf("Deck", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Positions within 0.001 units of each other (squared distance below 1e-6) count as the
        /// same, so duplicated corner vertices compare equal despite float noise.
        /// </summary>
        private static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 0.000001f;
        /// <summary>
        /// Expects 4 start-cap vertices, then 16 per section (four side strips of 4 vertices), then
        /// 4 end-cap vertices, with every quad drawn as two triangles. For 40 vertices that gives 2
        /// sections, 3 rings, 10 quads and 60 triangle indices.
        /// </summary>
        private static Data Swept(Data source)
        {
            int vertexCount = source.Vertices.Length;
            // At least 40 vertices means at least two sections, so there is at least one interior
            // ring that could be dropped.
            if (vertexCount < 40 || (vertexCount - 8) % 16 != 0 || source.Triangles.Length != (vertexCount / 4) * 6) return null;
            int sections = (vertexCount - 8) / 16;
            // The first quad's six indices, taken relative to its first vertex, set the winding
            // that every other quad must repeat and that the rebuilt quads reuse.
            int[] pattern = new int[6];
            for (int i = 0; i < 6; i++) pattern[i] = source.Triangles[i];
            if (!QuadPattern(pattern)) return null;
            // If any quad differs from q*4 plus the pattern, the mesh has some other layout and is
            // left alone.
            for (int q = 0; q < vertexCount / 4; q++) for (int i = 0; i < 6; i++) if (source.Triangles[q * 6 + i] != q * 4 + pattern[i]) return null;
            var edges = new Vector3[sections + 1][];
            for (int section = 0; section < sections; section++)
            {
                var a = new Vector3[4]; var b = new Vector3[4];
                // In strip i of a section, offset 0 holds start corner i, offset 1 start corner
                // i+1, offset 2 end corner i+1 and offset 3 end corner i. The check below confirms
                // this, so a and b are the section's start and end rings.
                for (int i = 0; i < 4; i++) { a[i] = source.Vertices[4 + section * 16 + i * 4]; b[i] = source.Vertices[4 + section * 16 + i * 4 + 3]; }
                for (int i = 0; i < 4; i++) if (!Same(source.Vertices[4 + section * 16 + i * 4 + 1], a[(i + 1) % 4]) || !Same(source.Vertices[4 + section * 16 + i * 4 + 2], b[(i + 1) % 4])) return null;
                // Each section must start on the ring where the previous one ended; otherwise the
                // profile is not one continuous sweep and merging sections could not reproduce it.
                if (section > 0) for (int i = 0; i < 4; i++) if (!Same(edges[section][i], a[i])) return null;
                edges[section] = a; edges[section + 1] = b;
            }
            int[] order = new int[] { 0, 3, 2, 1 };
            // The start cap lists ring 0 in corner order 0, 3, 2, 1, reversed from the end cap,
            // which lists the last ring in order 0, 1, 2, 3.
            for (int i = 0; i < 4; i++) if (!Same(source.Vertices[i], edges[0][order[i]]) || !Same(source.Vertices[vertexCount - 4 + i], edges[sections][i])) return null;
            var keep = Stations(edges);
            // If Stations keeps every ring nothing would be saved, so null makes Reduce return the
            // source.
            if (keep.Count >= edges.Length) return null;
            var v = new List<int>(); var t = new List<int>();
            // Both caps are copied unchanged, with the same vertices and winding.
            AddQuad(v, t, pattern, 0, 1, 2, 3);
            for (int k = 1; k < keep.Count; k++)
            {
                for (int strip = 0; strip < 4; strip++)
                {
                    // A merged strip takes its start corners from section keep[k-1] and its end
                    // corners from section keep[k]-1, the last section ending on ring keep[k].
                    // With 2 sections and rings 0 and 2 kept, each strip spans both sections,
                    // giving 24 vertices and 6 quads instead of 40 and 10.
                    int a = 4 + keep[k - 1] * 16 + strip * 4, b = 4 + (keep[k] - 1) * 16 + strip * 4;
                    AddQuad(v, t, pattern, a, a + 1, b + 2, b + 3);
                }
            }
            AddQuad(v, t, pattern, vertexCount - 4, vertexCount - 3, vertexCount - 2, vertexCount - 1);
            return Select(source, v, t);
        }
        /// <summary>
        /// Accepts six indices that together use each of 0 to 3 and form two triangles, neither of
        /// which repeats a vertex.
        /// </summary>
        private static bool QuadPattern(int[] p) => new HashSet<int>(p).Count == 4 && p.All(x => x >= 0 && x < 4) && p[0] != p[1] && p[1] != p[2] && p[0] != p[2] && p[3] != p[4] && p[4] != p[5] && p[3] != p[5];
        /// <summary>
        /// Appends four source-vertex indices and adds the pattern offset by where those indices
        /// land in the output list. Triangle indices therefore refer to positions in the selected
        /// list, not to source vertices.
        /// </summary>
        private static void AddQuad(List<int> vertices, List<int> triangles, int[] pattern, int a, int b, int c, int d)
        {
            int i = vertices.Count;
            vertices.AddRange(new[] { a, b, c, d });
            foreach (int x in pattern) triangles.Add(i + x);
        }
        /// <summary>
        /// Expects paths stored one after another, each made of rings of `sides` vertices joined by
        /// rings-1 bands of `sides` quads. With separate set, every 2*sides vertices form one
        /// two-ring path; otherwise the whole mesh is one path. For example, an 80-vertex cable has
        /// 10 rings and needs 432 triangle indices.
        /// </summary>
        private static Data Tube(Data source, int sides, bool separate)
        {
            if (source.Vertices.Length % sides != 0) return null;
            int paths = separate ? source.Vertices.Length / (sides * 2) : 1, rings = separate ? 2 : source.Vertices.Length / sides;
            if (rings < 2 || paths < 1 || source.Triangles.Length != paths * (rings - 1) * sides * 6) return null;
            // pos records which corner (0, 1, sides, sides+1) of the first quad each of the first
            // six triangle indices uses, so the same winding can be replayed on the reduced rings.
            int[] rectangle = { 0, 1, sides, sides + 1 }, pos = new int[6];
            for (int i = 0; i < 6; i++) { pos[i] = Array.IndexOf(rectangle, source.Triangles[i]); if (pos[i] < 0) return null; }
            for (int p = 0; p < paths; p++) for (int ring = 0; ring < rings - 1; ring++) for (int side = 0; side < sides; side++)
            {
                // The corner order matches rectangle: this side and the next on one ring, then the
                // same two on the following ring, with the side after the last wrapping to 0.
                int b = (p * rings + ring) * sides; int[] expected = { b + side, b + (side + 1) % sides, b + sides + side, b + sides + (side + 1) % sides };
                for (int k = 0; k < 6; k++) if (source.Triangles[((p * (rings - 1) + ring) * sides + side) * 6 + k] != expected[pos[k]]) return null;
            }
            // A step of 2 keeps sides 0, 2 and 4 of a 6-sided hanger, so kept is 3; the cable uses
            // step 1 and keeps all 8 sides.
            int step = separate ? 2 : 1, kept = sides / step;
            var v = new List<int>(); var t = new List<int>();
            for (int p = 0; p < paths; p++)
            {
                var edges = new Vector3[rings][];
                for (int r = 0; r < rings; r++) { edges[r] = new Vector3[sides]; Array.Copy(source.Vertices, (p * rings + r) * sides, edges[r], 0, sides); }
                // For a two-ring hanger Stations has no interior ring to test, so both rings are
                // always kept.
                var keep = Stations(edges);
                int startV = v.Count;
                // The output holds each kept ring's kept sides in order, so kept ring j starts at
                // startV + j*kept.
                foreach (int r in keep) for (int side = 0; side < sides; side += step) v.Add((p * rings + r) * sides + side);
                for (int j = 0; j < keep.Count - 1; j++) for (int side = 0; side < kept; side++)
                {
                    // The next side wraps modulo kept, closing the reduced tube.
                    int b = startV + j * kept; int[] q = { b + side, b + (side + 1) % kept, b + kept + side, b + kept + (side + 1) % kept };
                    foreach (int x in pos) t.Add(q[x]);
                }
            }
            // Returns null when no triangle indices were saved, such as a cable whose interior
            // rings all stray beyond the tolerance.
            return t.Count < source.Triangles.Length ? Select(source, v, t) : null;
        }
        /// <summary>
        /// Chooses which rings of a sweep to keep. Each range is split at the ring whose corner
        /// strays furthest from the straight line between the matching corners of the range's end
        /// rings. The first and last rings are always kept. Every ring must have at least as many
        /// corners as the range's end rings, because corner c is looked up in each of them.
        /// </summary>
        private static List<int> Stations(Vector3[][] rings, float tolerance = 0.08f)
        {
            var keep = new bool[rings.Length];
            keep[0] = keep[keep.Length - 1] = true;
            var stack = new Stack<Tuple<int, int>>();
            stack.Push(Tuple.Create(0, rings.Length - 1));
            while (stack.Count > 0)
            {
                var range = stack.Pop();
                // Starting max at tolerance squared means only a deviation above 0.08 units can
                // select a ring. A corner 0.05 off the line gives 0.0025, below 0.0064, and is
                // dropped; one 0.1 off gives 0.01 and is kept.
                int found = -1; float max = tolerance * tolerance;
                for (int r = range.Item1 + 1; r < range.Item2; r++) for (int c = 0; c < rings[r].Length; c++)
                {
                    Vector3 a = rings[range.Item1][c], b = rings[range.Item2][c], ab = b - a;
                    // Projects the corner onto the segment, clamped to its ends. If a corner does
                    // not move between the two end rings, ab is zero and ratio 0 measures the
                    // distance to that point.
                    float ratio = ab.sqrMagnitude == 0f ? 0f : Math.Max(0f, Math.Min(1f, Vector3.Dot(rings[r][c] - a, ab) / ab.sqrMagnitude));
                    float error = (rings[r][c] - (a + ab * ratio)).sqrMagnitude;
                    if (error > max) { max = error; found = r; }
                }
                // No ring in this range strays beyond the tolerance, so every ring strictly
                // between its ends is dropped.
                if (found < 0) continue;
                // Both halves are searched again. The explicit stack keeps the depth of splitting
                // independent of the call stack.
                keep[found] = true; stack.Push(Tuple.Create(range.Item1, found)); stack.Push(Tuple.Create(found, range.Item2));
            }
            var result = new List<int>();
            // Reading the flags in order returns the kept ring indices in ascending order, which
            // both callers rely on when joining consecutive kept rings.
            for (int i = 0; i < keep.Length; i++) if (keep[i]) result.Add(i);
            return result;
        }
        /// <summary>
        /// Every attribute is remapped through the same selected list, so output vertex i always
        /// comes from source vertex selected[i].
        /// </summary>
        private static Data Select(Data source, List<int> selected, List<int> triangles)
        {
            return new Data
            {
                Vertices = Select(source.Vertices, selected), Normals = Select(source.Normals, selected),
                UV = Select(source.UV, selected), Colours = Select(source.Colours, selected), Tangents = Select(source.Tangents, selected),
                Triangles = triangles.ToArray()
            };
        }
        private static T[] Select<T>(T[] values, List<int> selected)
        {
            // A missing or empty attribute becomes an empty array rather than null, so a reduced
            // mesh never carries null buffers.
            if (values == null || values.Length == 0) return new T[0];
            T[] result = new T[selected.Count];
            for (int i = 0; i < result.Length; i++) result[i] = values[selected[i]];
            return result;
        }
        /// <summary>
        /// Per-vertex buffers are parallel to Vertices, and Triangles holds three indices into them
        /// per triangle.
        /// </summary>
        internal sealed class Data { internal Vector3[] Vertices; internal Vector3[] Normals; internal Vector2[] UV; internal Vector4[] Tangents; internal Color[] Colours; internal int[] Triangles; }
    }

    internal static class MotorwaySymbol
    {
        /// <summary>
        /// Each entry is one shape made of closed outlines whose coordinates lie in a 0 to 1000
        /// square around (500, 500). The first shape has two loops: an inner circle of radius about
        /// 453 and an outer circle of radius 500. Only the outer loop repeats its first point at
        /// the end. The other two shapes are four-cornered slanted bars that run parallel to each
        /// other.
        /// </summary>
        internal static readonly Vector2[][][] Paths = new Vector2[][][]
        {
            new[] { new[] { new Vector2(500f,47.2685f), new Vector2(488.5585f,47.4086f), new Vector2(477.1629f,47.8286f), new Vector2(465.8155f,48.528f), new Vector2(454.5187f,49.5063f), new Vector2(443.2751f,50.763f), new Vector2(432.087f,52.2977f), new Vector2(420.9568f,54.1099f), new Vector2(409.8869f,56.1991f), new Vector2(398.8799f,58.5648f), new Vector2(387.938f,61.2066f), new Vector2(377.0637f,64.1239f), new Vector2(366.2594f,67.3163f), new Vector2(355.5276f,70.7833f), new Vector2(344.8707f,74.5244f), new Vector2(334.291f,78.5392f), new Vector2(323.791f,82.8271f), new Vector2(313.7483f,87.2172f), new Vector2(303.8361f,91.8369f), new Vector2(294.0563f,96.6848f), new Vector2(284.411f,101.7597f), new Vector2(274.902f,107.0601f), new Vector2(265.5315f,112.5848f), new Vector2(256.3012f,118.3323f), new Vector2(247.2133f,124.3015f), new Vector2(238.2696f,130.4908f), new Vector2(229.4722f,136.899f), new Vector2(220.823f,143.5248f), new Vector2(212.324f,150.3668f), new Vector2(203.9771f,157.4237f), new Vector2(195.7844f,164.694f), new Vector2(187.7478f,172.1766f), new Vector2(179.8693f,179.87f), new Vector2(172.1755f,187.7485f), new Vector2(164.6927f,195.7851f), new Vector2(157.4221f,203.9778f), new Vector2(150.3651f,212.3246f), new Vector2(143.5231f,220.8236f), new Vector2(136.8973f,229.4728f), new Vector2(130.4891f,238.2702f), new Vector2(124.2999f,247.2139f), new Vector2(118.3309f,256.3018f), new Vector2(112.5834f,265.5321f), new Vector2(107.0589f,274.9027f), new Vector2(101.7586f,284.4116f), new Vector2(96.6839f,294.057f), new Vector2(91.836f,303.8368f), new Vector2(87.2164f,313.749f), new Vector2(82.8263f,323.7918f), new Vector2(78.5387f,334.2919f), new Vector2(74.5241f,344.8716f), new Vector2(70.7831f,355.5286f), new Vector2(67.3162f,366.2605f), new Vector2(64.1238f,377.0648f), new Vector2(61.2065f,387.9391f), new Vector2(58.5647f,398.8809f), new Vector2(56.1989f,409.888f), new Vector2(54.1097f,420.9578f), new Vector2(52.2974f,432.0879f), new Vector2(50.7626f,443.276f), new Vector2(49.5058f,454.5196f), new Vector2(48.5274f,465.8163f), new Vector2(47.8279f,477.1636f), new Vector2(47.4079f,488.5593f), new Vector2(47.2678f,500.0007f), new Vector2(47.4079f,511.4422f), new Vector2(47.8279f,522.8378f), new Vector2(48.5274f,534.1851f), new Vector2(49.5058f,545.4817f), new Vector2(50.7626f,556.7252f), new Vector2(52.2974f,567.9132f), new Vector2(54.1097f,579.0432f), new Vector2(56.1989f,590.113f), new Vector2(58.5647f,601.1199f), new Vector2(61.2065f,612.0618f), new Vector2(64.1238f,622.9361f), new Vector2(67.3162f,633.7404f), new Vector2(70.7831f,644.4723f), new Vector2(74.5241f,655.1294f), new Vector2(78.5387f,665.7094f), new Vector2(82.8263f,676.2097f), new Vector2(87.2164f,686.2524f), new Vector2(91.8361f,696.1647f), new Vector2(96.684f,705.9445f), new Vector2(101.7589f,715.5899f), new Vector2(107.0593f,725.099f), new Vector2(112.584f,734.4696f), new Vector2(118.3316f,743.6999f), new Vector2(124.3007f,752.7878f), new Vector2(130.4901f,761.7315f), new Vector2(136.8983f,770.5288f), new Vector2(143.5241f,779.1779f), new Vector2(150.3661f,787.6767f), new Vector2(157.4229f,796.0233f), new Vector2(164.6933f,804.2156f), new Vector2(172.1759f,812.2518f), new Vector2(179.8693f,820.1298f), new Vector2(187.7478f,827.8241f), new Vector2(195.7844f,835.3073f), new Vector2(203.9771f,842.5782f), new Vector2(212.3239f,849.6353f), new Vector2(220.8229f,856.4774f), new Vector2(229.4721f,863.1031f), new Vector2(238.2695f,869.5112f), new Vector2(247.2131f,875.7004f), new Vector2(256.3011f,881.6692f), new Vector2(265.5313f,887.4165f), new Vector2(274.9019f,892.9408f), new Vector2(284.4109f,898.2409f), new Vector2(294.0562f,903.3155f), new Vector2(303.836f,908.1632f), new Vector2(313.7483f,912.7827f), new Vector2(323.791f,917.1727f), new Vector2(334.2911f,921.4604f), new Vector2(344.8709f,925.475f), new Vector2(355.5279f,929.216f), new Vector2(366.2598f,932.6829f), new Vector2(377.064f,935.8753f), new Vector2(387.9383f,938.7926f), new Vector2(398.8802f,941.4344f), new Vector2(409.8872f,943.8001f), new Vector2(420.957f,945.8894f), new Vector2(432.0872f,947.7017f), new Vector2(443.2752f,949.2365f), new Vector2(454.5188f,950.4933f), new Vector2(465.8155f,951.4717f), new Vector2(477.1629f,952.1711f), new Vector2(488.5585f,952.5912f), new Vector2(500f,952.7313f), new Vector2(511.4415f,952.5912f), new Vector2(522.8371f,952.1713f), new Vector2(534.1844f,951.472f), new Vector2(545.481f,950.4937f), new Vector2(556.7245f,949.2371f), new Vector2(567.9124f,947.7025f), new Vector2(579.0425f,945.8904f), new Vector2(590.1122f,943.8013f), new Vector2(601.1192f,941.4356f), new Vector2(612.061f,938.7939f), new Vector2(622.9353f,935.8766f), new Vector2(633.7396f,932.6842f), new Vector2(644.4715f,929.2171f), new Vector2(655.1287f,925.4758f), new Vector2(665.7086f,921.4609f), new Vector2(676.209f,917.1727f), new Vector2(686.2517f,912.7827f), new Vector2(696.164f,908.163f), new Vector2(705.9438f,903.3151f), new Vector2(715.5892f,898.2404f), new Vector2(725.0982f,892.94f), new Vector2(734.4688f,887.4155f), new Vector2(743.6991f,881.668f), new Vector2(752.7871f,875.6989f), new Vector2(761.7307f,869.5096f), new Vector2(770.5281f,863.1014f), new Vector2(779.1771f,856.4756f), new Vector2(787.6759f,849.6336f), new Vector2(796.0225f,842.5767f), new Vector2(804.2149f,835.3062f), new Vector2(812.251f,827.8235f), new Vector2(820.129f,820.1298f), new Vector2(827.8234f,812.2513f), new Vector2(835.3066f,804.2148f), new Vector2(842.5774f,796.0222f), new Vector2(849.6345f,787.6754f), new Vector2(856.4766f,779.1765f), new Vector2(863.1024f,770.5275f), new Vector2(869.5105f,761.7302f), new Vector2(875.6996f,752.7867f), new Vector2(881.6685f,743.6989f), new Vector2(887.4157f,734.4688f), new Vector2(892.9401f,725.0984f), new Vector2(898.2402f,715.5895f), new Vector2(903.3147f,705.9443f), new Vector2(908.1624f,696.1646f), new Vector2(912.782f,686.2524f), new Vector2(917.172f,676.2097f), new Vector2(921.4597f,665.7094f), new Vector2(925.4742f,655.1294f), new Vector2(929.2152f,644.4723f), new Vector2(932.6822f,633.7404f), new Vector2(935.8745f,622.9361f), new Vector2(938.7918f,612.0618f), new Vector2(941.4336f,601.1199f), new Vector2(943.7994f,590.113f), new Vector2(945.8887f,579.0432f), new Vector2(947.7009f,567.9132f), new Vector2(949.2357f,556.7252f), new Vector2(950.4926f,545.4817f), new Vector2(951.471f,534.1851f), new Vector2(952.1704f,522.8378f), new Vector2(952.5904f,511.4422f), new Vector2(952.7305f,500.0007f), new Vector2(952.5905f,488.5593f), new Vector2(952.1705f,477.1636f), new Vector2(951.4712f,465.8162f), new Vector2(950.493f,454.5195f), new Vector2(949.2363f,443.2758f), new Vector2(947.7017f,432.0877f), new Vector2(945.8896f,420.9575f), new Vector2(943.8005f,409.8877f), new Vector2(941.4349f,398.8806f), new Vector2(938.7931f,387.9387f), new Vector2(935.8758f,377.0644f), new Vector2(932.6834f,366.2602f), new Vector2(929.2163f,355.5284f), new Vector2(925.4751f,344.8714f), new Vector2(921.4602f,334.2917f), new Vector2(917.172f,323.7918f), new Vector2(912.7819f,313.7491f), new Vector2(908.1623f,303.8368f), new Vector2(903.3144f,294.0571f), new Vector2(898.2396f,284.4117f), new Vector2(892.9393f,274.9028f), new Vector2(887.4147f,265.5322f), new Vector2(881.6672f,256.302f), new Vector2(875.6982f,247.214f), new Vector2(869.5089f,238.2704f), new Vector2(863.1007f,229.4729f), new Vector2(856.4749f,220.8237f), new Vector2(849.6329f,212.3247f), new Vector2(842.576f,203.9779f), new Vector2(835.3055f,195.7852f), new Vector2(827.8227f,187.7486f), new Vector2(820.129f,179.87f), new Vector2(812.2506f,172.1762f), new Vector2(804.214f,164.6934f), new Vector2(796.0214f,157.4228f), new Vector2(787.6747f,150.3659f), new Vector2(779.1758f,143.5238f), new Vector2(770.5267f,136.8981f), new Vector2(761.7295f,130.4899f), new Vector2(752.786f,124.3006f), new Vector2(743.6982f,118.3316f), new Vector2(734.4681f,112.5842f), new Vector2(725.0976f,107.0596f), new Vector2(715.5888f,101.7593f), new Vector2(705.9435f,96.6846f), new Vector2(696.1638f,91.8368f), new Vector2(686.2517f,87.2171f), new Vector2(676.209f,82.8271f), new Vector2(665.7086f,78.5394f), new Vector2(655.1287f,74.5248f), new Vector2(644.4715f,70.7838f), new Vector2(633.7396f,67.3169f), new Vector2(622.9353f,64.1245f), new Vector2(612.061f,61.2072f), new Vector2(601.1192f,58.5654f), new Vector2(590.1122f,56.1997f), new Vector2(579.0425f,54.1104f), new Vector2(567.9124f,52.2981f), new Vector2(556.7245f,50.7633f), new Vector2(545.481f,49.5065f), new Vector2(534.1844f,48.5281f), new Vector2(522.8371f,47.8287f), new Vector2(511.4415f,47.4086f) },
              new[] { new Vector2(500f,0f), new Vector2(551.1221f,2.5814f), new Vector2(600.7674f,10.1582f), new Vector2(648.6847f,22.4789f), new Vector2(694.6225f,39.2923f), new Vector2(738.3297f,60.347f), new Vector2(779.5547f,85.3917f), new Vector2(818.0464f,114.1752f), new Vector2(853.5534f,146.446f), new Vector2(885.8243f,181.9529f), new Vector2(914.6078f,220.4445f), new Vector2(939.6527f,261.6696f), new Vector2(960.7075f,305.3768f), new Vector2(977.521f,351.3147f), new Vector2(989.8418f,399.2321f), new Vector2(997.4186f,448.8776f), new Vector2(1000f,500f), new Vector2(997.4185f,551.1221f), new Vector2(989.8417f,600.7674f), new Vector2(977.5209f,648.6847f), new Vector2(960.7074f,694.6225f), new Vector2(939.6525f,738.3297f), new Vector2(914.6076f,779.5547f), new Vector2(885.824f,818.0464f), new Vector2(853.5531f,853.5534f), new Vector2(818.0461f,885.8243f), new Vector2(779.5544f,914.6078f), new Vector2(738.3293f,939.6527f), new Vector2(694.6222f,960.7075f), new Vector2(648.6844f,977.521f), new Vector2(600.7672f,989.8418f), new Vector2(551.122f,997.4186f), new Vector2(500f,1000f), new Vector2(448.8779f,997.4185f), new Vector2(399.2326f,989.8417f), new Vector2(351.3153f,977.5209f), new Vector2(305.3775f,960.7074f), new Vector2(261.6703f,939.6525f), new Vector2(220.4453f,914.6076f), new Vector2(181.9536f,885.824f), new Vector2(146.4466f,853.5531f), new Vector2(114.1757f,818.0461f), new Vector2(85.3922f,779.5544f), new Vector2(60.3473f,738.3293f), new Vector2(39.2925f,694.6222f), new Vector2(22.479f,648.6844f), new Vector2(10.1582f,600.7672f), new Vector2(2.5814f,551.122f), new Vector2(0f,500f), new Vector2(2.5814f,448.8776f), new Vector2(10.1582f,399.2321f), new Vector2(22.4789f,351.3147f), new Vector2(39.2923f,305.3768f), new Vector2(60.347f,261.6696f), new Vector2(85.3917f,220.4445f), new Vector2(114.1752f,181.9529f), new Vector2(146.446f,146.446f), new Vector2(181.9529f,114.1752f), new Vector2(220.4445f,85.3917f), new Vector2(261.6696f,60.347f), new Vector2(305.3768f,39.2923f), new Vector2(351.3147f,22.4789f), new Vector2(399.2321f,10.1582f), new Vector2(448.8776f,2.5814f), new Vector2(500f,0f) } },
            new[] { new[] { new Vector2(516.8769f,267.5538f), new Vector2(349.6859f,938.1826f), new Vector2(229.4168f,908.1989f), new Vector2(396.6078f,237.5701f) } },
            new[] { new[] { new Vector2(702.8191f,313.5362f), new Vector2(535.6281f,984.1651f), new Vector2(415.359f,954.1814f), new Vector2(582.55f,283.5526f) } }};
    }
}

/*
 * Builds preview meshes of road earthworks from a series of segments that are fed to it one at a
 * time. Each segment's centre and edges are checked against the cut and fill limits. The segment
 * then gets optional formation faces, slope strips running outward from both edges, and, for
 * square ends, end strips and corner fans. Each strip samples natural terrain and the shaped
 * height from EarthworkField every 2 m. It stores vertices relative to a fixed origin, marks slope
 * toes, and sorts each face into fill or cut by the sign of its height change. Finish turns the
 * collected lists into three meshes, and Dispose destroys the meshes, materials and objects again.
 */
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class EarthPreviewBuilder
    {
        private readonly CelestialBody body;
        private readonly double radius;
        private readonly System.Func<Vector3d, double> naturalHeight;
        private readonly EarthworkField field;
        /// <summary>
        /// Natural heights keyed by exact direction, so points that repeat the same direction query
        /// the terrain only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Vector3d, double> naturalCache =
            new System.Collections.Generic.Dictionary<Vector3d, double>();
        /// <summary>
        /// Vertices are stored relative to this point on the first segment's formation so that
        /// float positions stay small; Create places each object here.
        /// </summary>
        private readonly Vector3d origin;
        private readonly System.Collections.Generic.List<Vector3> vertices =
            new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> edges =
            new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector3> toes =
            new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<int> fill = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<int> cut = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<int> edgeTriangles =
            new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<int> toeTriangles =
            new System.Collections.Generic.List<int>();
        /// <summary>
        /// Holds the shaped height minus the natural height for each vertex, index for index with
        /// vertices; AddFace reads it to skip and classify faces.
        /// </summary>
        private readonly System.Collections.Generic.List<double> vertexDeltas =
            new System.Collections.Generic.List<double>();
        /// <summary>
        /// Lifts every preview vertex this far above the shaped surface, so the preview sits over
        /// the terrain.
        /// </summary>
        private readonly double surfaceOffset;
        private readonly bool includeFormation;
        /// <summary>
        /// Counters updated only by AddFace, for faces it keeps: fill or cut by sign, plus EndFaces
        /// for faces from AddEnd strips.
        /// </summary>
        internal int FillFaces;
        internal int CutFaces;
        internal int EndFaces;
        internal System.Collections.Generic.IReadOnlyList<double> SurfaceDeltas => vertexDeltas;
        internal System.Collections.Generic.IReadOnlyList<Vector3> SurfaceVertices => vertices;
        internal System.Collections.Generic.IReadOnlyList<int> FillTriangles => fill;
        internal System.Collections.Generic.IReadOnlyList<int> CutTriangles => cut;
        internal Vector3d Origin => origin;

        /// <summary>
        /// Samples natural height through NativeCuttings and keeps the body, which Create needs as
        /// the parent transform.
        /// </summary>
        internal EarthPreviewBuilder(CelestialBody body, EarthSegment first, EarthworkField field,
            double surfaceOffset = 0.2, bool includeFormation = false)
            : this(body.Radius, first,
                direction => SampleNatural(body, direction), field,
                surfaceOffset, includeFormation)
        {
            this.body = body;
        }

        /// <summary>
        /// Takes the radius and a height function directly and leaves body unassigned; Create reads
        /// body when meshes are built.
        /// </summary>
        internal EarthPreviewBuilder(double radius, EarthSegment first,
            System.Func<Vector3d, double> naturalHeight, EarthworkField field,
            double surfaceOffset = 0.2, bool includeFormation = false)
        {
            this.radius = radius;
            this.naturalHeight = naturalHeight;
            this.field = field;
            this.surfaceOffset = surfaceOffset;
            this.includeFormation = includeFormation;
            // The first segment's start lifted to its formation height becomes the local origin
            // for all meshes.
            origin = first.A.normalized * first.HeightA;
        }

        private static double SampleNatural(CelestialBody body, Vector3d direction)
        {
            return NativeCuttings.Natural(body, direction);
        }

        /// <summary>
        /// Throws on NaN or infinite heights before caching them, so one bad sample cannot spread
        /// into the mesh.
        /// </summary>
        private double Natural(Vector3d direction)
        {
            double value;
            if (naturalCache.TryGetValue(direction, out value)) return value;
            value = naturalHeight(direction);
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new System.InvalidOperationException("Terrain returned an invalid height.");
            naturalCache[direction] = value;
            return value;
        }

        private struct Boundary
        {
            internal Vector3d Position;
            internal Vector3d Outward;

            internal Boundary(Vector3d position, Vector3d outward)
            {
                Position = position;
                Outward = outward;
            }

            /// <summary>
            /// Moves along the tangent offset and then normalizes, which gives a direction from the
            /// body centre for the height lookup.
            /// </summary>
            internal Vector3d Direction(double distance) =>
                (Position + Outward * distance).normalized;
        }

        /// <summary>
        /// Returns a surface point relative to origin, and gives through delta how far the shaped
        /// height differs from natural ground (positive is fill).
        /// </summary>
        private Vector3 Point(Boundary boundary, double distance, out double delta)
        {
            Vector3d direction = boundary.Direction(distance);
            double natural = Natural(direction);
            double height = field.Height(direction * radius, natural, 0.0);
            delta = height - natural;
            return direction * (height + surfaceOffset) - origin;
        }

        /// <summary>
        /// Adds a flat ribbon 0.2 m wide along a to b, lying across up; chords shorter than about
        /// 1e-5 are skipped, because their direction cannot be normalized.
        /// </summary>
        private static void Line(System.Collections.Generic.List<Vector3> positions,
            System.Collections.Generic.List<int> indices, Vector3 a, Vector3 b, Vector3 up)
        {
            Vector3 chord = b - a;
            if (chord.sqrMagnitude < 1e-10f) return;
            Vector3 width = Vector3.Cross((b - a).normalized, up).normalized * 0.1f;
            int i = positions.Count;
            positions.Add(a - width); positions.Add(a + width);
            positions.Add(b - width); positions.Add(b + width);
            // The two triangles are listed in both windings, so the ribbon shows from either side
            // without a double-sided shader.
            indices.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2, i, i + 2, i + 1, i + 1, i + 2, i + 3 });
        }

        /// <summary>
        /// Runs every step of AddSteps at once, for callers that need no progress updates.
        /// </summary>
        internal void Add(EarthSegment s)
        {
            foreach (int unused in AddSteps(s)) { }
        }

        /// <summary>
        /// Yields once per column, side strip or end strip, so a caller can spread the work over
        /// frames; geometry already added stays in the lists.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<int> AddSteps(EarthSegment s)
        {
            // Cos of the bank gives the horizontal half-width at each end, since the edges lie at
            // plus and minus this distance from the centre line.
            double widthA = s.Width * System.Math.Cos(s.BankA);
            double widthB = s.EndWidth * System.Math.Cos(s.BankB);
            // The cross of the radial direction with the segment chord gives the sideways
            // direction at each end.
            Vector3d lateralA = Vector3d.Cross(s.A.normalized, s.B - s.A).normalized;
            Vector3d lateralB = Vector3d.Cross(s.B.normalized, s.B - s.A).normalized;
            // Checks the left edge, centre and right edge at both ends; one point past 100 m of
            // fill or 500 m of cut stops the whole segment before anything is added.
            foreach (int side in new[] { -1, 0, 1 })
            {
                double ha = Natural((s.A + lateralA * widthA * side).normalized);
                double hb = Natural((s.B + lateralB * widthB * side).normalized);
                if (!EarthProfile.WithinLimits(ha, s.HeightA) || !EarthProfile.WithinLimits(hb, s.HeightB))
                    throw new System.InvalidOperationException(
                        "Cutting exceeds 500 m or fill exceeds 100 m. Adjust the road height or use a bridge.");
            }
            if (includeFormation)
            {
                // About one column per metre of the wider half-width, with at least 2; for a
                // half-width of 7, ceil(2 × 7 / 2) gives 7 columns.
                int across = System.Math.Max(2, (int)System.Math.Ceiling(2.0 * System.Math.Max(s.Width, s.EndWidth) / 2.0));
                for (int i = 0; i < across; i++)
                {
                    double left = -1.0 + 2.0 * i / across, right = -1.0 + 2.0 * (i + 1) / across;
                    int j = vertices.Count;
                    foreach (Vector3d radial in new[] {
                        s.A + lateralA * (widthA * left),
                        s.B + lateralB * (widthB * left),
                        s.A + lateralA * (widthA * right),
                        s.B + lateralB * (widthB * right)
                    })
                    {
                        Vector3d direction = radial.normalized;
                        double natural = Natural(direction);
                        double height = field.Height(direction * radius, natural, 0.0);
                        vertices.Add(direction * (height + surfaceOffset) - origin);
                        vertexDeltas.Add(height - natural);
                    }
                    // Each column adds four new vertices that are not shared with its neighbours;
                    // AddFace drops faces where the field leaves the ground untouched.
                    AddFace(j, j + 1, j + 2, false);
                    AddFace(j + 1, j + 3, j + 2, false);
                    yield return 1;
                }
            }
            // One slope strip from each formation edge, running straight out along the lateral
            // direction.
            foreach (int side in new[] { -1, 1 })
            {
                AddStrip(
                    new Boundary(s.A + lateralA * widthA * side, lateralA * side),
                    new Boundary(s.B + lateralB * widthB * side, lateralB * side),
                    false);
                yield return 1;
            }
            // Round ends get no end strips or corner fans.
            if (!s.RoundStart) foreach (int step in AddEnd(s, false)) yield return step;
            if (!s.RoundEnd) foreach (int step in AddEnd(s, true)) yield return step;
        }

        /// <summary>
        /// Closes a square segment end with strips running straight out past the end line, plus two
        /// quarter-circle fans that join them to the side slopes.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> AddEnd(EarthSegment s, bool end)
        {
            Vector3d radial = end ? s.B : s.A;
            double width = (end ? s.EndWidth : s.Width) * System.Math.Cos(end ? s.BankB : s.BankA);
            Vector3d forward = s.B - s.A;
            // Removes the radial part of the chord, so forward lies in the tangent plane at this
            // end.
            forward = (forward - radial.normalized * Vector3d.Dot(forward, radial.normalized)).normalized;
            Vector3d lateral = Vector3d.Cross(radial.normalized, forward).normalized;
            // Points away from the segment, backward at the start and forward at the end.
            Vector3d outward = forward * (end ? 1.0 : -1.0);
            // Splits the end line into strips about 5 m wide, with at least 2; a half-width of 10
            // gives ceil(4) = 4 strips.
            int across = System.Math.Max(2, (int)System.Math.Ceiling(2.0 * width / 5.0));
            for (int i = 0; i < across; i++)
            {
                AddStrip(
                    new Boundary(radial + lateral * (-width + 2.0 * width * i / across), outward),
                    new Boundary(radial + lateral * (-width + 2.0 * width * (i + 1) / across), outward),
                    true);
                yield return 1;
            }
            foreach (int side in new[] { -1, 1 })
            {
                Vector3d corner = radial + lateral * width * side;
                // Both boundaries start at the corner, and their outward directions differ by
                // π/16; 8 steps sweep from the side direction to the end direction.
                for (int i = 0; i < 8; i++)
                {
                    double a = i * System.Math.PI / 16.0, b = (i + 1) * System.Math.PI / 16.0;
                    AddStrip(
                        new Boundary(corner, lateral * (side * System.Math.Cos(a)) + outward * System.Math.Sin(a)),
                        new Boundary(corner, lateral * (side * System.Math.Cos(b)) + outward * System.Math.Sin(b)),
                        true);
                    yield return 1;
                }
            }
        }

        /// <summary>
        /// Samples two neighbouring outward rays every 2 m, out to 1002 m (the same as
        /// EarthProfile.MaximumInfluence). It finds the toes where the ground change starts or
        /// stops and adds faces only over the changed span.
        /// </summary>
        private void AddStrip(Boundary left, Boundary right, bool end)
        {
            const double Tolerance = 0.02;
            // 1002 m in 2 m steps gives 501 steps, so there are 502 sample rows, at 0 to 1002 m.
            int steps = (int)System.Math.Ceiling(EarthProfile.MaximumInfluence / 2.0);
            Vector3[] samples = new Vector3[(steps + 1) * 2];
            double[] delta = new double[samples.Length];
            bool[] formed = new bool[steps + 1];
            // The start values mean that nothing is formed yet; lastFormed stays -1 if no sample
            // changes the ground.
            int firstFormed = steps + 1, lastFormed = -1;
            for (int i = 0; i <= steps; i++)
            {
                samples[i * 2] = Point(left, i * 2.0, out delta[i * 2]);
                samples[i * 2 + 1] = Point(right, i * 2.0, out delta[i * 2 + 1]);
                formed[i] = System.Math.Max(System.Math.Abs(delta[i * 2]), System.Math.Abs(delta[i * 2 + 1])) > Tolerance;
                if (formed[i]) { firstFormed = System.Math.Min(firstFormed, i); lastFormed = i; }
            }
            // The row at distance 0 is the formation edge, drawn even when the strip has no
            // earthworks.
            Line(edges, edgeTriangles, samples[0], samples[1], left.Position.normalized);
            if (lastFormed < 0) return;
            for (int i = 1; i <= steps; i++)
            {
                // Each change between formed and unformed rows is a toe; the bisection below
                // narrows the 2 m gap to 2/256 m (about 8 mm).
                if (formed[i] == formed[i - 1]) continue;
                double low = (i - 1) * 2, high = i * 2;
                // A midpoint in the same state as the earlier row moves low, otherwise high moves,
                // so the interval always holds the crossing.
                for (int pass = 0; pass < 8; pass++)
                {
                    double middle = (low + high) * 0.5;
                    double leftDelta;
                    Point(left, middle, out leftDelta);
                    double rightDelta;
                    Point(right, middle, out rightDelta);
                    if ((System.Math.Max(System.Math.Abs(leftDelta), System.Math.Abs(rightDelta)) > Tolerance) == formed[i - 1])
                        low = middle;
                    else high = middle;
                }
                Line(toes, toeTriangles, Point(left, (low + high) * 0.5, out _), Point(right, (low + high) * 0.5, out _),
                    left.Position.normalized);
            }
            // Adds one unformed row on each side, so the faces reach untouched ground at the toes.
            firstFormed = System.Math.Max(0, firstFormed - 1);
            lastFormed = System.Math.Min(steps, lastFormed + 1);
            int first = vertices.Count;
            for (int i = firstFormed * 2; i <= lastFormed * 2 + 1; i++)
            {
                vertices.Add(samples[i]);
                vertexDeltas.Add(delta[i]);
            }
            // Builds two triangles per pair of rows; unformed gaps inside the span are added as
            // well, but AddFace throws away their flat faces.
            for (int i = firstFormed; i < lastFormed; i++)
            {
                int j = first + (i - firstFormed) * 2;
                AddFace(j, j + 1, j + 2, end);
                AddFace(j + 1, j + 3, j + 2, end);
            }
        }

        /// <summary>
        /// Skips faces whose three deltas are all within 2 cm, and zero-area faces. Sorts the rest
        /// by the sign of the delta sum, which has the sign of the average.
        /// </summary>
        private void AddFace(int a, int b, int c, bool end)
        {
            double f0 = vertexDeltas[a], f1 = vertexDeltas[b], f2 = vertexDeltas[c];
            const double Tolerance = 0.02;
            if (System.Math.Max(System.Math.Abs(f0), System.Math.Max(System.Math.Abs(f1), System.Math.Abs(f2))) <= Tolerance ||
                Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).sqrMagnitude < 1e-12f)
                return;
            // With deltas 0.5, -0.5 and 0 the sum is 0, so the largest magnitude decides, with
            // ties going to f0; here 0.5 makes the face fill.
            double average = f0 + f1 + f2;
            if (System.Math.Abs(average) < 1e-8)
                average = System.Math.Abs(f0) >= System.Math.Abs(f1) && System.Math.Abs(f0) >= System.Math.Abs(f2)
                    ? f0 : System.Math.Abs(f1) >= System.Math.Abs(f2) ? f1 : f2;
            System.Collections.Generic.List<int> target = average >= 0.0 ? fill : cut;
            if (average >= 0.0) FillFaces++; else CutFaces++;
            if (end) EndFaces++;
            // Both windings again, so the transparent slopes show from above and below.
            target.AddRange(new[] { a, b, c, a, c, b });
        }

        /// <summary>
        /// Uses the KSP shaders when they are found and falls back to built-in Unity shaders; it
        /// throws if neither exists.
        /// </summary>
        private Material Material(Color color, bool transparent)
        {
            Shader shader = transparent ?
                Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") :
                Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null) throw new System.InvalidOperationException("Terrain preview shader is unavailable.");
            var material = new Material(shader);
            material.color = color;
            // A white texture keeps the material's colour as set, whatever the shader samples.
            material.mainTexture = Texture2D.whiteTexture;
            return material;
        }

        /// <summary>
        /// Builds one mesh with one submesh and one material per index list, parented to the body
        /// so that it moves with it.
        /// </summary>
        private GameObject Create(string name, System.Collections.Generic.List<Vector3> points,
            System.Collections.Generic.List<int>[] triangles, Material[] materials)
        {
            var go = new GameObject(name);
            go.transform.SetParent(body.transform, false);
            go.transform.localPosition = origin;
            var mesh = new Mesh();
            mesh.name = name;
            // Meshes with more than 65000 vertices switch to 32-bit indices, because 16-bit
            // indices reach only 65535.
            if (points.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(points);
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            Vector3[] normals = new Vector3[points.Count];
            foreach (System.Collections.Generic.List<int> submesh in triangles)
                for (int i = 0; i < submesh.Count; i += 3)
                {
                    int j = submesh[i], k = submesh[i + 1], l = submesh[i + 2];
                    Vector3 n = Vector3.Cross(points[k] - points[j], points[l] - points[j]);
                    // Flips each face normal to point away from the body centre. Each face appears
                    // in both windings, so without this flip the two copies would cancel out.
                    if (Vector3.Dot(n, (Vector3)(origin + (Vector3d)points[j])) < 0) n = -n;
                    normals[j] += n; normals[k] += n; normals[l] += n;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// If creating any object throws, the objects already made are destroyed and the exception
        /// is thrown again.
        /// </summary>
        internal System.Collections.Generic.List<GameObject> Finish()
        {
            var objects = new System.Collections.Generic.List<GameObject>();
            try
            {
                objects.Add(Create("KHEarthworkSlopes", vertices,
                    new[] { fill, cut }, new[] {
                        Material(new Color(0.15f, 0.9f, 0.3f, 0.32f), true),
                        Material(new Color(1.0f, 0.4f, 0.1f, 0.32f), true)
                    }));
                objects.Add(Create("KHFormationEdges", edges,
                    new[] { edgeTriangles }, new[] { Material(Color.cyan, false) }));
                objects.Add(Create("KHEarthworkToes", toes,
                    new[] { toeTriangles }, new[] { Material(new Color(1.0f, 0.85f, 0.2f, 1.0f), false) }));
                return objects;
            }
            catch
            {
                foreach (var value in objects) Dispose(value);
                throw;
            }
        }

        /// <summary>
        /// Destroys the mesh, every material and the object; it works on objects that have missing
        /// components or are null.
        /// </summary>
        internal static void Dispose(GameObject go)
        {
            if (go == null) return;
            MeshFilter mesh = go.GetComponent<MeshFilter>();
            if (mesh != null && mesh.sharedMesh != null) UnityEngine.Object.Destroy(mesh.sharedMesh);
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null)
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null) UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(go);
        }
    }
}

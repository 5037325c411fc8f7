/*
 * Rasterises a road sign into a Color32 buffer 1024 pixels wide, with the height taken from
 * SignDesign. Render builds the canvas, which starts filled with the background or, for motorway
 * signs, transparent. It then paints the border and either a scaled flag image or each layout
 * element: text, route, panel, symbol or arrow. All drawing goes through shape helpers down to
 * Pixel, which clips, flips the top-down canvas coordinates into the bottom-row-first buffer, and
 * blends partial alpha. Problems are collected in a list and returned as one newline-joined string
 * of distinct messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class SignCanvas
    {
        /// <summary>
        /// Render hard-codes the 1024 width and the 1000 right bound of the element area, so those
        /// values depend on this one staying 1024.
        /// </summary>
        internal readonly int Width = 1024;
        internal readonly int Height;
        /// <summary>
        /// Row-major buffer of Width * Height pixels, stored bottom row first.
        /// </summary>
        internal readonly Color32[] Pixels;
        /// <summary>
        /// Border and default drawing colour: black on a white board, white on any other.
        /// </summary>
        private readonly Color32 ink;
        private readonly Color32 background;
        private static readonly Color32 White = new Color32(244, 243, 229, 255);
        private static readonly Color32 Black = new Color32(20, 22, 22, 255);
        private static readonly Color32 Red = new Color32(195, 25, 34, 255);
        private static readonly Color32 Blue = new Color32(0, 83, 173, 255);

        internal SignCanvas(RoadState s)
        {
            Height = SignDesign.Height(s);
            Pixels = new Color32[Width * Height];
            // Any background name other than Black, White or Green gives blue.
            background = s.Background == "Black" ? Black : s.Background == "White" ? White
                : s.Background == "Green" ? new Color32(0, 83, 59, 255) : Blue;
            ink = s.Background == "White" ? Black : White;
            // Motorway boards start transparent so the pixels outside the rounded border drawn by
            // Render stay clear, while other boards start solid background.
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = s.SignKind == "Motorway" ? new Color32(0, 0, 0, 0) : background;
        }

        /// <summary>
        /// Maps a style name to a colour; null or an unknown name falls back to the board's ink
        /// colour.
        /// </summary>
        private Color32 Colour(string name)
        {
            switch (name ?? "")
            {
                case "White": return White;
                case "Black": return Black;
                case "Blue": return Blue;
                case "Green": return new Color32(0, 83, 59, 255);
                case "Red": return Red;
                case "Yellow": return new Color32(250, 205, 30, 255);
                default: return ink;
            }
        }

        /// <summary>
        /// Silently ignores points off the canvas. Opaque colours overwrite; other alphas mix
        /// linearly with the existing pixel, and the result is always opaque. For example, alpha
        /// 128 of red 20 over red 244 gives about 244*0.498 + 20*0.502 = 131.
        /// </summary>
        private void Pixel(int x, int y, Color32 c)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height) return;
            // Canvas y grows downward, so y 0 lands on the last buffer row.
            int i = ((Height - 1 - y) * Width) + x;
            if (c.a == 255) { Pixels[i] = c; return; }
            Color32 b = Pixels[i]; float a = c.a / 255f;
            Pixels[i] = new Color32((byte)(b.r * (1 - a) + c.r * a), (byte)(b.g * (1 - a) + c.g * a), (byte)(b.b * (1 - a) + c.b * a), 255);
        }

        /// <summary>
        /// Clamps the span to the canvas; a zero or negative width or height draws nothing.
        /// </summary>
        private void Rect(int x, int y, int w, int h, Color32 c)
        {
            for (int yy = Math.Max(0, y); yy < Math.Min(Height, y + h); yy++)
                for (int xx = Math.Max(0, x); xx < Math.Min(Width, x + w); xx++) Pixel(xx, yy, c);
        }

        private void Poly(IEnumerable<Vector2> values, Color32 c)
        {
            PolyContours(new[] { values }, c);
        }

        /// <summary>
        /// Even-odd scanline fill over every contour at once, so an inner contour cuts a hole in an
        /// outer one. For each integer row it collects the x where edges cross the row and fills
        /// between sorted pairs.
        /// </summary>
        private void PolyContours(IEnumerable<IEnumerable<Vector2>> values, Color32 c)
        {
            var contours = values.Select(v => v.ToArray()).ToArray();
            var p = contours.SelectMany(v => v).ToArray();
            int y0 = Math.Max(0, (int)Math.Floor(p.Min(v => v.y))), y1 = Math.Min(Height - 1, (int)Math.Ceiling(p.Max(v => v.y)));
            for (int y = y0; y <= y1; y++)
            {
                var hits = new List<float>();
                foreach (var v in contours)
                    for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                        if ((v[i].y > y) != (v[j].y > y)) hits.Add(v[i].x + (y - v[i].y) * (v[j].x - v[i].x) / (v[j].y - v[i].y));
                hits.Sort();
                // The start is truncated and the width has one added, so hits 2.5 and 7.5 fill x 2
                // to 7.
                for (int i = 0; i + 1 < hits.Count; i += 2) Rect((int)hits[i], y, (int)(hits[i + 1] - hits[i]) + 1, 1, c);
            }
        }

        /// <summary>
        /// Two overlapping rectangles form a cross, and discs round off the corners. The radius
        /// must not exceed half of w or h, or Rect gets negative sizes and leaves gaps.
        /// </summary>
        private void RoundRect(int x, int y, int w, int h, int radius, Color32 c)
        {
            Rect(x + radius, y, w - 2 * radius, h, c);
            Rect(x, y + radius, w, h - 2 * radius, c);
            Circle(x + radius, y + radius, radius, c);
            Circle(x + w - radius, y + radius, radius, c);
            Circle(x + radius, y + h - radius, radius, c);
            Circle(x + w - radius, y + h - radius, radius, c);
        }

        /// <summary>
        /// Fills a disc row by row with half-width dx = sqrt(r² − dy²). For example, radius 10 at
        /// row offset 6 gives dx 8, a span 17 pixels wide.
        /// </summary>
        private void Circle(float x, float y, float radius, Color32 c)
        {
            for (int yy = Math.Max(0, (int)(y - radius)); yy < Math.Min(Height, y + radius + 1); yy++)
            {
                float dx = (float)Math.Sqrt(Math.Max(0, radius * radius - (yy - y) * (yy - y)));
                Rect((int)(x - dx), yy, (int)(2 * dx) + 1, 1, c);
            }
        }

        /// <summary>
        /// A thick segment as a quad offset by half the width along the normal, with round caps.
        /// When a and b coincide the normal is zero, so only the caps show.
        /// </summary>
        private void Line(Vector2 a, Vector2 b, float width, Color32 c)
        {
            var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
            Poly(new[] { a + normal, b + normal, b - normal, a - normal }, c);
            Circle(a.x, a.y, width * .5f, c); Circle(b.x, b.y, width * .5f, c);
        }

        /// <summary>
        /// Seven-point outline: the shaft has half-width 0.38 * width and the head 0.85 * width,
        /// with the head starting 1.4 * width before tip b. At width 100 the shaft is 76 wide and
        /// the head 170 wide and 140 long.
        /// </summary>
        private void Arrow(Vector2 a, Vector2 b, float width, Color32 c)
        {
            var direction = (b - a).normalized;
            var normal = new Vector2(-direction.y, direction.x);
            var shaft = b - direction * width * 1.4f;
            Poly(new[] { a - normal * width * .38f, shaft - normal * width * .38f, shaft - normal * width * .85f, b,
                shaft + normal * width * .85f, shaft + normal * width * .38f, a + normal * width * .38f }, c);
        }

        /// <summary>
        /// Measures each line first, then draws it from the glyph atlas. Route elements take their
        /// family from SignLayout.RouteFont, with the heavy face as the default on white boards.
        /// Other text is heavy when styled Black or on a white board.
        /// </summary>
        private void Text(SignElement e, Func<string, GlyphAtlas> fonts, RoadState s, List<string> errors)
        {
            string family = e.Kind == "Route" ? SignLayout.RouteFont(e.Text, s.Background == "White" ? "TransportHeavy" : "Transport")
                : (e.Style == "Black" || s.Background == "White") ? "TransportHeavy" : "Transport";
            var font = fonts(family);
            // All newline styles are normalised, so each line is laid out separately at a pitch of
            // 110 * scale.
            var lines = (e.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            float scale = e.Size;
            for (int line = 0; line < lines.Length; line++)
            {
                string text = lines[line];
                float pen = 0, inkRight = 0; bool missing = false;
                foreach (char c in text)
                {
                    Glyph g;
                    // Reports the first missing character and skips only this line; the remaining
                    // lines are still laid out.
                    if (!font.Glyphs.TryGetValue(c, out g)) { errors.Add("Text: this font does not contain '" + c + "'. Replace that character."); missing = true; break; }
                    inkRight = Math.Max(inkRight, pen + g.InkRight * scale);
                    pen += g.Advance * scale;
                }
                if (missing) continue;
                // Width is the larger of total advance and furthest ink edge, so an overhanging
                // last glyph still counts. Line n needs n*110*scale + 144*scale of height. At
                // scale 1 the second line needs 254.
                float width = Math.Max(pen, inkRight), neededHeight = line * 110 * scale + 144 * scale;
                // A line that does not fit is not drawn at all rather than being clipped.
                if (width > e.Width || neededHeight > e.Height + .01f) { errors.Add("Text exceeds its fixed-size area. Shorten this text or enlarge its area."); continue; }
                // Any alignment other than Centre or Right is left-aligned.
                float x = e.X + (e.Align == "Centre" ? (e.Width - width) / 2 : e.Align == "Right" ? e.Width - width : 0);
                foreach (char c in text)
                {
                    Glyph g = font.Glyphs[c];
                    // Nearest-neighbour scaling: each target pixel maps back by dividing by scale.
                    // At scale 2, target columns 0 and 1 read the same atlas column.
                    for (int py = 0; py < g.Height * scale; py++)
                        for (int px = 0; px < g.Width * scale; px++)
                        {
                            int sx = g.X + (int)(px / scale), sy = g.Y + (int)(py / scale);
                            if (sx >= font.Width || sy >= font.Height) continue;
                            // Atlas rows are stored bottom first, hence the flip. Only the atlas
                            // alpha is used, as coverage for the style colour.
                            byte alpha = font.Pixels[(font.Height - 1 - sy) * font.Width + sx].a;
                            if (alpha == 0) continue;
                            Color32 colour = Colour(e.Style); colour.a = alpha;
                            // The pen stays fractional across glyphs and is truncated only when
                            // placing pixels.
                            Pixel((int)x + px, e.Y + (int)(line * 110 * scale) + py, colour);
                        }
                    x += g.Advance * scale;
                }
            }
        }

        /// <summary>
        /// Pictograms use a 0–1000 grid stretched over the element box, while stroke widths and
        /// radii use k, the smaller side, so strokes keep their proportions. A badge is painted
        /// first by group: red triangle, red ring or plain disc, or blue disc. That choice also
        /// switches the pictogram colour.
        /// </summary>
        private void Symbol(SignElement e)
        {
            Func<float, float, Vector2> p = (x, y) => new Vector2(e.X + x * e.Width / 1000, e.Y + y * e.Height / 1000);
            float k = Math.Min(e.Width, e.Height) / 1000f;
            Action<float, float, float, float, float, Color32> line = (x, y, u, v, w, c) => Line(p(x, y), p(u, v), w * k, c);
            Action<float, float, float, float, float, Color32> arrow = (x, y, u, v, w, c) => Arrow(p(x, y), p(u, v), w * k, c);
            Action<float, float, float, Color32> disc = (x, y, r, c) => Circle(p(x, y).x, p(x, y).y, r * k, c);
            Action<float[], Color32> poly = (v, c) => Poly(Enumerable.Range(0, v.Length / 2).Select(i => p(v[2 * i], v[2 * i + 1])), c);
            Color32 symbolColour = Colour(e.Style);
            string shape = e.Text;
            if (SignDesign.Warning.Contains(shape)) { poly(new float[] { 500, 0, 0, 1000, 1000, 1000 }, Red); poly(new float[] { 500, 155, 135, 925, 865, 925 }, White); symbolColour = Black; }
            else if (SignDesign.Regulatory.Contains(shape)) { disc(500, 500, 500, shape == "No entry" ? Red : shape == "End limit" ? White : Red); if (shape != "No entry") disc(500, 500, 390, White); symbolColour = Black; }
            else if (SignDesign.Mandatory.Contains(shape)) { disc(500, 500, 500, Blue); symbolColour = White; }
            // ExpandedSymbol gets the first chance; a shape that neither it nor the switch below
            // knows leaves just the badge.
            if (ExpandedSymbol(e)) return;
            switch (shape)
            {
                case "Motorway":
                    // Drawn in a centred square of side min(Width, Height). Each Paths entry is
                    // filled as one contour set, so its inner outlines become holes.
                    float side = Math.Min(e.Width, e.Height), x0 = e.X + (e.Width - side) / 2, y0 = e.Y + (e.Height - side) / 2;
                    foreach (var path in MotorwaySymbol.Paths)
                        PolyContours(path.Select(contour => contour.Select(v => new Vector2(x0 + v.x * side / 1000, y0 + v.y * side / 1000))), symbolColour);
                    break;
                case "Stop":
                    // A white octagon of radius 535 under a red one of radius 500 leaves a white
                    // rim reaching past the element box. The 22.5° offset puts flat edges on the
                    // axes.
                    Poly(Enumerable.Range(0, 8).Select(i => p((float)(500 + 535 * Math.Cos((i * 45 + 22.5) * Math.PI / 180)), (float)(500 + 535 * Math.Sin((i * 45 + 22.5) * Math.PI / 180)))), White);
                    Poly(Enumerable.Range(0, 8).Select(i => p((float)(500 + 500 * Math.Cos((i * 45 + 22.5) * Math.PI / 180)), (float)(500 + 500 * Math.Sin((i * 45 + 22.5) * Math.PI / 180)))), Red);
                    break;
                // Point at y 1000, which is at the bottom because y grows downward.
                case "Give way": poly(new float[] { 0, 0, 1000, 0, 500, 1000 }, Red); poly(new float[] { 140, 85, 860, 85, 500, 810 }, White); break;
                case "No entry": poly(new float[] { 170, 390, 830, 390, 830, 610, 170, 610 }, White); break;
                case "End limit": poly(new float[] { 112, 815, 815, 112, 935, 232, 232, 935 }, Black); break;
                case "Keep left": arrow(710, 290, 285, 715, 150, symbolColour); break;
                case "Keep right": arrow(290, 290, 715, 715, 150, symbolColour); break;
                case "Height limit": arrow(500, 115, 500, 275, 70, symbolColour); arrow(500, 885, 500, 725, 70, symbolColour); break;
                case "Width limit": arrow(110, 500, 260, 500, 70, symbolColour); arrow(890, 500, 740, 500, 70, symbolColour); break;
                case "Bend left": line(590, 850, 590, 650, 75, symbolColour); line(590, 650, 430, 580, 75, symbolColour); arrow(430, 580, 360, 580, 60, symbolColour); break;
                case "Bend right": line(410, 850, 410, 650, 75, symbolColour); line(410, 650, 570, 580, 75, symbolColour); arrow(570, 580, 640, 580, 60, symbolColour); break;
                case "Crossroads": line(500, 850, 500, 390, 90, symbolColour); line(345, 650, 655, 650, 70, symbolColour); break;
                case "T junction": line(500, 850, 500, 600, 90, symbolColour); line(380, 600, 620, 600, 80, symbolColour); break;
                // Three arcs 120° apart, each spanning 85°, as a band 60 units thick around radius
                // 155, each ending in a head.
                case "Roundabout warning":
                    for (int arm = 0; arm < 3; arm++)
                    {
                        var centre = p(500, 690);
                        float circleRadius = 155 * k;
                        double from = (arm * 120 - 105) * Math.PI / 180, to = (arm * 120 - 20) * Math.PI / 180;
                        var arc = new List<Vector2>();
                        for (int i = 0; i <= 24; i++) { double a = from + (to - from) * i / 24; arc.Add(centre + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * (circleRadius + 30 * k)); }
                        // The outer edge is traced forward and the inner edge backward, so the
                        // polygon encloses the band.
                        for (int i = 24; i >= 0; i--) { double a = from + (to - from) * i / 24; arc.Add(centre + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * (circleRadius - 30 * k)); }
                        Poly(arc, symbolColour);
                        var tip = centre + new Vector2((float)Math.Cos(to), (float)Math.Sin(to)) * circleRadius;
                        // normal here is perpendicular to the radius, so the head's apex points
                        // along the circle and its base, built from tangent, spans the ring.
                        Vector2 normal = new Vector2(-(float)Math.Sin(to), (float)Math.Cos(to)), tangent = new Vector2((float)Math.Cos(to), (float)Math.Sin(to));
                        Poly(new[] { tip + normal * 65 * k, tip - normal * 25 * k + tangent * 65 * k, tip - normal * 25 * k - tangent * 65 * k }, symbolColour);
                    }
                    break;
                case "Steep hill": poly(new float[] { 260, 855, 690, 855, 690, 690 }, symbolColour); break;
                case "Low bridge": line(350, 830, 350, 700, 60, symbolColour); line(650, 830, 650, 700, 60, symbolColour); line(350, 700, 500, 550, 60, symbolColour); line(500, 550, 650, 700, 60, symbolColour); arrow(500, 690, 500, 800, 60, symbolColour); break;
                // The ring is a disc overpainted by a smaller disc in the board background.
                case "Roundabout diagram": disc(500, 600, 170, symbolColour); disc(500, 600, 105, background); poly(new float[] { 467, 980, 533, 980, 533, 750, 467, 750 }, symbolColour); arrow(500, 430, 500, 25, 65, symbolColour); arrow(330, 600, 25, 600, 65, symbolColour); arrow(670, 600, 975, 600, 65, symbolColour); break;
                case "Slash": line(100, 900, 900, 100, 140, symbolColour); break;
            }
        }

        /// <summary>
        /// Returns true when it drew the shape. Shapes in the Warnings and Restrictions sets are
        /// always drawn black whatever the style. Every name in Lanes is handled here.
        /// </summary>
        private bool ExpandedSymbol(SignElement e)
        {
            string shape = e.Text;
            bool alwaysBlack = SignExpansion.Warnings.Contains(shape) || SignExpansion.Restrictions.Contains(shape);
            bool laneSymbol = SignExpansion.Lanes.Contains(shape);
            Func<float, float, Vector2> p = (float x, float y) => new Vector2(e.X + x * e.Width / 1000, e.Y + y * e.Height / 1000);
            float k = Math.Min(e.Width, e.Height) / 1000f;
            Color32 c = alwaysBlack ? Black : Colour(e.Style);
            Action<float[], Color32> poly = (v, col) => Poly(Enumerable.Range(0, v.Length / 2).Select(i => p(v[2 * i], v[2 * i + 1])), col);
            Action<float, float, float, float, float, Color32> line = (x, y, u, v, w, col) => Line(p(x, y), p(u, v), w * k, col);
            Action<float, float, float, float, float, Color32> arrow = (x, y, u, v, w, col) => Arrow(p(x, y), p(u, v), w * k, col);
            Action<float, float, float, Color32> disc = (x, y, r, col) => Circle(p(x, y).x, p(x, y).y, r * k, col);
            // Vehicle silhouette: a body polygon over the top 85% of the box, with two wheels of
            // radius 0.16 * h at its lower corners.
            Action<float, float, float, float, Color32> vehicle = (x, y, w, h, col) =>
            {
                poly(new float[] { x, y + h * .35f, x + w * .15f, y, x + w * .8f, y, x + w, y + h * .35f, x + w, y + h * .85f, x, y + h * .85f }, col);
                disc(x + w * .18f, y + h * .85f, h * .16f, col); disc(x + w * .82f, y + h * .85f, h * .16f, col);
            };
            if (laneSymbol)
            {
                bool leftHand = shape == "Left lane ends" || shape == "Merging traffic from left";
                // Any other Lanes name gets the merging layout below.
                if (shape == "Crawler lane" || shape == "Lane gained")
                {
                    arrow(610, 920, 610, 90, 70, c); line(610, 650, 330, 430, 55, c); arrow(330, 430, 330, 90, 70, c);
                    if (shape == "Crawler lane") { poly(new float[] { 180, 720, 290, 720, 290, 875, 180, 875 }, c); poly(new float[] { 300, 780, 350, 780, 385, 825, 385, 875, 300, 875 }, c); disc(210, 895, 25, c); disc(350, 895, 25, c); }
                }
                else
                {
                    // The two left-hand names mirror the layout so the joining lane comes from the
                    // right.
                    float arrowX = leftHand ? 670 : 330, laneX = leftHand ? 330 : 670;
                    arrow(arrowX, 920, arrowX, 90, 70, c); line(laneX, 920, laneX, 600, 55, c); arrow(laneX, 600, arrowX, 280, 70, c);
                }
                return true;
            }
            switch (shape)
            {
                case "Double bend left": case "Double bend right":
                    bool right = shape.EndsWith("right");
                    // Right-hand bends mirror the left-hand coordinates about x 500.
                    float outer = right ? 420 : 580, inner = right ? 580 : 420;
                    line(outer, 850, outer, 760, 72, c); line(outer, 760, inner, 650, 72, c); line(inner, 650, inner, 545, 72, c); arrow(inner, 545, outer, 450, 65, c);
                    return true;
                case "Road narrows left": case "Road narrows right": case "Road narrows both sides":
                    // A narrowed side bends its edge inward by 95 units; an unnarrowed side
                    // continues straight up.
                    bool narrowsLeft = shape != "Road narrows right", narrowsRight = shape != "Road narrows left";
                    line(350, 860, 350, 720, 65, c); line(350, 720, narrowsLeft ? 445 : 350, 560, 65, c);
                    line(650, 860, 650, 720, 65, c); line(650, 720, narrowsRight ? 555 : 650, 560, 65, c);
                    return true;
                case "Two-way traffic":
                    arrow(400, 845, 400, 470, 75, c); arrow(600, 470, 600, 845, 75, c);
                    return true;
                case "Traffic lights":
                    poly(new float[] { 430, 440, 570, 440, 570, 875, 430, 875 }, c);
                    // The lamp colours are fixed, whatever the element style.
                    disc(500, 515, 48, Red); disc(500, 655, 48, new Color32(245, 180, 20, 255)); disc(500, 795, 48, new Color32(0, 130, 70, 255));
                    return true;
                case "Queues ahead": vehicle(365, 475, 270, 90, c); vehicle(325, 635, 350, 95, c); vehicle(280, 795, 440, 100, c); return true;
                case "Crosswinds":
                    line(345, 870, 345, 540, 45, c); poly(new float[] { 345, 540, 700, 640, 700, 740, 345, 690 }, c);
                    line(420, 565, 420, 700, 28, White); line(540, 600, 540, 720, 28, White); line(650, 635, 650, 738, 28, White);
                    return true;
                case "Low-flying aircraft":
                    poly(new float[] { 490, 420, 535, 420, 555, 610, 735, 735, 735, 780, 555, 715, 550, 825, 610, 870, 610, 900, 500, 875, 390, 900, 390, 870, 450, 825, 445, 715, 265, 780, 265, 735, 465, 610 }, c);
                    return true;
                case "No overtaking":
                    // Both cars have fixed colours, ignoring the style.
                    vehicle(190, 340, 260, 320, Red); vehicle(550, 340, 260, 320, Black);
                    return true;
                case "No left turn": case "No right turn":
                    line(500, 790, 500, 460, 85, c); arrow(500, 460, shape == "No left turn" ? 250 : 750, 460, 100, c);
                    // The red bar is drawn after the pictogram so it crosses over it.
                    poly(new float[] { 185, 250, 250, 185, 815, 750, 750, 815 }, Red); return true;
                case "No U-turn":
                    line(330, 770, 330, 380, 70, c); line(330, 380, 500, 290, 70, c); line(500, 290, 670, 380, 70, c); arrow(670, 380, 670, 770, 85, c);
                    poly(new float[] { 185, 250, 250, 185, 815, 750, 750, 815 }, Red); return true;
                case "No stopping": case "No parking":
                    // Parking shows one red diagonal; stopping adds the crossing one.
                    disc(500, 500, 390, Blue); line(220, 220, 780, 780, 65, Red);
                    if (shape == "No stopping") line(220, 780, 780, 220, 65, Red); return true;
                case "No motor vehicles":
                    vehicle(300, 230, 400, 240, c); disc(330, 680, 85, c); disc(670, 680, 85, c);
                    line(330, 680, 500, 550, 35, c); line(500, 550, 670, 680, 35, c); line(430, 570, 600, 570, 35, c);
                    return true;
                case "Goods vehicles prohibited":
                    poly(new float[] { 230, 350, 590, 350, 590, 650, 230, 650 }, c);
                    poly(new float[] { 610, 460, 720, 460, 800, 565, 800, 650, 610, 650 }, c);
                    disc(330, 690, 65, c); disc(690, 690, 65, c); return true;
                case "Telephone":
                    poly(new float[] { 230, 150, 400, 100, 480, 340, 355, 400, 600, 650, 660, 530, 900, 610, 850, 790,
                        720, 890, 550, 820, 180, 450, 110, 280 }, c);
                    return true;
                case "Refuge":
                    poly(new float[] { 150, 180, 850, 180, 850, 820, 150, 820 }, c);
                    // The hollow is repainted in the board background, not the badge colour.
                    poly(new float[] { 220, 250, 780, 250, 780, 750, 220, 750 }, background);
                    line(500, 740, 500, 340, 70, c); arrow(500, 340, 700, 340, 80, c);
                    return true;
                case "Exit chevrons":
                    // Three chevrons 260 units apart, covering x 40 to 820.
                    for (int i = 0; i < 3; i++) poly(new float[] { 180 + i * 260, 100, 40 + i * 260, 500, 180 + i * 260, 900,
                        300 + i * 260, 900, 160 + i * 260, 500, 300 + i * 260, 100 }, c);
                    return true;
                case "Motorway end slash": poly(new float[] { 80, 810, 810, 80, 930, 200, 200, 930 }, Red); return true;
                case "Parking":
                    poly(new float[] { 240, 120, 420, 120, 420, 880, 240, 880 }, c);
                    poly(new float[] { 420, 120, 700, 120, 820, 240, 820, 470, 700, 590, 420, 590 }, c);
                    // Cuts the bowl of the letter shape in the board background colour.
                    poly(new float[] { 420, 270, 650, 270, 650, 440, 420, 440 }, background);
                    return true;
                case "Fuel":
                    poly(new float[] { 180, 170, 600, 170, 600, 840, 180, 840 }, c);
                    poly(new float[] { 250, 240, 530, 240, 530, 450, 250, 450 }, background);
                    line(600, 400, 760, 520, 65, c); line(760, 520, 760, 780, 65, c);
                    line(760, 780, 850, 780, 65, c); line(850, 780, 850, 300, 65, c); line(850, 300, 740, 170, 65, c);
                    return true;
                case "Charging":
                    poly(new float[] { 480, 70, 190, 560, 460, 560, 370, 930, 810, 380, 550, 380, 640, 70 }, c);
                    return true;
                case "Food":
                    line(300, 120, 300, 870, 80, c); line(170, 120, 170, 380, 55, c); line(430, 120, 430, 380, 55, c); line(170, 380, 430, 380, 65, c);
                    poly(new float[] { 670, 120, 780, 120, 780, 870, 670, 870, 670, 530, 560, 530, 560, 320 }, c);
                    return true;
                case "Toilets":
                    disc(290, 180, 85, c); disc(710, 180, 85, c);
                    poly(new float[] { 210, 310, 370, 310, 370, 650, 335, 650, 335, 910, 245, 910, 245, 650, 210, 650 }, c);
                    poly(new float[] { 660, 310, 760, 310, 900, 700, 760, 700, 760, 910, 660, 910, 660, 700, 520, 700 }, c);
                    return true;
                case "Motel":
                    line(120, 180, 120, 870, 70, c); line(120, 730, 880, 730, 70, c); line(880, 480, 880, 870, 70, c);
                    disc(280, 480, 90, c); poly(new float[] { 420, 390, 780, 390, 850, 480, 850, 670, 420, 670 }, c);
                    return true;
                case "Information":
                    disc(500, 160, 90, c); poly(new float[] { 420, 340, 580, 340, 580, 880, 420, 880 }, c);
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Entry point: returns the pixel buffer, and in overflow the distinct messages joined by
        /// newlines, empty when nothing was reported. Badge-shaped kinds get no board border unless
        /// flag mode is on.
        /// </summary>
        internal static Color32[] Render(RoadState s, Func<string, GlyphAtlas> fonts, SignBitmap flag, out string overflow)
        {
            var canvas = new SignCanvas(s);
            var errors = new List<string>();
            bool badgeShape = new[] { "Warning", "Regulatory", "Mandatory", "Stop", "GiveWay" }.Contains(s.SignKind);
            if (!badgeShape || s.FlagMode)
            {
                // Motorway: a rounded ink frame inset 8 with background inset 36, leaving a
                // 28-pixel border. Other kinds get square corners and a 16-pixel border.
                if (s.SignKind == "Motorway") { canvas.RoundRect(8, 8, 1008, canvas.Height - 16, 68, canvas.ink); canvas.RoundRect(36, 36, 952, canvas.Height - 72, 40, canvas.background); }
                else { canvas.Rect(8, 8, 1008, canvas.Height - 16, canvas.ink); canvas.Rect(24, 24, 976, canvas.Height - 48, canvas.background); }
            }
            if (s.FlagMode)
            {
                // A missing flag only adds a message; the border is still returned.
                if (flag == null) errors.Add("Flag image is missing. Choose an installed flag texture.");
                else
                {
                    // Fits inside 944 by Height−80 and keeps the aspect ratio. A 200×100 flag on a
                    // 600-high board gives ratio 4.72, drawn 944×472 at offset (40, 64).
                    float ratio = Math.Min(944f / flag.Width, (canvas.Height - 80f) / flag.Height);
                    int w = (int)(flag.Width * ratio), h = (int)(flag.Height * ratio), ox = (1024 - w) / 2, oy = (canvas.Height - h) / 2;
                    // Nearest-neighbour sampling, with the source rows flipped because the flag is
                    // stored bottom first. Written through Pixel, so translucent flag pixels blend
                    // over the board.
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) canvas.Pixel(x + ox, y + oy, flag.Pixels[(flag.Height - 1 - (int)(y / ratio)) * flag.Width + (int)(x / ratio)]);
                }
            }
            else
            {
                var elements = SignDesign.Elements(s, errors);
                // Only the first 64 are drawn; later elements paint over earlier ones.
                if (elements.Count > 64) errors.Add("A sign supports up to 64 elements.");
                foreach (var e in elements.Take(64))
                {
                    // The element must lie inside a 24-pixel margin, right edge at most 1000,
                    // bottom at most Height−24. The long casts keep huge sizes from overflowing
                    // int. An element out of bounds is skipped whole.
                    if (e.X < 24 || e.Y < 24 || e.Width <= 0 || e.Height <= 0 || e.X + (long)e.Width > 1000 || e.Y + (long)e.Height > canvas.Height - 24)
                    { errors.Add("An element is outside the board bounds. Move it inside the border."); continue; }
                    // Size is validated for every element kind, not only text.
                    if (float.IsNaN(e.Size) || float.IsInfinity(e.Size) || e.Size < .25f || e.Size > 4) { errors.Add("Text size must be between 0.25 and 4."); continue; }
                    if (e.Kind == "Text" || e.Kind == "Route") canvas.Text(e, fonts, s, errors);
                    else if (e.Kind == "Panel") canvas.Rect(e.X, e.Y, e.Width, e.Height, canvas.Colour(e.Style));
                    else if (e.Kind == "Symbol") canvas.Symbol(e);
                    else if (e.Kind == "Arrow")
                    {
                        // With y growing downward, 0° points right and 90° points down the board.
                        float angle = e.Angle * (float)Math.PI / 180;
                        var direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                        var centre = new Vector2(e.X + e.Width / 2f, e.Y + e.Height / 2f);
                        // radius is the distance along the direction that covers the full box
                        // width or height, whichever comes first. Near-zero components are
                        // ignored.
                        float radius = Math.Min(Math.Abs(direction.x) > .001f ? e.Width / Math.Abs(direction.x) : float.MaxValue,
                            Math.Abs(direction.y) > .001f ? e.Height / Math.Abs(direction.y) : float.MaxValue);
                        // The arrow runs ±0.4 * radius about the centre. At 0° in a 200×100 box it
                        // is 160 long and min(40, 44) = 40 wide.
                        float width = Math.Min(Math.Min(e.Width, e.Height) * .4f, radius * .22f);
                        canvas.Arrow(centre - direction * radius * .4f, centre + direction * radius * .4f, width, canvas.Colour(e.Style));
                    }
                    else errors.Add("Unknown sign element: " + e.Kind);
                }
                // For the Countdown layout the sign value must be a whole number from 1 to 3.
                // Otherwise a message is added, but drawing is unchanged.
                if (s.Layout == "Countdown" && (Numbers.D(s.SignValue, 0) < 1 || Numbers.D(s.SignValue, 0) > 3 || Numbers.D(s.SignValue, 0) % 1 != 0)) errors.Add("Countdown bars must be 1, 2 or 3.");
            }
            // Distinct collapses repeats, such as several lines each overflowing, into one
            // message.
            overflow = string.Join("\n", errors.Distinct());
            return canvas.Pixels;
        }
    }
}

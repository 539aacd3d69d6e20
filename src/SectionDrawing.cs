/*
 * Builds one construction section as plain geometry: polylines (strokes) and text labels in
 * drawing units, with grade at y = 0 and depth as negative y. Build checks the options against
 * ranges for the chosen Kind and throws ArgumentException on the first value out of range. It then
 * draws the centre part (lighting fixture, pergola, equipment, planting or paving), and outside
 * lighting adds the left and right layer stacks and an optional sleeve. Next it works out the
 * deepest drawn level and places the title and legend below it. Every label size and offset scales
 * from textHeight, so that value must be set before anything is drawn.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valbeno.OfficeTools;

/// <summary>
/// Collects the output of one section. Callers read Strokes and Labels after Build returns, and
/// every helper below only appends to those two lists.
/// </summary>
internal sealed class SectionDrawing
{
    internal string Title;
    internal SectionOptions Options;
    internal readonly List<Stroke> Strokes = new();
    internal readonly List<Label> Labels = new();
    /// <summary>
    /// Base text height in drawing units. Build sets it in the object initializer, and Lighting
    /// sets it itself, because the lighting branch of Build never assigns it.
    /// </summary>
    private double textHeight;
    /// <summary>
    /// A polyline. It is closed only when its last point repeats the first, as Rectangle and Oval
    /// do. BotanicalLine is set only for strokes copied from a plant profile in Crown.
    /// </summary>
    internal sealed class Stroke
    {
        internal readonly Point2d[] Points;
        internal readonly short Color;
        internal readonly bool BotanicalLine;
        internal Stroke(Point2d[] points, short color, bool botanicalLine = false) { Points = points; Color = color; BotanicalLine = botanicalLine; }
    }
    internal sealed class Label
    {
        internal readonly Point2d Position;
        internal readonly string Text;
        internal readonly double Height;
        internal readonly double Rotation;
        /// <summary>
        /// Height is already absolute: LabelAt multiplies textHeight by its factor before storing
        /// it here.
        /// </summary>
        internal Label(double x, double y, string text, double height, double rotation = 0) { Position = new Point2d(x, y); Text = text; Height = height; Rotation = rotation; }
    }
    private void Path(short color, params Point2d[] pts) => Strokes.Add(new Stroke(pts, color));
    private void Line(double x, double y, double u, double v, short color = 7) => Path(color, new Point2d(x, y), new Point2d(u, v));
    private void LabelAt(double x, double y, string text, double factor = 1.0) => Labels.Add(new Label(x, y, text, textHeight * factor));
    /// <summary>
    /// Five points, with the first corner repeated at the end so the outline closes.
    /// </summary>
    private void Rectangle(double x, double y, double u, double v, short color = 7) => Path(color, new Point2d(x, y), new Point2d(u, y), new Point2d(u, v), new Point2d(x, v), new Point2d(x, y));
    /// <summary>
    /// (x, y) is the centre and w, h are full diameters. The 49 points step by pi/24 from 0 to
    /// 2*pi, so the last point equals the first and the outline closes. For example, w = 0.2 gives
    /// a horizontal radius of 0.1.
    /// </summary>
    private void Oval(double x, double y, double w, double h, short color) => Path(color, Enumerable.Range(0, 49).Select(i => new Point2d(x + w * 0.5 * Math.Cos(Math.PI * i / 24), y + h * 0.5 * Math.Sin(Math.PI * i / 24))).ToArray());
    /// <summary>
    /// Invariant culture always gives a '.' decimal point, with up to three decimals: 2.0 gives "2"
    /// and 0.1234 gives "0.123".
    /// </summary>
    private static string F(double n) => n.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// The negated form also rejects NaN, which fails both comparisons. Both bounds are inclusive,
    /// and the message is built from the field name and the formatted bounds.
    /// </summary>
    private static void Check(double n, double min, double max, string name) { if (!(n >= min && n <= max)) throw new ArgumentException($"{name} من {F(min)} إلى {F(max)}."); }
    /// <summary>
    /// Draws a grey line at height y from x to u, with a 45-degree tick of plus or minus 0.03 at
    /// each end. The label is shifted left by 0.21 * textHeight per character, a rough centring
    /// that treats each character as 0.42 textHeight wide. It sits 0.18 textHeight above the line.
    /// </summary>
    private void Dimension(double x, double y, double u, string label)
    {
        Line(x, y, u, y, 8); Line(x - .03, y - .03, x + .03, y + .03, 8); Line(u - .03, y - .03, u + .03, y + .03, 8);
        LabelAt((x + u) / 2 - label.Length * .21 * textHeight, y + .18 * textHeight, label, .85);
    }
    /// <summary>
    /// Outlines the band in colour 7, then hatches it in the given colour. Pattern 0 gives vertical
    /// lines, and any other value gives 45-degree diagonals.
    /// </summary>
    private void Band(double x, double u, double top, double bottom, short color, int pattern)
    {
        Rectangle(x, bottom, u, top);
        // Spacing is the larger of width/65 and 0.8 * band height clamped to [0.036, 0.22].
        // Example: a band 1 m wide and 0.1 m deep gives max(0.0154, 0.08) = 0.08.
        double step = Math.Max((u - x) / 65, Math.Min(.22, Math.Max(.036, (top - bottom) * .8)));
        if (pattern == 0) { for (double p = x + step; p < u - .001; p += step) Line(p, bottom, p, top, color); return; }
        // Each diagonal starts one band height left of x, so lines that enter through the left
        // edge are drawn too. a trims the segment at the left edge and b trims it at the top or
        // right edge. Example, band height 0.1 and p = x - 0.05: a = 0.05, b = 0.1, giving a
        // segment from (x, bottom + 0.05) to (x + 0.05, top).
        for (double p = x - (top - bottom) + step; p < u; p += step)
        {
            double a = Math.Max(0, x - p), b = Math.Min(top - bottom, u - p);
            if (b > a) Line(p + a, bottom + a, p + b, bottom + b, color);
        }
    }
    /// <summary>
    /// Sums the layer thicknesses in cm and converts to metres. An empty stack gives 0.
    /// </summary>
    private static double Thickness(IList<SectionMaterial> stack) => stack.Sum(m => m.Cm) / 100;
    /// <summary>
    /// Draws layers downward from grade, each one's bottom becoming the next one's top. The first
    /// layer is hatched green and vertical, the rest grey and diagonal. An empty stack draws only a
    /// grade line.
    /// </summary>
    private void Stack(double x, double u, IList<SectionMaterial> stack, string marker)
    {
        double top = 0;
        for (int i = 0; i < stack.Count; i++)
        {
            double bottom = top - stack[i].Cm / 100;
            Band(x, u, top, bottom, i == 0 ? (short)3 : (short)8, i == 0 ? 0 : 1);
            // Grass ticks are added above grade for any layer whose drawing text contains "turf",
            // whatever its position in the stack. They are spaced 0.065 apart and rise 0.03.
            if (SectionLibrary.DrawingText(stack[i].Name).IndexOf("turf", StringComparison.OrdinalIgnoreCase) >= 0)
                for (double p = x + .025; p < u; p += .065) Line(p, 0, Math.Min(p + .021, u), .03, 3);
            top = bottom;
        }
        if (stack.Count == 0) Line(x, 0, u, 0, 7);
        LabelAt(x + .025, .28 * textHeight, marker, .8);
    }
    /// <summary>
    /// y is passed by ref and moved down after each line, so calls made one after another in Build
    /// stack their lines without overlapping. The step is 1.52 textHeight after the heading and
    /// 1.42 per layer.
    /// </summary>
    private void StackLegend(double x, ref double y, string heading, IList<SectionMaterial> stack)
    {
        LabelAt(x, y, heading); y -= 1.52 * textHeight;
        if (stack.Count == 0) { LabelAt(x, y, "Native subgrade", .85); y -= 1.42 * textHeight; return; }
        foreach (var m in stack) { LabelAt(x, y, SectionLibrary.DrawingText(m.Name) + (string.IsNullOrWhiteSpace(m.Size) ? "" : " — " + SectionLibrary.DrawingText(m.Size)) + " — " + F(m.Cm) + " cm", .85); y -= 1.42 * textHeight; }
    }
    /// <summary>
    /// Art strokes are in unit space. They are placed by scaling X by spread about x and Y by
    /// height, and kind selects the generic art only when no profile is given.
    /// </summary>
    private void Crown(double x, double height, int kind, double spread, double stem = 0, SectionPlantProfile profile = null)
    {
        string source = kind == 0 ? "palm" : kind == 1 ? "tree" : kind == 2 ? "shrub" : "ground";
        var strokes = profile == null ? SectionArt.Plant(source).ToList() : SectionArt.Profile(profile.Key).ToList();
        // Points near the base (Y < 0.15 for generic art, 0.025 for profile art) measure the
        // stem's width in the art. If no point is that low, min and max fall back to 0.
        Point2d[] crownPoints = strokes.SelectMany(s => s.Points).Where(p => p.Y < (profile == null ? .15 : .025)).ToArray();
        double min = crownPoints.Length == 0 ? 0 : crownPoints.Min(p => p.X), max = crownPoints.Length == 0 ? 0 : crownPoints.Max(p => p.X), center = (min + max) / 2;
        // Factor rescales the base so the drawn stem matches the stem diameter. Example: spread 4
        // and an art base width of 0.05 draw 0.2 m; stem 0.1 then gives factor 0.5. It is used
        // only with a stem value, a base wider than 0.002, and generic art or a single-stem
        // profile.
        double factor = stem > 0 && max - min > .002 && (profile == null || profile.SingleStem) ? stem / (spread * (max - min)) : 1;
        foreach (var s in strokes)
            Strokes.Add(new Stroke(s.Points.Select(p => {
                // Influence falls linearly from 1 at the base to 0 at Y = 0.62 (generic) or 0.27
                // (profile). Only the lower trunk is narrowed or widened, and points above keep
                // their shape.
                double influence = Math.Max(0, 1 - p.Y / (profile == null ? .62 : .27));
                return new Point2d(x + (p.X + (p.X - center) * (factor - 1) * influence) * spread, p.Y * height);
            }).ToArray(), profile == null ? (short)7 : s.Color, profile != null));
        // Generic trees also get two trunk outlines, whose width is the stem diameter or else 4.4%
        // of spread. The +0.045 * width term moves the vertex at 0.44 height the same way on both
        // sides, which bends the trunk.
        if (kind == 1 && profile == null)
        {
            double axis = x + center * spread, width = stem > 0 ? stem : spread * .044;
            foreach (int side in new[] { -1, 1 }) Path(7, new Point2d(axis + side * width / 2, 0), new Point2d(axis + side * width * .41, height * .14), new Point2d(axis + side * width * .34, height * .31), new Point2d(axis + width * .045 + side * width * .3, height * .44), new Point2d(axis + side * width * .24, height * .53), new Point2d(axis + side * width * .39, height * .64));
        }
    }
    /// <summary>
    /// pit is true for kinds 0 to 2, which draw a pit, root ball and crown. Otherwise kind 4 draws
    /// a turf band, and other kinds draw rows of small ground-level crowns over soil.
    /// </summary>
    private void Planting(SectionOptions o, bool pit, SectionPlantProfile profile)
    {
        double half = o.Width / 2;
        if (pit)
        {
            double depth = o.Depth, rootWidth = o.RootWidth, rootDepth = o.RootDepth;
            Rectangle(-half, -depth, half, 0, 32);
            // Pit hatch lines are at least 0.06 apart, or width/30 for wider pits.
            double step = Math.Max(.06, o.Width / 30);
            for (double x = -half + step; x < half; x += step)
            {
                double wall = -depth;
                // Inside the root ball's width, the vertical hatch stops at the ellipse, whose
                // centre is at -rootDepth/2. wall is the ellipse's lower edge at this x and
                // rootTop its upper edge. Example at x = 0: wall = -rootDepth and rootTop = 0, so
                // no line is drawn above the ball, and a line below it only if the pit is deeper
                // than the ball.
                if (Math.Abs(x) < rootWidth / 2)
                {
                    double d = 2 * x / rootWidth;
                    wall = -rootDepth / 2 * (1 + Math.Sqrt(1 - d * d));
                    if (wall > -depth + .005) Line(x, -depth, x, wall, 8);
                    double rootTop = -rootDepth - wall;
                    if (rootTop < -.005) Line(x, rootTop, x, 0, 8);
                }
                else Line(x, wall, x, 0, 8);
            }
            // Matches the ellipse used for the hatch gaps, so the hatch meets the ball outline.
            Oval(0, -rootDepth / 2, rootWidth, rootDepth, 32);
            // Root art is mapped to 8% to 92% of the ball's height. X is scaled by r, the
            // ellipse's relative width at that height, so the roots narrow toward the top and
            // bottom of the ball.
            foreach (var s in SectionArt.Plant(profile?.DetailCategory == "Tropical broadleaf" || o.Kind == 0 ? "palm-roots" : o.Kind == 1 ? "tree-roots" : "shrub-roots"))
                Path(32, s.Points.Select(p => { double y = .08 + p.Y * .84, r = Math.Sqrt(1 - Math.Pow(2 * y - 1, 2)); return new Point2d(p.X * rootWidth * r, (y - 1) * rootDepth); }).ToArray());
            // The optional soil layer is drawn under the pit floor and labelled to the right of
            // the pit.
            if (o.SoilCm > 0) { Band(-half, half, -depth, -depth - o.SoilCm / 100, 8, 1); LabelAt(half + .06, o.Height * .23, SectionLibrary.DrawingText(o.SoilName ?? "Planting soil mix") + " below planting pit - " + F(o.SoilCm) + " cm", .8); }
            Crown(0, o.Height, o.Kind, o.Spread, o.StemDiameter, profile);
            if (o.Brace) { Line(-half, 0, -.1, o.Height * .56, 32); Line(half, 0, .1, o.Height * .56, 32); Line(-.17, o.Height * .56, .17, o.Height * .56, 32); }
            // Callouts start 0.25 beyond the wider of the pit half-width and the half canopy
            // spread, so they clear both.
            double callout = Math.Max(half, o.Spread / 2) + .25;
            LabelAt(callout, o.Height * .54, "Root ball " + F(rootWidth) + " × " + F(rootDepth) + " m", .92); Line(rootWidth * .46, -rootDepth * .4, callout - .05, o.Height * .5, 8);
            LabelAt(callout, o.Height * .35, "Pit depth " + F(depth) + " m", .92);
            Dimension(-o.Spread / 2, o.Height + 1.4 * textHeight, o.Spread / 2, "Canopy spread " + F(o.Spread) + " m");
            LabelAt(-Math.Max(half, o.Spread / 2), o.Height + 3 * textHeight, "Plant height " + F(o.Height) + " m", .9);
            if (o.StemDiameter > 0) LabelAt(callout, o.Height * .19, "Stem diameter " + F(o.StemDiameter * 1000) + " mm", .85);
            // Placed below the soil layer, so it moves down when SoilCm grows.
            Dimension(-half, -depth - o.SoilCm / 100 - .8 * textHeight, half, "Pit width " + F(o.Width) + " m");
        }
        else
        {
            // Only kind 4 has a turf band thickness. Other non-pit kinds draw floor(width/0.35)
            // crowns, at least one. Example: width 1.2 gives 3 crowns at -0.4, 0 and 0.4, each
            // with spread 0.4 * 0.82 = 0.328.
            double turfHeight = o.Kind == 4 ? o.Height : 0;
            if (turfHeight > 0)
            {
                Band(-half, half, 0, -turfHeight, 3, 0);
                for (double x = -half + .025; x < half; x += .065) Line(x, 0, Math.Min(half, x + .02), .04, 3);
            }
            else
            {
                int plants = Math.Max(1, (int)(o.Width / .35)); for (int i = 0; i < plants; i++) Crown(-half + (i + .5) * o.Width / plants, o.Height, 3, o.Width / plants * .82, 0, profile);
            }
            // The soil band starts under the turf thickness, or at grade when there is no turf.
            Band(-half, half, -turfHeight, -turfHeight - o.SoilCm / 100, 32, 1); LabelAt(-half, .48 * textHeight, SectionLibrary.DrawingText(o.SoilName ?? "Planting soil mix") + " " + F(o.SoilCm) + " cm", .9);
        }
    }
    /// <summary>
    /// Kind 13 draws a channel-shaped body with a top oval and a cable line. Other lighting kinds
    /// draw a rotated head on a pivot, with a stake for kind 11 and a base plate for the rest.
    /// </summary>
    private void Lighting(SectionOptions o)
    {
        // reach is the half-length of the ground band and the x where leaders end: twice the
        // width, but at least 0.28.
        double width = o.Width, depth = o.Depth, height = o.Height, reach = Math.Max(.28, width * 2);
        // Draws a leader from the point to (reach + 0.08, dy), a short horizontal tail, and the
        // text just past it. It reads textHeight when called, so calls made after the assignment
        // below get the new size.
        void Call(double x, double y, double dy, string text) { Line(x, y, reach + .08, dy, 8); Line(reach + .08, dy, reach + .145, dy, 8); LabelAt(reach + .16, dy + textHeight * .22, text, .9); }
        // Scales text to the fixture's width, with a minimum of 0.021. This runs before any label
        // in this method.
        textHeight = Math.Max(.021, width * .13);
        if (o.Kind == 13)
        {
            Band(-reach, reach, 0, -depth, 8, 1);
            Rectangle(-width / 2, 0, width / 2, height);
            Path(7, new Point2d(-width / 2 + .002, height * .83), new Point2d(-width / 2 + .002, height * .19), new Point2d(width / 2 - .002, height * .19), new Point2d(width / 2 - .002, height * .83));
            Oval(0, height, width * .96, height * .32, 4);
            Rectangle(-width * .36, height * .22, width * .36, height * .31, 4);
            // Five thin bars 1.4 mm wide, spaced 12% of the width apart, centred on x = 0.
            for (int i = -2; i <= 2; i++) Rectangle(i * width * .12 - .0007, height * .31, i * width * .12 + .0007, height * .45, 4);
            Line(0, height * .17, 0, -depth * .74);
            Line(-.014, -depth * .7, .014, -depth * .7);
            Call(width / 2, height, height + .095, "Snap-in diffuser"); Call(width * .29, height * .33, height + .055, "Exterior-rated LED tape");
            Call(width / 2, height * .08, height + .015, "Aluminium channel and fixing clip"); Call(width * .14, -depth * .5, -.055, "Cable entry with sealed termination");
            Dimension(-width / 2, height + .026, width / 2, F(width * 1000) + " mm");
        }
        else
        {
            // Rotation of 0.46 rad about the origin, then a move to the head's pivot at (0.3 *
            // width, height + 0.5 * width). The lamp and fin points are written unrotated.
            double x = width * .3, y = height + width * .5;
            Point2d Transform(Point2d p) => new Point2d(x + p.X * Math.Cos(.46) - p.Y * Math.Sin(.46), y + p.X * Math.Sin(.46) + p.Y * Math.Cos(.46));
            Band(-reach, reach, 0, -depth, 8, 1);
            Point2d[] lamp = { new(-width * .68, -width * .42), new(width * .72, -width * .42), new(width * .81, -width * .33), new(width * .81, width * .33), new(width * .72, width * .42), new(-width * .68, width * .42), new(-width * .68, -width * .42) }; Path(7, lamp.Select(Transform).ToArray());
            // Four fin lines at steps of 9.2% of the width, plus a colour 4 line near the front of
            // the head.
            for (int i = 0; i < 4; i++) Path(8, Transform(new Point2d((-.59 + i * .092) * width, -.41 * width)), Transform(new Point2d((-.59 + i * .092) * width, .41 * width)));
            Path(4, Transform(new Point2d(.65 * width, -.34 * width)), Transform(new Point2d(.65 * width, .34 * width)));
            Oval(x - width * .1, height, width * .26, width * .26, 8); Oval(x - width * .1, height, width * .12, width * .12, 7);
            if (o.Kind == 11)
            {
                Path(7, new Point2d(-.019, height * .72), new Point2d(-.019, -depth * .87), new Point2d(0, -depth), new Point2d(.019, -depth * .87), new Point2d(.019, height * .72));
                Rectangle(-.005, -depth * .78, .005, -depth * .24, 8); Call(.018, -depth * .4, -.1, "Slotted ground stake");
            }
            else
            {
                Rectangle(-width * .61, 0, width * .61, .022); Path(7, new Point2d(-width * .44, .022), new Point2d(-width * .44, height * .88), new Point2d(width * .1, height), new Point2d(width * .4, .022));
                foreach (int side in new[] { -1, 1 }) Rectangle(side * width * .45 - .006, -.075, side * width * .45 + .006, .026, 8);
                Call(width * .43, .01, -.1, "Mounting plate and anchors");
            }
            // The cable loop oval sits below grade, and the cable path runs from the fixture base
            // to the left end of the ground band at -0.78 depth.
            Oval(-width * .49, -depth * .42, width * .7, width * .49, 4); Path(4, new Point2d(-.012, .04), new Point2d(-.046, -depth * .21), new Point2d(-width * .49, -depth * .42), new Point2d(-width * .68, -depth * .78), new Point2d(-reach, -depth * .78));
            Call(x + width * .4, y, y + .065, "Adjustable sealed luminaire head"); Call(x - width * .1, height, height * .64, "Pivot and locking fastener"); Call(-width * .62, -depth * .63, -depth * .79, "Cable loop and waterproof connector");
        }
        LabelAt(-reach, -depth - .08, "FINISHED SURFACE AND MOUNTING DETAIL", 1.25);
        LabelAt(-reach, -depth - .14, "Verify fixture rating, wiring and mounting against project specifications.", .85);
    }
    /// <summary>
    /// Posts are set in so their outer faces line up with plus or minus half the width. Each post
    /// starts 0.055 above grade and stands on a footing band as wide as FootWidthCm. Build has
    /// already checked that width to be at least the post size.
    /// </summary>
    private void Pergola(SectionOptions o)
    {
        double half = o.Width / 2, height = o.Height, post = o.PostCm / 100;
        double foot = o.FootWidthCm / 100, footDepth = o.FootDepthCm / 100, right = half - post / 2;
        foreach (int side in new[] { -1, 1 })
        {
            double x = side * right;
            Band(x - foot / 2, x + foot / 2, 0, -footDepth, 8, 1);
            Rectangle(x - post / 2, .055, x + post / 2, height, 32);
            Line(x - post * .7, .055, x + post * .7, .055, 8);
            Line(x - post * .38, -.13, x - post * .38, .07, 8);
            Line(x + post * .38, -.13, x + post * .38, .07, 8);
        }
        // The beam overhangs each post line by 0.14 and is 0.16 deep. The roof above it depends on
        // Style.
        Rectangle(-half - .14, height, half + .14, height + .16, 32);
        double top = height + .25;
        // Style 1 draws a gable whose ridge rises 22% of the width above the posts. Style 2 draws
        // angled slats, and other styles draw rectangular rafters. Both repeat every max(0.28,
        // width/30).
        if (o.Style == 1)
        {
            top = height + o.Width * .22;
            Line(-half - .14, height + .16, 0, top, 32); Line(0, top, half + .14, height + .16, 32);
            Line(-half, height + .12, 0, top - .09, 32); Line(0, top - .09, half, height + .12, 32);
        }
        else for (double x = -half; x <= half; x += Math.Max(.28, o.Width / 30)) if (o.Style == 2) Line(x - .047, height + .165, x + .047, height + .245, 4); else Rectangle(x - .044, height + .16, x + .044, height + .245, 32);
        Dimension(-half, top + .36, half, F(o.Width) + " m"); LabelAt(-half, top + .67, "SECTION A-A - Clear height " + F(height) + " m", 1);
        LabelAt(-half, -footDepth - textHeight * .5, "Post " + F(o.PostCm) + " cm - Base plate and anchors per structural design", .8);
        LabelAt(-half, -footDepth - 1.9 * textHeight, "Footing shown " + F(o.FootWidthCm) + " × " + F(o.FootDepthCm) + " cm", .8);
        // The plan view sits to the right of the section, with a gap of at least 1.5 or a quarter
        // of the width. It shows square posts at the four corners and a line across at mid-depth.
        double planLeft = half + Math.Max(1.5, o.Width * .25), planBottom = 0, planRight = planLeft + o.Width, planTop = o.Depth;
        Rectangle(planLeft, planBottom, planRight, planTop, 32);
        for (double x = planLeft + .28; x < planRight - .05; x += Math.Max(.28, o.Width / 30)) Line(x, planBottom, x, planTop, 8);
        if (o.Style == 1) Line((planLeft + planRight) / 2, 0, (planLeft + planRight) / 2, planTop, 32);
        foreach (double x in new[] { planLeft, planRight - post }) foreach (double u in new[] { planBottom, planTop - post }) Rectangle(x, u, x + post, u + post, 32);
        Line(planLeft - .16, o.Depth / 2, planRight + .16, o.Depth / 2, 8); LabelAt(planLeft, o.Depth + textHeight * .6, "PERGOLA PLAN - " + F(o.Width) + " × " + F(o.Depth) + " m", .9);
    }
    /// <summary>
    /// Kind 8 draws a table section and a seating plan. Kind 9 draws a frame with hanging seats,
    /// and any other kind that reaches here draws a basin with two arcs of water.
    /// </summary>
    private void Equipment(SectionOptions o)
    {
        double half = o.Width / 2, height = o.Height;
        if (o.Kind == 8)
        {
            Rectangle(-half, height - .065, half, height, 32);
            foreach (int side in new[] { -1, 1 })
            {
                double x = side * (half - .12); Rectangle(x - .035, 0, x + .035, height - .065, 32);
                double stool = side * (half + .26); Rectangle(stool - .22, .43, stool + .22, .48, 32); Line(stool - side * .16, .43, stool - side * .16, 0, 32); Line(stool + side * .18, 0, stool + side * .18, .84, 32);
            }
            Dimension(-half, height + .18, half, F(o.Width) + " m"); LabelAt(-half, height + .48, "TABLE SECTION - Height " + F(height) + " m", .9);
            // The plan is placed right of the section. ry is the half-depth used for the oval
            // table and for centring the end chair.
            double left = half + Math.Max(1.4, o.Width * .33), right = left + o.Width, center = (left + right) / 2, ry = o.Depth / 2;
            if (o.Style == 1) Oval(center, ry, o.Width, o.Depth, 32); else Rectangle(left, 0, right, o.Depth, 32);
            // Integer division gives the chairs per long side, and an odd chair goes at the right
            // end. Example: 7 chairs gives 3 per side plus 1 at the end. With 1 chair the loop is
            // skipped, so nothing is divided by zero.
            int seats = o.Count / 2;
            for (int i = 0; i < seats; i++)
            {
                double x = left + (i + .5) * o.Width / seats;
                if (o.Style == 1)
                { double d = (x - center) / (o.Width / 2), y = ry * Math.Sqrt(1 - d * d); Rectangle(x - .205, ry + y + .12, x + .205, ry + y + .52, 8); Rectangle(x - .205, ry - y - .52, x + .205, ry - y - .12, 8); }
                else { Rectangle(x - .205, o.Depth + .12, x + .205, o.Depth + .52, 8); Rectangle(x - .205, -.52, x + .205, -.12, 8); }
            }
            if (o.Count % 2 == 1) Rectangle(right + .12, ry - .205, right + .52, ry + .205, 8);
            LabelAt(left, o.Depth + .8, "SEATING PLAN - " + o.Count + " chairs", .9);
        }
        else if (o.Kind == 9)
        {
            foreach (int side in new[] { -1, 1 }) { Line(side * half, 0, side * half * .84, height, 32); Line(side * (half - .16), 0, side * (half * .84 - .065), height, 32); Rectangle(side * half - .16, -.32, side * half + .16, 0, 8); }
            // Seats are spread over 68% of the width and centred. Example: width 3 and 3 seats
            // gives spacing 0.68 and seats at -0.68, 0 and 0.68.
            Rectangle(-half * .85, height, half * .85, height + .09, 32); for (int i = 0; i < o.Count; i++) { double x = (i - (o.Count - 1) / 2.0) * o.Width * .68 / o.Count; Line(x - .17, height, x - .17, .52, 8); Line(x + .17, height, x + .17, .52, 8); Rectangle(x - .21, .48, x + .21, .52, 32); }
            LabelAt(-half, height + .45, "Beam height " + F(height) + " m - Clearance per equipment supplier", .9); Dimension(-half, height + .23, half, F(o.Width) + " m");
        }
        else
        {
            // The outer wall is 0.12 wider on each side and 0.13 deeper than the basin. The water
            // line is drawn at -0.1.
            double water = o.Depth; Path(8, new Point2d(-half - .12, 0), new Point2d(-half - .12, -water - .13), new Point2d(half + .12, -water - .13), new Point2d(half + .12, 0));
            Path(4, new Point2d(-half - .01, 0), new Point2d(-half - .01, -water), new Point2d(half + .01, -water), new Point2d(half + .01, 0)); Line(-half, -.1, half, -.1, 4);
            Rectangle(-.17, -water, .17, -water + .18, 4); Line(0, -water + .18, 0, .13, 4);
            // Each arc is a parabola over u from 0 to 1, reaching about height + 0.04 at u = 0.5.
            // It ends at plus or minus 0.7 of the half-width, at y = 0.13 - 0.18 = -0.05.
            foreach (int sign in new[] { -1, 1 }) Path(4, Enumerable.Range(0, 24).Select(i => { double u = i / 23.0; return new Point2d(sign * half * .7 * u, .13 + height * 4 * u * (1 - u) - .18 * u); }).ToArray());
            Dimension(-half, .28, half, "Basin diameter " + F(o.Width) + " m"); LabelAt(-half, -water - .38, "Basin waterproofing - water level - pump and protection per supplier", .85);
        }
    }
    /// <summary>
    /// Validates the options, draws the centre part, then the side stacks, sleeve, title and
    /// legend, in that order. The order matters because the legend's position depends on the
    /// foundation depth found after drawing.
    /// </summary>
    internal static SectionDrawing Build(SectionOptions o)
    {
        // Lighting kinds (11 and up) use their own ranges and return early, with no side stacks,
        // foundation or layer legend.
        if (o.Kind >= 11)
        {
            Check(o.Width, .012, .55, "عرض وحدة الإضاءة"); Check(o.Depth, .04, 1, "عمق التركيب"); Check(o.Height, .01, .65, "ارتفاع التركيب");
            var lightDrawing = new SectionDrawing { Title = SectionLibrary.Names[o.Kind], Options = o }; lightDrawing.Lighting(o); lightDrawing.LabelAt(-Math.Max(.28, o.Width * 2), -o.Depth - .2, lightDrawing.Title);
            // The tag line is added only when ItemCode is non-empty and SectionLibrary.HasArabic
            // returns false for it.
            if (!string.IsNullOrEmpty(o.ItemCode) && !SectionLibrary.HasArabic(o.ItemCode)) lightDrawing.LabelAt(-Math.Max(.28, o.Width * 2), -o.Depth - .25, "Fixture tag: " + o.ItemCode, .9);
            return lightDrawing;
        }
        // Applies to every kind that is not lighting. A pergola is checked again below against 1
        // to 20.
        Check(o.Width, .18, 20, "العرض");
        bool plant = o.Kind <= 2, turf = o.Kind == 3 || o.Kind == 4;
        bool pergola = o.Kind == 7;
        if (plant || turf) Check(o.Height, o.Kind == 4 ? .01 : .05, o.Kind == 4 ? .15 : 14, "ارتفاع النبات أو سمك النجيلة");
        if (plant)
        {
            Check(o.Spread, .12, 24, "الانتشار");
            Check(o.RootWidth, .08, o.Width * .88, "عرض كرة الجذور");
            Check(o.Depth, .12, 4, "عمق الجورة");
            Check(o.RootDepth, .08, o.Depth, "عمق كرة الجذور");
            Check(o.StemDiameter, 0, o.Spread * .6, "قطر الساق");
        }
        if (o.Kind == 8)
        {
            Check(o.Height, .45, 1.3, "ارتفاع الطاولة"); Check(o.Depth, .45, 6, "عرض الطاولة"); Check(o.Count, 1, 20, "عدد الكراسي");
            // Each chair needs 0.43 m along one long side. Example: width 1.2 with 6 chairs gives
            // 3 * 0.43 = 1.29 > 1.2, so this throws.
            if (o.Count / 2 * .43 > o.Width) throw new ArgumentException("زوّد طول الطاولة أو قلّل عدد الكراسي.");
        }
        // The swing's width must allow at least 0.85 m per seat.
        if (o.Kind == 9) { Check(o.Height, 1.5, 5, "ارتفاع المرجيحة"); Check(o.Count, 1, 3, "عدد المقاعد"); Check(o.Width, o.Count * .85, 12, "عرض المرجيحة"); }
        if (o.Kind == 10) { Check(o.Depth, .25, 3, "عمق الحوض"); Check(o.Height, .15, 6, "ارتفاع النفاثة"); Check(o.Width, .75, 16, "قطر الحوض"); }
        // Turf kinds need at least 1 cm of soil, while plants may have none.
        if (plant || turf) Check(o.SoilCm, turf ? 1 : 0, 150, "سمك طبقة التربة الإضافية (سم)");
        if (pergola)
        {
            Check(o.Width, 1, 20, "عرض البرجولة"); Check(o.Depth, 1, 20, "طول البرجولة"); Check(o.Height, 1, 12, "الارتفاع الصافي");
            Check(o.PostCm, 8, 60, "مقطع العمود (سم)"); Check(o.FootWidthCm, o.PostCm, 300, "عرض القاعدة (سم)"); Check(o.FootDepthCm, 18, 250, "عمق القاعدة (سم)");
        }
        Check(o.LeftWidth, .25, 12, "امتداد الشمال"); Check(o.RightWidth, .25, 12, "امتداد اليمين");
        // Every layer on both sides must have a name and a thickness from 0.1 to 150 cm. An empty
        // list passes.
        foreach (var m in o.Left.Concat(o.Right)) { if (string.IsNullOrWhiteSpace(m.Name)) throw new ArgumentException("اكتب اسم كل طبقة."); Check(m.Cm, .1, 150, "سمك الطبقة بالسنتيمتر"); }
        // The outer ends of the whole section: the centre part plus the left and right extensions.
        double left = -o.Width / 2 - o.LeftWidth, right = o.Width / 2 + o.RightWidth;
        var profile = SectionPlantProfile.ForOptions(o);
        // textHeight is 2.5% of the wider of the full section length and, for pergolas, the plan
        // depth, with a minimum of 0.06. Example: width 2 with 1 m extensions gives 4 * 0.025 =
        // 0.1.
        var d = new SectionDrawing
        {
            Title = profile == null ? SectionLibrary.Names[o.Kind] : profile.Scientific.ToUpperInvariant() + " PLANTING",
            Options = o,
            textHeight = Math.Max(.06, Math.Max(right - left, pergola ? o.Depth : 0) * .025)
        };
        // Kinds not handled by the earlier branches draw the Left stack across the centre as a
        // paving section.
        if (pergola) d.Pergola(o);
        else if (o.Kind >= 8) d.Equipment(o);
        else if (plant || turf) d.Planting(o, plant, profile);
        else d.Stack(-o.Width / 2, o.Width / 2, o.Left, "PAVING SECTION A");
        // The side stacks are always drawn and meet the centre at plus or minus Width/2.
        d.Stack(left, -o.Width / 2, o.Left, "A");
        d.Stack(o.Width / 2, right, o.Right, "B");
        // foundation is the deepest level below grade. It starts from the thicker side stack and
        // is raised by each kind's own depth. Example: a plant pit 1 m deep with 20 cm of soil
        // gives at least 1.2.
        double foundation = Math.Max(Thickness(o.Left), Thickness(o.Right));
        if (plant) foundation = Math.Max(foundation, o.Depth + o.SoilCm / 100);
        if (turf) foundation = Math.Max(foundation, o.SoilCm / 100 + (o.Kind == 4 ? o.Height : 0));
        if (o.Kind == 9) foundation = Math.Max(foundation, .32);
        if (o.Kind == 10) foundation = Math.Max(foundation, o.Depth + .38);
        if (pergola) foundation = Math.Max(foundation, o.FootDepthCm / 100 + 1.4 * d.textHeight);
        // SleeveSide 1 puts the sleeve in the left extension, and any other positive value puts it
        // in the right.
        if (o.SleeveSide > 0)
        {
            Check(o.SleeveMm, 16, 600, "قطر السليف الخارجي (مم)"); Check(o.PipeMm, 6, o.SleeveMm - 4, "قطر ماسورة الري (مم)");
            double sleeveStackThickness = Thickness(o.SleeveSide == 1 ? o.Left : o.Right);
            double sleeveOuter = o.SleeveMm / 1000;
            // Cover must exceed that side's layer thickness by at least 1 cm, so the sleeve's top
            // is below the layers. The centre is the cover plus one radius below grade. Example:
            // 60 cm cover and a 110 mm sleeve give a centre at -0.655.
            Check(o.CoverCm, sleeveStackThickness * 100 + 1, 400, "الغطاء من التشطيب لأعلى السليف (سم)");
            double center = -o.CoverCm / 100 - sleeveOuter / 2;
            double sleeveX = o.SleeveSide == 1 ? left + o.LeftWidth / 2 : right - o.RightWidth / 2;
            // The sleeve diameter is limited to 80% of the width of the extension that holds it.
            Check(sleeveOuter, .016, (o.SleeveSide == 1 ? o.LeftWidth : o.RightWidth) * .8, "قطر السليف بالنسبة للامتداد");
            d.Oval(sleeveX, center, sleeveOuter, sleeveOuter, 4);
            d.Oval(sleeveX, center, o.PipeMm / 1000, o.PipeMm / 1000, 4);
            d.LabelAt(o.SleeveSide == 1 ? left : right - o.RightWidth, center - sleeveOuter / 2 - .3 * d.textHeight,
                "Sleeve dia. " + F(o.SleeveMm) + " mm / irrigation pipe dia. " + F(o.PipeMm) + " mm - cover " + F(o.CoverCm) + " cm", .8);
            // The legend is pushed below the sleeve's bottom, 0.71 in the example above.
            foundation = Math.Max(foundation, -center + sleeveOuter / 2);
        }
        // The title goes 3 textHeight below the deepest level, with a grey rule 1.4 textHeight
        // above it.
        double yFlow = -foundation - 3 * d.textHeight;
        d.Line(left, yFlow + d.textHeight * 1.4, right, yFlow + d.textHeight * 1.4, 8); d.LabelAt(left, yFlow, d.Title, 1.2);
        yFlow -= 1.9 * d.textHeight;
        // Skipped when a plant profile is found, there is no code and ItemName equals the
        // scientific name, which the title already contains. An empty ItemName, or one for which
        // HasArabic returns true, is also skipped.
        if (!(profile != null && string.IsNullOrWhiteSpace(o.ItemCode) && string.Equals(o.ItemName, profile.Scientific, StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(o.ItemName) && !SectionLibrary.HasArabic(o.ItemName))
        {
            d.LabelAt(left, yFlow, (string.IsNullOrWhiteSpace(o.ItemCode) || SectionLibrary.HasArabic(o.ItemCode) ? "" : o.ItemCode + " - ") + o.ItemName, .9);
            yFlow -= 1.5 * d.textHeight;
        }
        if (profile != null && profile.Variant) { d.LabelAt(left, yFlow, profile.Display, .85); yFlow -= 1.5 * d.textHeight; }
        // Both legends share yFlow by ref, so B's lines continue below A's, and the closing note
        // is placed after both.
        d.StackLegend(left, ref yFlow, "A - LEFT SIDE, FROM FINISHED GRADE", o.Left);
        d.StackLegend(left, ref yFlow, "B - RIGHT SIDE, FROM FINISHED GRADE", o.Right);
        d.LabelAt(left, yFlow, "Native subgrade below assemblies - see approved project specifications", .8);
        return d;
    }
}

/*
 * Renders a block definition as a frozen 300×300 preview image. A temporary reference at the
 * origin is walked by `Collect`, which turns each curve into sampled points and explodes anything
 * else, recursing into the pieces. All points are then fitted, keeping their proportions, inside a
 * 12-pixel margin, and each point list is stroked as an open line on a white background.
 */
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.Geometry;
using AcadExecutionException = Autodesk.AutoCAD.Runtime.Exception;

namespace Valbeno.OfficeTools;

// Converts the plan entities of an existing block definition into WPF geometry
// for inspection; the block is never inserted into the drawing.
internal static class OfficeSymbolPreview
{
    internal static ImageSource Create(Autodesk.AutoCAD.DatabaseServices.Database db, string name)
    {
        // Each inner list is one open path in drawing units.
        List<List<Point>> paths = [];
        // The temporary reference is never appended to the drawing.
        using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
        {
            Autodesk.AutoCAD.DatabaseServices.BlockTable blocks = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (!blocks.Has(name)) throw new ArgumentException("الرمز غير موجود.");
            using Autodesk.AutoCAD.DatabaseServices.BlockReference source = new(Point3d.Origin, blocks[name]);
            // The reference is not a curve, so `Collect` explodes it into the definition's
            // entities at depth 1.
            Collect(source, paths, 0);
        }
        if (paths.Count == 0) throw new ArgumentException("لا توجد خطوط قابلة للمعاينة في هذا الرمز.");
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (List<Point> path in paths)
            foreach (Point p in path)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
        // Scaling by the larger side keeps proportions. 276 of 300 pixels leaves 12 on each side,
        // so an extent of 1.0 gives a scale of 276.
        double extent = Math.Max(maxX - minX, maxY - minY);
        if (extent < 0.000000000001) throw new ArgumentException("الرمز بلا أبعاد قابلة للعرض.");
        double scale = 276 / extent;
        DrawingGroup drawing = new();
        using (DrawingContext context = drawing.Open())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 300, 300));
            Pen pen = new(Brushes.DarkGreen, 1.2);
            foreach (List<Point> path in paths)
            {
                StreamGeometry geometry = new();
                using (StreamGeometryContext g = geometry.Open())
                    for (int i = 0; i < path.Count; i++)
                    {
                        // The box centre maps to (150, 150), and Y is negated because WPF's Y axis
                        // points down. A point at maxX of a width-limited box lands at 150 + 138 =
                        // 288.
                        Point p = new(150 + (path[i].X - (minX + maxX) / 2) * scale, 150 - (path[i].Y - (minY + maxY) / 2) * scale);
                        if (i == 0) g.BeginFigure(p, false, false); else g.LineTo(p, true, false);
                    }
                geometry.Freeze(); context.DrawGeometry(null, pen, geometry);
            }
        }
        // Freezing makes the image read-only and usable from threads other than the one that built
        // it.
        drawing.Freeze(); DrawingImage image = new(drawing); image.Freeze(); return image;
    }
    private static void Collect(Autodesk.AutoCAD.DatabaseServices.Entity entity, List<List<Point>> paths, int depth)
    {
        // The depth cap of 16 bounds recursion through nested blocks.
        if (depth > 16 || !entity.Visible) return;
        if (entity is Autodesk.AutoCAD.DatabaseServices.AttributeDefinition definition && definition.Invisible) return;
        if (entity is Autodesk.AutoCAD.DatabaseServices.Curve curve)
        {
            List<Point> points = [];
            try
            {
                double start = curve.StartParam, end = curve.EndParam;
                // Lines need one segment. Polylines get 16 per vertex, clamped to 128–8192, so 4
                // vertices give 128 and 600 vertices give 8192. Other curves get 512.
                int segments = curve is Autodesk.AutoCAD.DatabaseServices.Line ? 1
                    : curve is Autodesk.AutoCAD.DatabaseServices.Polyline poly ? Math.Min(8192, Math.Max(128, poly.NumberOfVertices * 16))
                    : 512;
                for (int i = 0; i <= segments; i++)
                {
                    // Points are spaced evenly in parameter space, giving segments + 1 points that
                    // include both ends.
                    Point3d p = curve.GetPointAtParameter(start + (end - start) * i / segments);
                    points.Add(new Point(p.X, p.Y));
                }
                paths.Add(points);
                // Returning here keeps a sampled curve from also being exploded.
                return;
            }
            catch
            {
                // Some AutoCAD curve types do not expose a reliable parameterization.
                // Exploding a real definition primitive is a non-mutating fallback.
            }
        }
        // Exploded pieces are not added to the database, and the `finally` block disposes them
        // even if exploding or recursion fails.
        Autodesk.AutoCAD.DatabaseServices.DBObjectCollection objects = [];
        try
        {
            entity.Explode(objects);
            foreach (Autodesk.AutoCAD.DatabaseServices.DBObject obj in objects)
                if (obj is Autodesk.AutoCAD.DatabaseServices.Entity child) Collect(child, paths, depth + 1);
        }
        catch (AcadExecutionException) { }
        finally
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.DBObject obj in objects) obj.Dispose();
        }
    }
}

// Stand-in for AutoCAD's .dwg reader. The stand-in does not read real DWG files: it reads a drawing in
// its own plain-text format, one record per line (# starts a comment, numbers use a dot):
//   LAYER name                 later entities go on this layer (created if missing)
//   BLOCK name                 later entities go into this block definition, until END
//   END
//   LINE x1 y1 x2 y2
//   PLINE closed x1 y1 x2 y2 … (closed is 0 or 1)
//   CIRCLE x y r
//   ARC x y r startDegrees endDegrees
//   TEXT x y height text…
//   INSERT name x y [scale [rotationDegrees]]
//   HATCH pattern x1 y1 x2 y2 …   (one closed loop)
// Entities outside a block go into model space.
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        internal static void Read(Database db, string path)
        {
            var blocks = (BlockTable)db.BlockTableId.Target;
            var layers = (LayerTable)db.LayerTableId.Target;
            BlockTableRecord space = db.ModelSpace;
            ObjectId layer = db.LayerZero;
            int lineNumber = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                lineNumber++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double N(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                Point3d P(int i) => new Point3d(N(i), N(i + 1), 0);
                Entity entity = null;
                switch (f[0].ToUpperInvariant())
                {
                    case "LAYER":
                        layer = layers.Has(f[1]) ? layers[f[1]] : layers.Add(new LayerTableRecord { Name = f[1] });
                        continue;
                    case "BLOCK":
                        space = new BlockTableRecord { Name = f[1] }; blocks.Add(space);
                        continue;
                    case "END":
                        space = db.ModelSpace;
                        continue;
                    case "LINE": entity = new Line(P(1), P(3)); break;
                    case "CIRCLE": entity = new Circle(P(1), Vector3d.ZAxis, N(3)); break;
                    case "ARC": entity = new Arc(P(1), N(3), N(4) * Math.PI / 180, N(5) * Math.PI / 180); break;
                    case "TEXT": entity = new DBText { Position = P(1), Height = N(3), TextString = string.Join(" ", f.Skip(4)) }; break;
                    case "PLINE":
                        var pl = new Polyline { Closed = f[1] == "1" };
                        for (int i = 2; i + 1 < f.Length; i += 2) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(N(i), N(i + 1)), 0, 0, 0);
                        entity = pl; break;
                    case "INSERT":
                        entity = new BlockReference(P(2), blocks[f[1]])
                        {
                            ScaleFactors = new Scale3d(f.Length > 4 ? N(4) : 1),
                            Rotation = f.Length > 5 ? N(5) * Math.PI / 180 : 0,
                        };
                        break;
                    case "HATCH":
                        var hatch = new Hatch(); hatch.SetHatchPattern(HatchPatternType.PreDefined, f[1]);
                        var loop = new Point2dCollection();
                        for (int i = 2; i + 1 < f.Length; i += 2) loop.Add(new Point2d(N(i), N(i + 1)));
                        hatch.AppendLoop(HatchLoopTypes.External, loop, new DoubleCollection());
                        entity = hatch; break;
                    default:
                        throw new InvalidDataException($"{path}:{lineNumber}: unknown record {f[0]}");
                }
                space.AppendEntity(entity);
                entity.LayerId = layer;
            }
        }
    }
}

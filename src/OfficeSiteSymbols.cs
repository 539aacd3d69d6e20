/*
 * Creates, or reuses, a named block definition that draws a plan symbol for a site furnishing or
 * lighting item, choosing its shapes by the glyph string. The shapes are drawn in a frame centred
 * on the origin that spans roughly ±0.5. All work happens in one transaction. The local helpers
 * append each new entity to `definition` and register it with that transaction, so they only work
 * after `definition` is assigned and before `Commit`. An existing definition is kept unless
 * `replaceLegacy` is set and it holds six or fewer entities; in that case its entities are erased
 * and redrawn.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Valbeno.OfficeTools;

internal static class OfficeSiteSymbols
{
    internal static string Create(Database db, OfficeItem item, string glyph,
        double length = 0, double width = 0, bool replaceLegacy = false)
    {
        // Lighting items get the light prefix and every other category gets the furnishing prefix,
        // for example category "Furniture" with Id B12 gives MOT_SITE_FURNISH_B12.
        string name = (item.Category == "Lighting" ? "MOT_SITE_LIGHT_" : "MOT_SITE_FURNISH_") + item.Id;
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord definition;
        if (blocks.Has(name))
        {
            definition = (BlockTableRecord)tr.GetObject(blocks[name], OpenMode.ForRead);
            ObjectId[] existing = definition.Cast<ObjectId>().ToArray();
            // Returning here leaves the transaction uncommitted, so the existing definition stays
            // exactly as it was.
            if (!replaceLegacy || existing.Length > 6) return name;
            definition.UpgradeOpen();
            // The ids were copied into an array first, so erasing does not change the sequence
            // being looped over.
            foreach (ObjectId id in existing) tr.GetObject(id, OpenMode.ForWrite).Erase();
        }
        else
        {
            // The table must be open for write before `Add`, and the new record must be registered
            // with the transaction so the commit keeps it.
            blocks.UpgradeOpen();
            definition = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
            blocks.Add(definition);
            tr.AddNewlyCreatedDBObject(definition, true);
        }
        if (glyph == "pergola")
        {
            Rectangle(-.5, -.5, .5, .5); Rectangle(-.465, -.465, .465, .465);
            // Nine slats sit at x = −0.4 to 0.4 in steps of 0.1. Slats with |x| ≤ 0.34 are broken
            // between y = ±0.13 to leave the label box clear, so x = 0.4 is drawn whole while x =
            // 0.3 is drawn in two pieces.
            for (int i = -4; i <= 4; i++) { double p = i * .1;
                if (System.Math.Abs(p) > .34) Line(p, -.465, p, .465);
                else { Line(p, -.465, p, -.13); Line(p, .13, p, .465); }}
            // Four 0.08-wide posts are centred at (±0.41, ±0.41).
            foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) Rectangle(x*.41-.04, y*.41-.04, x*.41+.04, y*.41+.04);
            Rectangle(-.34, -.13, .34, .13); Text(-.07, .14);
        }
        else if (glyph is "bench" or "planter" or "bin")
        {
            // `depth` is half the symbol height. With both dimensions given it keeps the item's
            // proportions on a unit length: length 2 and width 0.5 give depth 0.125, a 1 × 0.25
            // outline.
            double depth = length > 0 && width > 0 ? width /(2*length) : glyph == "bench" ? .19 : .5;
            Rectangle(-.5, -depth, .5, depth);
            if (glyph == "bench")
            {
                Rectangle(-.44, -depth*.7, .44, depth*.7);
                for (int i=-2;i<=2;i++) Line(-.44, depth*i*.23, .44, depth*i*.23);
                foreach (int x in new[] { -1, 1 }) Rectangle(x*.39-.035, -depth*.9, x*.39+.035, depth*.9);
                // The label sits 0.2 below the outline.
                Text(-depth-.2, .14);
            }
            else if (glyph == "bin") { Rectangle(-.44,-depth*.7,.44,depth*.7); Circle(depth*.54); Line(-.22,0,.22,0); Text(-depth-.2,.14); }
            else { Rectangle(-.44,-depth*.7,.44,depth*.7); Circle(depth*.5); Circle(depth*.16); Hole(.27, depth*.43, .025); Text(-depth-.2, .14); }
        }
        else
        {
            // The default case covers "water" and any unlisted glyph.
            switch (glyph)
            {
            case "bollard": Circle(.49,0,0); Circle(.39,0,0); Circle(.27,0,0); Hole(.29,.29,.028); foreach (double x in new double[] { -.12, 0, .12 }) Line(x,-.19,x,.19); break;
            case "pole":
                Rectangle(-.48, -.48, .48, .48); Hole(.35, .35, .032);
                Circle(.28); Circle(.18); Circle(.085);
                Rectangle(-.12, .22, .12, .45); Line(-.075, .26, -.075, .41); Line(.075, .26, .075, .41);
                break;
            case "wall":
                Rectangle(-.5, -.36, .5, -.21); Rectangle(-.36, -.21, .36, .25); Arc(0, .03, .19, 0, 180);
                Line(-.35, .25, -.49, .45); Line(.35, .25, .49, .45); Line(-.16, .29, -.2, .45); Line(.16, .29, .2, .45); Circle(.03, -.43, -.285); Circle(.03, .43, -.285);
                break;
            case "step": case "linear":
                // Step draws a deeper outline than linear.
                double depth = glyph == "linear" ? .17 : .28; Rectangle(-.5,-depth,.5,depth); Rectangle(-.4,-depth*.58,.4,depth*.58);
                foreach (int v in new[] { -1, 1 }) Circle(v > 0 ? .023 : .026, v*.455, 0);
                // Seven small circles run along the x axis at 0.105 spacing; step also adds a
                // lower arc from 205° to 335°.
                for (int i=-3;i<=3;i++) Circle(depth*.2,i*.105); if (glyph == "step") Arc(0,-.03,.34,205,335);
                break;
            case "flood":
                Rectangle(-.5,-.26,.5,.35); Rectangle(-.4,-.17,.4,.25);
                foreach (double x in new double[] { -.25, 0, .25 }) foreach (double y in new double[] { -.04,.13 }) Circle(.057,x,y);
                Rectangle(-.24,-.42,.24,-.25); Circle(.038,-.43,-.21); Circle(.038,.43,-.21);
                break;
            case "spike":
                Rectangle(-.15,-.43,.15,-.1); Circle(.11,0,-.27); Line(-.15,-.1,-.37,.09); Line(.15,-.1,.37,.09);
                Rectangle(-.37,.09,.37,.27); Rectangle(-.32,.13,.32,.23); Line(-.34,.27,-.47,.47); Line(.34,.27,.47,.47);
                Circle(.05,-.19,.18); Circle(.05,.19,.18);
                break;
            default:
                Circle(.5); Circle(.4); Circle(.32); Hole(.31,.31,.027);
                if (glyph == "water")
                    foreach (double y in new double[] { -.12, 0, .12 }) { Arc(-.11,y,.11,0,180); Arc(.11,y,.11,180,360); }
                else { Circle(.065); foreach (double a in Enumerable.Range(0,6).Select(i=>i*System.Math.PI/3)) Circle(.049,.19*System.Math.Cos(a),.19*System.Math.Sin(a)); }
                break;
            }
            // Step and linear shapes are shallower, so their label sits higher.
            Text(glyph is "step" or "linear" ? -.56 : -.71, .15);
        }
        tr.Commit();
        return name;

        void Add(Entity entity)
        {
            // Layer "0" and colour index 0 (ByBlock) let inserted references take the layer and
            // colour of the insert.
            entity.SetDatabaseDefaults(db); entity.Layer = "0"; entity.ColorIndex = 0;
            definition.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true);
        }
        void Line(double x, double y, double a, double b) => Add(new Line(new Point3d(x, y, 0), new Point3d(a, b, 0)));
        void Rectangle(double x, double y, double a, double b)
        {
            // Builds a closed four-vertex outline from the opposite corners (x, y) and (a, b).
            Polyline p = new(4); p.AddVertexAt(0,new Point2d(x,y),0,0,0); p.AddVertexAt(1,new Point2d(a,y),0,0,0);
            p.AddVertexAt(2,new Point2d(a,b),0,0,0); p.AddVertexAt(3,new Point2d(x,b),0,0,0); p.Closed=true; Add(p);
        }
        void Circle(double r, double x=0, double y=0) => Add(new Circle(new Point3d(x,y,0), Vector3d.ZAxis, r));
        // Angles are passed in degrees and converted to radians; the arc runs counterclockwise
        // from s to e.
        void Arc(double x, double y, double r, double s, double e) => Add(new Arc(new Point3d(x,y,0), r, s*System.Math.PI/180, e*System.Math.PI/180));
        void Hole(double x, double y, double r)
        {
            // Mirrors one circle into all four quadrants at (±x, ±y).
            foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) Circle(r, sx*x, sy*y);
        }
        // The label text is the item code, left-anchored at x = −0.29.
        void Text(double y, double height) => Add(new DBText { Position = new Point3d(-.29,y,0), Height = height, TextString = item.Code });
    }
}

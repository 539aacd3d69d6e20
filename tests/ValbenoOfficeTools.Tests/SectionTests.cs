/*
 * Turns scheduled quantities into section entries, draws them as blocks on the detail layer, and
 * reads each block's settings back.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Valbeno.OfficeTools;
using Xunit;

public class SectionTests
{
    [Fact]
    public void ScheduledItemsAreDrawnAsSectionBlocksThatReadBackTheirSettings()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 1 1").Database;
        var tree = new OfficeItem { Category = "Tree", Code = "T01", Botanical = "Ficus nitida", Height = "4 m", Spread = "300 cm", Trunk = "10 cm" };
        var paving = new OfficeItem { Category = "Hardscape", Code = "H01", Description = "Interlock" };
        // Only the tree gives an entry; the paving row drops out.
        var entries = OfficeSectionBatch.Entries(new[] { new OfficeQuantity { Item = tree, Quantity = 3 }, new OfficeQuantity { Item = paving, Quantity = 9 } });
        var entry = Assert.Single(entries);
        // "4 m" becomes 4, and "300 cm" becomes 3 in metres.
        Assert.Equal(("Ficus nitida", "4", "3"), (entry.Name, entry.Height, entry.Spread));
        var drawings = new[] { SectionDrawing.Build(entry.Options), SectionDrawing.Build(OfficeSectionCommands.DefaultLighting(11)) };
        var ids = OfficeSectionBatch.Draw(db, drawings, new Point3d(100, 100, 0), 1000);
        // Both drawings become inserts on the detail layer.
        Assert.Equal(2, PlantCadStoreTests.Model(db).OfType<BlockReference>().Count(r => r.Layer == OfficeSectionCommands.DetailLayer));
        using var tr = db.TransactionManager.StartTransaction();
        var settings = OfficeSectionCommands.ReadSettings(tr, ids[0]);
        // The tree reads back as kind 1 with code T01, and the 10 cm trunk as a 0.1 stem diameter.
        Assert.Equal((1, "T01", 0.1), (settings.Kind, settings.ItemCode, settings.StemDiameter));
        // The lighting default passed as 11 reads back as kind 11.
        Assert.Equal(11, OfficeSectionCommands.ReadSettings(tr, ids[1]).Kind);
        var definition = (BlockTableRecord)tr.GetObject(((BlockReference)tr.GetObject(ids[0], OpenMode.ForRead)).BlockTableRecord, OpenMode.ForRead);
        // The block definition holds text naming the plant.
        Assert.Contains(definition.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<MText>(), t => t.Contents.Contains("Ficus nitida"));
    }
}

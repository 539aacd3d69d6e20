/*
 * Tests linking picked plant blocks and drawing a plant table, using Drawing and Model, two
 * helpers the other test classes use too. Test parallelization is turned off for the assembly
 * because these tests share static state: the pending requests, the queued Editor answers and the
 * document manager.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Valbeno.OfficeTools;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlantCadStoreTests
{
    /// <summary>Opens a new active drawing read from lines in the stand-in's drawing format.</summary>
    internal static Autodesk.AutoCAD.ApplicationServices.Document Drawing(params string[] lines)
    {
        // Each call adds another document, and the drawing tests later treat the newest one as the
        // active drawing.
        var doc = AcApplication.DocumentManager.Add("Test.dwg");
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        doc.Database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
        // The temporary file can be deleted once ReadDwgFile has read it.
        File.Delete(path);
        return doc;
    }

    internal static List<Entity> Model(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // ToList runs the query while the transaction is still open, because the transaction is
        // disposed when the method returns.
        return model.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    [Fact]
    public void LinkedBlocksAreCountedOnTheirLayerAndTabledPerPlant()
    {
        // Block TREE is inserted twice on LP_PALM_P01 and three times on layer 0, and the drawing
        // also holds one line.
        var doc = Drawing("BLOCK TREE", "CIRCLE 0 0 1", "END", "LAYER LP_PALM_P01", "INSERT TREE 0 0", "INSERT TREE 5 0",
            "LAYER 0", "INSERT TREE 10 0", "INSERT TREE 15 0", "INSERT TREE 20 0", "LINE 0 0 1 1");
        var tree = PlantCadStore.Record(new OfficeItem { Category = "Tree", Code = "T01", Botanical = "Ficus nitida", Trunk = "8 cm", Remarks = "x" });
        var palm = PlantCadStore.Record(new OfficeItem { Category = "Palm", Code = "P01", Botanical = "Phoenix dactylifera", Measurement = "Area", Density = 2.5 });
        // For a palm measured by area, TrunkOrDensity shows the 2.5 density.
        Assert.Equal("2.5", palm.TrunkOrDensity);
        var inserts = Model(doc.Database).Where(e => e.Layer == "0" && e is BlockReference).Take(2).Select(e => e.Handle.ToString());
        // The queued answer stands for the selection the user would type: the handles of the first
        // two inserts on layer 0.
        Editor.Answers.Enqueue(string.Join(" ", inserts));
        PlantCadStore.PendingPlant = (doc, tree);
        PlantCadStore.LinkPendingPlant();
        // The quantity is 2, one for each picked insert; the third insert on layer 0 is not
        // counted.
        Assert.Equal(2, tree.Quantity);
        // The request is cleared once it has run.
        Assert.Null(PlantCadStore.PendingPlant);

        // The queued point is the table's insertion point.
        Editor.Answers.Enqueue("100,50");
        PlantCadStore.PendingTable = (doc, new List<PlantRecord> { tree, palm });
        PlantCadStore.RunPendingTable();
        var table = Model(doc.Database).OfType<Table>().Single();
        // There is a header row plus one row for each of the two plants.
        Assert.Equal(3, table.Rows.Count);
        Assert.Equal(new[] { "T01", "Ficus nitida", "8 cm", "2", "x" }, new[] { 0, 1, 5, 6, 7 }.Select(j => table.Cells[1, j].TextString));
        // P01 gets 2 from the two inserts on its layer LP_PALM_P01, even though none were linked
        // by hand.
        Assert.Equal(new[] { "P01", "2" }, new[] { 0, 6 }.Select(j => table.Cells[2, j].TextString));
    }

    [Fact]
    public void ARequestForAnotherDrawingOnlyPrintsTheHint()
    {
        var other = Drawing("LINE 0 0 1 1");
        var doc = Drawing("LINE 0 0 1 1");
        // The request names the older drawing while the newer one is active.
        PlantCadStore.PendingTable = (other, new List<PlantRecord> { new PlantRecord { Code = "T01" } });
        PlantCadStore.RunPendingTable();
        Assert.Null(PlantCadStore.PendingTable);
        // The model keeps only its one line, so no table was added.
        Assert.Single(Model(doc.Database));
    }
}

/*
 * Tests layer assignment, scale choice, stored presentation links and QR blocks, without drawing a
 * full sheet.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Valbeno.OfficeTools;
using Xunit;

// OfficeSheetCad.Create draws the project logo through WPF imaging (OfficeProjectLogo.CadSymbol),
// which cannot load here, so these tests run the parts of the sheet job that stand on their own.
public class SheetTests
{
    [Fact]
    public void SelectionIsSortedOntoTheBaseLayerAndThePlanWindowPicksAStandardScale()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 60 0", "TEXT 5 5 1 gate").Database;
        var model = PlantCadStoreTests.Model(db);
        // The line and the text taken together are refused; the line alone is accepted.
        Assert.Throws<ArgumentException>(() => OfficeSheetCad.Assign(db, model.Select(e => e.ObjectId), OfficeSheetCad.BaseLayer));
        OfficeSheetCad.Assign(db, new[] { model[0].ObjectId }, OfficeSheetCad.BaseLayer);
        Assert.Equal(OfficeSheetCad.BaseLayer, PlantCadStoreTests.Model(db)[0].Layer);
        // A 60 by 30 model window gets a scale of 1:200.
        Assert.Equal(200, OfficeSheetCad.ScaleDenominator(new OfficeSheetOptions { ModelWindow = new Extents2d(0, 0, 60, 30) }));
        // A fixed 1:100 with the same window is refused.
        Assert.Throws<ArgumentException>(() => OfficeSheetCad.ScaleDenominator(new OfficeSheetOptions { Denominator = 100, ModelWindow = new Extents2d(0, 0, 60, 30) }));
    }

    [Fact]
    public void PresentationLinksAreKeptInTheDrawingAndDrawnAsQrBlocks()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 1 1").Database;
        // Surrounding spaces are trimmed, and an ftp link is refused on the next line.
        var url = OfficeQr.Normalize(" https://example.com/bench ");
        Assert.Throws<ArgumentException>(() => OfficeQr.Normalize("ftp://example.com"));
        OfficePresentationLinks.Save(db, new Dictionary<string, string> { ["B12"] = url, ["L3"] = " " });
        // The blank link is dropped on save, so only B12 reads back.
        Assert.Equal(new Dictionary<string, string> { ["B12"] = url }, OfficePresentationLinks.Read(db));
        using var tr = db.TransactionManager.StartTransaction();
        var block = (BlockTableRecord)tr.GetObject(OfficeQr.Block(db, tr, url), OpenMode.ForRead);
        // A second call within the same transaction returns the block already made.
        Assert.Equal(block.ObjectId, OfficeQr.Block(db, tr, url));
        var solids = block.Cast<ObjectId>().Select(id => (Solid)tr.GetObject(id, OpenMode.ForRead)).ToList();
        Assert.True(solids.Count > 20);
        // The fourth corner of every solid falls between 0 and 1 in X.
        Assert.All(solids, s => Assert.InRange(s.GetPointAt(3).X, 0, 1));
    }
}

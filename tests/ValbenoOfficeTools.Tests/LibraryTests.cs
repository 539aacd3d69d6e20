/*
 * Checks that site catalogue items saved in the drawing's library are counted from their symbol
 * inserts and found again from a picked insert. It also holds the Library helper that other tests
 * use to seed that library.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Valbeno.OfficeTools;
using Xunit;

public class LibraryTests
{
    /// <summary>Writes items into the drawing's library the way OfficeCad.Save keeps them, as a drawing saved after it would hold them.</summary>
    internal static void Library(Database db, params OfficeItem[] items)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        var library = new DBDictionary();
        // SetAt puts a new empty library under the key, replacing any library already there.
        named.SetAt(OfficeCad.LibraryKey, library);
        foreach (var item in items)
        {
            item.Layer = OfficeStandard.LayerFor(item);
            item.BlockName = OfficeStandard.BlockName(item);
            // Each item is stored as an Xrecord holding one text value, the item's Encode string,
            // keyed by the item's Id.
            var record = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, item.Encode())) };
            library.SetAt(item.Id, record);
        }
        tr.Commit();
    }

    [Fact]
    public void CatalogueItemsAreCountedFromTheirSymbolsOnTheStandardLayer()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 1 1").Database;
        var entry = OfficeSiteCatalog.Load("Lighting").First(e => e.Id == "LT-BOLLARD");
        var light = OfficeSiteCatalog.CreateItem(entry, "L01", 1000);
        // Adding a catalogue entry to this drawing is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => OfficeSiteCatalog.Add(db, new[] { entry }, 1000));
        Library(db, light);
        var block = OfficeSiteSymbols.Create(db, light, entry.Glyph);
        // The block name is a fixed prefix followed by the item's Id.
        Assert.Equal("MOT_SITE_LIGHT_" + light.Id, block);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // The layer is created here under the name OfficeStandard gives the item, so the
            // inserts sit on the standard layer.
            var layer = layers.Add(new LayerTableRecord { Name = OfficeStandard.LayerFor(light) });
            foreach (var x in new[] { 0, 5000, 10000 }) model.AppendEntity(new BlockReference(new Point3d(x, 0, 0), blocks[block]) { LayerId = layer });
            tr.Commit();
        }
        // Three inserts 5000 apart give a single row with quantity 3.
        var row = Assert.Single(OfficeCad.Quantities(db));
        Assert.Equal((light.Id, 3.0), (row.Item.Id, row.Quantity));
        var picked = PlantCadStoreTests.Model(db).OfType<BlockReference>().First();
        // Picking any one of the inserts leads back to the library item that made its block.
        Assert.Equal(light.Id, OfficeCad.PickItem(db, picked.ObjectId, picked.Position).Id);
    }
}

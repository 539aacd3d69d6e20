/*
 * Checks the bundled resources: the section art, the plant profile choice, the Excel estimate
 * sheet, the plant and site catalogues with their symbol drawings, and the locked block import.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Valbeno.OfficeTools;
using Xunit;

public class ResourceTests
{
    [Fact]
    public void SectionArtDrawsEveryKeyThatTheCodeNames()
    {
        // These are the plant and root keys that SectionArt.Plant must have art for.
        foreach (var key in new[] { "palm", "tree", "shrub", "ground", "palm-roots", "tree-roots", "shrub-roots" })
            Assert.NotEmpty(SectionArt.Plant(key));
        Assert.All(SectionPlantProfile.All, profile => Assert.NotEmpty(SectionArt.Profile(profile.Key)));
        // Kind 0, Areca and a height of 1.2 lead to the compact areca profile.
        Assert.Equal("areca-compact", SectionPlantProfile.ForOptions(new SectionOptions { Kind = 0, ItemName = "Areca", Height = 1.2 }).Key);
        Assert.Contains(SectionArt.Details, d => d.Group == "Irrigation" && d.Drawing.Labels.Count > 0);
    }

    [Fact]
    public void TheEstimateFillsARowPerQuantityAndATotal()
    {
        // The tree is counted by number (Count 4), while the turf carries an area of 12.3.
        var tree = new OfficeQuantity { Item = new OfficeItem { Category = "Tree", Code = "T01", Common = "فيكس", Botanical = "Ficus nitida", Height = "3 م" }, Count = 4, Quantity = 4, Unit = "عدد" };
        var turf = new OfficeQuantity { Item = new OfficeItem { Category = "Turf", Code = "G01", Common = "باسبالم" }, AreaM2 = 12.3, Quantity = 12.3, Unit = "م²" };
        using var stream = new MemoryStream();
        OfficeEstimate.Write(stream, new[] { tree, turf });
        stream.Position = 0;
        using var zip = new ZipArchive(stream);
        Assert.Null(zip.GetEntry("xl/media/image1.jpeg"));
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The data rows start at row 9: one for each quantity and one for the total.
        var rows = sheet.Descendants(s + "row").Where(r => (int)r.Attribute("r")! >= 9).ToList();
        Assert.Equal(3, rows.Count);
        // The description joins the common name, the botanical name and the height.
        Assert.StartsWith("توريد وتركيب فيكس — Ficus nitida — ارتفاع 3 م", rows[0].Descendants(s + "t").First().Value);
        // The turf's 12.3 is written as 12.5 in cell D10.
        Assert.Equal("12.5", rows[1].Elements(s + "c").Single(c => (string)c.Attribute("r")! == "D10").Value);
        Assert.Null(sheet.Root!.Element(s + "drawing"));
        var missing = new OfficeQuantity { Item = new OfficeItem { Category = "Shrub", Code = "S01", Common = "دفلة" }, Quantity = 5, Unit = "م²" };
        // A shrub with Quantity 5 in m² but no AreaM2, Count or botanical name is refused.
        Assert.Throws<ArgumentException>(() => OfficeEstimate.Write(new MemoryStream(), new[] { missing }));
    }

    [Fact]
    public void CataloguesLoadAndTheirSymbolsStandInTheLegendDrawings()
    {
        var plants = OfficePlantCatalog.Load();
        Assert.Equal("Legend", plants[0].SourceSummary);
        Assert.All(plants, p => Assert.Contains(p.Category, OfficeDesignView.PlantCategories));
        var site = new[] { "Hardscape", "Furniture", "Lighting" }.SelectMany(OfficeSiteCatalog.Load).ToList();
        // The three categories keep the order they were loaded in.
        Assert.Equal(new[] { "Hardscape", "Furniture", "Lighting" }, site.Select(e => e.Category).Distinct());
        Assert.Equal("عناصر صلبة", OfficeDesignView.CategoryLabel("Hardscape").Split('—')[0].Trim());
        // Each symbol drawing must define a block for every symbol name its catalogue uses;
        // entries with no symbol are skipped.
        foreach (var (drawing, symbols) in new[] { (OfficePlantCatalog.SymbolDrawing, plants.Select(p => p.Symbol)), (OfficeSiteCatalog.SymbolDrawing, site.Select(e => e.Symbol)) })
        {
            // The database is opened with no default drawing and no document, just to read the
            // symbol file.
            using var db = new Database(false, true);
            db.ReadDwgFile(drawing, FileOpenMode.OpenForReadAndAllShare, false, null);
            using var tr = db.TransactionManager.StartTransaction();
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            Assert.All(symbols.Where(n => n != null), name => Assert.True(table.Has(name)));
        }
        var doc = PlantCadStoreTests.Drawing("LINE 0 0 1 1");
        // The import is refused with the same locked wording the licence gate prints.
        var locked = Assert.Throws<InvalidOperationException>(() => OfficeCad.ImportBlock(doc.Database, new OfficeItem { Code = "T01" }, OfficePlantCatalog.SymbolDrawing, "MOT_TREE"));
        Assert.Contains("مقفولة", locked.Message);
    }
}

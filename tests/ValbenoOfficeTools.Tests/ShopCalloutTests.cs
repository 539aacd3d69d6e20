/*
 * Measures matching blocks and hatches from one seed entity and draws the callout for what was
 * measured.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Valbeno.OfficeTools;
using Xunit;

public class ShopCalloutTests
{
    [Fact]
    public void MatchingBlocksAreCountedAndTheCalloutIsDrawnBetweenTwoPoints()
    {
        // Three benches sit on SITE and a fourth on OTHER.
        var db = PlantCadStoreTests.Drawing("BLOCK BENCH", "CIRCLE 0 0 1", "END", "LAYER SITE", "INSERT BENCH 0 0", "INSERT BENCH 10 0",
            "INSERT BENCH 4 0", "LAYER OTHER", "INSERT BENCH 20 0").Database;
        // Insunits is set to metres; the third argument of Measure is 1 in this test.
        db.Insunits = UnitsValue.Meters;
        var seed = PlantCadStoreTests.Model(db).First();
        var data = OfficeShopCad.Measure(db, seed.ObjectId, null, 1, false);
        // Only the three benches on the seed's layer are counted.
        Assert.Equal(("BENCH", "3", 3), (data.Label, data.Quantity, data.Count));
        OfficeShopCad.Draw(db, data, new Point3d(9, 1, 0), new Point3d(30, 30, 0), 1, true, null);
        // The first four entities are the original inserts, so what remains was added by Draw.
        var added = PlantCadStoreTests.Model(db).Skip(4).ToList();
        Assert.All(added, e => Assert.Equal(OfficeShopCad.GeneralLayer, e.Layer));
        Assert.Equal(new[] { "BENCH", "3" }, added.OfType<DBText>().Select(t => t.TextString));
        var chain = added.OfType<Polyline>().First();
        // The chain starts at the bench at x 10, the one nearest the first point (9,1), then runs
        // through x 4 and x 0.
        Assert.Equal(new[] { 10.0, 4, 0 }, Enumerable.Range(0, chain.NumberOfVertices).Select(i => chain.GetPoint2dAt(i).X));
        // The circle is centred on the second point.
        Assert.Equal(new Point3d(30, 30, 0), added.OfType<Circle>().Single().Center);
    }

    [Fact]
    public void HatchesOfTheSamePatternAreMeasuredInSquareMetres()
    {
        // 2000 by 1000 and 1000 by 500 come to 2,000,000 and 500,000 square units.
        var db = PlantCadStoreTests.Drawing("LAYER PAVE", "HATCH ANSI31 0 0 2000 0 2000 1000 0 1000", "HATCH ANSI31 0 0 1000 0 1000 500 0 500",
            "HATCH SOLID 0 0 1 0 1 1").Database;
        // At 1000 units to the metre that is 2 + 0.5 = 2.5 m² over the two ANSI31 hatches; the
        // SOLID hatch is left out.
        var data = OfficeShopCad.Measure(db, PlantCadStoreTests.Model(db).First().ObjectId, null, 1000, false);
        Assert.Equal(("PAVE", "2.5 m²", 2), (data.Label, data.Quantity, data.Count));
        // Drawing this area callout with these arguments is refused.
        Assert.Throws<ArgumentException>(() => OfficeShopCad.Draw(db, data, Point3d.Origin, new Point3d(1, 1, 0), 1, false, null));
    }
}

/*
 * Checks which DrawingUnitsPerMeter values OfficeItem.Validate accepts for a studio furniture
 * item.
 */
using Valbeno.OfficeTools;
using Xunit;

public class OfficeItemTests
{
    static OfficeItem Studio(double units) => new() { Category = "Furniture", SiteCatalogId = "FURN-1-BENCH", Code = "F001", DrawingUnitsPerMeter = units, Aci = 7 };

    [Fact]
    public void StudioFurnitureTakesTheUnitsThatTheFurniturePlanGives()
    {
        Studio(100).Validate();
        Studio(39.37007874015748).Validate();
        // 100 is centimetres per metre and 39.37007874015748 is inches per metre, and both pass;
        // 10 is refused.
        Assert.Throws<ArgumentException>(() => Studio(10).Validate());
    }
}

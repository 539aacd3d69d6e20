/*
 * Runs every furniture template and style through OfficeFurniturePlan.Build and
 * OfficeFurniturePlan.CreateBlock, then checks plan identity, stroke counts, the chair count of
 * the sunken template and the inputs that are refused.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Valbeno.OfficeTools;
using Xunit;

public class FurnitureTests
{
    [Fact]
    public void EveryTemplateAndStyleBuildsItsOwnPlanBlock()
    {
        var db = PlantCadStoreTests.Drawing("LINE 0 0 1 1").Database;
        // Holds every CatalogId seen so far, so that two template and style pairs sharing one id
        // fail the test.
        var ids = new HashSet<string>();
        foreach (var template in OfficeFurniturePlan.Templates)
            for (int style = 0; style < template.Styles.Length; style++)
            {
                var plan = OfficeFurniturePlan.Build(new FurnitureOptions { Template = template, Style = style, Length = template.Length, Width = template.Width,
                    Count = 2, Steps = 3, Sides = new[] { true, true, true, true }, SofaLength = 2, ReturnLength = 1.5 });
                // HashSet.Add returns false on a repeat, and the message names the template key
                // and style index that repeated.
                Assert.True(ids.Add(plan.CatalogId), template.Key + " " + style);
                using var tr = db.TransactionManager.StartTransaction();
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // CreateBlock's return value is used as the key into the block table, so it has to
                // be a block name.
                var block = (BlockTableRecord)tr.GetObject(blocks[plan.CreateBlock(db, plan.CatalogId)], OpenMode.ForRead);
                // The block must hold one entity for each stroke of the plan.
                Assert.Equal(plan.Strokes.Count, block.Cast<ObjectId>().Count());
                Assert.NotEmpty(plan.Strokes);
            }
        var sunken = OfficeFurniturePlan.Templates.Single(t => t.Key == "sunken");
        OfficeFurniturePlan Sunken(int chairs) => OfficeFurniturePlan.Build(new FurnitureOptions { Template = sunken, Length = sunken.Length, Width = sunken.Width,
            Steps = 3, Sides = new[] { true, true, false, true }, ExtraChairs = chairs });
        // Going from 0 to 2 extra chairs adds 10 strokes, which is 5 strokes for each chair.
        Assert.Equal(Sunken(0).Strokes.Count + 10, Sunken(2).Strokes.Count);
        var chair = OfficeFurniturePlan.Templates.Single(t => t.Key == "chair");
        var again = OfficeFurniturePlan.Build(new FurnitureOptions { Template = chair, Length = chair.Length, Width = chair.Width });
        // A chair built again with the default style gives an id already made in the loop above.
        Assert.Contains(again.CatalogId, ids);
        // OfficeCad.PrepareFurniture refuses this plan with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => OfficeCad.PrepareFurniture(db, again, 1000));
        // Asking for 12 pieces on a 2.5 by 1.1 first template is rejected at build time.
        Assert.Throws<ArgumentException>(() => OfficeFurniturePlan.Build(new FurnitureOptions { Template = OfficeFurniturePlan.Templates[0], Length = 2.5, Width = 1.1, Count = 12 }));
    }
}

/*
 * Carries the plant that the Design page chose to MOTLINKPLANT, and the plant list it chose to
 * MOTMAKETABLE. The page stores the request in a static pending slot with the drawing it was made
 * for and then queues the command, which takes and clears the slot, so a repeated run without a
 * new request only prints the hint to start from the Design page. Linking moves the selected
 * entities onto the record's LP_ layer; both commands count a plant as the entities of model
 * space on that layer.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Valbeno.OfficeTools;

static class PlantCadStore
{
    internal static (Document Document, PlantRecord Plant)? PendingPlant;
    internal static (Document Document, List<PlantRecord> Plants)? PendingTable;

    /// <summary>
    /// Trunk or Density holds the density for measured plants and the trunk for counted ones.
    /// </summary>
    internal static PlantRecord Record(OfficeItem item) => new PlantRecord
    {
        Category = item.Category, Code = item.Code, Common = item.Common, Botanical = item.Botanical,
        Height = item.Height, Spread = item.Spread, TrunkOrDensity = item.IsMeasured ? item.Density.ToString("0.###") : item.Trunk,
        Note = item.Remarks, BlockName = item.BlockName
    };

    internal static void LinkPendingPlant()
    {
        var request = PendingPlant;
        PendingPlant = null;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (request == null || doc == null || request.Value.Document != doc)
        {
            doc?.Editor.WriteMessage("\nابدأ من صفحة التصميم في الرسم الحالي.");
            return;
        }
        var plant = request.Value.Plant;
        var selected = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nاختر بلوكات النبات " + plant.Code + ": " });
        if (selected.Status != PromptStatus.OK) return;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
            if (!layers.Has(plant.Layer))
            {
                layers.UpgradeOpen();
                var layer = new LayerTableRecord { Name = plant.Layer };
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            foreach (var id in selected.Value.GetObjectIds())
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Layer = plant.Layer;
            plant.Quantity = Count(doc.Database, tr, plant.Layer);
            tr.Commit();
        }
        doc.Editor.WriteMessage("\nتم ربط " + selected.Value.Count + " على لاير " + plant.Layer + "؛ العدد الكلي: " + plant.Quantity);
    }

    internal static void RunPendingTable()
    {
        var request = PendingTable;
        PendingTable = null;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (request == null || doc == null || request.Value.Document != doc || request.Value.Plants.Count == 0)
        {
            doc?.Editor.WriteMessage("\nابدأ من صفحة التصميم في الرسم الحالي.");
            return;
        }
        var plants = request.Value.Plants;
        var point = doc.Editor.GetPoint("\nحدد موضع جدول النباتات: ");
        if (point.Status != PromptStatus.OK) return;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var plant in plants) plant.Quantity = Count(doc.Database, tr, plant.Layer);
            var table = new Table();
            table.SetDatabaseDefaults(doc.Database);
            table.Position = point.Value;
            table.SetSize(plants.Count + 1, 8);
            var header = new[] { "الرمز", "الاسم العلمي", "الاسم الشائع", "الارتفاع", "الانتشار", "الجذع / الكثافة", "العدد", "ملاحظات" };
            for (int j = 0; j < 8; j++) table.Cells[0, j].TextString = header[j];
            for (int i = 0; i < plants.Count; i++)
            {
                var p = plants[i];
                var cells = new[] { p.Code, p.Botanical, p.Common, p.Height, p.Spread, p.TrunkOrDensity, p.Quantity.ToString(), p.Note };
                for (int j = 0; j < 8; j++) table.Cells[i + 1, j].TextString = cells[j] ?? "";
            }
            var model = (BlockTableRecord)tr.GetObject(OfficeCad.ModelId(doc.Database, tr), OpenMode.ForWrite);
            model.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            tr.Commit();
        }
        doc.Editor.WriteMessage("\nتم إنشاء جدول النباتات: " + plants.Count + " صنف، " + plants.Sum(p => p.Quantity) + " نبات.");
    }

    static int Count(Database db, Transaction tr, string layer)
    {
        var model = (BlockTableRecord)tr.GetObject(OfficeCad.ModelId(db, tr), OpenMode.ForRead);
        return model.Cast<ObjectId>().Count(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer == layer);
    }
}

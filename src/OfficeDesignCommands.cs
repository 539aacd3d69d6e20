/*
 * Runs one modal command that carries out the library action queued in the static Pending request.
 * Run takes and clears that request, then checks that it belongs to the active drawing, that undo
 * recording is on, and that model space with World UCS is current. It then branches on the action
 * string and calls OfficeCad and the catalogs inside transactions, which commit only when
 * something was placed or changed. Results go back through the request's Loaded callback, which
 * gets the reloaded item, and its Completed callback, which gets the status text. InsertionScale
 * and Width turn a size in metres into a block scale from the block's measured extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Valbeno.OfficeTools;

public sealed class OfficeDesignCommands
{
    /// <summary>
    /// Handoff slot read once per run. Run clears it before any check, so a repeated invocation
    /// without a new request finds null and only prints the hint to start from the library.
    /// </summary>
    internal static OfficeActionRequest Pending;

    [CommandMethod("MOTOFFICEACTION", CommandFlags.Modal)]
    public void Run()
    {
        var request = Pending;
        Pending = null;
        if (!AcademyAccess.CommandAllowed())
            return;

        var doc = Application.DocumentManager.MdiActiveDocument;
        // The request is bound to the document it was created for. If the active drawing changed
        // in between, the request is dropped.
        if (request == null || doc == null || request.Document != doc)
        {
            doc?.Editor.WriteMessage("\nابدأ من مكتبة التصميم في الرسم الحالي.");
            return;
        }

        var message = "";
        try
        {
            RequireUndo(doc.Database);
            // CVPORT 1 is the paper-space viewport, so layouts are rejected, as is any UCS other
            // than World. This keeps picked points and table positions in world coordinates.
            var viewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            var ucs = doc.Editor.CurrentUserCoordinateSystem;
            if (viewport == 1 || !ucs.IsEqualTo(Matrix3d.Identity))
                throw new ArgumentException("استخدم Model وUCS World للرسم والجداول.");

            if (request.Action == "PickItem")
            {
                // The picked point goes to PickItem along with the entity id. A null result ends
                // in the error message, while a cancelled pick leaves the message empty.
                var result = doc.Editor.GetEntity("\nاختر عنصر البند أو صفه داخل جدول المكتبة: ");
                if (result.Status == PromptStatus.OK)
                {
                    var picked = OfficeCad.PickItem(doc.Database, result.ObjectId, result.PickedPoint);
                    if (picked == null)
                        throw new ArgumentException("لم نعثر على بند مرتبط. اختر صف بيانات أو بلوكًا مسجلًا بالمكتبة.");

                    request.Loaded?.Invoke(picked);
                    message = "البند النشط: " + picked.Code + " — تابع من تبويب الرسم والربط.";
                }
            }
            else if (request.Action == "PlaceStudioFurniture")
            {
                var count = 0;
                OfficeItem insertedType = null;
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    // The furniture type is prepared only at the first picked point, so pressing
                    // Enter at once creates nothing. All insertions share one transaction, which
                    // is committed only when at least one copy was placed; otherwise disposing it
                    // discards the work.
                    var options = new PromptPointOptions("\nحدد مركز الفرش أو اضغط Enter للإنهاء: ") { AllowNone = true };
                    while (true)
                    {
                        var result = doc.Editor.GetPoint(options);
                        if (result.Status != PromptStatus.OK) break;
                        if (insertedType == null)
                            insertedType = OfficeCad.PrepareFurniture(doc.Database, request.Furniture, request.Units);
                        // Scale comes from the prepared type's units-per-metre factor and rotation
                        // from the request, not from InsertionScale.
                        OfficeCad.PlaceBlock(doc.Database, insertedType, result.Value,
                            insertedType.DrawingUnitsPerMeter, request.Furniture.Rotation);
                        count++;
                    }
                    if (count > 0)
                    {
                        OfficeCad.RefreshTables(doc.Database);
                        transaction.Commit();
                    }
                }
                if (insertedType != null)
                    request.Loaded?.Invoke(OfficeCad.Load(doc.Database, false).Single(i => i.Id == insertedType.Id));
                message = count > 0
                    ? "تم إدراج " + count + " على لاير " + OfficeStandard.LayerFor(insertedType) + " وإضافتها للحصر."
                    : "أُلغي الإدراج.";
            }
            else if (request.Action == "AddPlants" || request.Action == "AddCatalogItems")
            {
                List<OfficeItem> added;
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    // A null SiteEntries selects the plant catalog with its destination category.
                    // Otherwise site catalog entries are added, and PlantDestination only adds a
                    // label to the message.
                    added = request.SiteEntries == null
                        ? OfficePlantCatalog.Add(doc.Database, request.Plants, request.Units, request.PlantDestination)
                        : OfficeSiteCatalog.Add(doc.Database, request.SiteEntries, request.Units);
                    OfficeCad.RefreshTables(doc.Database);
                    transaction.Commit();
                }
                // Only the first added item is passed to Loaded.
                if (added.Count > 0) request.Loaded?.Invoke(added[0]);
                var destination = string.IsNullOrEmpty(request.PlantDestination) ? "" : " | " + OfficeDesignView.CategoryLabel(request.PlantDestination);
                message = "البنود المحددة جاهزة في هذا الرسم: " + added.Count + destination +
                    (request.SiteEntries == null
                        ? ". راجع الانتشار أو الكثافة قبل الرسم والحصر."
                        : ". راجع رمز البند ومقاسه قبل الرسم.");
            }
            else if (request.Action == "DeleteItems")
            {
                // No transaction is opened here. The count reported is the number of requested
                // ids, not what was actually removed.
                OfficeCad.ExcludeItems(doc.Database, request.ItemIds);
                message = "تم الحذف من قائمة الرسم والحصر: " + request.ItemIds.Count + " بند.";
            }
            else if (request.Action == "LegendScale")
            {
                // Only area items carry the legend pattern scale. The item is saved as given and
                // the tables are refreshed within one commit.
                if (!request.Item.IsArea)
                    throw new ArgumentException("اختر بند هاتش مساحي أولًا.");
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    OfficeCad.Save(doc.Database, request.Item);
                    OfficeCad.RefreshTables(doc.Database);
                    transaction.Commit();
                }
                request.Loaded?.Invoke(request.Item);
                message = "تم تحديث مقياس نمط رمز الليجند فقط.";
            }
            else if (request.Action == "QuickPlace")
            {
                var count = 0;
                double scale = 0;
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    while (true)
                    {
                        var result = doc.Editor.GetPoint("\nحدد سنتر النبات؛ Enter للإنهاء: ");
                        if (result.Status != PromptStatus.OK)
                            break;
                        // Block import and scale are resolved once, at the first point, and reused
                        // for every later point. BlockName must be set before InsertionScale,
                        // because Width looks the block up by that name. The width argument 0
                        // matters only for items that are neither plants, pergolas nor studio
                        // furniture.
                        if (count == 0)
                        {
                            request.Item.BlockName = OfficeCad.ImportBlock(doc.Database, request.Item,
                                request.LibrarySource, request.LibrarySymbol);
                            scale = InsertionScale(doc.Database, request.Item, 0);
                        }
                        OfficeCad.PlaceBlock(doc.Database, request.Item, result.Value, scale, 0);
                        count++;
                    }
                    // Commit happens only after at least one insertion; ending at once leaves the
                    // transaction uncommitted.
                    if (count > 0) transaction.Commit();
                }
                if (count > 0)
                    request.Loaded?.Invoke(OfficeCad.Load(doc.Database, false).Single(i => i.Id == request.Item.Id));
                message = "تم إدراج " + count + " نباتات. استكمل الاسم العلمي والمواصفات قبل اعتماد الحصر.";
            }
            else if (request.Action == "PlaceBlock")
            {
                // Measured items are refused. The scale is computed once before the first prompt,
                // so a missing block or a bad width fails before any point is asked for.
                if (request.Item.IsMeasured)
                    throw new ArgumentException("إدراج البلوكات متاح للبنود العددية.");
                var scale = InsertionScale(doc.Database, request.Item, request.WidthMeters);
                var count = 0;
                // Unlike QuickPlace, no transaction wraps this loop.
                while (true)
                {
                    var result = doc.Editor.GetPoint("\nحدد نقطة أساس إدراج الرمز؛ Enter للإنهاء: ");
                    if (result.Status != PromptStatus.OK)
                        break;
                    OfficeCad.PlaceBlock(doc.Database, request.Item, result.Value, scale, 0);
                    count++;
                }
                if (count > 0)
                    request.Loaded?.Invoke(OfficeCad.Load(doc.Database, false).Single(i => i.Id == request.Item.Id));
                message = "تم إدراج " + count + " بلوكات على لاير البند." +
                    (request.Item.IsPlant ? " قطر الانتشار: " + request.Item.SpreadMeters().ToString("0.###") + " متر." : "");
            }
            else if (request.Action == "PlaceHatch")
            {
                // Both area items and hatch-length items may take a hatch; other kinds are
                // refused.
                if (!request.Item.IsArea && !request.Item.UsesHatchLength)
                    throw new ArgumentException("اختر بندًا يسمح بالهاتش.");
                var result = doc.Editor.GetEntity("\nاختر Polyline مستقيمًا مغلقًا للهـاتش: ");
                if (result.Status == PromptStatus.OK)
                {
                    OfficeCad.PlaceHatch(doc.Database, request.Item, result.ObjectId);
                    message = "تم إنشاء الهاتش؛ حدّث الحصر بعد تعديل الحدود.";
                }
            }
            else if (request.Action == "SampleHatch")
            {
                if (!request.Item.IsArea && !request.Item.UsesHatchLength)
                    throw new ArgumentException("اختر بندًا يسمح بالهاتش.");
                var result = doc.Editor.GetEntity("\nاختر هاتش موجودًا لاعتماد نمطه وربطه بالبند: ");
                if (result.Status == PromptStatus.OK)
                {
                    // Works on a copy, so the request's item keeps its pattern if the checks below
                    // throw.
                    var adopted = request.Item.Copy();
                    using (var transaction = doc.Database.TransactionManager.StartTransaction())
                    {
                        // This transaction only reads and is left uncommitted. Custom-defined
                        // patterns are refused because they rely on an external PAT file; other
                        // pattern types are copied.
                        if (!(transaction.GetObject(result.ObjectId, OpenMode.ForRead) is Hatch hatch))
                            throw new ArgumentException("اختر Hatch أصليًا.");
                        if (hatch.PatternType == HatchPatternType.CustomDefined)
                            throw new ArgumentException("الهاتش يعتمد ملف PAT مخصصًا؛ يلزم توفير النمط قبل اعتماده بالمكتبة.");
                        adopted.HatchPattern = hatch.PatternName;
                        adopted.HatchScale = hatch.PatternScale;
                        // PatternAngle is in radians and the item stores degrees, e.g. π/4 becomes
                        // 45.
                        adopted.HatchAngleDegrees = hatch.PatternAngle * 180 / Math.PI;
                    }
                    OfficeCad.LinkEntities(doc.Database, adopted, new[] { result.ObjectId });
                    // Reloads from the drawing, so the callback gets the saved state rather than
                    // the local copy.
                    request.Loaded?.Invoke(OfficeCad.Load(doc.Database, false).Single(i => i.Id == adopted.Id));
                    message = "تم اعتماد نمط الهاتش وربطه مع الاحتفاظ بحدوده وجزره.";
                }
            }
            else if (request.Action == "Link")
            {
                // The prompt follows the item-kind precedence used elsewhere: area first, then
                // hatch-length items, then linear paths, otherwise blocks.
                var selected = doc.Editor.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = request.Item.IsArea ? "\nاختر هاتشات البند: "
                        : request.Item.UsesHatchLength ? "\nاختر محور الخامة أو هاتش الشريط: "
                        : request.Item.IsLinear ? "\nاختر مسار البند (Polyline أو Spline أو خط أو قوس): "
                        : "\nاختر بلوكات البند: "
                });
                if (selected.Status == PromptStatus.OK)
                {
                    OfficeCad.LinkEntities(doc.Database, request.Item, selected.Value.GetObjectIds());
                    request.Loaded?.Invoke(OfficeCad.Load(doc.Database, false).Single(i => i.Id == request.Item.Id));
                    message = "تم الربط على لاير البند؛ الكمية تُقرأ من الرسم الحالي.";
                }
            }
            else if (request.Action == "RefreshTables")
            {
                OfficeCad.RefreshTables(doc.Database);
                message = "تم تحديث جداول الأداة من العناصر الحالية، بما فيها الكميات الصفرية.";
            }
            else if (request.Action == "TableAll" || request.Action == "TableCategory")
            {
                // Text height must be positive. TableAll keeps every quantity row, while
                // TableCategory keeps only rows in the selected item's category.
                OfficeNumbers.Positive(request.TextHeight, "ارتفاع النص");
                var rows = OfficeCad.Quantities(doc.Database)
                    .Where(x => request.Action == "TableAll" || x.Item.Category == request.Item.Category)
                    .ToList();
                if (rows.Count == 0)
                    throw new ArgumentException("لا توجد بنود للتصنيف المختار.");
                var start = doc.Editor.GetPoint("\nحدد بداية جداول التصنيفات: ");
                if (start.Status == PromptStatus.OK)
                {
                    var y = start.Value.Y;
                    using (var transaction = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Builds one table per category, in CategoryOrder, stacked downward. The
                        // next top is the previous top minus that table's height and six text
                        // heights; e.g. start Y 100, height 20 and text 2.5 place the next table
                        // at 100 − 35 = 65.
                        foreach (var categoryRows in rows.GroupBy(x => x.Item.Category).OrderBy(g => OfficeStandard.CategoryOrder(g.Key)))
                        {
                            var id = OfficeCad.CreateTable(doc.Database, categoryRows,
                                new Point3d(start.Value.X, y, start.Value.Z), request.TextHeight);
                            // A nested transaction reads the new table's Height while the outer
                            // one is still open. It only reads, so it is never committed.
                            using (var reader = doc.Database.TransactionManager.StartTransaction())
                                y -= ((Table)reader.GetObject(id, OpenMode.ForRead)).Height + request.TextHeight * 6;
                        }
                        transaction.Commit();
                    }
                    message = "تم إنشاء جداول مستقلة للتصنيفات. استخدم تحديث الجداول بعد تعديل الرسم.";
                }
            }
            else
                throw new ArgumentException("أمر مكتبة غير معروف.");
        }
        catch (System.Exception exception)
        {
            // Any failure, including the argument checks above, becomes the message and is also
            // passed to the warning logger. Open transactions are disposed without commit on the
            // way out.
            message = "تعذر التنفيذ: " + exception.Message;
            OfficeProjectLogo.Warn("تعذر التنفيذ", exception.Message);
        }
        // Regen failures are ignored so they cannot replace the result message.
        try { doc.Editor.Regen(); } catch { }
        // Cancelled prompts in several branches leave the message empty; then nothing is printed
        // and Completed is not called.
        if (message.Length > 0)
        {
            doc.Editor.WriteMessage("\n" + message);
            request.Completed?.Invoke(message);
        }
    }

    /// <summary>
    /// Throws when the database is not recording undo; Run checks this before any action.
    /// </summary>
    internal static void RequireUndo(Database db)
    {
        if (!db.UndoRecording)
            throw new ArgumentException("تسجيل التراجع متوقف في الرسم. فعّل UNDO > Control > All قبل الرسم لضمان إلغاء العملية بأمان.");
    }

    /// <summary>
    /// Pergolas return 1 and studio furniture returns its units-per-metre factor. Otherwise the
    /// target width (plant spread, else widthMeters) in drawing units is divided by the block's own
    /// width; e.g. a 3 m spread at 1000 units per metre on a block 500 units wide gives 3 × 1000 /
    /// 500 = 6.
    /// </summary>
    internal static double InsertionScale(Database db, OfficeItem item, double widthMeters)
    {
        if (item.IsPergola)
            return 1;
        if (item.IsStudioFurniture)
            return item.DrawingUnitsPerMeter;
        var width = item.IsPlant ? item.SpreadMeters() : widthMeters;
        OfficeNumbers.Positive(width, "مقاس الرمز بالمتر");
        return width * item.DrawingUnitsPerMeter / Width(db, item.BlockName, item.IsPlant);
    }

    /// <summary>
    /// Measures a block definition through a temporary reference at the origin, which is never
    /// added to the drawing and is disposed at the end. For canopy symbols the larger of width and
    /// height is used. Throws when the name is blank or unknown; the transaction only reads.
    /// </summary>
    internal static double Width(Database db, string name, bool canopy = false)
    {
        using var transaction = db.TransactionManager.StartTransaction();
        var table = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (string.IsNullOrWhiteSpace(name) || !table.Has(name))
            throw new ArgumentException("لا يوجد رمز محفوظ؛ اختر رمزًا عند تسجيل البند أو اربط بلوكًا قائمًا.");
        using var reference = new BlockReference(Point3d.Origin, table[name]);
        var extent = reference.GeometricExtents;
        var width = extent.MaxPoint.X - extent.MinPoint.X;
        if (canopy)
            width = Math.Max(width, extent.MaxPoint.Y - extent.MinPoint.Y);
        OfficeNumbers.Positive(width, "عرض الرمز المقاس");
        return width;
    }
}

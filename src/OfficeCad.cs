/*
 * Keeps a design office's item library inside an AutoCAD drawing and ties drawing objects to it.
 * Item text is stored as chunked Xrecords in the named-object dictionary, and entities, tables and
 * block definitions are tagged with item ids through their extension dictionaries. The writing
 * entry points run each item through Checked and then change the database inside transactions:
 * Save and Load round-trip the library, while ImportBlock, PlaceBlock, LinkEntities and PlaceHatch
 * put symbols and hatches in Model space under an item. Quantities walks Model space to total
 * area, length and count per item, and the table builders turn those totals into legends and
 * schedules. SymbolConflicts and its helpers fingerprint block definitions and hatches so that two
 * items sharing one symbol are reported or rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.Security.Cryptography;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Valbeno.OfficeTools;

/// <summary>
/// Methods that touch the database either start their own transaction or work in one passed by the
/// caller. The writing entry points, and ExcludeItems and PrepareFurniture, call
/// AcademyAccess.Require before doing anything else.
/// </summary>
internal static class OfficeCad
{
    /// <summary>
    /// Key in the named-object dictionary for the library dictionary, which holds one Xrecord per
    /// item keyed by the item's Id.
    /// </summary>
    internal const string LibraryKey = "MOT_OFFICE_LIBRARY_V1";
    /// <summary>
    /// Extension-dictionary key on a drawing entity; its text is the Id of the linked item and
    /// takes precedence over layer matching everywhere it is read.
    /// </summary>
    internal const string EntityKey = "MOT_OFFICE_ITEM_V1";
    /// <summary>
    /// Extension-dictionary key on tables built by CreateTable. Its text is XML listing item ids
    /// and text height; Quantities uses it to skip such tables.
    /// </summary>
    internal const string TableKey = "MOT_OFFICE_TABLE_V1";
    /// <summary>
    /// Extension-dictionary key on imported block definitions; its text is the origin string from
    /// SymbolOrigin, so a copy keeps the identity of the definition it came from.
    /// </summary>
    private const string SymbolSourceKey = "MOT_OFFICE_SYMBOL_SOURCE_V1";

    /// <summary>
    /// Rejects NaN and both infinities; every computed area, length, scale and quantity passes
    /// through this before use.
    /// </summary>
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    /// <summary>
    /// Returns a validated item with Layer always recomputed from OfficeStandard and BlockName
    /// filled in only when blank. It throws ArgumentException on null input or on a unit mismatch
    /// with the drawing's INSUNITS.
    /// </summary>
    private static OfficeItem Checked(Database db, OfficeItem input)
    {
        if (input == null) throw new System.ArgumentException("بيانات البند مفقودة.");
        var item = input.Copy();
        item.Validate();
        item.Layer = OfficeStandard.LayerFor(item);
        if (string.IsNullOrWhiteSpace(item.BlockName))
            item.BlockName = OfficeStandard.BlockName(item);
        if (item.IsStudioFurniture)
        {
            // Studio furniture must carry the same units-per-meter that OfficeFurniturePlan
            // derives for this drawing, within 1e-8.
            if (System.Math.Abs(OfficeFurniturePlan.UnitsPerMeter(db.Insunits, item.DrawingUnitsPerMeter) - item.DrawingUnitsPerMeter) > 1e-8)
                throw new System.ArgumentException("وحدة بند الفرش لا تطابق وحدة الرسم.");
        }
        else if (db.Insunits == UnitsValue.Meters && item.DrawingUnitsPerMeter != 1
                 || db.Insunits == UnitsValue.Millimeters && item.DrawingUnitsPerMeter != 1000
                 || db.Insunits != UnitsValue.Meters && db.Insunits != UnitsValue.Millimeters && db.Insunits != UnitsValue.Undefined)
            throw new System.ArgumentException("وحدة البند لا تطابق الرسم؛ اختر المتر أو المليمتر الصحيح.");
        return item;
    }

    internal static ObjectId ModelId(Database db, Transaction tr) =>
        ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

    /// <summary>
    /// Returns the library dictionary, opened for write when create is true. When the entry is
    /// absent it returns null if create is false, otherwise it adds an empty dictionary.
    /// </summary>
    private static DBDictionary Library(Database db, Transaction tr, bool create)
    {
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (named.Contains(LibraryKey))
            return (DBDictionary)tr.GetObject(named.GetAt(LibraryKey), create ? OpenMode.ForWrite : OpenMode.ForRead);
        if (!create) return null;
        // The named dictionary was opened for read; it is upgraded only when a new entry must be
        // added.
        named.UpgradeOpen();
        var d = new DBDictionary();
        named.SetAt(LibraryKey, d);
        tr.AddNewlyCreatedDBObject(d, true);
        return d;
    }

    /// <summary>
    /// Reverses WriteText: every value in the buffer must be a string, and they are concatenated in
    /// order. A record with no data or a non-string value throws InvalidDataException.
    /// </summary>
    private static string ReadText(Xrecord record)
    {
        using (var rb = record.Data)
        {
            if (rb == null) throw new InvalidDataException("سجل بيانات فارغ.");
            return string.Concat(rb.AsArray().Select(v => v.Value as string ?? throw new InvalidDataException("سجل بيانات غير صالح.")));
        }
    }

    /// <summary>
    /// Splits text into Text values of at most 400 characters and replaces the record's data with
    /// them. For example, 1000 characters become values of 400, 400 and 200, which ReadText joins
    /// back together.
    /// </summary>
    private static void WriteText(Xrecord record, string text)
    {
        var values = new System.Collections.Generic.List<TypedValue>();
        for (int i = 0; i < text.Length; i += 400)
            values.Add(new TypedValue((int)DxfCode.Text, text.Substring(i, System.Math.Min(400, text.Length - i))));
        using (var rb = new ResultBuffer(values.ToArray()))
            record.Data = rb;
    }

    /// <summary>
    /// Read-only lookup: null when the object has no extension dictionary or the dictionary lacks
    /// the key.
    /// </summary>
    private static Xrecord Record(DBObject entity, Transaction tr, string key)
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var d = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        return d.Contains(key) ? (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead) : null;
    }

    /// <summary>
    /// Writes or overwrites the keyed record, creating the extension dictionary on demand. The
    /// object must already be open for write for CreateExtensionDictionary to succeed.
    /// </summary>
    private static void Tag(DBObject entity, Transaction tr, string key, string text)
    {
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var d = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord record;
        if (d.Contains(key))
            record = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite);
        else
        {
            record = new Xrecord();
            d.SetAt(key, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
        WriteText(record, text);
    }

    /// <summary>
    /// Ensures the named layer exists with the given ACI colour and returns its id. An existing
    /// layer with a different colour is recoloured, and a locked layer throws so nothing is drawn
    /// onto it.
    /// </summary>
    private static ObjectId Layer(Database db, Transaction tr, string name, short aci)
    {
        // The legend layer used by CreateTable is the only name allowed past OfficeStandard's
        // layer rule.
        if (name != "L-ANNO-LEGN") OfficeStandard.ValidateLayer(name);
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        ObjectId id;
        if (!table.Has(name))
        {
            table.UpgradeOpen();
            var created = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
            id = table.Add(created);
            tr.AddNewlyCreatedDBObject(created, true);
        }
        else id = table[name];
        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
        if (layer.IsLocked) throw new System.ArgumentException("الطبقة مقفلة: " + name);
        if (layer.Color.ColorMethod != ColorMethod.ByAci || layer.Color.ColorIndex != aci)
        {
            layer.UpgradeOpen();
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
        }
        return id;
    }

    /// <summary>
    /// Validates and upserts one item. The material width must be present, and no other item may
    /// use the same code or the same standard layer.
    /// </summary>
    public static void Save(Database db, OfficeItem input)
    {
        AcademyAccess.Require();
        var item = Checked(db, input);
        item.RequireMaterialWidth();
        // Loads with excluded items included, so excluded items still reserve their code and
        // layer. Other items' layers are recomputed with LayerFor, and the item's own Id is
        // skipped so re-saving an item passes. Both comparisons ignore case.
        if (Load(db, true).Any(o => o.Id != item.Id && (string.Equals(OfficeStandard.LayerFor(o), item.Layer, System.StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals(o.Code, item.Code, System.StringComparison.OrdinalIgnoreCase))))
            throw new System.ArgumentException("الكود أو الطبقة مستخدمان لبند آخر؛ لكل بند طبقة وكود مستقلان.");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Creates or recolours the item's layer in the same transaction as the record, so a
            // locked layer aborts the save before anything commits.
            Layer(db, tr, item.Layer, item.Aci);
            var d = Library(db, tr, true);
            Xrecord record;
            // Upsert keyed by item Id: an existing record is rewritten in place, otherwise a new
            // Xrecord is added.
            if (d.Contains(item.Id))
                record = (Xrecord)tr.GetObject(d.GetAt(item.Id), OpenMode.ForWrite);
            else { record = new Xrecord(); d.SetAt(item.Id, record); tr.AddNewlyCreatedDBObject(record, true); }
            WriteText(record, item.Encode());
            tr.Commit();
        }
    }

    /// <summary>
    /// Decodes and validates every library record; a bad record throws rather than being skipped.
    /// Items with Excluded set are dropped unless includeExcluded is true.
    /// </summary>
    public static System.Collections.Generic.List<OfficeItem> Load(Database db, bool includeExcluded = false)
    {
        var result = new System.Collections.Generic.List<OfficeItem>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var d = Library(db, tr, false);
            if (d == null) return result;
            foreach (DBDictionaryEntry entry in d)
            {
                var record = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                if (record == null) throw new InvalidDataException("سجل مكتبة غير صالح: " + entry.Key);
                var item = OfficeItem.Decode(ReadText(record));
                item.Validate();
                // The dictionary key and the decoded Id must agree, because links, tables and Save
                // all look items up by that key.
                if (item.Id != entry.Key) throw new InvalidDataException("معرف البند لا يطابق سجل المكتبة.");
                if (includeExcluded || item.Excluded == 0) result.Add(item);
            }
        }
        // Result order is category order from OfficeStandard, then code by ordinal comparison.
        return result.OrderBy(i => OfficeStandard.CategoryOrder(i.Category)).ThenBy(i => i.Code, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the item Id stored on the entity, or null when it has no link record.
    /// </summary>
    internal static string LinkedItemId(Entity entity, Transaction tr)
    {
        var record = Record(entity, tr, EntityKey);
        return record == null ? null : ReadText(record);
    }

    /// <summary>
    /// Resolves the item under a picked object. For a library table it uses the clicked row's code;
    /// otherwise it uses the entity's link, then its layer. SingleOrDefault throws if more than one
    /// item matches.
    /// </summary>
    internal static OfficeItem PickItem(Database db, ObjectId id, Point3d point)
    {
        var items = Load(db, false);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity)) return null;
            if (entity is Table table)
            {
                var record = Record(table, tr, TableKey);
                if (record == null) throw new System.ArgumentException("اختر جدولًا أنشأته مكتبة المكتب الفني.");
                var hit = table.HitTest(point, Vector3d.ZAxis);
                // Rows 0 and 1 are the title and header, so hits there, or outside the table, give
                // null.
                if (hit.Row < 2 || hit.Row >= table.Rows.Count) return null;
                // Column 1 holds the item code in both table layouts that FillTable produces.
                string code = table.Cells[hit.Row, 1].TextString;
                var ids = new System.Collections.Generic.HashSet<string>(
                    XElement.Parse(ReadText(record)).Elements("item").Select(e => (string)e.Attribute("id")));
                return items.SingleOrDefault(i => ids.Contains(i.Id) && i.Code == code);
            }
            var link = Record(entity, tr, EntityKey);
            if (link != null) return items.SingleOrDefault(i => i.Id == ReadText(link));
            // Untagged entities fall back to a case-insensitive match on the item's standard
            // layer.
            return items.SingleOrDefault(i => string.Equals(i.Layer, entity.Layer, System.StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Builds one OfficeQuantity per non-excluded item and accumulates Model-space entities into
    /// it. Each item's kind decides the measure: area items take hatch area, linear items take
    /// curve length or hatch-derived length, and all others count block references. Problems with
    /// single entities become warnings on the row, while library-level inconsistencies throw.
    /// </summary>
    public static System.Collections.Generic.List<OfficeQuantity> Quantities(Database db)
    {
        var all = Load(db, true);
        // Links to excluded items are remembered so those entities are skipped silently instead of
        // raising the unknown-item error below.
        var excludedIds = new System.Collections.Generic.HashSet<string>(all.Where(i => i.Excluded != 0).Select(i => i.Id), System.StringComparer.Ordinal);
        // Checked runs on every active item, so one item whose units disagree with the drawing
        // stops the whole takeoff.
        var rows = all.Where(i => i.Excluded == 0).Select(i => new OfficeQuantity { Item = Checked(db, i), Unit = i.MeasureUnit }).ToList();
        var byId = rows.ToDictionary(r => r.Item.Id, System.StringComparer.Ordinal);
        var byLayer = new System.Collections.Generic.Dictionary<string, OfficeQuantity>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Untagged entities are matched by layer, so two items sharing a layer would make the
            // match ambiguous.
            if (byLayer.ContainsKey(row.Item.Layer)) throw new InvalidDataException("طبقة مشتركة بين بنود المكتبة؛ لا يمكن الحصر بأمان.");
            byLayer.Add(row.Item.Layer, row);
        }
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(ModelId(db, tr), OpenMode.ForRead);
            var associatedHatches = new System.Collections.Generic.Dictionary<ObjectId, System.Collections.Generic.HashSet<string>>();
            // Pre-pass, run only when some item measures length from hatches. It records which
            // items own associative hatches built on each boundary object, so those boundaries are
            // not also measured as paths below.
            if (rows.Any(r => r.Item.UsesHatchLength))
                foreach (ObjectId id in model)
                    if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Hatch))) &&
                        tr.GetObject(id, OpenMode.ForRead) is Hatch hatch && hatch.Associative)
                    {
                        var hatchLink = Record(hatch, tr, EntityKey);
                        OfficeQuantity qty;
                        // A tagged hatch is resolved by Id, and an untagged one by its layer. An
                        // unknown Id leaves qty null and the hatch is ignored.
                        if (hatchLink != null) byId.TryGetValue(ReadText(hatchLink), out qty);
                        else byLayer.TryGetValue(hatch.Layer, out qty);
                        if (qty == null || !qty.Item.UsesHatchLength) continue;
                        foreach (ObjectId boundary in hatch.GetAssociatedObjectIds())
                        {
                            if (!associatedHatches.TryGetValue(boundary, out var hatches))
                                associatedHatches[boundary] = hatches = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                            hatches.Add(qty.Item.Id);
                        }
                    }
            foreach (ObjectId id in model)
            {
                // Tables, and anything tagged as a library table, are never measured.
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity) || entity is Table || Record(entity, tr, TableKey) != null) continue;
                OfficeQuantity qty = null;
                var link = Record(entity, tr, EntityKey);
                if (link != null)
                {
                    string itemId = ReadText(link);
                    // Linked to an excluded item: skipped without a warning.
                    if (excludedIds.Contains(itemId)) continue;
                    if (!byId.TryGetValue(itemId, out qty))
                        throw new InvalidDataException("عنصر موسوم لبند غير موجود في المكتبة: " + entity.Handle);
                    // Tagged entities are counted by their stored Id even after being moved to
                    // another layer; the move is only reported.
                    if (!string.Equals(entity.Layer, qty.Item.Layer, System.StringComparison.OrdinalIgnoreCase))
                        qty.Warnings.Add("#" + entity.Handle + ": الطبقة تغيّرت؛ الحصر حسب معرف البند المحفوظ.");
                }
                else byLayer.TryGetValue(entity.Layer, out qty);
                if (qty == null) continue;
                if (qty.Item.IsArea)
                {
                    // Untagged wrong-type entities on the item's layer are skipped silently; only
                    // linked ones produce a warning.
                    if (!(entity is Hatch hatch)) { if (link != null) qty.Warnings.Add("#" + entity.Handle + ": البند المساحي ليس Hatch؛ لم يُحتسب."); continue; }
                    try
                    {
                        // Hatch area is in square drawing units, so it is divided by
                        // units-per-meter squared. In a millimeter drawing, 2,500,000 / (1000 ×
                        // 1000) gives 2.5 m².
                        double area = hatch.Area / (qty.Item.DrawingUnitsPerMeter * qty.Item.DrawingUnitsPerMeter);
                        if (!Finite(area) || area <= 0) throw new InvalidDataException("مساحة غير صالحة.");
                        qty.AreaM2 += area;
                    }
                    catch (System.Exception e) { qty.Warnings.Add("#" + entity.Handle + ": تعذر حساب مساحة Hatch: " + e.Message); }
                }
                else if (qty.Item.IsLinear)
                {
                    // Hatch-length items with no material width cannot be measured. The after-loop
                    // pass adds a warning for this.
                    if (qty.Item.UsesHatchLength && qty.Item.StripWidthMeters <= 0)
                        continue;
                    // This curve is the boundary of one of this item's associative hatches, so the
                    // hatch already carries its length and the curve is skipped to avoid counting
                    // it twice.
                    if (associatedHatches.TryGetValue(id, out var hatchIds) && hatchIds.Contains(qty.Item.Id))
                        continue;
                    bool measurableHatch = entity is Hatch && qty.Item.UsesHatchLength;
                    if (!measurableHatch && !IsLengthGeometry(entity))
                    { if (link != null) qty.Warnings.Add("#" + entity.Handle + ": عنصر غير مناسب لطريقة الحصر الطولي؛ لم يُحتسب."); continue; }
                    try
                    {
                        if (measurableHatch)
                        {
                            // Length is derived by OfficeHatchLength from the hatch and the item.
                            // The warning records that the figure assumes a constant width.
                            qty.LengthM += OfficeHatchLength.Measure((Hatch)entity, qty.Item);
                            qty.Warnings.Add("#" + entity.Handle + ": الطول محسوب من صافي المساحة ÷ عرض الخامة، على أساس عرض ثابت.");
                        }
                        else qty.LengthM += LengthMeters(entity, qty.Item.DrawingUnitsPerMeter);
                    }
                    catch (System.Exception e) { qty.Warnings.Add("#" + entity.Handle + ": تعذر حساب الطول: " + e.Message); }
                }
                else
                {
                    // Count items count one per plain BlockReference.
                    if (!(entity is BlockReference br)) { if (link != null) qty.Warnings.Add("#" + entity.Handle + ": البند العددي ليس BlockReference؛ لم يُحتسب."); continue; }
                    // Associative arrays and MInsert blocks are left out and flagged, so the count
                    // for that row is partial.
                    if (AssocArray.IsAssociativeArray(id) || br.GetType().Name == "MInsertBlock")
                    {
                        qty.Warnings.Add("#" + entity.Handle + ": مصفوفة ترابطية/متعددة لم تُحتسب؛ حوّلها إلى بلوكات مستقلة قبل الحصر. النتيجة الحالية جزئية.");
                        continue;
                    }
                    qty.Count++;
                }
            }
        }
        foreach (var r in rows)
        {
            if (r.Item.MigratedShrubLength) r.Warnings.Add("بند شجيرات طولي سابق: اختر هاتش أو بلوكات وأعد ربط العناصر. أُعيد ضبط كثافة الزراعة لاختلاف وحدتها.");
            if (r.Item.UsesHatchLength && r.Item.StripWidthMeters <= 0) r.Warnings.Add("أدخل عرض الخامة واحفظ البند قبل احتساب الطول.");
            if (r.Item.IsPlant && string.IsNullOrWhiteSpace(r.Item.Botanical)) r.Warnings.Add("بند مؤقت: استكمل الاسم العلمي قبل اعتماد الحصر.");
            // Quantity is chosen by kind: area in m², length in m, or the block count.
            r.Quantity = r.Item.IsArea ? r.AreaM2 : r.Item.IsLinear ? r.LengthM : r.Count;
            // Measured plants give an estimated plant count of quantity × density, so 12 m² at
            // density 4 gives 48. Counted plants use the block count, and non-plants give 0.
            r.PlantCount = r.Item.IsPlant ? (r.Item.IsMeasured ? r.Quantity * r.Item.Density : r.Count) : 0;
            // Checked after summing, so one huge entity or a density overflow stops the whole
            // result instead of printing infinity.
            if (!Finite(r.Quantity) || !Finite(r.PlantCount)) throw new InvalidDataException("الكميات تتجاوز المدى العددي.");
        }
        return rows;
    }

    /// <summary>
    /// Bounded curves only: Ray and Xline are infinite and are refused.
    /// </summary>
    private static bool IsLengthGeometry(Entity entity) =>
        entity is Curve && !(entity is Ray) && !(entity is Xline);

    /// <summary>
    /// Returns curve length in meters, taken as distance at EndParam minus distance at StartParam,
    /// divided by units-per-meter. For example, 12500 mm of polyline gives 12.5. Zero, negative or
    /// non-finite lengths throw.
    /// </summary>
    internal static double LengthMeters(Entity entity, double drawingUnitsPerMeter)
    {
        if (!IsLengthGeometry(entity)) throw new System.ArgumentException("اختر مسارًا محدود الطول، مثل Polyline أو Spline، للبند الطولي.");
        var curve = (Curve)entity;
        double len = (curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam)) / drawingUnitsPerMeter;
        if (!Finite(len) || len <= 0) throw new System.ArgumentException("طول المسار يجب أن يكون أكبر من صفر.");
        return len;
    }

    /// <summary>
    /// Walks the staged definition and every nested definition it references, breadth first. Each
    /// one is renamed to a unique private name and its units cleared, and its entities are moved to
    /// layer 0 with ByBlock colour, linetype and lineweight so a placed reference takes the item
    /// layer's look. External references, layouts, anonymous and dynamic blocks throw.
    /// </summary>
    private static void Normalize(Database stage, ObjectId definition)
    {
        using (var tr = stage.TransactionManager.StartTransaction())
        {
            var done = new System.Collections.Generic.HashSet<ObjectId>();
            var queue = new System.Collections.Generic.Queue<ObjectId>();
            queue.Enqueue(definition);
            while (queue.Count > 0)
            {
                ObjectId id = queue.Dequeue();
                // A definition nested in several places is processed once.
                if (!done.Add(id)) continue;
                var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                if (block.IsFromExternalReference || block.IsFromOverlayReference) throw new System.ArgumentException("رمز يحتوي مراجع خارجية؛ اربطها أولًا في نسخة مستقلة.");
                if (block.IsLayout) throw new System.ArgumentException("يلزم تعريف بلوك مستقل، وليس Layout.");
                if (block.IsAnonymous || block.IsDynamicBlock) throw new System.ArgumentException("البلوكات الديناميكية/المجهولة لا تُحوّل تلقائيًا؛ استخدم نسخة ثابتة مستقلة.");
                block.Name = "MOT_OFFICE_PRIVATE_" + System.Guid.NewGuid().ToString("N");
                block.Units = UnitsValue.Undefined;
                foreach (ObjectId childId in block)
                {
                    if (!(tr.GetObject(childId, OpenMode.ForWrite) is Entity child)) continue;
                    child.Layer = "0"; child.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); child.Linetype = "ByBlock"; child.LineWeight = LineWeight.ByBlock;
                    // Old-style 2D and 3D polylines keep their vertices as separate objects, so
                    // those vertices get the same layer and colour as their parent.
                    if (child is Polyline2d p2) foreach (ObjectId vId in p2) if (tr.GetObject(vId, OpenMode.ForWrite) is Entity v) { v.Layer = "0"; v.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); }
                    if (child is Polyline3d p3) foreach (ObjectId vId in p3) if (tr.GetObject(vId, OpenMode.ForWrite) is Entity v) { v.Layer = "0"; v.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); }
                    if (child is BlockReference nested)
                    {
                        if (nested.IsDynamicBlock) throw new System.ArgumentException("رمز متداخل ديناميكي غير مدعوم؛ استخدم نسخة ثابتة.");
                        // Nested definitions join the queue; their attribute references are reset
                        // here because they belong to the reference, not the definition.
                        queue.Enqueue(nested.BlockTableRecord);
                        foreach (ObjectId aId in nested.AttributeCollection)
                            if (tr.GetObject(aId, OpenMode.ForWrite) is Entity a) { a.Layer = "0"; a.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); }
                    }
                }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Returns the midpoint of the extents of a temporary reference at the origin, with Z forced to
    /// 0. This is the symbol's visual centre in definition coordinates.
    /// </summary>
    internal static Point3d SymbolCenter(Database db, ObjectId id)
    {
        using (var r = new BlockReference(Point3d.Origin, id))
        {
            var e = r.GeometricExtents;
            return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);
        }
    }

    /// <summary>
    /// Plants and site-catalog items are recentred on import, and their linked references are
    /// shifted to match.
    /// </summary>
    private static bool Recentred(OfficeItem item) => item.IsPlant || !string.IsNullOrEmpty(item.SiteCatalogId);

    /// <summary>
    /// Moves every entity in the definition by minus the visual centre, so the symbol's extents
    /// become centred on its base point.
    /// </summary>
    private static void CenterDefinition(Database db, ObjectId id)
    {
        var c = SymbolCenter(db, id);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            var move = Matrix3d.Displacement(new Vector3d(-c.X, -c.Y, 0));
            foreach (ObjectId childId in block)
                if (tr.GetObject(childId, OpenMode.ForWrite) is Entity child) child.TransformBy(move);
            tr.Commit();
        }
    }

    /// <summary>
    /// Copies a named block definition from this drawing, or from sourceDwg when given, into this
    /// drawing as a private, normalised copy. It returns the new definition's name. The definition
    /// passes through a throwaway staging database, so the source is never modified and stray names
    /// cannot collide.
    /// </summary>
    public static string ImportBlock(Database db, OfficeItem input, string sourceDwg, string blockName)
    {
        AcademyAccess.Require();
        var item = Checked(db, input);
        if (item.IsMeasured) throw new System.ArgumentException("استيراد البلوك للبنود العددية.");
        var source = db; bool external = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(sourceDwg))
            {
                // The path must exist and end in .dwg, ignoring case.
                if (!File.Exists(sourceDwg) || !string.Equals(Path.GetExtension(sourceDwg), ".dwg", System.StringComparison.OrdinalIgnoreCase)) throw new System.ArgumentException("اختر ملف DWG موجودًا.");
                source = new Database(false, true); external = true;
                source.ReadDwgFile(sourceDwg, FileOpenMode.OpenForReadAndAllShare, false, null);
                // CloseInput(true) reads the whole file into memory so the file handle is released
                // before cloning.
                source.CloseInput(true);
            }
            ObjectId id; string definitionName;
            using (var tr = source.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                if (string.IsNullOrWhiteSpace(blockName) || !table.Has(blockName)) throw new System.ArgumentException("اسم تعريف البلوك غير موجود في المصدر.");
                id = table[blockName];
                var definition = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (definition.IsLayout) throw new System.ArgumentException("اختر تعريف بلوك مسمى من المكتبة، لا Model/Paper.");
                // The origin is taken from the source before cloning, because the staged copy has
                // a new handle and database.
                definitionName = SymbolOrigin(source, tr, definition);
                // Refuses a definition whose object, origin or geometry key is already owned by
                // another active item.
                RequireAvailableBlock(db, item, source, tr, definition);
            }
            using (var stage = new Database(true, true))
            {
                var map = new IdMapping();
                // MangleName keeps the clone from overwriting a same-named record in the staging
                // database; map gives the staged id.
                source.WblockCloneObjects(new ObjectIdCollection(new[] { id }), stage.BlockTableId, map, DuplicateRecordCloning.MangleName, false);
                ObjectId staged = map[id].Value;
                Normalize(stage, staged);
                // Plants and site-catalog items are recentred so their base point is the symbol's
                // visual centre.
                if (Recentred(item)) CenterDefinition(stage, staged);
                using (var tr = stage.TransactionManager.StartTransaction())
                {
                    var block = (BlockTableRecord)tr.GetObject(staged, OpenMode.ForWrite);
                    string possible = OfficeStandard.BlockName(item);
                    // The standard name is cut to 210 characters before the suffix is added, then
                    // given the first 8 characters of the item Id and 8 random hex digits. The
                    // item Id must therefore have at least 8 characters.
                    if (possible.Length > 210) possible = possible.Substring(0, 210);
                    block.Name = possible + "__" + item.Id.Substring(0, 8) + "_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                    tr.Commit();
                }
                string finalName;
                using (var tr = stage.TransactionManager.StartTransaction()) finalName = ((BlockTableRecord)tr.GetObject(staged, OpenMode.ForRead)).Name;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Cloning back uses MangleName as well, so the name returned is read from the
                    // definition as it ended up in this drawing.
                    var back = new IdMapping(); stage.WblockCloneObjects(new ObjectIdCollection(new[] { staged }), db.BlockTableId, back, DuplicateRecordCloning.MangleName, false);
                    var block = (BlockTableRecord)tr.GetObject(back[staged].Value, OpenMode.ForWrite);
                    finalName = block.Name;
                    // The origin is saved on the copy, so SymbolOrigin on the copy returns the
                    // same "src:" key as the source definition.
                    if (definitionName != null) Tag(block, tr, SymbolSourceKey, definitionName);
                    tr.Commit();
                }
                return finalName;
            }
        }
        finally { if (external) source.Dispose(); }
    }

    /// <summary>
    /// Pergolas stretch X by length and Y by width, both in drawing units: a 4 m × 3 m pergola in a
    /// millimeter drawing gets 4000, 3000, 1. Every other item uses the uniform scale given.
    /// </summary>
    internal static Scale3d BlockScale(OfficeItem item, double scale) =>
        item.IsPergola ? new Scale3d(item.PergolaLengthMeters * item.DrawingUnitsPerMeter,
                                     item.PergolaWidthMeters * item.DrawingUnitsPerMeter, 1d)
                       : new Scale3d(scale);

    /// <summary>
    /// Finds the library item for a furniture catalog entry, or builds a new one with a free code,
    /// then re-includes it and gives it a block made by the plan. The returned item is not saved
    /// here.
    /// </summary>
    internal static OfficeItem PrepareFurniture(Database db, OfficeFurniturePlan plan, double units)
    {
        AcademyAccess.Require();
        var items = Load(db, true);
        // Excluded items are searched as well, so a catalog entry keeps its item and code across
        // exclusion. Two items with the same catalog id make SingleOrDefault throw.
        OfficeItem item = items.SingleOrDefault(i => i.SiteCatalogId == plan.CatalogId);
        if (item == null)
        {
            var used = new System.Collections.Generic.HashSet<string>(items.Select(i => OfficeStandard.Key(i.Code)), System.StringComparer.OrdinalIgnoreCase);
            string code = null;
            // Tries "F" followed by three base-36 digits, lowest first, over 36³ = 46656
            // candidates. Attempt 37 gives digits 37/1296 = 0, (37/36)%36 = 1 and 37%36 = 1, that
            // is F011. Candidates are compared case-insensitively against OfficeStandard keys of
            // existing codes.
            for (int attempt = 0; attempt < 36 * 36 * 36; attempt++)
            {
                string candidate = "F" + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[attempt / 1296]
                                     + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(attempt / 36) % 36]
                                     + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[attempt % 36];
                if (!used.Contains(candidate)) { code = candidate; break; }
            }
            if (code == null) throw new System.ArgumentException("لا يوجد كود متاح لإضافة بند فرش جديد.");
            item = new OfficeItem
            {
                Category = "Furniture", SiteCatalogId = plan.CatalogId,
                Code = code, DrawingUnitsPerMeter = units, Description = plan.Description,
                SheetName = plan.Name, Size = plan.Size, Aci = 7
            };
        }
        item.Excluded = 0;
        // The plan receives the item Id, which for a new item is whatever the OfficeItem
        // constructor assigned.
        item.BlockName = plan.CreateBlock(db, item.Id);
        return item;
    }

    /// <summary>
    /// Inserts one reference to the item's block into Model space on the item's layer, copies the
    /// non-constant attributes and tags the reference with the item Id. Measured items are refused.
    /// </summary>
    public static ObjectId PlaceBlock(Database db, OfficeItem input, Point3d point, double scale = 1, double rotation = 0)
    {
        AcademyAccess.Require();
        var item = Checked(db, input);
        if (item.IsMeasured) throw new System.ArgumentException("إدراج البلوك للبنود العددية.");
        // Scale must be positive, and scale, rotation and all three coordinates must be finite.
        if (!Finite(scale) || scale <= 0 || !Finite(rotation) || !Finite(point.X) || !Finite(point.Y) || !Finite(point.Z)) throw new System.ArgumentException("موضع/مقياس/اتجاه الرمز غير صالح.");
        var blockScale = BlockScale(item, scale);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Save opens its own transaction inside this one, so the item record and the new
            // reference commit together.
            Save(db, item);
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The block must already exist, imported or created earlier; this method never creates
            // it.
            if (!table.Has(item.BlockName)) throw new System.ArgumentException("استورد رمز البند إلى المكتبة أولًا.");
            var layer = Layer(db, tr, item.Layer, item.Aci);
            var br = new BlockReference(point, table[item.BlockName]) { ScaleFactors = blockScale, Rotation = rotation };
            br.SetDatabaseDefaults(db);
            br.LayerId = layer;
            br.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            var model = (BlockTableRecord)tr.GetObject(ModelId(db, tr), OpenMode.ForWrite);
            ObjectId id = model.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            var definition = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId childId in definition)
            {
                // Constant attributes are drawn by the definition itself, so only variable ones
                // need references.
                if (!(tr.GetObject(childId, OpenMode.ForRead) is AttributeDefinition ad) || ad.Constant) continue;
                var ar = new AttributeReference(); ar.SetAttributeFromBlock(ad, br.BlockTransform);
                // Attributes go on layer 0 with ByBlock colour so they follow the reference,
                // matching how Normalize treats definition contents.
                ar.Layer = "0"; ar.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
            }
            // The link tag makes quantities follow this reference by Id even if its layer later
            // changes.
            Tag(br, tr, EntityKey, item.Id);
            tr.Commit();
            return id;
        }
    }

    /// <summary>
    /// Assigns existing Model-space entities to an item. Every entity is validated first, then the
    /// item is saved and every entity is moved onto its layer and tagged. Plain block references
    /// not yet linked have their definitions swapped for private copies made by ImportBlock.
    /// </summary>
    public static void LinkEntities(Database db, OfficeItem input, System.Collections.Generic.IEnumerable<ObjectId> ids)
    {
        AcademyAccess.Require();
        if (input.IsPergola || input.IsStudioFurniture)
            throw new System.ArgumentException("استخدم إدراج بلوكات لتطبيق أبعاد الفرش. لربط رمز خارجي، أنشئ له بند فرش مستقل.");
        var item = Checked(db, input);
        item.RequireMaterialWidth();
        if (ids == null) throw new System.ArgumentException("حدد عناصر الرسم.");
        // Duplicate ids are removed so each entity is checked and tagged once.
        var selected = ids.Distinct().ToList();
        if (selected.Count == 0) throw new System.ArgumentException("لم تحدد عناصر.");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var model = ModelId(db, tr);
            var definitions = new System.Collections.Generic.Dictionary<ObjectId, string>();
            Hatch shared = null;
            // Validation pass: nothing is modified until every selected entity passes, so one bad
            // entity leaves the drawing untouched.
            foreach (ObjectId id in selected)
            {
                if (id.IsNull || id.IsErased || id.Database != db) throw new System.ArgumentException("عنصر اختيار مفقود أو من رسم آخر.");
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity) || entity.OwnerId != model) throw new System.ArgumentException("حدد عناصر مباشرة داخل Model فقط.");
                if (item.IsArea && !(entity is Hatch)) throw new System.ArgumentException("حدد Hatch للبند المساحي.");
                // Measuring now makes an unmeasurable hatch or curve throw before any change is
                // made. The results are discarded.
                if (item.UsesHatchLength && entity is Hatch hatch) OfficeHatchLength.Measure(hatch, item);
                else if (item.IsLinear) LengthMeters(entity, item.DrawingUnitsPerMeter);
                if (!item.IsMeasured && !(entity is BlockReference)) throw new System.ArgumentException("حدد بلوكات للبند العددي.");
                var existing = Record(entity, tr, EntityKey);
                // An entity already linked to a different item is refused rather than reassigned.
                if (existing != null && ReadText(existing) != item.Id) throw new System.ArgumentException("عنصر مرتبط ببند آخر؛ لن يُغيّر تصنيفه ضمنيًا.");
                if (item.IsArea)
                {
                    var h = (Hatch)entity;
                    if (h.PatternType != HatchPatternType.PreDefined || h.HatchObjectType == HatchObjectType.GradientObject)
                        throw new System.ArgumentException("اعتمد نمط Hatch قياسيًا؛ الأنماط المخصصة والتدرجات لا تُمثّل تلقائيًا في جدول الرموز.");
                    // The first hatch sets the item's pattern, scale and angle in degrees; every
                    // later hatch must match them within 1e-8.
                    if (shared == null) { shared = h; item.HatchPattern = h.PatternName; item.HatchScale = h.PatternScale; item.HatchAngleDegrees = h.PatternAngle * 180 / System.Math.PI; }
                    else if (!string.Equals(shared.PatternName, h.PatternName, System.StringComparison.OrdinalIgnoreCase)
                             || System.Math.Abs(shared.PatternScale - h.PatternScale) > 1e-8
                             || System.Math.Abs(shared.PatternAngle - h.PatternAngle) > 1e-8)
                        throw new System.ArgumentException("هاتشات البند يجب أن تشترك في النمط والمقياس والاتجاه حتى يمثّلها رمز واحد صحيح.");
                }
                if (!item.IsMeasured)
                {
                    var br = (BlockReference)entity;
                    if (AssocArray.IsAssociativeArray(id) || br.GetType().Name == "MInsertBlock") throw new System.ArgumentException("حوّل المصفوفة إلى بلوكات مستقلة قبل الربط.");
                    if (br.IsDynamicBlock) throw new System.ArgumentException("استخدم نسخة ثابتة من البلوك الديناميكي.");
                    // Only references not yet linked are collected, keyed by definition, so
                    // already-linked symbols keep their block.
                    if (existing == null) definitions[br.BlockTableRecord] = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name;
                }
            }
            // Each collected definition is imported once, and the map pairs the old definition id
            // with the new name.
            var renameFrom = definitions.ToDictionary(p => p.Key, p => ImportBlock(db, item, null, p.Value));
            if (renameFrom.Count > 0)
                item.BlockName = renameFrom.OrderBy(p => p.Key.Handle.ToString(), System.StringComparer.Ordinal).First().Value;
            Save(db, item);
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var layer = Layer(db, tr, item.Layer, item.Aci);
            foreach (ObjectId id in selected)
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                if (entity is BlockReference br && renameFrom.ContainsKey(br.BlockTableRecord))
                {
                    // Imported plant and site-catalog blocks were recentred, so the reference is
                    // shifted by the old centre mapped through its own transform. This keeps the
                    // symbol where it was drawn.
                    var offset = Recentred(item)
                        ? SymbolCenter(db, br.BlockTableRecord).GetAsVector().TransformBy(br.BlockTransform)
                        : new Vector3d(0, 0, 0);
                    br.BlockTableRecord = blocks[renameFrom[br.BlockTableRecord]];
                    br.Position += offset;
                }
                entity.LayerId = layer;
                entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                if (entity is BlockReference linked)
                    foreach (ObjectId aid in linked.AttributeCollection)
                    {
                        var a = (Entity)tr.GetObject(aid, OpenMode.ForWrite); a.Layer = "0"; a.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                    }
                Tag(entity, tr, EntityKey, item.Id);
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Creates an associative hatch for an area or hatch-length item inside a closed,
    /// straight-sided, horizontal polyline in Model space, then tags it and saves the item.
    /// </summary>
    public static ObjectId PlaceHatch(Database db, OfficeItem input, ObjectId boundary)
    {
        AcademyAccess.Require();
        var item = Checked(db, input);
        item.RequireMaterialWidth();
        if (!item.IsArea && !item.UsesHatchLength) throw new System.ArgumentException("اختر بندًا يسمح بالهاتش.");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            if (boundary.IsNull || boundary.IsErased || boundary.Database != db) throw new System.ArgumentException("حدود المساحة مفقودة.");
            if (!(tr.GetObject(boundary, OpenMode.ForRead) is Polyline p) || !p.Closed || p.NumberOfVertices < 3 ||
                p.OwnerId != ModelId(db, tr) || !p.Normal.IsEqualTo(Vector3d.ZAxis))
                throw new System.ArgumentException("اختر Polyline مغلقًا أفقيًا مباشرًا في Model.");
            var vertices = new System.Collections.Generic.List<LayoutPoint>();
            for (int i = 0; i < p.NumberOfVertices; i++)
            {
                // Any bulge above 1e-10 means an arc segment, which this path refuses.
                if (System.Math.Abs(p.GetBulgeAt(i)) > 1e-10)
                    throw new System.ArgumentException("إنشاء Hatch من حدود منحنية غير مدعوم؛ أنشئ Hatch أصليًا ثم اربطه للحفاظ على الأقواس والثقوب.");
                var v = p.GetPoint2dAt(i);
                vertices.Add(new LayoutPoint(v.X, v.Y));
            }
            // The vertices go to IrrigationLayoutGeometry.ValidateExclusion before any hatch is
            // created, so a polygon it rejects leaves the drawing unchanged.
            IrrigationLayoutGeometry.ValidateExclusion(vertices);
            // A catalog-defined hatch is used when OfficeSiteCatalog supplies one; otherwise a
            // plain Hatch gets the item's predefined pattern after it is added.
            var layer = Layer(db, tr, item.Layer, item.Aci);
            var custom = OfficeSiteCatalog.CreateCustomHatch(db, item, 1);
            var h = custom ?? new Hatch();
            h.SetDatabaseDefaults(db);
            h.LayerId = layer;
            h.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            h.Normal = Vector3d.ZAxis; h.Elevation = p.Elevation;
            var model = (BlockTableRecord)tr.GetObject(ModelId(db, tr), OpenMode.ForWrite);
            // The hatch must be in the database before it is made associative and given a boundary
            // loop by object id.
            ObjectId id = model.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            if (custom == null) SetAreaPattern(h, item, 1);
            h.Associative = true;
            h.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection(new[] { boundary }));
            h.EvaluateHatch(true);
            // Measuring after evaluation throws for a hatch whose length cannot be derived, which
            // aborts the transaction.
            if (item.UsesHatchLength) OfficeHatchLength.Measure(h, item);
            Save(db, item); Tag(h, tr, EntityKey, item.Id); tr.Commit();
            return id;
        }
    }

    /// <summary>
    /// Formats with up to three decimals and invariant culture: 12.3456 becomes "12.346" and 5
    /// becomes "5".
    /// </summary>
    private static string F(double number) => number.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Applies the item's predefined pattern with its scale multiplied by scale and its angle
    /// converted from degrees to radians.
    /// </summary>
    private static void SetAreaPattern(Hatch hatch, OfficeItem item, double scale)
    {
        hatch.SetHatchPattern(HatchPatternType.PreDefined, item.HatchPattern);
        hatch.PatternScale = item.HatchScale * scale;
        hatch.PatternAngle = item.HatchAngleDegrees * System.Math.PI / 180;
    }

    /// <summary>
    /// Sets every cell and every content item to one text height, lays the table out, sets the
    /// heights again and rebuilds the table graphics. Margins and a uniform row height are applied
    /// only when rowHeight is given.
    /// </summary>
    private static void FinishTable(Table table, double height, double? rowHeight = null)
    {
        table.SetTextHeight(height, 7);
        // Margins scale with text height: horizontal 0.24×, vertical 0.2×.
        if (rowHeight != null) { table.HorizontalCellMargin = height * 0.24; table.VerticalCellMargin = height * 0.2; }
        for (int i = 0; i < table.Rows.Count; i++)
            for (int j = 0; j < table.Columns.Count; j++)
            {
                var cell = table.Cells[i, j]; cell.TextHeight = height;
                if (!string.IsNullOrEmpty(cell.TextString))
                    for (int k = 0; k < cell.Contents.Count; k++) cell.Contents[k].TextHeight = height;
            }
        if (rowHeight != null) table.SetRowHeight(rowHeight.Value);
        // The pass after GenerateLayout repeats the same heights, and RecomputeTableBlock then
        // rebuilds the graphics from the final values.
        table.GenerateLayout();
        for (int i = 0; i < table.Rows.Count; i++)
            for (int j = 0; j < table.Columns.Count; j++)
            {
                var cell = table.Cells[i, j]; cell.TextHeight = height;
                if (!string.IsNullOrEmpty(cell.TextString))
                    for (int k = 0; k < cell.Contents.Count; k++) cell.Contents[k].TextHeight = height;
            }
        table.RecomputeTableBlock(true);
    }

    /// <summary>
    /// Returns a per-item preview block for the SYMBOL column of area and linear items. Its name is
    /// derived from the item Id, and it is rebuilt on every call: a 2 m line for linear items, or a
    /// 2 m × 1 m hatch with an outline for area items.
    /// </summary>
    internal static ObjectId MeasuredSymbol(Database db, Transaction tr, OfficeItem item)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        string name = "MOT_OFFICE_LEGEND_" + item.Id;
        BlockTableRecord block;
        if (blocks.Has(name))
        {
            block = (BlockTableRecord)tr.GetObject(blocks[name], OpenMode.ForWrite);
            var marker = Record(block, tr, "MOT_OFFICE_PREVIEW_V1");
            // A same-named block without this item's preview marker is not overwritten; it throws
            // instead.
            if (marker == null || ReadText(marker) != item.Id) throw new System.IO.InvalidDataException("اسم تعريف معاينة مستخدم لبلوك غير تابع للمكتبة.");
            // Existing contents are erased so the preview always reflects the item's current
            // pattern and scale.
            foreach (ObjectId id in block) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
        }
        else
        {
            block = new BlockTableRecord { Name = name };
            blocks.Add(block); tr.AddNewlyCreatedDBObject(block, true);
            Tag(block, tr, "MOT_OFFICE_PREVIEW_V1", item.Id);
        }
        if (item.IsLinear)
        {
            // Two meters long in drawing units: 2 in a meter drawing, 2000 in a millimeter one.
            var line = new Line(Point3d.Origin, new Point3d(2d * item.DrawingUnitsPerMeter, 0, 0));
            line.SetDatabaseDefaults(db); line.Layer = "0"; line.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            block.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true); return block.ObjectId;
        }
        var customHatch = OfficeSiteCatalog.CreateCustomHatch(db, item, item.LegendHatchScale);
        var hatch = customHatch ?? new Hatch();
        hatch.SetDatabaseDefaults(db); hatch.Layer = "0"; hatch.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        block.AppendEntity(hatch); tr.AddNewlyCreatedDBObject(hatch, true);
        if (customHatch == null) SetAreaPattern(hatch, item, item.LegendHatchScale);
        double u = item.DrawingUnitsPerMeter;
        // A rectangle two units-per-meter wide and one high, for example 2000 × 1000 in
        // millimeters. The zeroed DoubleCollection gives four straight edges.
        var pts = new Point2dCollection { new Point2d(0, 0), new Point2d(2d * u, 0), new Point2d(2d * u, u), new Point2d(0, u) };
        hatch.AppendLoop(HatchLoopTypes.External, pts, new DoubleCollection(new double[4]));
        hatch.EvaluateHatch(true);
        var outline = new Polyline(); outline.SetDatabaseDefaults(db);
        for (int i = 0; i < pts.Count; i++) outline.AddVertexAt(i, pts[i], 0, 0, 0);
        outline.Closed = true; outline.Layer = "0"; outline.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        block.AppendEntity(outline); tr.AddNewlyCreatedDBObject(outline, true);
        return block.ObjectId;
    }

    /// <summary>
    /// Fills a Model-space legend-and-quantity table with a title, a 12-column header, one merged
    /// heading per category with its items sorted by code, and a footer. All rows must share one
    /// unit, and two items with the same symbol throw.
    /// </summary>
    private static void FillTable(Database db, Transaction tr, Table table, System.Collections.Generic.List<OfficeQuantity> rows, double textHeight)
    {
        RequireDistinctSymbols(db, tr, rows);
        // A single category is filled by FillCategoryTable instead, so this layout is only used
        // for mixed lists.
        if (rows.Count > 0 && rows.All(r => r.Item.Category == rows[0].Item.Category))
        { FillCategoryTable(db, tr, table, rows, textHeight); return; }
        if (!Finite(textHeight) || textHeight <= 0) throw new System.ArgumentException("ارتفاع نص الجدول موجب.");
        if (rows.Count == 0) throw new System.ArgumentException("لا توجد بنود للجدول.");
        if (rows.Select(r => r.Item.DrawingUnitsPerMeter).Distinct().Count() != 1) throw new System.ArgumentException("بنود الجدول بوحدات مختلفة.");
        var groups = rows.GroupBy(r => r.Item.Category)
                         .OrderBy(g => OfficeStandard.CategoryOrder(g.Key)).ToList();
        // Title + header + one row per item + one heading per category + footer. For example, 5
        // items in 2 categories give 10 rows.
        int rowCount = 2 + rows.Count + groups.Count + 1;
        // Old merges are undone before resizing, so a refreshed table does not keep merges from
        // its previous shape.
        if (table.Rows.Count > 0 && table.Columns.Count > 0)
            table.UnmergeCells(CellRange.Create(table, 0, 0, table.Rows.Count - 1, table.Columns.Count - 1));
        // Default rows are 3× the text height and default columns 9×; wider columns for
        // description, common name and remarks follow.
        table.SetSize(rowCount, 12); table.SetRowHeight(textHeight * 3); table.SetColumnWidth(textHeight * 9);
        for (int i = 0; i < rowCount; i++) for (int j = 0; j < 12; j++) { table.Cells[i, j].TextHeight = textHeight; table.Cells[i, j].Alignment = CellAlignment.MiddleCenter; table.Cells[i, j].TextString = ""; }
        table.Columns[0].Width = textHeight * 5; table.Columns[2].Width = textHeight * 19; table.Columns[3].Width = textHeight * 16; table.Columns[11].Width = textHeight * 23;
        table.MergeCells(CellRange.Create(table, 0, 0, 0, 11));
        table.Cells[0, 0].TextString = "مكتبة التصميم — جدول الرموز والكميات";
        string[] headers = { "الرمز", "الكود", "الاسم العلمي / الوصف", "الشائع / اللون", "الارتفاع / المقاس",
                             "الانتشار", "الجذع", "كثافة الزراعة", "المساحة / الطول", "العدد", "الوحدة", "ملاحظات" };
        for (int j = 0; j < headers.Length; j++) table.Cells[1, j].TextString = headers[j];
        int row = 2;
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (var group in groups)
        {
            table.MergeCells(CellRange.Create(table, row, 0, row, 11));
            table.Cells[row++, 0].TextString = OfficeDesignView.CategoryLabel(group.Key);
            foreach (var q in group.OrderBy(r => r.Item.Code, System.StringComparer.Ordinal))
            {
                var item = q.Item;
                // Measured items use their generated preview block, and counted items use their
                // own block if it exists. Otherwise the symbol cell stays empty.
                var symbol = item.IsMeasured ? MeasuredSymbol(db, tr, item)
                                   : !string.IsNullOrEmpty(item.BlockName) && blocks.Has(item.BlockName)
                                   ? blocks[item.BlockName] : ObjectId.Null;
                if (!symbol.IsNull)
                {
                    table.SetBlockTableRecordId(row, 0, symbol, true);
                    table.Cells[row, 0].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, item.Aci);
                }
                // A trailing asterisk marks a row that carries warnings, and the footer then
                // explains it.
                string warn = q.Warnings.Count > 0 ? " *" : "";
                // Plants fill botanical, common, height, spread and trunk; other items fill
                // description, colour and size. Measured rows show the measured text and an
                // estimated plant count only when density is positive, while counted rows show the
                // count.
                string[] data = {
                    "", item.Code, item.IsPlant ? item.Botanical : item.Description,
                    item.IsPlant ? item.Common : item.Color, item.IsPlant ? item.Height : item.Size,
                    item.IsPlant ? item.Spread : "", item.IsPlant ? item.Trunk : "", q.DensityText,
                    item.IsMeasured ? q.MeasuredText + warn : "", item.IsMeasured
                        ? (item.IsPlant && item.Density > 0 ? F(q.PlantCount) + " تقديري" + warn : "") : F(q.Count) + warn,
                    q.Unit, string.Join(" | ", new[] { item.Remarks, item.Blooms, item.Water }.Where(s => !string.IsNullOrWhiteSpace(s))) };
                for (int j = 1; j < headers.Length; j++) table.Cells[row, j].TextString = data[j];
                row++;
            }
        }
        table.MergeCells(CellRange.Create(table, row, 0, row, 11));
        table.Cells[row, 0].TextString = rows.Any(r => r.Warnings.Count > 0) ? "* نتيجة جزئية/تحذير: راجع تقرير الحصر قبل الاعتماد." : "الحصر من عناصر Model الحالية؛ عدد الزراعة التقديري = الكمية × كثافة الزراعة.";
        FinishTable(table, textHeight);
    }

    /// <summary>
    /// Fills a single-category table. Plant categories get 12 columns and all other categories 8,
    /// with a title, a header and a footer around the rows sorted by code. rows must not be empty,
    /// because the layout is chosen from its first item.
    /// </summary>
    private static void FillCategoryTable(Database db, Transaction tr, Table table,
        System.Collections.Generic.List<OfficeQuantity> rows, double textHeight, bool forSheet = false)
    {
        if (!Finite(textHeight) || textHeight <= 0) throw new System.ArgumentException("ارتفاع نص الجدول موجب.");
        if (rows.Select(r => r.Item.DrawingUnitsPerMeter).Distinct().Count() != 1)
            throw new System.ArgumentException("بنود الجدول بوحدات مختلفة.");
        bool landscape = rows[0].Item.IsPlant;
        // Row count is items + 3 for title, header and footer.
        int columns = landscape ? 12 : 8, bodyRows = rows.Count + 3;
        if (table.Rows.Count > 0 && table.Columns.Count > 0)
            table.UnmergeCells(CellRange.Create(table, 0, 0, table.Rows.Count - 1, table.Columns.Count - 1));
        table.SetSize(bodyRows, columns); table.SetRowHeight(textHeight * 3); table.SetColumnWidth(textHeight * 11);
        for (int i = 0; i < bodyRows; i++) for (int j = 0; j < columns; j++)
        { table.Cells[i, j].TextString = ""; table.Cells[i, j].TextHeight = textHeight; table.Cells[i, j].Alignment = CellAlignment.MiddleCenter; }
        table.Columns[0].Width = textHeight * 6; table.Columns[2].Width = textHeight * 24;
        if (landscape) table.Columns[3].Width = textHeight * 19;
        table.Columns[columns - 1].Width = textHeight * 23;
        table.MergeCells(CellRange.Create(table, 0, 0, 0, columns - 1));
        table.Cells[0, 0].TextString = "مكتبة التصميم — " + rows[0].Item.Category;
        string[] headers = landscape
            ? new[] { "SYMBOL", "ABV / CODE", "BOTANICAL NAME", "COMMON NAME", "HEIGHT", "SPREAD",
                      "TRUNK / DENSITY", "AREA / LENGTH", "PLANT COUNT", "BLOOM", "WATER", "REMARKS" }
            : new[] { "SYMBOL", "CODE", "DESCRIPTION", "COLOR", "SIZE", "QUANTITY", "UNIT", "REMARKS" };
        for (int j = 0; j < columns; j++) table.Cells[1, j].TextString = headers[j];
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        int r = 2;
        foreach (var q in rows.OrderBy(q => q.Item.Code, System.StringComparer.Ordinal))
        {
            var item = q.Item;
            var symbol = item.IsMeasured ? MeasuredSymbol(db, tr, item)
                         : !string.IsNullOrWhiteSpace(item.BlockName) && blocks.Has(item.BlockName)
                         ? blocks[item.BlockName] : ObjectId.Null;
            if (!symbol.IsNull)
            { table.SetBlockTableRecordId(r, 0, symbol, true); table.Cells[r, 0].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, item.Aci); }
            string warn = q.Warnings.Count > 0 ? " *" : "";
            string[] data = landscape
                ? new[] { "", item.Code, item.Botanical, item.Common, item.Height, item.Spread,
                          item.IsMeasured ? q.DensityText : item.Trunk,
                          item.IsMeasured ? q.MeasuredText + warn : "",
                          item.IsMeasured ? (item.Density > 0 ? F(q.PlantCount) + " تقديري" + warn : "") : F(q.Count) + warn,
                          item.Blooms, item.Water, item.Remarks }
                : new[] { "", item.Code, item.Description, item.Color, item.Size, F(q.Quantity) + warn, q.Unit, item.Remarks };
            for (int j = 1; j < columns; j++) table.Cells[r, j].TextString = data[j];
            r++;
        }
        table.MergeCells(CellRange.Create(table, r, 0, r, columns - 1));
        table.Cells[r, 0].TextString = rows.Any(q => q.Warnings.Count > 0) ? "* نتيجة جزئية؛ راجع تحذيرات الحصر."
            : landscape ? "عدد الزراعة للبنود المقاسة تقديري = المساحة أو الطول × كثافة الزراعة." : "كميات عناصر Model الحالية؛ تتحدّث بإعادة الحصر.";
        // Sheet schedules get a fixed row height of 3× the text height; Model-space tables keep
        // the style's rows.
        FinishTable(table, textHeight, forSheet ? textHeight * 3 : (double?)null);
    }

    /// <summary>
    /// Lays the table out at the given text height and, if it overflows the area, shrinks the text
    /// and retries, up to 12 times. After the last failure it throws.
    /// </summary>
    private static void FitSheetTable(Table table, double height, double availableHeight,
        double availableWidth, double rowRatio, System.Collections.Generic.List<int> qrRows = null)
    {
        for (int attempt = 0; attempt < 12; attempt++)
        {
            FinishTable(table, height, height * rowRatio);
            if (qrRows != null && qrRows.Count > 0)
            {
                // QR rows are kept at least 13.2 tall whatever the text height, so QR codes do not
                // shrink with the text.
                foreach (int row in qrRows) table.Rows[row].Height = System.Math.Max(height * rowRatio, 13.2);
                table.GenerateLayout(); table.RecomputeTableBlock(true);
            }
            var extents = table.GeometricExtents;
            // The larger of the table's own size and its geometric extents, measured from the
            // insertion point at the top-left, decides whether it fits.
            double actualHeight = System.Math.Max(table.Height, table.Position.Y - extents.MinPoint.Y);
            double actualWidth = System.Math.Max(table.Width, extents.MaxPoint.X - table.Position.X);
            if (actualHeight <= availableHeight + 0.00001 && actualWidth <= availableWidth + 0.00001) return;
            // Shrinks by 97% of the tighter ratio but at least by 12%. For example, 125 tall in
            // 100 gives 0.97 × 0.8 = 0.776, while a ratio of 0.95 would still give 0.88.
            height *= System.Math.Min(0.88, 0.97 * System.Math.Min(availableHeight / actualHeight, availableWidth / actualWidth));
        }
        throw new System.ArgumentException(qrRows?.Count > 0
            ? "المساحة لا تكفي لرموز QR في الليجند. استخدم ورقة أكبر أو حدّد نطاقًا أصغر."
            : "تعذر احتواء جدول اللوحة في مساحته بعد ضبط حجم النص تلقائيًا.");
    }

    /// <summary>
    /// Adds a legend table to a paper-space block at the top-left of area. Columns depend on the
    /// sheet kind, with an optional QR column when links maps any row's item Id to a URL. The text
    /// height is then fitted to the area.
    /// </summary>
    internal static void AddSheetLegend(Database db, Transaction tr, BlockTableRecord paper,
        ObjectId layer, System.Collections.Generic.List<OfficeQuantity> rows, Extents2d area,
        OfficeSheetKind kind, string marker, double preferredHeight = 0,
        System.Collections.Generic.IReadOnlyDictionary<string, string> links = null)
    {
        RequireDistinctSymbols(db, tr, rows);
        bool softscape = kind == OfficeSheetKind.Softscape;
        bool hardscape = kind == OfficeSheetKind.Hardscape;
        double width = area.MaxPoint.X - area.MinPoint.X;
        // Column weights add up to 1 for each kind and share the width left after the QR column.
        double[] w = softscape ? new[] { 0.15, 0.15, 0.36, 0.34 }
                    : hardscape ? new[] { 0.23, 0.77 } : new[] { 0.20, 0.20, 0.60 };
        string[] headers = softscape ? new[] { "SYMBOL", "CODE", "BOTANICAL NAME", "COMMON NAME" }
                    : hardscape ? new[] { "SYMBOL", "NAME" } : new[] { "SYMBOL", "CODE", "NAME" };
        bool includeQr = links != null && rows.Any(row => links.ContainsKey(row.Item.Id));
        // With QR codes the area must be at least 37 wide; the QR column alone takes 13.
        if (includeQr && width < 37) throw new System.ArgumentException("استخدم A3 أو أكبر حتى يكون QR مقروءًا في الليجند الفني.");
        double qrWidth = includeQr ? 13 : 0;
        int symbolColumns = headers.Length;
        if (includeQr) headers = headers.Concat(new[] { "QR CODE" }).ToArray();
        var qrRows = new System.Collections.Generic.List<int>();
        int bodyRows = rows.Count + 2, columns = headers.Length;
        double height = area.MaxPoint.Y - area.MinPoint.Y;
        // Text height is the preferred value or 1.35 × width / 46, capped so all rows at 2.7× fit.
        // For example, width 46, height 200 and 10 items give min(1.35, 200 / 32.4 ≈ 6.17) = 1.35.
        double textHeight = System.Math.Min(preferredHeight > 0 ? preferredHeight : 1.35 * width / 46,
                                            height / (bodyRows * 2.7));
        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = db.Tablestyle;
        table.Position = new Point3d(area.MinPoint.X, area.MaxPoint.Y, 0);
        table.LayerId = layer;
        paper.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        Tag(table, tr, marker, "1");
        table.SetSize(bodyRows, columns);
        // Uses 98.5% of the width less the QR column; a softscape legend 100 wide without QR gets
        // 14.775 for each of the first two columns.
        for (int i = 0; i < symbolColumns; i++) table.Columns[i].Width = (width * 0.985 - qrWidth) * w[i];
        if (includeQr) table.Columns[columns - 1].Width = qrWidth;
        table.MergeCells(CellRange.Create(table, 0, 0, 0, columns - 1));
        table.Cells[0, 0].TextString = OfficeSheetCad.Title(kind);
        for (int j = 0; j < columns; j++) table.Cells[1, j].TextString = headers[j];
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        int r = 2;
        foreach (var q in rows)
        {
            var item = q.Item;
            var symbol = item.IsMeasured ? MeasuredSymbol(db, tr, item)
                         : !string.IsNullOrEmpty(item.BlockName) && blocks.Has(item.BlockName)
                         ? blocks[item.BlockName] : ObjectId.Null;
            if (!symbol.IsNull)
            { table.SetBlockTableRecordId(r, 0, symbol, true); table.Cells[r, 0].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, item.Aci); }
            if (softscape)
            {
                table.Cells[r, 1].TextString = item.Code;
                table.Cells[r, 2].TextString = item.Botanical;
                table.Cells[r, 3].TextString = item.Common;
            }
            else
            {
                if (!hardscape) table.Cells[r, 1].TextString = item.Code;
                // Names prefer SheetName, then the first non-empty line of Description, then an
                // empty string.
                string name = !string.IsNullOrWhiteSpace(item.SheetName) ? item.SheetName
                              : (item.Description.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
                table.Cells[r, symbolColumns - 1].TextString = name;
            }
            // Rows without a link, or with an empty one, keep an empty QR cell and keep normal row
            // height.
            if (includeQr && links.TryGetValue(item.Id, out string link) && !string.IsNullOrEmpty(link))
            {
                table.SetBlockTableRecordId(r, columns - 1, OfficeQr.Block(db, tr, link), true);
                qrRows.Add(r);
            }
            r++;
        }
        FitSheetTable(table, textHeight, height, width, 2.7, qrRows);
    }

    /// <summary>
    /// Places one schedule table per category, for items with a positive quantity, stacked downward
    /// from the top of area with gaps between them. Each table gets a share of the height
    /// proportional to its row count.
    /// </summary>
    internal static void AddSheetSchedules(Database db, Transaction tr, BlockTableRecord paper,
        ObjectId layer, System.Collections.Generic.List<OfficeQuantity> rows, Extents2d area, string marker)
    {
        var groups = rows.Where(r => r.Quantity > 0).GroupBy(r => r.Item.Category).ToList();
        if (groups.Count == 0) throw new System.ArgumentException("لوحة Scheduling تحتاج إلى بنود محصورة في الرسم.");
        RequireDistinctSymbols(db, tr, groups.SelectMany(g => g));
        double width = area.MaxPoint.X - area.MinPoint.X, height = area.MaxPoint.Y - area.MinPoint.Y;
        // Each table needs items + 3 rows. For example, categories of 4 and 2 items give 7 + 5 =
        // 12 rows in total.
        int totalRows = groups.Sum(g => g.Count() + 3);
        // The gap is at most 3, and smaller when the area is short: height 120 with 12 rows and 2
        // tables gives min(3, 120 / 14) = 3.
        double tableGap = System.Math.Min(3, height / (totalRows + groups.Count));
        // The starting text height is capped by 2.5, by width / 170, and by the usable height over
        // 3 × total rows. FitSheetTable then shrinks it further if needed.
        double textHeight = System.Math.Min(System.Math.Min(2.5, width / 170), (height - tableGap * (groups.Count - 1)) / (totalRows * 3));
        double top = area.MaxPoint.Y;
        foreach (var group in groups)
        {
            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = db.Tablestyle;
            table.Position = new Point3d(area.MinPoint.X, top, 0);
            table.LayerId = layer;
            paper.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            Tag(table, tr, marker, "1");
            FillCategoryTable(db, tr, table, group.ToList(), textHeight, true);
            // Continuing the example, usable height 117 gives the 7-row table 117 × 7 / 12 =
            // 68.25.
            double available = (height - tableGap * (groups.Count - 1)) * (group.Count() + 3) / totalRows;
            FitSheetTable(table, textHeight, available, width, 3);
            top -= available + tableGap;
        }
    }

    /// <summary>
    /// Creates a Model-space legend for the given items on the legend layer, filled from a fresh
    /// takeoff. It stores the item ids and text height on the table so RefreshTables can rebuild it
    /// later.
    /// </summary>
    public static ObjectId CreateTable(Database db, System.Collections.Generic.IEnumerable<OfficeQuantity> records,
                                              Point3d point, double textHeight = 0.25)
    {
        AcademyAccess.Require();
        if (records == null) throw new System.ArgumentException("حدد بنود الجدول.");
        var ids = records.Select(r => r.Item.Id).Distinct().ToList();
        // Only the ids of records are used; quantities are recomputed so the table matches the
        // current drawing.
        var rows = Quantities(db).Where(r => ids.Contains(r.Item.Id)).ToList();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = db.Tablestyle;
            table.Position = point;
            table.LayerId = Layer(db, tr, "L-ANNO-LEGN", 7);
            ObjectId id = ((BlockTableRecord)tr.GetObject(ModelId(db, tr), OpenMode.ForWrite)).AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            FillTable(db, tr, table, rows, textHeight);
            // Version 1 XML; RefreshTables refuses any other version.
            var selected = new XElement("officeLegend", new XAttribute("version", 1), new XAttribute("height", textHeight),
                                        ids.Select(i => new XElement("item", new XAttribute("id", i))));
            Tag(table, tr, TableKey, selected.ToString(SaveOptions.DisableFormatting));
            tr.Commit(); return id;
        }
    }

    /// <summary>
    /// Marks the given library items as excluded and rebuilds the tagged tables without them. Any
    /// id not in the library throws before anything changes.
    /// </summary>
    internal static void ExcludeItems(Database db, System.Collections.Generic.IEnumerable<string> itemIds)
    {
        AcademyAccess.Require();
        var ids = itemIds.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) throw new ArgumentException("حدد بندًا واحدًا أو أكثر.");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var library = Library(db, tr, false);
            if (library == null || ids.Any(id => !library.Contains(id))) throw new ArgumentException("بعض البنود المحددة لم تعد موجودة في هذا الرسم.");
            var records = ids.Select(id => (Xrecord)tr.GetObject(library.GetAt(id), OpenMode.ForWrite)).ToList();
            var items = records.Select(r => OfficeItem.Decode(ReadText(r))).ToList();
            for (int i = 0; i < items.Count; i++) { items[i].Excluded = 1; WriteText(records[i], items[i].Encode()); }
            // RefreshTables runs inside this still-open transaction, and Commit follows, so the
            // exclusion and the rebuilt tables are saved together.
            RefreshTables(db); tr.Commit();
        }
    }

    /// <summary>
    /// Rebuilds every tagged table in Model space from the ids saved in it, leaving out excluded
    /// items. A table whose listed items are all excluded becomes a single-cell notice.
    /// </summary>
    public static void RefreshTables(Database db)
    {
        AcademyAccess.Require();
        var lookup = Quantities(db);
        // The ids of excluded items are subtracted from each table's list below.
        var excludedIds = new System.Collections.Generic.HashSet<string>(
            Load(db, true).Where(i => i.Excluded != 0).Select(i => i.Id));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(ModelId(db, tr), OpenMode.ForRead);
            foreach (ObjectId id in model)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Table table)) continue;
                var record = Record(table, tr, TableKey);
                if (record == null) continue;
                var xml = XElement.Parse(ReadText(record));
                if ((int)xml.Attribute("version") != 1) throw new InvalidDataException("إصدار جدول غير مدعوم.");
                var ids = new System.Collections.Generic.HashSet<string>(xml.Elements("item").Select(e => (string)e.Attribute("id")));
                ids.ExceptWith(excludedIds);
                var rows = lookup.Where(r => ids.Contains(r.Item.Id)).ToList();
                // Every remaining listed id must have a quantity row, so a table listing an item
                // deleted from the library throws.
                if (rows.Count != ids.Count) throw new InvalidDataException("الجدول يشير لبنود مفقودة من المكتبة.");
                table.UpgradeOpen();
                if (rows.Count > 0) FillTable(db, tr, table, rows, (double)xml.Attribute("height"));
                else
                {
                    // Merges are undone before collapsing to a single cell.
                    if (table.Rows.Count > 1 || table.Columns.Count > 1)
                        table.UnmergeCells(CellRange.Create(table, 0, 0, table.Rows.Count - 1, table.Columns.Count - 1));
                    table.SetSize(1, 1);
                    table.Cells[0, 0].TextString = "لا توجد بنود نشطة في هذا الجدول";
                    FinishTable(table, (double)xml.Attribute("height"));
                }
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Throws one ArgumentException joining every conflict message, so all conflicts are shown
    /// together.
    /// </summary>
    internal static void RequireDistinctSymbols(Database db, Transaction tr, IEnumerable<OfficeQuantity> rows)
    {
        var conflicts = SymbolConflicts(db, tr, rows.Select(r => r.Item));
        if (conflicts.Count > 0) throw new System.ArgumentException(string.Join("\n", conflicts));
    }

    /// <summary>
    /// Lists item pairs that would print the same legend symbol. Counted items conflict when their
    /// blocks share any key from SymbolKeys. Area items conflict when pattern and ACI match and
    /// SameHatchSymbol agrees. Duplicate Ids in the source are reduced to their first occurrence.
    /// </summary>
    internal static System.Collections.Generic.List<string> SymbolConflicts(
        Database db, Transaction tr, IEnumerable<OfficeItem> source)
    {
        var items = source.GroupBy(item => item.Id).Select(group => group.First()).ToList();
        var conflicts = new System.Collections.Generic.List<string>();
        var blockOwners = new System.Collections.Generic.Dictionary<string, OfficeItem>(StringComparer.Ordinal);
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var signatures = new System.Collections.Generic.Dictionary<ObjectId, string>();
        void AddConflict(OfficeItem first, OfficeItem second, string kind, string fix)
        {
            // Ordering the two Ids makes the pair key the same whichever item comes first, so each
            // pair is reported once per kind.
            string pair = string.CompareOrdinal(first.Id, second.Id) < 0 ? first.Id + second.Id : second.Id + first.Id;
            if (seen.Add(kind + pair))
                conflicts.Add(kind + " بين " + LabelFor(first)
                              + " و" + LabelFor(second) + ". " + fix);
        }
        // Only counted items whose block exists are checked; layouts and external references are
        // skipped.
        foreach (var item in items.Where(i => !i.IsMeasured && !string.IsNullOrWhiteSpace(i.BlockName)
                                           && blocks.Has(i.BlockName)))
        {
            var definition = (BlockTableRecord)tr.GetObject(blocks[item.BlockName], OpenMode.ForRead);
            if (definition.IsLayout || definition.IsFromExternalReference) continue;
            foreach (string key in SymbolKeys(db, tr, definition, signatures))
            {
                // The first item to claim a key owns it, and any later item producing the same key
                // is reported against that owner.
                if (blockOwners.TryGetValue(key, out var other))
                { AddConflict(other, item, "تعارض بلوك", "اختر رمز بلوك مختلفًا لأحد البندين."); continue; }
                blockOwners.Add(key, item);
            }
        }
        // Only area items whose trimmed pattern name (case ignored) and ACI colour are both equal
        // can conflict.
        foreach (var group in items.Where(i => i.IsArea)
                 .GroupBy(i => i.HatchPattern.Trim() + "|" + i.Aci, StringComparer.OrdinalIgnoreCase))
        {
            var seenInGroup = new System.Collections.Generic.List<OfficeItem>();
            foreach (var item in group)
            {
                foreach (var other in seenInGroup.Where(other => SameHatchSymbol(item, other)))
                    AddConflict(other, item, "تعارض هاتش",
                        "غيّر لون ACI لأحد البندين. النمط: " + item.HatchPattern + "، اللون: " + item.Aci + ".");
                seenInGroup.Add(item);
            }
        }
        return conflicts;
    }

    /// <summary>
    /// Returns a stored origin when the definition has one. Otherwise it returns the database
    /// fingerprint GUID in "N" form joined to the definition's handle, or null when no usable
    /// fingerprint exists.
    /// </summary>
    private static string SymbolOrigin(Database db, Transaction tr, BlockTableRecord definition)
    {
        var stored = Record(definition, tr, SymbolSourceKey);
        if (stored != null) return ReadText(stored);
        return Guid.TryParse(Convert.ToString(db.FingerprintGuid, CultureInfo.InvariantCulture), out Guid guid)
               && guid != Guid.Empty ? guid.ToString("N") + ":" + definition.Handle
               : null;
    }

    /// <summary>
    /// Yields up to three keys, lazily: the definition's object pointer, its origin when known, and
    /// a hash of its geometry when every entity can be described.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SymbolKeys(
        Database db, Transaction tr, BlockTableRecord definition,
        System.Collections.Generic.Dictionary<ObjectId, string> signatures)
    {
        // Two items pointing at the very same definition object always share this key.
        yield return "object:" + definition.ObjectId.OldIdPtr;
        string origin = SymbolOrigin(db, tr, definition);
        if (origin != null) yield return "src:" + origin;
        string geometry = null;
        // AutoCAD exceptions while fingerprinting only remove the shape key; the other keys are
        // still produced.
        try { geometry = SymbolGeometry(tr, definition.ObjectId, signatures, new HashSet<ObjectId>()); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        if (geometry != null) yield return "shape:" + geometry;
    }

    /// <summary>
    /// Maps every symbol key of active counted items to the first item owning it, leaving out
    /// skipId so an item never blocks its own symbol.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, OfficeItem> UsedBlockKeys(
        Database db, Transaction tr, IEnumerable<OfficeItem> items, string skipId)
    {
        var owners = new System.Collections.Generic.Dictionary<string, OfficeItem>(StringComparer.Ordinal);
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var signatures = new System.Collections.Generic.Dictionary<ObjectId, string>();
        foreach (var item in items.Where(i => i.Id != skipId && !i.IsMeasured
                                           && !string.IsNullOrWhiteSpace(i.BlockName) && blocks.Has(i.BlockName)))
        {
            var definition = (BlockTableRecord)tr.GetObject(blocks[item.BlockName], OpenMode.ForRead);
            foreach (string key in SymbolKeys(db, tr, definition, signatures))
                if (!owners.ContainsKey(key)) owners.Add(key, item);
        }
        return owners;
    }

    /// <summary>
    /// Lists library definition names that no other active item's symbol already uses, sorted
    /// ignoring case. reserved counts those held back. Layouts, external references, dynamic and
    /// anonymous blocks are neither listed nor counted.
    /// </summary>
    internal static System.Collections.Generic.List<string> AvailableBlockNames(
        Database drawing, Database library, string currentId, out int reserved)
    {
        var items = Load(drawing, false);
        using (var drawingTr = drawing.TransactionManager.StartTransaction())
        using (var libraryTr = library.TransactionManager.StartTransaction())
        {
            var used = UsedBlockKeys(drawing, drawingTr, items, currentId);
            var blocks = (BlockTable)libraryTr.GetObject(library.BlockTableId, OpenMode.ForRead);
            var signatures = new System.Collections.Generic.Dictionary<ObjectId, string>();
            var available = new System.Collections.Generic.List<string>();
            reserved = 0;
            foreach (ObjectId id in blocks)
            {
                var definition = (BlockTableRecord)libraryTr.GetObject(id, OpenMode.ForRead);
                if (definition.IsLayout || definition.IsFromExternalReference
                    || definition.IsDynamicBlock || definition.IsAnonymous) continue;
                // When nothing is in use, keys are not computed at all.
                if (used.Count > 0 && SymbolKeys(library, libraryTr, definition, signatures).Any(used.ContainsKey))
                    reserved++;
                else available.Add(definition.Name);
            }
            return available.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Throws naming the first other item that already owns one of the definition's keys, checked
    /// in SymbolKeys order: object, origin, shape.
    /// </summary>
    internal static void RequireAvailableBlock(Database drawing, OfficeItem item, Database source,
        Transaction reading, BlockTableRecord definition)
    {
        var items = Load(drawing, false);
        using (var drawingTr = drawing.TransactionManager.StartTransaction())
        {
            var used = UsedBlockKeys(drawing, drawingTr, items, item.Id);
            if (used.Count == 0) return;
            var owner = SymbolKeys(source, reading, definition, new System.Collections.Generic.Dictionary<ObjectId, string>())
                        .Select(key => used.TryGetValue(key, out var found) ? found : null).FirstOrDefault(found => found != null);
            if (owner != null)
                throw new System.ArgumentException("البلوك مستخدم بالفعل في البند "
                                                   + LabelFor(owner) + ". اختر بلوكًا آخر.");
        }
    }

    /// <summary>
    /// Decides whether two area items in the same pattern-and-ACI group would look alike. SOLID
    /// fills always do. Other patterns do when their angles differ by a multiple of 180° and their
    /// scales match, either directly or after LegendHatchScale.
    /// </summary>
    private static bool SameHatchSymbol(OfficeItem a, OfficeItem b)
    {
        if (string.Equals(a.HatchPattern.Trim(), "SOLID", StringComparison.OrdinalIgnoreCase)) return true;
        // Relative tolerance of 1e-7, but never below 1e-7 absolute for values under 1.
        static bool Similar(double left, double right) =>
            Math.Abs(left - right) <= 1e-7 * Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));
        // The sine of the angle difference is near zero for any multiple of 180°, so 30° and 210°
        // count as the same direction.
        return Math.Abs(Math.Sin((a.HatchAngleDegrees - b.HatchAngleDegrees) % 360d * Math.PI / 180d)) < 1e-8
            && (Similar(a.HatchScale, b.HatchScale) || Similar(a.HatchScale * a.LegendHatchScale, b.HatchScale * b.LegendHatchScale));
    }

    /// <summary>
    /// Returns a Base64 SHA-256 of the definition's entities, described relative to its visual
    /// centre and sorted. Equal drawings with different names, base points or entity order
    /// therefore hash alike. The result is null when any visible entity has an unsupported type, or
    /// when a nested reference loops back.
    /// </summary>
    private static string SymbolGeometry(Transaction tr, ObjectId id,
        System.Collections.Generic.Dictionary<ObjectId, string> cache, HashSet<ObjectId> visiting)
    {
        // Results are cached per definition, null ones included, so shared nested blocks are
        // hashed once per call chain.
        if (cache.TryGetValue(id, out string cached)) return cached;
        // A definition already being visited is part of a cycle; returning null drops the shape
        // key for the enclosing definition.
        if (!visiting.Add(id)) return null;
        var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        // The visual centre is offset by the block's base point, so coordinates are measured from
        // the drawing's centre rather than the insertion point.
        var center = SymbolCenter(id.Database, id) + block.Origin.GetAsVector();
        string S(Point3d p) => Coordinate(p - center);
        var parts = new List<string>();
        foreach (ObjectId objectId in block)
        {
            // Invisible entities are left out of the signature.
            if (!(tr.GetObject(objectId, OpenMode.ForRead) is Entity entity) || !entity.Visible) continue;
            string part = null;
            if (entity is Line line)
                part = "line|" + S(line.StartPoint) + "|" + S(line.EndPoint) + "|" + Coordinate(line.Thickness);
            else if (entity is Arc arc)
                part = "arc|" + S(arc.Center) + "|" + Coordinate(arc.Normal) + "|" + Coordinate(arc.Radius)
                       + "|" + Coordinate(arc.StartAngle) + "|" + Coordinate(arc.EndAngle);
            else if (entity is Circle circle)
                part = "circle|" + S(circle.Center) + "|" + Coordinate(circle.Normal) + "|" + Coordinate(circle.Radius);
            else if (entity is Ellipse ellipse)
                part = "ellipse|" + S(ellipse.Center) + "|" + Coordinate(ellipse.MajorAxis) + "|"
                       + Coordinate(ellipse.MinorAxis) + "|" + Coordinate(ellipse.StartParam) + "|" + Coordinate(ellipse.EndParam);
            else if (entity is Polyline poly)
            {
                // Each vertex records its position, bulge and start and end widths, so arcs and
                // tapered segments change the hash.
                var vertices = Enumerable.Range(0, poly.NumberOfVertices).Select(i =>
                    S(poly.GetPoint3dAt(i)) + "," + Coordinate(poly.GetBulgeAt(i))
                    + "," + Coordinate(poly.GetStartWidthAt(i)) + "," + Coordinate(poly.GetEndWidthAt(i)));
                part = "poly|" + poly.Closed + "|" + Coordinate(poly.Normal) + "|" + string.Join("|", vertices);
            }
            else if (entity is BlockReference reference && !reference.IsDynamicBlock && !(entity is MInsertBlock)
                     && !(entity is Table) && !reference.AttributeCollection.Cast<ObjectId>().Any())
            {
                // Plain nested references contribute their own hash plus their transform shifted
                // by the same centre. Dynamic, MInsert, table and attributed references fall
                // through and cancel the signature.
                string nested = SymbolGeometry(tr, reference.BlockTableRecord, cache, visiting);
                if (nested != null)
                    part = "insert|" + nested + "|" + string.Join(",",
                        (Matrix3d.Displacement(-center.GetAsVector()) * reference.BlockTransform)
                        .ToArray().Select(Coordinate));
            }
            // One entity that cannot be described empties the list, so no partial shape key is
            // ever produced.
            if (part == null) { parts.Clear(); break; }
            parts.Add(part);
        }
        visiting.Remove(id);
        string result = null;
        // Parts are sorted ordinally and joined with newlines before hashing, so entity order in
        // the definition does not matter.
        if (parts.Count > 0)
            using (var hash = SHA256.Create()) result = Convert.ToBase64String(hash.ComputeHash(
                Encoding.UTF8.GetBytes(string.Join("\n", parts.OrderBy(part => part, StringComparer.Ordinal)))));
        cache.Add(id, result);
        return result;
    }

    /// <summary>
    /// Label used in conflict messages: code, then the botanical name for plants or the description
    /// otherwise.
    /// </summary>
    internal static string LabelFor(OfficeItem item) =>
        item.Code + " — " + (item.IsPlant ? item.Botanical : item.Description);
    /// <summary>
    /// Rounds to 8 decimals and prints round-trip invariant text, so the same value always gives
    /// the same string inside a signature.
    /// </summary>
    internal static string Coordinate(double n) =>
        Math.Round(n, 8).ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Vector form used for normals and ellipse axes: three coordinates joined by commas.
    /// </summary>
    internal static string Coordinate(Vector3d v) =>
        Coordinate(v.X) + "," + Coordinate(v.Y) + "," + Coordinate(v.Z);
}

/*
 * Measure turns a picked model-space block or hatch into callout data, and Draw turns that data
 * into a callout. Measure finds the seed's schedule item, by link or else by layer. It then scans
 * model space, or a given set of ids, for visible pieces of the same kind that belong to that
 * item. If the seed has no item, pieces match by the same block definition and layer, or by a
 * matching hatch pattern. Blocks are counted, and hatches are summed as areas or lengths. Draw
 * relies on the Centers, Label and Quantity that Measure fills. In one transaction it adds the
 * leader, bubble and texts, plus an optional chain line, to a new group.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Colors = Autodesk.AutoCAD.Colors;

namespace Valbeno.OfficeTools;

internal static class OfficeShopCad
{
    internal const string SoftLayer = "L-ANNO-CALL-SOFT";
    internal const string HardLayer = "L-ANNO-CALL-HARD";
    internal const string FurnitureLayer = "L-ANNO-CALL-FURN";
    internal const string LightingLayer = "L-ANNO-CALL-LITE";
    internal const string GeneralLayer = "L-ANNO-CALL";

    /// <summary>
    /// The three named categories map directly. Any other non-null category goes to the soft layer
    /// when a temporary OfficeItem with that category reports IsPlant. Null and everything else
    /// fall back to the general layer.
    /// </summary>
    internal static string LayerName(string? category) => category switch
    {
        "Hardscape" => HardLayer,
        "Furniture" => FurnitureLayer,
        "Lighting" => LightingLayer,
        _ when category != null && new OfficeItem { Category = category }.IsPlant => SoftLayer,
        _ => GeneralLayer,
    };

    /// <summary>
    /// Table and MInsertBlock derive from BlockReference, and associative arrays are stored as
    /// block references, so all three are excluded to leave plain inserts.
    /// </summary>
    private static bool IsOrdinaryBlock(Entity? entity) => entity is BlockReference block
        && entity is not Table and not MInsertBlock
        && !AssocArray.IsAssociativeArray(block.ObjectId);

    /// <summary>
    /// A dynamic block reference points at its own anonymous definition, so DynamicBlockTableRecord
    /// is used to group every state of one dynamic block together.
    /// </summary>
    private static ObjectId BlockDefinition(BlockReference block) => block.IsDynamicBlock
        ? block.DynamicBlockTableRecord : block.BlockTableRecord;

    private static Entity? Read(Transaction tr, ObjectId id) => tr.GetObject(id, OpenMode.ForRead) as Entity;

    private static bool HatchMatches(Hatch a, Hatch b)
    {
        // The angles must match modulo a full turn. A sine near zero with a positive cosine
        // rejects a half-turn: 0 and 2π match, but 0 and π do not.
        double offset = a.PatternAngle - b.PatternAngle;
        return string.Equals(a.Layer, b.Layer, StringComparison.OrdinalIgnoreCase)
            && a.PatternType == b.PatternType
            && string.Equals(a.PatternName, b.PatternName, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(a.PatternScale - b.PatternScale) <= 1e-8 * Math.Max(1, a.PatternScale)
            && Math.Abs(Math.Sin(offset)) <= 1e-8 && Math.Cos(offset) > 0;
    }

    internal static ShopCalloutData Measure(Database db, ObjectId seedId, IEnumerable<ObjectId>? limit,
        double unitsPerMeter, bool useName)
    {
        // The factor must be 1 (metres) or 1000 (millimetres). A set INSUNITS must agree with it,
        // while an undefined INSUNITS accepts either.
        if (unitsPerMeter != 1 && unitsPerMeter != 1000) throw new ArgumentException("اختر وحدة النموذج الفعلية.");
        if (db.Insunits == UnitsValue.Meters && unitsPerMeter != 1 || db.Insunits == UnitsValue.Millimeters && unitsPerMeter != 1000
            || db.Insunits is not UnitsValue.Meters and not UnitsValue.Millimeters and not UnitsValue.Undefined)
            throw new ArgumentException("وحدة الكول آوت لا تطابق وحدة الموديل.");
        List<OfficeItem> items = OfficeCad.Load(db, true);
        // ToDictionary throws if two items share an id, or if two items map to the same layer.
        var byId = items.ToDictionary(i => i.Id);
        var byLayer = items.ToDictionary(OfficeStandard.LayerFor, StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartTransaction();
        // A link by id takes priority over the layer. A link to an id absent from the schedule is
        // an error rather than a fallback to the layer.
        OfficeItem? ItemFor(Entity e)
        {
            string? id = OfficeCad.LinkedItemId(e, tr);
            if (id != null)
            {
                if (!byId.TryGetValue(id, out var linked)) throw new InvalidOperationException("عنصر مرتبط ببند مفقود.");
                return linked;
            }
            byLayer.TryGetValue(e.Layer, out var layered);
            return layered;
        }
        var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        Entity? seed = Read(tr, seedId);
        bool isBlock = IsOrdinaryBlock(seed);
        // The seed must be owned directly by model space, so nested or paper-space picks are
        // refused.
        if (seed == null || seed.OwnerId != model.ObjectId || (!isBlock && seed is not Hatch))
            throw new ArgumentException("اختر بلوكًا مباشرًا أو Hatch من Model.");
        OfficeItem? seedItem = ItemFor(seed);
        if (seedItem != null && seedItem.Excluded != 0) throw new ArgumentException("البند المختار مستبعد من الحصر.");
        if (seedItem != null && seedItem.DrawingUnitsPerMeter != unitsPerMeter)
            throw new ArgumentException("وحدة البند تختلف عن وحدة حساب الكول آوت.");
        // Measured items expect hatches and counted items expect blocks, so IsMeasured equal to
        // isBlock signals a mismatch.
        if (seedItem != null && seedItem.IsMeasured == isBlock) throw new ArgumentException("نوع العنصر يختلف عن طريقة حصر البند.");
        ObjectId seedDefinition = isBlock ? BlockDefinition((BlockReference)seed) : ObjectId.Null;
        // Without an item, the fallback label is the block definition name or the hatch's layer.
        string seedName = isBlock
            ? ((BlockTableRecord)tr.GetObject(seedDefinition, OpenMode.ForRead)).Name : seed.Layer;
        if (isBlock && ((BlockTableRecord)tr.GetObject(seedDefinition, OpenMode.ForRead)).IsFromExternalReference)
            throw new ArgumentException("اختر بلوكًا عاديًا داخل الرسم، بدل مرجع خارجي.");
        var data = new ShopCalloutData
        {
            IsBlock = isBlock,
            Category = seedItem?.Category,
            Label = seedItem == null ? seedName : useName
                ? (seedItem.IsPlant ? seedItem.Botanical : seedItem.SheetName) : seedItem.Code,
        };
        if (string.IsNullOrWhiteSpace(data.Label)) data.Label = seedItem?.Description;
        if (string.IsNullOrWhiteSpace(data.Label)) data.Label = seedName;
        // Distinct keeps a repeated id in the limit from being counted twice.
        var targets = (limit ?? model.Cast<ObjectId>()).Distinct();
        double area = 0;
        foreach (ObjectId id in targets)
        {
            Entity? e = Read(tr, id);
            // Invisible entities, and those on layers that are off or frozen, are skipped so the
            // total reflects what is shown.
            if (e == null || e.OwnerId != model.ObjectId || !e.Visible) continue;
            if (isBlock ? !IsOrdinaryBlock(e) : e is not Hatch) continue;
            var layer = (LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead);
            if (layer.IsOff || layer.IsFrozen) continue;
            OfficeItem? item = ItemFor(e);
            // With a seed item, membership is the same item id. Without one, only unlinked
            // entities qualify: blocks need the same definition and layer, and hatches must pass
            // HatchMatches.
            bool connected = seedItem == null ? item == null && (isBlock
                ? BlockDefinition((BlockReference)e) == seedDefinition && string.Equals(e.Layer, seed.Layer, StringComparison.OrdinalIgnoreCase)
                : HatchMatches((Hatch)seed, (Hatch)e)) : item?.Id == seedItem.Id;
            if (!connected) continue;
            if (isBlock)
            {
                Extents3d ext = e.GeometricExtents;
                // The centre of the extents is flattened to Z=0. For example, extents (0,0)–(4,2)
                // give (2,1,0).
                data.Centers.Add(new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 0));
            }
            else
            {
                var hatch = (Hatch)e;
                double measure = seedItem != null && seedItem.UsesHatchLength
                    ? OfficeHatchLength.Measure(hatch, seedItem)
                    : hatch.Area / unitsPerMeter / unitsPerMeter;
                // One hatch that is zero, negative or non-finite aborts the whole measurement.
                if (!Finite(measure) || measure <= 0) throw new ArgumentException("أحد الهاتشات المختارة بلا مساحة صالحة.");
                area += measure;
            }
            data.Count++;
        }
        if (data.Count == 0) throw new ArgumentException("مفيش عناصر مطابقة في الاختيار.");
        // Invariant culture keeps the decimal point fixed. Hatch totals show up to three decimals,
        // followed by m or m².
        data.Quantity = isBlock ? data.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : area.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + (seedItem != null && seedItem.UsesHatchLength ? " m" : " m²");
        return data;
    }

    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    private static Point3d XY(Point3d p) => new(p.X, p.Y, 0);

    internal static void Draw(Database db, ShopCalloutData data, Point3d clicked, Point3d bubble,
        double textHeight, bool connect, string? categoryOverride)
    {
        if (!Finite(textHeight) || textHeight <= 0) throw new ArgumentException("ارتفاع النص يجب أن يكون رقمًا موجبًا.");
        clicked = XY(clicked); bubble = XY(bubble);
        var centers = data.Centers.ToList();
        // For blocks the leader starts at the centre nearest the click; for hatches it starts at
        // the click itself.
        Point3d seedCenter = data.IsBlock ? centers.OrderBy(p => p.DistanceTo(clicked)).First() : clicked;
        // The radius grows with the longer of the two texts. For a 10-character label at height 1:
        // 0.39·10 + 0.45 = 4.35, which exceeds 2.4, so r = 4.35.
        double r = textHeight * Math.Max(2.4, 0.39 * Math.Max(data.Label.Length, data.Quantity.Length) + 0.45);
        // The bubble must stay clear of the leader start by its radius plus one text height.
        if (bubble.DistanceTo(seedCenter) <= r + textHeight) throw new ArgumentException("اختار موضع الكول آوت أبعد عن نقطة الليدر.");
        using var tr = db.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        string layerName = LayerName(categoryOverride ?? data.Category);
        ObjectId layerId;
        // An existing layer is reused only if it is usable. Otherwise a new one is created in ACI
        // colour 6.
        if (layers.Has(layerName))
        {
            layerId = layers[layerName];
            var found = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
            if (found.IsLocked || found.IsOff || found.IsFrozen) throw new ArgumentException("لاير الكول آوت مغلق أو مخفي.");
        }
        else
        {
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName, Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 6) };
            layerId = layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }
        var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var dictionary = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
        var group = new Group("Valbeno shop callout", true);
        // A random GUID key keeps repeated callouts from colliding in the group dictionary.
        dictionary.SetAt("MOT_CALLOUT_" + Guid.NewGuid().ToString("N"), group);
        tr.AddNewlyCreatedDBObject(group, true);
        // A colour of 256 means ByLayer, and any other value is an ACI index. Each entity joins
        // both model space and the group.
        void Add(Entity entity, short color = 256)
        {
            entity.SetDatabaseDefaults(db);
            entity.LayerId = layerId;
            entity.Color = Colors.Color.FromColorIndex(color == 256 ? Colors.ColorMethod.ByLayer : Colors.ColorMethod.ByAci, color);
            ObjectId entityId = model.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true); group.Append(entityId);
        }
        void AddLine(IEnumerable<Point3d> points, short color = 256)
        {
            var line = new Polyline(); int v = 0;
            foreach (Point3d p in points) line.AddVertexAt(v++, new Point2d(p.X, p.Y), 0, 0, 0);
            // A polyline with fewer than two vertices is disposed instead of being added.
            if (v > 1) Add(line, color); else line.Dispose();
        }
        // A greedy nearest-neighbour chain starts at seedCenter. Points within 1e-8 of the tail
        // are removed but not added, and the chain is drawn in ACI 8.
        if (data.IsBlock && connect && centers.Count > 1)
        {
            var ordered = new List<Point3d> { seedCenter }; centers.Remove(seedCenter);
            while (centers.Count > 0)
            {
                Point3d tail = ordered[ordered.Count - 1], next = centers.OrderBy(p => p.DistanceTo(tail)).First();
                centers.Remove(next); if (next.DistanceTo(tail) > 1e-8) ordered.Add(next);
            }
            AddLine(ordered, 8);
        }
        // dir is +1 when the seed lies right of the bubble, so the shoulder leaves the circle on
        // the seed's side. Equal X coordinates choose the left side.
        double dir = Math.Sign(seedCenter.X - bubble.X); if (dir == 0) dir = -1;
        Point3d doglegStart = bubble + new Vector3d(dir * r, 0, 0);
        Point3d labelEnd = doglegStart + new Vector3d(dir * textHeight * 1.7, 0, 0);
        // The leader runs from the seed to labelEnd, then back to the circle edge, forming a
        // horizontal shoulder 1.7 text heights long.
        AddLine(new[] { seedCenter, labelEnd, doglegStart }, 256);
        // The horizontal diameter divides the bubble: the label sits above it and the quantity
        // below.
        Add(new Circle(bubble, Vector3d.ZAxis, r)); Add(new Line(bubble - new Vector3d(r, 0, 0), bubble + new Vector3d(r, 0, 0)));
        void Text(string value, double offset)
        {
            Point3d pos = bubble + new Vector3d(0, offset * textHeight, 0);
            var text = new DBText { Height = textHeight, TextString = value, HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid, Position = pos, AlignmentPoint = pos };
            // AdjustAlignment runs after the text is in the database, so the centred middle
            // alignment resolves from AlignmentPoint.
            Add(text, 7); text.AdjustAlignment(db);
        }
        Text(data.Label, 0.72); Text(data.Quantity, -0.82);
        // Any earlier throw disposes the transaction uncommitted, leaving the drawing unchanged.
        tr.Commit();
    }
}

/*
 * Writes a numbered batch of survey points into model space in one transaction. Each point gets a
 * DBPoint, or reuses a selected point or block, plus a text label and a row in a four-column
 * coordinate table. WriteBatch checks undo recording, the points and both layers before adding
 * anything. It then tags every label, every new point and the table with an Xrecord that holds an
 * XML header and object-id references. ReadBatch follows those references from the table back
 * through each label to rebuild the batch and check it again. PreviewPoint draws one point and
 * label inside a transaction the caller owns, without metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Valbeno.OfficeTools
{
    public static class SurveyCad
    {
        /// <summary>
        /// Dictionary key for the Xrecord in each tagged entity's extension dictionary. Writing and
        /// reading both look entries up by this exact string.
        /// </summary>
        public const string MetadataKey = "MOT_SURVEY_BATCH_V1";
        /// <summary>
        /// Upper bound enforced by ValidatePoints. The duplicate check there compares every pair,
        /// so 5000 points means about 12.5 million distance checks.
        /// </summary>
        public const int MaximumPoints = 5000;

        /// <summary>
        /// Refuses to work when undo recording is off, so a committed batch can always be undone as
        /// one step. The drawing's undo setting is only read, never changed.
        /// </summary>
        static void RequireUndo(Database db)
        {
            if (db is null) throw new ArgumentNullException(nameof(db));
            if (!db.UndoRecording) throw new ArgumentException("تسجيل UNDO متوقف في هذا الرسم. فعّل UNDO ثم أعد المحاولة حتى يمكن إلغاء الدفعة بأمان؛ لم يتم تغيير إعدادات الرسم.");
        }

        /// <summary>
        /// Rejects NaN and both infinities, which would otherwise slip into geometry and into the
        /// XML attributes.
        /// </summary>
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

        public static void ValidatePoint(Point3d point)
        {
            if (!Finite(point.X) || !Finite(point.Y) || !Finite(point.Z))
                throw new ArgumentException("إحداثيات النقطة يجب أن تكون أرقامًا محدودة.");
        }

        /// <summary>
        /// Converts a prompted UCS point to WCS with the current UCS matrix. It validates before
        /// and after, because a finite input can still become non-finite after the transform.
        /// </summary>
        public static Point3d PromptPointToWcs(Point3d ucsPoint, Matrix3d currentUcs)
        {
            ValidatePoint(ucsPoint);
            var point = ucsPoint.TransformBy(currentUcs);
            ValidatePoint(point);
            return point;
        }

        /// <summary>
        /// Checks the options, then a count between 1 and MaximumPoints, then that the numbering
        /// fits in an int, then each point. Any two points closer than 1e-9 are rejected rather
        /// than merged.
        /// </summary>
        public static void ValidatePoints(IReadOnlyList<Point3d> points, SurveyOptions options)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            options.Validate();
            if (points is null || points.Count == 0 || points.Count > MaximumPoints)
                throw new ArgumentException($"اختر من نقطة واحدة إلى {MaximumPoints} نقطة للدفعة.");
            // The checked sum throws OverflowException when the last number passes int.MaxValue.
            // For example, StartNumber int.MaxValue with 2 points fails here.
            checked { _ = options.StartNumber + points.Count - 1; }
            for (int i = 0; i < points.Count; i++)
            {
                ValidatePoint(points[i]);
                // Compares each point only with the points before it, so every pair is tested
                // once. The error message gives 1-based positions.
                for (int j = 0; j < i; j++)
                    if (points[i].DistanceTo(points[j]) <= 1e-9)
                        throw new ArgumentException($"النقطتان {j + 1} و{i + 1} لهما الإحداثيات نفسها؛ لم تُحذف أي نقطة تلقائيًا.");
            }
        }

        /// <summary>
        /// Checks both layers before Layer can create either one, so a locked layer stops the work
        /// before anything is added. Missing or erased layer records are skipped here.
        /// </summary>
        static void CheckLayers(Database db, Transaction tr)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (var name in new[] { "V-TOPO-SPOT", "V-ANNO-TEXT" })
                if (table.Has(name) && !table[name].IsErased && ((LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead)).IsLocked)
                    throw new ArgumentException("طبقة التوقيع مقفلة: " + name);
        }

        /// <summary>
        /// Returns the layer's id and creates the layer with ACI color 3 if it is absent. The table
        /// is upgraded to write only when a record must be added. A locked layer throws even right
        /// after this check passes in CheckLayers.
        /// </summary>
        static ObjectId Layer(Database db, Transaction tr, string name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!table.Has(name))
            {
                table.UpgradeOpen();
                var layer = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, 3) };
                table.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            var id = table[name];
            if (((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsLocked) throw new ArgumentException("طبقة التوقيع مقفلة: " + name);
            return id;
        }

        /// <summary>
        /// Opens model space for write, because every caller appends entities to it.
        /// </summary>
        static BlockTableRecord Model(Database db, Transaction tr)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        /// <summary>
        /// Appends the entity and registers it with the transaction. Without the second step the
        /// new object would not be committed or undone with the batch.
        /// </summary>
        static ObjectId Append(BlockTableRecord model, Transaction tr, Entity entity)
        {
            var id = model.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return id;
        }

        /// <summary>
        /// Common XML header for every tagged object. XAttribute formats numbers
        /// culture-invariantly, so the casts in ReadBatch parse them back exactly. A null prefix is
        /// stored as an empty string.
        /// </summary>
        static XElement Header(string role, string batch, SurveyOptions options) => new XElement("survey",
            new XAttribute("v", 1), new XAttribute("role", role), new XAttribute("batch", batch), new XAttribute("coordinates", "WCS"), new XAttribute("units", "drawing units"), new XAttribute("start", options.StartNumber), new XAttribute("decimals", options.Decimals), new XAttribute("height", options.TextHeight), new XAttribute("prefix", options.Prefix ?? ""), new XAttribute("title", options.TableTitle));

        /// <summary>
        /// Adds the row's number, name and WCS coordinates to the header, giving point and label
        /// records their own copy of the row.
        /// </summary>
        static XElement RowHeader(string role, SurveyBatch batch, SurveyRow row)
        {
            var header = Header(role, batch.BatchId, batch.Options);
            header.Add(new XAttribute("number", row.Number), new XAttribute("name", row.Name), new XAttribute("x", row.Position.X), new XAttribute("y", row.Position.Y), new XAttribute("z", row.Position.Z));
            return header;
        }

        /// <summary>
        /// Stores the XML as group code 1 and each reference as group code 330, a soft-pointer id.
        /// Setting XlateReferences asks AutoCAD to remap those ids when the objects are
        /// deep-cloned.
        /// </summary>
        static void Metadata(Entity entity, Transaction tr, XElement data, params ObjectId[] references)
        {
            if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
            var dict = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
            var record = new Xrecord { XlateReferences = true };
            dict.SetAt(MetadataKey, record);
            tr.AddNewlyCreatedDBObject(record, true);
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.Text, data.ToString(SaveOptions.DisableFormatting)) };
            foreach (var id in references) values.Add(new TypedValue((int)DxfCode.SoftPointerId, id));
            using var buffer = new ResultBuffer(values.ToArray()); record.Data = buffer;
        }

        /// <summary>
        /// Reads the Xrecord back. It requires a non-empty buffer, a first value that parses as
        /// XML, version 1 and WCS coordinates, and it casts every later value to ObjectId.
        /// </summary>
        static (XElement Data, List<ObjectId> References) Metadata(Entity entity, Transaction tr)
        {
            if (entity.ExtensionDictionary.IsNull) throw new ArgumentException("العنصر لا يتبع دفعة توقيع محفوظة.");
            var dict = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
            if (!dict.Contains(MetadataKey)) throw new ArgumentException("العنصر لا يتبع دفعة توقيع محفوظة.");
            using var buffer = ((Xrecord)tr.GetObject(dict.GetAt(MetadataKey), OpenMode.ForRead)).Data;
            var values = buffer.AsArray();
            if (values.Length == 0) throw new InvalidDataException("بيانات دفعة التوقيع فارغة.");
            var header = XElement.Parse((string)values[0].Value);
            if ((int)header.Attribute("v") != 1 || (string)header.Attribute("coordinates") != "WCS") throw new InvalidDataException("إصدار أو نظام إحداثيات غير مدعوم.");
            return (header, values.Skip(1).Select(v => (ObjectId)v.Value).ToList());
        }

        /// <summary>
        /// Draws one numbered point and its label in the caller's transaction, using the same
        /// offset and numbering as WriteBatch. For example, StartNumber 100, index 2 and prefix "P"
        /// give the label "P102".
        /// </summary>
        internal static void PreviewPoint(Database db, Transaction tr, Point3d point, SurveyOptions options, int index)
        {
            RequireUndo(db);
            CheckLayers(db, tr); var model = Model(db, tr);
            var pt = new DBPoint(point); pt.SetDatabaseDefaults(db); pt.LayerId = Layer(db, tr, "V-TOPO-SPOT"); Append(model, tr, pt);
            // The label sits up and to the right of the point by 0.35 times the text height. For a
            // height of 2.5 that is 0.875 on both X and Y.
            var txt = new DBText { Position = point + new Vector3d(options.TextHeight * .35, options.TextHeight * .35, 0), TextString = options.Prefix + checked(options.StartNumber + index).ToString(CultureInfo.InvariantCulture), Height = options.TextHeight }; txt.SetDatabaseDefaults(db); txt.LayerId = Layer(db, tr, "V-ANNO-TEXT"); Append(model, tr, txt);
        }

        public static SurveyBatch WriteBatch(Database db, IReadOnlyList<Point3d> wcsPoints, SurveyOptions options, Point3d tablePosition, IReadOnlyList<ObjectId> existingSources = null)
        {
            // The first call, so it runs before any argument or undo check.
            AcademyAccess.Require();
            RequireUndo(db);
            if (db is null) throw new ArgumentNullException(nameof(db));
            ValidatePoints(wcsPoints, options); ValidatePoint(tablePosition);
            // Selected sources must line up one-to-one with the points, with no id repeated.
            if (existingSources != null && (existingSources.Count != wcsPoints.Count || existingSources.Distinct().Count() != existingSources.Count))
                throw new ArgumentException("مراجع النقاط المختارة لا تطابق الصفوف أو تحتوي تكرارًا.");
            // A new GUID string identifies the batch, and ReadBatch matches every label against
            // it.
            var batch = new SurveyBatch { BatchId = Guid.NewGuid().ToString("D"), Options = options.Copy() };
            using var tr = db.TransactionManager.StartTransaction();
            CheckLayers(db, tr); var model = Model(db, tr);
            var pointLayer = Layer(db, tr, "V-TOPO-SPOT"); var textLayer = Layer(db, tr, "V-ANNO-TEXT");
            // Row numbers run StartNumber, StartNumber+1 and so on, in the order of wcsPoints.
            for (int i = 0; i < wcsPoints.Count; i++)
            {
                var row = new SurveyRow { Number = checked(options.StartNumber + i), Name = options.Prefix + checked(options.StartNumber + i).ToString(CultureInfo.InvariantCulture), Position = wcsPoints[i] };
                if (existingSources is null)
                {
                    var point = new DBPoint(row.Position); point.SetDatabaseDefaults(db); point.LayerId = pointLayer; row.PointId = Append(model, tr, point);
                }
                else
                {
                    // A source must be a DBPoint or BlockReference owned directly by model space,
                    // still at the selected position within 1e-9. Any failure throws before
                    // Commit, so disposing the transaction drops every label already added.
                    var entity = tr.GetObject(existingSources[i], OpenMode.ForRead) as Entity;
                    if (entity is null || entity.OwnerId != model.ObjectId) throw new ArgumentException("اختر نقاطًا أو بلوكات مباشرة داخل Model.");
                    var current = entity is DBPoint dp ? dp.Position : entity is BlockReference br ? br.Position : throw new ArgumentException("عنصر مختار ليس نقطة أو بلوكًا.");
                    if (current.DistanceTo(row.Position) > 1e-9) throw new ArgumentException("تغير موضع العنصر قبل حفظ الدفعة؛ أعد الاختيار.");
                    row.PointId = entity.ObjectId;
                }
                var label = new DBText { Position = row.Position + new Vector3d(options.TextHeight * .35, options.TextHeight * .35, 0), Height = options.TextHeight, TextString = row.Name }; label.SetDatabaseDefaults(db); label.LayerId = textLayer; row.LabelId = Append(model, tr, label);
                batch.Rows.Add(row);
            }
            // Layout is a title row, a header row, then one row per point, which is why the table
            // has Rows.Count + 2 rows. It uses the drawing's current table style.
            var table = new Table(); table.SetDatabaseDefaults(db); table.LayerId = textLayer; table.TableStyle = db.Tablestyle; table.Position = tablePosition;
            // Row height is 2.4 times the text height, so 6 for a height of 2.5. The uniform
            // column width set here is replaced by the loop below.
            table.SetSize(batch.Rows.Count + 2, 4); table.SetRowHeight(options.TextHeight * 2.4); table.SetColumnWidth(options.TextHeight * 20);
            for (int r = 0; r < batch.Rows.Count + 2; r++) for (int c = 0; c < 4; c++) { table.Cells[r, c].TextHeight = options.TextHeight; table.Cells[r, c].Alignment = CellAlignment.MiddleCenter; }
            // The title row is merged across all four columns before its text is set.
            table.MergeCells(CellRange.Create(table, 0, 0, 0, 3)); table.Cells[0, 0].TextString = options.TableTitle;
            var headers = new[] { "POINT NO", "X", "Y", "Z" };
            for (int c = 0; c < 4; c++) table.Cells[1, c].TextString = headers[c];
            for (int i = 0; i < batch.Rows.Count; i++)
            {
                var row = batch.Rows[i];
                table.Cells[i + 2, 0].TextString = row.Name;
                table.Cells[i + 2, 1].TextString = SurveyExport.Coordinate(row.Position.X, options.Decimals);
                table.Cells[i + 2, 2].TextString = SurveyExport.Coordinate(row.Position.Y, options.Decimals);
                table.Cells[i + 2, 3].TextString = SurveyExport.Coordinate(row.Position.Z, options.Decimals);
            }
            // Each column is sized from its longest text as TextHeight × max(10, length × 0.75 +
            // 3). With height 2.5, "123456.789" (10 characters) gives 10.5, so the width is 26.25.
            // Short names fall back to 10, giving 25.
            for (int c = 0; c < 4; c++)
            {
                int max = headers[c].Length; for (int r = 2; r < batch.Rows.Count + 2; r++) max = Math.Max(max, table.Cells[r, c].TextString.Length);
                table.Columns[c].Width = options.TextHeight * Math.Max(10, max * .75 + 3);
            }
            // The layout is generated before the table is appended so its cells have their final
            // size.
            table.GenerateLayout(); batch.TableId = Append(model, tr, table);
            // References are stored as point, label pairs in row order. ReadBatch depends on this
            // even-length layout.
            var refs = new List<ObjectId>();
            foreach (var row in batch.Rows)
            {
                refs.Add(row.PointId); refs.Add(row.LabelId);
                // A label's references are exactly [point, table], which ReadBatch checks. Reused
                // sources get no record, so they are left untouched.
                Metadata((Entity)tr.GetObject(row.LabelId, OpenMode.ForWrite), tr, RowHeader("Label", batch, row), row.PointId, batch.TableId);
                if (existingSources is null) Metadata((Entity)tr.GetObject(row.PointId, OpenMode.ForWrite), tr, RowHeader("Point", batch, row), row.LabelId, batch.TableId);
            }
            Metadata(table, tr, Header("Table", batch.BatchId, batch.Options), refs.ToArray());
            tr.Commit(); return batch;
        }

        /// <summary>
        /// Rebuilds a batch from its table alone. The transaction only reads, and it is disposed
        /// without commit.
        /// </summary>
        public static SurveyBatch ReadBatch(Database db, ObjectId tableId)
        {
            using var tr = db.TransactionManager.StartTransaction();
            if (tr.GetObject(tableId, OpenMode.ForRead) is not Table table) throw new ArgumentException("اختر جدول توقيع تابعًا للأداة.");
            var meta = Metadata(table, tr);
            var header = meta.Data;
            // The table record must have the Table role and an even number of references, one
            // point–label pair per row.
            if ((string)header.Attribute("role") != "Table" || meta.References.Count % 2 != 0) throw new InvalidDataException("بيانات جدول التوقيع غير صالحة.");
            var options = new SurveyOptions { StartNumber = (int)header.Attribute("start"), Decimals = (int)header.Attribute("decimals"), TextHeight = (double)header.Attribute("height"), Prefix = (string)header.Attribute("prefix"), TableTitle = (string)header.Attribute("title") };
            // Options read from the drawing go through the same validation as new ones.
            options.Validate();
            var batch = new SurveyBatch { BatchId = (string)header.Attribute("batch"), TableId = tableId, Options = options };
            for (int i = 0; i < meta.References.Count; i += 2)
            {
                // Missing or erased points and labels stop the read instead of producing partial
                // rows.
                var pointId = meta.References[i]; var labelId = meta.References[i + 1]; if (pointId.IsNull || pointId.IsErased || labelId.IsNull || labelId.IsErased) throw new InvalidDataException("نقطة أو تسمية من الدفعة مفقودة.");
                var labelMeta = Metadata((Entity)tr.GetObject(labelId, OpenMode.ForRead), tr);
                var row = labelMeta.Data;
                // Each label must name this batch and point back to the same point id and this
                // table. This catches labels copied or reattached from another batch.
                if ((string)row.Attribute("batch") != batch.BatchId || (string)row.Attribute("role") != "Label" || labelMeta.References.Count != 2 || labelMeta.References[0] != pointId || labelMeta.References[1] != tableId)
                    throw new InvalidDataException("مراجع صف التوقيع لا تطابق دفعته.");
                batch.Rows.Add(new SurveyRow { Number = (int)row.Attribute("number"), Name = (string)row.Attribute("name"), Position = new Point3d((double)row.Attribute("x"), (double)row.Attribute("y"), (double)row.Attribute("z")), PointId = pointId, LabelId = labelId });
            }
            // Runs the full point check again on the stored coordinates, including the count
            // limit, duplicates and number overflow.
            ValidatePoints(batch.Rows.Select(r => r.Position).ToList(), options); return batch;
        }
    }

    /// <summary>
    /// Plain field holder for one survey run: the target document, the options, the select-existing
    /// and CSV flags, an export path and a callback that takes a string. Nothing here validates
    /// them.
    /// </summary>
    internal sealed class SurveyRequest
    {
        internal Autodesk.AutoCAD.ApplicationServices.Document Document;
        internal SurveyOptions Options;
        internal bool SelectExisting, Csv;
        internal string ExportPath;
        internal Action<string> Completed;
    }
}

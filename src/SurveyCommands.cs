/*
 * Runs one numbering batch queued by the panel. It checks that the request belongs to the active
 * drawing and that Model space is current. It then gathers points from a selection of points and
 * blocks, or from repeated clicks, and previews each one in a transaction that is later aborted.
 * After the table position is picked, WriteBatch writes the lasting numbers and table, an optional
 * export follows, and the finally block reports the outcome to the editor and the panel.
 */
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Runtime; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Colors; using System; using System.Collections.Generic; using System.Linq; namespace Valbeno.OfficeTools {
    public sealed class SurveyCommands {
        internal static SurveyRequest? Pending;
        [CommandMethod("MOTSURVEYPOINTS")]
        public void Run() {
            // Taking and clearing the static request makes each panel request usable once; typing
            // the command directly finds null and only prints the hint below.
            var request = Pending; Pending = null;
            if (!AcademyAccess.CommandAllowed()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (request is null || request.Document != doc) { doc.Editor.WriteMessage("\nابدأ من لوحة التوقيع المساحي في الرسم الحالي."); return; }
            string result = "";
            try {
                request.Options.Validate();
                // CVPORT equals 1 when paper space is current, so the batch is refused before any
                // prompt.
                if (Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1) throw new ArgumentException("استخدم Model لإدراج التوقيع.");
                var points = new List<Point3d>(); List<ObjectId>? selected = null;
                if (request.SelectExisting) {
                    // The order of the resulting ObjectIds is the AutoCAD selection-set order; no extra sorting
                    // is allowed because sorting by X/Y could silently change the requested survey-point order.
                    var selection = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nاختر نقاطًا/بلوكات بترتيب مجموعة الاختيار: " }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Operator,"<OR"), new TypedValue((int)DxfCode.Start,"POINT"), new TypedValue((int)DxfCode.Start,"INSERT"), new TypedValue((int)DxfCode.Operator,"OR>") }));
                    // Returning inside try still runs the finally block, which regenerates and
                    // reports this message.
                    if (selection.Status != PromptStatus.OK) { result = "أُلغي الاختيار دون حفظ أو تصدير."; return; }
                    selected = selection.Value.GetObjectIds().ToList();
                    using var tr = doc.Database.TransactionManager.StartTransaction();
                    foreach (var id in selected) {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // When the id does not open as an Entity, owner stays null, so it fails
                        // the Model-space check as well.
                        var owner = e is null ? null : tr.GetObject(e.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                        if (owner is null || owner.Name != BlockTableRecord.ModelSpace) throw new ArgumentException("اختر عناصر مباشرة داخل Model فقط.");
                        // The filter admits only POINT and INSERT, so anything that is not a
                        // DBPoint is a block reference and contributes its insertion point.
                        points.Add(e is DBPoint p ? p.Position : ((BlockReference)e).Position);
                    }
                    SurveyCad.ValidatePoints(points, request.Options);
                }
                Point3d tableWcs;
                using (var tr = doc.Database.TransactionManager.StartTransaction()) {
                if (request.SelectExisting) { for (int i = 0; i < points.Count; i++) SurveyCad.PreviewPoint(doc.Database, tr, points[i], request.Options, i); doc.TransactionManager.QueueForGraphicsFlush(); doc.Editor.Regen(); }
                // Click mode stops at MaximumPoints; in selection mode the loop never runs.
                while (!request.SelectExisting && points.Count < SurveyCad.MaximumPoints) {
                    // checked makes an overflow past int.MaxValue throw into the outer catch; with
                    // StartNumber 1 and three points taken, the prompt asks for point 4.
                    int nextSerial = checked(request.Options.StartNumber + points.Count);
                    var opt = new PromptPointOptions("\nحدد النقطة " + nextSerial + "؛ Enter للجدول، Esc يلغي الدفعة كلها: ") { AllowNone = true };
                    var pr = doc.Editor.GetPoint(opt);
                    // AllowNone lets Enter return None, which ends input and moves on to the
                    // table.
                    if (pr.Status == PromptStatus.None) break;
                    if (pr.Status != PromptStatus.OK) { result = "أُلغيت الدفعة دون حفظ أو تصدير."; return; }
                    var wcsPoint = SurveyCad.PromptPointToWcs(pr.Value, doc.Editor.CurrentUserCoordinateSystem);
                    // A point within 1e-9 drawing units of an earlier one counts as a duplicate
                    // and is skipped without ending the loop.
                    if (points.Any(p => p.DistanceTo(wcsPoint) <= 1e-9)) { doc.Editor.WriteMessage("\nالنقطة مكررة؛ لم تُضف. اختر نقطة أخرى أو Enter لإنهاء الإدخال."); continue; }
                    points.Add(wcsPoint); SurveyCad.PreviewPoint(doc.Database, tr, wcsPoint, request.Options, points.Count - 1);
                    doc.TransactionManager.QueueForGraphicsFlush(); doc.Editor.Regen();
                }
                if (points.Count == 0) { result = "لم تُحدد أي نقطة؛ لم يتغير الرسم أو الملف."; return; }
                SurveyCad.ValidatePoints(points, request.Options);
                var tablePrompt = doc.Editor.GetPoint("\nحدد موضع جدول POINT NO / X / Y / Z؛ Esc يلغي الدفعة كلها: ");
                if (tablePrompt.Status != PromptStatus.OK) { result = "أُلغي موضع الجدول؛ لم تُحفظ الدفعة أو ملفها."; return; }
                tableWcs = SurveyCad.PromptPointToWcs(tablePrompt.Value, doc.Editor.CurrentUserCoordinateSystem);
                // Aborting rolls back everything the previews wrote through this transaction, so
                // the drawing keeps only what WriteBatch adds.
                tr.Abort();
                }
                var batch = SurveyCad.WriteBatch(doc.Database, points, request.Options, tableWcs, selected);
                doc.Editor.Regen(); // drop ephemeral preview marks so only durable numbers and the table remain
                result = "حُفظت " + batch.Rows.Count + " نقطة مرقمة وجدولها. الإحداثيات WCS بوحدات الرسم دون تحويل؛ دقة العرض " + request.Options.Decimals + " منازل، والقيم الأصلية محفوظة. الجدول لقطة وقت الإنشاء ولا يتحدث تلقائيًا بعد MOVE.";
                if (!string.IsNullOrWhiteSpace(request.ExportPath)) {
                    // An export failure is added to the message but leaves the drawing entities
                    // that were already written in place.
                    try { SurveyExport.WriteAtomic(request.ExportPath!, batch, request.Csv, true); result += "\nتم حفظ ملف " + (request.Csv ? "CSV" : "TXT") + ": " + request.ExportPath; }
                    catch (System.Exception ex) { result += "\nحُفظ الرسم، لكن تعذر حفظ ملف التصدير: " + ex.Message + ". لم يُتراجع عن عناصر الرسم."; }
                }
            } catch (System.Exception ex) { result = "تعذر إنشاء دفعة التوقيع: " + ex.Message; }
            finally {
                doc.Editor.Regen();
                // Completed hands the same text to the panel that queued the request, so its
                // status line shows the outcome.
                if (result.Length > 0) { doc.Editor.WriteMessage("\n" + result); request.Completed?.Invoke(result); }
            }
        }
    }
}

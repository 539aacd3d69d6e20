/*
 * Builds the panel for execution drawings and turns its inputs into work inside the drawing. The
 * panel keeps the document it was created for. Every button first checks access and that this
 * document is still the active one. The library and section buttons open modal windows directly.
 * The pick and callout buttons instead store a request in a static field and queue a command
 * string, so the work runs later in the document's command context. The callout command takes its
 * request, prompts for a reference entity and an optional scope, measures matches, asks for two
 * points, draws, and reports back to the panel's status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Valbeno.OfficeTools
{
    internal sealed class OfficeShopView : UserControl
    {
        internal OfficeShopView()
        {
            // Captured once. The checks below refuse to act if another drawing has become active
            // since the panel was built, so a stale panel never works on the wrong database.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var panel = new StackPanel();
            Content = panel;
            panel.Children.Add(new TextBlock
            {
                Text = "الرسومات التنفيذية",
                FontSize = 19,
                FontWeight = FontWeights.Bold
            });
            var units = new ComboBox();
            units.Items.Add("متر");
            units.Items.Add("مليمتر");
            // Index 1 means millimetres and becomes a factor of 1000 in every action; index 0
            // means metres with factor 1. Only a drawing whose INSUNITS is millimetres preselects
            // index 1; every other unit falls back to metres.
            units.SelectedIndex = doc?.Database.Insunits == UnitsValue.Millimeters ? 1 : 0;
            ToolControls.Field(panel, "وحدة الموديل", units);
            ToolControls.Button(panel, "مكتبة التفاصيل الجاهزة", () =>
            {
                AcademyAccess.Require();
                if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
                    throw new System.ArgumentException(
                        "افتح قسم الرسومات التنفيذية في الرسم الحالي.");
                Application.ShowModalWindow(new OfficeSectionLibraryView(
                    doc, units.SelectedIndex == 1 ? 1000 : 1));
            });
            ToolControls.Button(panel, "إنشاء تفصيلة قابلة للتعديل", () =>
            {
                AcademyAccess.Require();
                if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
                    throw new System.ArgumentException(
                        "افتح قسم الرسومات التنفيذية في الرسم الحالي.");
                Application.ShowModalWindow(new OfficeSectionView(doc,
                    units.SelectedIndex == 1 ? 1000 : 1, null, ObjectId.Null));
            });
            ToolControls.Button(panel, "تفصيلة من عنصر أو تعديل سكشن قائم", () =>
            {
                AcademyAccess.Require();
                if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
                    throw new System.ArgumentException(
                        "افتح قسم الرسومات التنفيذية في الرسم الحالي.");
                // The request is stored before the command is queued, because the queued command
                // runs only after this handler returns.
                OfficeSectionCommands.PickRequest = new SectionRequest
                {
                    Document = doc,
                    Units = units.SelectedIndex == 1 ? 1000 : 1
                };
                // The trailing space ends the command name like Enter. The flags activate the
                // document and suppress the command echo.
                doc.SendStringToExecute("MOTSECTIONPICK ", true, false, false);
            });
            ToolControls.Button(panel, "توليد تفاصيل المشروع", () =>
            {
                AcademyAccess.Require();
                if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
                    throw new System.ArgumentException(
                        "افتح قسم الرسومات التنفيذية في الرسم الحالي.");
                OfficeSectionBatch.Open(doc, units.SelectedIndex == 1 ? 1000 : 1);
            });
            var scale = ToolControls.Input("100");
            ToolControls.Field(panel, "رقم مقياس الطباعة 1:n", scale);
            var size = ToolControls.Input("2.5");
            ToolControls.Field(panel, "ارتفاع نص الكول آوت على الورق بالملليمتر", size);
            var category = new ComboBox();
            foreach (var item in new[]
            {
                "تلقائي من بند الرسم",
                "زراعة",
                "هاردسكيب",
                "فرش",
                "إضاءة"
            })
            {
                category.Items.Add(item);
            }
            category.SelectedIndex = 0;
            ToolControls.Field(panel, "تخصص ظهور الكول آوت في اللوحات", category);
            var entire = new CheckBox
            {
                Content = "حصر كل العناصر المماثلة الظاهرة في الـModel"
            };
            var connect = new CheckBox
            {
                Content = "توصيل مراكز البلوكات بخط واحد",
                IsChecked = true
            };
            var useName = new CheckBox
            {
                Content = "عرض الاسم بدل الكود للبند المرتبط"
            };
            panel.Children.Add(entire);
            panel.Children.Add(connect);
            panel.Children.Add(useName);
            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6)
            };
            // Validates the inputs, converts the paper text height to model units, and hands a
            // request to MOTCALLOUT.
            Action start = () =>
            {
                AcademyAccess.Require();
                if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
                    throw new System.ArgumentException(
                        "افتح قسم الرسومات التنفيذية في الرسم الحالي.");
                var scaleValue = ToolControls.Number(scale);
                var sizeValue = ToolControls.Number(size);
                // Zero or negative values stop here, before anything is queued.
                if (scaleValue <= 0 || sizeValue <= 0)
                    throw new System.ArgumentException("أدخل مقياسًا وارتفاع نص موجبين.");
                var modelUnits = units.SelectedIndex == 1 ? 1000.0 : 1.0;
                // TextHeight converts paper millimetres to model units. At 2.5 mm and 1:100 in a
                // metre drawing it is 2.5 × 100 × 1 / 1000 = 0.25; in a millimetre drawing it is
                // 2.5 × 100 × 1000 / 1000 = 250. The Category array follows the combo box order,
                // so the first, automatic entry maps to null.
                // Replaces any earlier request that was never consumed.
                OfficeShopCommands.Pending = new ShopCalloutRequest
                {
                    Document = doc,
                    Units = modelUnits,
                    TextHeight = sizeValue * scaleValue * modelUnits / 1000,
                    EntireDrawing = entire.IsChecked == true,
                    Connect = connect.IsChecked == true,
                    UseName = useName.IsChecked == true,
                    Category = new[]
                    {
                        null,
                        "Tree",
                        "Hardscape",
                        "Furniture",
                        "Lighting"
                    }[category.SelectedIndex],
                    Completed = text => status.Text = text
                };
                doc.SendStringToExecute("MOTCALLOUT ", true, false, false);
            };
            ToolControls.Button(panel, "إنشاء Callout لبلوكات أو هاتشات", start);
            panel.Children.Add(status);
        }
    }

    public sealed class OfficeShopCommands
    {
        /// <summary>
        /// One-shot handoff from the panel. It holds at most one request, and the command clears it
        /// on every run.
        /// </summary>
        internal static ShopCalloutRequest Pending;

        [CommandMethod("MOTCALLOUT", CommandFlags.Modal)]
        public void Callout()
        {
            // The request is taken and cleared before any check. A failed or cancelled run, or a
            // later MOTCALLOUT typed by hand, therefore never reuses it.
            var request = Pending;
            Pending = null;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (!AcademyAccess.CommandAllowed())
                return;
            // When the command is typed directly, or runs in a different drawing than the panel's,
            // it opens the Shop page instead of prompting.
            if (request == null || doc != request.Document)
            {
                PluginEntry.OpenPage("Shop");
                return;
            }
            var ed = doc.Editor;
            var db = doc.Database;
            try
            {
                OfficeDesignCommands.RequireUndo(db);
                // Requires model space and the World UCS. That way the points GetPoint returns,
                // which are in UCS coordinates, are also world coordinates.
                if (!db.TileMode || !ed.CurrentUserCoordinateSystem.IsEqualTo(
                    Matrix3d.Identity))
                    throw new ArgumentException(
                        "استخدم Model وUCS World قبل إنشاء الكول آوت.");
                var picked = ed.GetEntity("\nاختر بلوك أو هاتش مرجعي: ");
                // Cancelling any prompt returns before drawing and leaves the panel status
                // unchanged.
                if (picked.Status != PromptStatus.OK)
                    return;
                // Stays null when the whole-drawing option is on; otherwise it holds the user's
                // selection set.
                ObjectId[] scope = null;
                if (!request.EntireDrawing)
                {
                    var selected = ed.GetSelection(new PromptSelectionOptions
                    {
                        MessageForAdding =
                            "\nحدد نطاق المجموعة. سيتم حصر المطابق للعنصر المرجعي فقط: "
                    });
                    if (selected.Status != PromptStatus.OK)
                        return;
                    scope = selected.Value.GetObjectIds();
                }
                var data = OfficeShopCad.Measure(db, picked.ObjectId, scope,
                    request.Units, request.UseName);
                ed.WriteMessage("\n" + data.Label + " | " + data.Quantity);
                // The wording of the first prompt depends on whether the reference turned out to
                // be a block or a hatch.
                var first = ed.GetPoint(data.IsBlock
                        ? "\nاختر قرب البلوك الذي يبدأ منه الليدر: "
                        : "\nحدد نقطة اتصال الليدر بالهاتش: ");
                if (first.Status != PromptStatus.OK)
                    return;
                var second = ed.GetPoint("\nحدد مركز دائرة الكول آوت: ");
                if (second.Status != PromptStatus.OK)
                    return;
                OfficeShopCad.Draw(db, data, first.Value, second.Value,
                    request.TextHeight, request.Connect, request.Category);
                // The panel status receives the label, the quantity and the match count.
                request.Completed?.Invoke(data.Label + " | " + data.Quantity +
                    " | عناصر مطابقة: " + data.Count);
                ed.Regen();
            }
            catch (System.Exception ex)
            {
                // Any failure, including the model-space and UCS check, is shown both on the
                // command line and in the panel status.
                ed.WriteMessage("\n" + ex.Message);
                request.Completed?.Invoke(ex.Message);
            }
        }
    }
}

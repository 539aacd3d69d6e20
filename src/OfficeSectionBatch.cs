/*
 * Turns counted drawing items into editable detail entries, shows them in a modal WPF grid, and
 * lays out the resulting section drawings in model space. Entries reads the quantities and, for
 * items whose IsPergola is true, scans model space for placed block references to find each
 * distinct drawn size. Open shows the entries and writes the user's edits back into each entry's
 * SectionOptions. It then builds SectionDrawing objects, stores them in
 * OfficeSectionCommands.Pending and queues the MOTSECTION command. Draw places a batch of drawings
 * three per row, left to right and top to bottom, from a given origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Valbeno.OfficeTools;

internal static class OfficeSectionBatch
{
    /// <summary>
    /// One grid row, bound by property name to the DataGrid columns in Open. Name, Height and
    /// Spread stay as edited strings and are parsed into Options only when drawings are generated.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly SectionOptions Options;
        public bool Include { get; set; } = true;
        public string Code { get; }
        public string Name { get; set; }
        public string Category { get; }
        public string Height { get; set; }
        public string Spread { get; set; }

        internal Entry(OfficeItem item, SectionOptions options)
        {
            Options = options;
            Code = item.Code;
            // A detail category from the plant profile takes precedence over the item's own
            // category.
            Category = SectionPlantProfile.ForOptions(options)?.DetailCategory ?? item.Category;
            // Plant rows start from the option's item name. Kind 7 gets its size appended, for
            // example "… — 2.5 x 3 m", and other kinds use the library name alone.
            Name = item.IsPlant ? options.ItemName ?? ""
                : options.Kind == 7 ? SectionLibrary.Names[options.Kind] + " — "
                    + F(options.Width) + " x " + F(options.Depth) + " m" : SectionLibrary.Names[options.Kind];
            Height = F(options.Height);
            // Spread is only shown for kinds 0 to 2, matching the kinds whose spread is parsed
            // back at generation.
            Spread = options.Kind <= 2 ? F(options.Spread) : "";
        }

        /// <summary>
        /// Zero or negative values show as an empty cell so missing sizes stand out. Positive
        /// values keep at most three decimals in invariant culture, so 1.23456 becomes "1.235".
        /// </summary>
        private static string F(double value) => value > 0
            ? value.ToString("0.###", CultureInfo.InvariantCulture) : "";
    }

    internal static List<Entry> Entries(IEnumerable<OfficeQuantity> quantities, Database? db = null)
    {
        var result = new List<Entry>();
        // Rows with zero or negative quantity produce no entry.
        List<OfficeQuantity> rows = quantities.Where(row => row.Quantity > 0).ToList();
        List<OfficeItem> pergolas = rows.Where(q => q.Item.IsPergola).Select(q => q.Item).ToList();
        var drawnSizes = new Dictionary<string, HashSet<Tuple<double, double>>>();
        if (db != null && pergolas.Count > 0)
        {
            // Both lookups need distinct keys: a repeated Id, or two items mapping to the same
            // layer ignoring case, makes ToDictionary throw before the scan starts.
            Dictionary<string, OfficeItem> byLink = pergolas.ToDictionary(item => item.Id);
            Dictionary<string, OfficeItem> byLayer = pergolas.ToDictionary(
                OfficeStandard.LayerFor, StringComparer.OrdinalIgnoreCase);
            using Transaction transaction = db.TransactionManager.StartTransaction();
            var model = (BlockTableRecord)transaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)!;
            foreach (ObjectId id in model)
            {
                // Table derives from BlockReference in AutoCAD, so it is excluded explicitly.
                if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference
                    || reference is Table)
                {
                    continue;
                }
                string? linked = OfficeCad.LinkedItemId(reference, transaction);
                OfficeItem? item;
                // A reference carrying a link is matched only by that id and never falls back to
                // its layer. Unlinked references are matched by layer name.
                if (linked != null ? !byLink.TryGetValue(linked, out item)
                    : !byLayer.TryGetValue(reference.Layer, out item))
                {
                    continue;
                }
                if (!drawnSizes.TryGetValue(item.Id, out HashSet<Tuple<double, double>>? sizes))
                {
                    drawnSizes.Add(item.Id, sizes = new HashSet<Tuple<double, double>>());
                }
                // Scale factors are converted to metres and rounded to six places so tiny floating
                // differences collapse in the set. For example, a scale of 2500 with 1000 drawing
                // units per metre records 2.5 m.
                sizes.Add(Tuple.Create(
                    Math.Round(Math.Abs(reference.ScaleFactors.X) / item.DrawingUnitsPerMeter, 6),
                    Math.Round(Math.Abs(reference.ScaleFactors.Y) / item.DrawingUnitsPerMeter, 6)));
            }
        }
        foreach (OfficeQuantity row in rows)
        {
            try
            {
                // An item found drawn gets one entry per distinct size, ordered by width and then
                // depth. FromItem is called again for each size so every entry has its own options
                // to adjust.
                if (drawnSizes.TryGetValue(row.Item.Id, out HashSet<Tuple<double, double>>? sizes))
                {
                    foreach (Tuple<double, double> size in sizes.OrderBy(d => d.Item1).ThenBy(d => d.Item2))
                    {
                        SectionOptions options = OfficeSectionCommands.FromItem(row.Item);
                        options.Width = size.Item1;
                        options.Depth = size.Item2;
                        result.Add(new Entry(row.Item, options));
                    }
                    continue;
                }
                result.Add(new Entry(row.Item, OfficeSectionCommands.FromItem(row.Item)));
            }
            catch (ArgumentException)
            {
            }
        }
        return result;
    }

    internal static void Open(Document doc, double units)
    {
        List<Entry> entries;
        // The database is only read inside the document lock, and the lock is released before the
        // modal window opens.
        using (doc.LockDocument())
        {
            entries = Entries(OfficeCad.Quantities(doc.Database), doc.Database);
        }
        if (entries.Count == 0)
        {
            OfficeProjectLogo.Warn(
                "تفاصيل المشروع", "لا توجد عناصر محسوبة يمكن توليد قطاعات لها.");
            return;
        }
        var window = new Window
        {
            Title = "توليد تفاصيل المشروع",
            Width = 930, Height = 635, MinWidth = 670, MinHeight = 450,
            FlowDirection = FlowDirection.RightToLeft,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new DockPanel { Margin = new Thickness(13) };
        window.Content = panel;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        // Index 0 is the "All" choice. The remaining items are the distinct entry categories in
        // first-seen order.
        var filter = new ComboBox
        {
            ItemsSource = (new[] { "All" })
                .Concat(entries.Select(e => e.Category).Distinct()).ToList(),
            SelectedIndex = 0
        };
        ToolControls.Field(header, "التصنيف", filter);
        header.Children.Add(new TextBlock
        {
            Text = "اختار البنود أو صفّي التصنيف قبل التوليد. عدّل الارتفاع والانتشار الناقصين بالمتر.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 9)
        });
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        var actions = new WrapPanel();
        footer.Children.Add(actions);
        var selectActions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(selectActions);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false
        };
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "اختيار",
            Binding = new System.Windows.Data.Binding("Include")
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            }
        });
        void Col(string headerText, string property, bool readOnly, DataGridLength width)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = headerText,
                Binding = new System.Windows.Data.Binding(property),
                IsReadOnly = readOnly,
                Width = width
            });
        }
        Col("الكود", nameof(Entry.Code), true, new DataGridLength(80));
        Col("الاسم بالإنجليزي", nameof(Entry.Name), false, new DataGridLength(1, DataGridLengthUnitType.Star));
        Col("التصنيف", nameof(Entry.Category), true, new DataGridLength(120));
        Col("الارتفاع م", nameof(Entry.Height), false, new DataGridLength(110));
        Col("الانتشار م", nameof(Entry.Spread), false, new DataGridLength(110));
        panel.Children.Add(grid);
        // Recomputed on every call, so it always reflects the current filter choice.
        List<Entry> Visible() => entries.Where(e =>
            filter.SelectedIndex == 0 || e.Category == (string)filter.SelectedItem).ToList();
        void Refresh() => grid.ItemsSource = Visible();
        // Pending cell and row edits must reach the Entry objects before anything reads them. If
        // either commit fails, the calling action is abandoned.
        bool Commit() => grid.CommitEdit(DataGridEditingUnit.Cell, true)
            && grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only the rows passing the current filter change. Rebinding afterwards makes the grid
        // show the new check states.
        void Mark(bool selected)
        {
            if (!Commit())
            {
                return;
            }
            foreach (Entry entry in Visible())
            {
                entry.Include = selected;
            }
            Refresh();
        }
        ToolControls.Button(selectActions, "اختيار الظاهر", () => Mark(true));
        ToolControls.Button(selectActions, "إلغاء اختيار الظاهر", () => Mark(false));
        filter.SelectionChanged += (_, _) =>
        {
            if (Commit())
            {
                Refresh();
            }
        };
        Refresh();
        ToolControls.Button(footer, "توليد البنود الظاهرة المحددة في Model", () =>
        {
            if (!Commit())
            {
                return;
            }
            // Hidden rows are never generated, even if they are checked.
            List<Entry> chosen = Visible().Where(e => e.Include).ToList();
            if (chosen.Count == 0)
            {
                OfficeProjectLogo.Warn("تفاصيل المشروع", "اختار بندًا واحدًا على الأقل.");
                return;
            }
            var drawings = new List<SectionDrawing>();
            var invalid = new List<string>();
            // Each chosen entry is validated in turn. Every failure is collected with the entry
            // code so all problems are reported together.
            foreach (Entry entry in chosen)
            {
                try
                {
                    entry.Options.Height = OfficeSectionCommands.Measurement(entry.Height);
                    if (entry.Options.Kind <= 2)
                    {
                        entry.Options.Spread = OfficeSectionCommands.Measurement(entry.Spread);
                    }
                    // Kinds 0 to 4 need a non-empty name without Arabic text, and the trimmed name
                    // becomes the item name on the drawing.
                    if (entry.Options.Kind <= 4)
                    {
                        if (string.IsNullOrWhiteSpace(entry.Name) || SectionLibrary.HasArabic(entry.Name))
                        {
                            throw new ArgumentException("أدخل الاسم الإنجليزي أو العلمي للنبات.");
                        }
                        entry.Options.ItemName = entry.Name.Trim();
                    }
                    drawings.Add(SectionDrawing.Build(entry.Options));
                }
                catch (ArgumentException ex)
                {
                    invalid.Add(entry.Code + " — " + ex.Message);
                }
            }
            // One invalid entry cancels the whole batch, and nothing is drawn.
            if (invalid.Count > 0)
            {
                OfficeProjectLogo.Warn("راجع مقاسات البنود", string.Join("\n", invalid));
                return;
            }
            AcademyAccess.Require();
            // The built drawings travel to the queued command through this static field together
            // with the document and unit scale.
            OfficeSectionCommands.Pending = new SectionRequest
            {
                Document = doc,
                Batch = drawings,
                Units = units
            };
            window.Close();
            // The trailing space ends the command string. The command runs after the modal window
            // has closed.
            doc.SendStringToExecute("MOTSECTION ", true, false, false);
        });
        Application.ShowModalWindow(window);
    }

    /// <summary>
    /// Drawing coordinates are in metres and are multiplied by units when placed. Each drawing
    /// needs at least one stroke point and one label, because Min and Max throw on an empty
    /// sequence. The returned ids follow the order of the drawings.
    /// </summary>
    internal static IReadOnlyList<ObjectId> Draw(
        Database db, IReadOnlyList<SectionDrawing> drawings, Point3d origin, double units)
    {
        var ids = new List<ObjectId>();
        // cursor is the left edge of the next drawing in the current row, row is that row's top
        // edge, and rowHeight is the tallest drawing placed in it so far.
        double cursor = 0;
        double row = 0;
        double rowHeight = 0;
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            foreach (SectionDrawing drawing in drawings)
            {
                List<Point2d> points = drawing.Strokes.SelectMany(s => s.Points).ToList();
                double minX = Math.Min(points.Min(p => p.X),
                    drawing.Labels.Min(l => l.Position.X));
                // Label width is estimated as characters × text height × 0.72, and labels count
                // one text height above and below their position.
                double maxX = Math.Max(points.Max(p => p.X),
                    drawing.Labels.Max(l => l.Position.X + l.Text.Length * l.Height * .72));
                double minY = Math.Min(points.Min(p => p.Y),
                    drawing.Labels.Min(l => l.Position.Y - l.Height));
                double maxY = Math.Max(points.Max(p => p.Y),
                    drawing.Labels.Max(l => l.Position.Y + l.Height));
                // The offset moves the drawing's own bounds so its left edge sits at cursor and
                // its top at row.
                Point3d insertion = origin + new Vector3d(
                    (cursor - minX) * units, (row - maxY) * units, 0);
                ids.Add(OfficeSectionCommands.Draw(db, drawing, insertion, units));
                // Drawings are separated by 0.65. With widths 2 and 3, the first three start at 0,
                // 2.65 and 6.65.
                cursor += (maxX - minX) + .65;
                rowHeight = Math.Max(rowHeight, maxY - minY);
                // After every third drawing the next row starts at the left, 0.65 below the
                // tallest drawing of the row just finished.
                if (ids.Count % 3 == 0)
                {
                    cursor = 0;
                    row -= rowHeight + .65;
                    rowHeight = 0;
                }
            }
            // The nested Draw calls run while this transaction is open, and committing it keeps
            // their work.
            transaction.Commit();
        }
        return ids;
    }
}

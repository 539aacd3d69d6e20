/*
 * Reads the site items of one category from two XML catalogues stored beside the assembly and
 * builds a WPF window in which the user narrows them by free text and three dropdowns, then passes
 * the selection to a callback. Add turns chosen entries into OfficeItem records for a drawing. It
 * reuses any item already linked to the same catalogue id and gives new ones a unique code and a
 * symbol block. CreateItem maps an entry's fields onto an item. CreateCustomHatch reloads the
 * Hardscape catalogue to find an item's entry again and clones its hatch sample from the symbol
 * drawing. No state is kept between calls, so every Load rereads both files from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools;

static class OfficeSiteCatalog
{
    /// <summary>
    /// Resolved from the executing assembly's location, so both catalogue files and the symbol
    /// drawing must be deployed in the same folder as the add-in.
    /// </summary>
    static string Folder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    internal static string SymbolDrawing => Path.Combine(Folder, "site-legend-symbols.dwg");

    /// <summary>
    /// Items from the legend file come before those from the market file, and the category
    /// attribute must match exactly, case included. Missing attributes get defaults: colour and
    /// size become "", family "Legend", scale 1, angle 0, lengths 0 and colour index 7. Most other
    /// text fields stay null. The nullable numeric casts parse invariantly and throw on malformed
    /// text.
    /// </summary>
    internal static List<OfficeSiteCatalogEntry> Load(string category)
    {
        // Not an iterator, so each file is loaded and its root checked at the moment Read is
        // called, before any filtering runs.
        IEnumerable<XElement> Read(string file)
        {
            var docRoot = XDocument.Load(Path.Combine(Folder, file)).Root;
            // A root other than siteCatalog, or any version other than "1", rejects the whole
            // catalogue instead of skipping that file.
            if (docRoot?.Name != "siteCatalog" || (string)docRoot.Attribute("version") != "1")
                throw new InvalidDataException("إصدار مكتبة بنود الموقع غير مدعوم.");

            return docRoot.Elements("item");
        }

        return Read("site-legend-catalog.xml")
            .Concat(Read("site-market-catalog.xml"))
            .Where(e => (string)e.Attribute("category") == category)
            .Select(e => new OfficeSiteCatalogEntry
            {
                Id = (string)e.Attribute("id"),
                Category = category,
                Code = (string)e.Attribute("code"),
                Name = (string)e.Attribute("name"),
                Description = (string)e.Element("description") ?? "",
                Color = (string)e.Attribute("color") ?? "",
                Size = (string)e.Attribute("size") ?? "",
                Symbol = (string)e.Attribute("symbol"),
                Pattern = (string)e.Attribute("pattern"),
                CustomSample = (string)e.Attribute("customSample"),
                Family = (string)e.Attribute("family") ?? "Legend",
                Brand = (string)e.Attribute("brand"),
                Model = (string)e.Attribute("model"),
                Specs = (string)e.Attribute("specs"),
                SourceUrl = (string)e.Attribute("sourceUrl"),
                Aliases = (string)e.Attribute("aliases"),
                Glyph = (string)e.Attribute("glyph"),
                Market = (string)e.Attribute("market"),
                LengthMeters = (double?)e.Attribute("lengthMeters") ?? 0,
                WidthMeters = (double?)e.Attribute("widthMeters") ?? 0,
                PatternScale = (double?)e.Attribute("scaleMeters") ?? 1,
                PatternAngle = (double?)e.Attribute("angle") ?? 0,
                Aci = (short)((int?)e.Attribute("aci") ?? 7)
            })
            .ToList();
    }

    /// <summary>
    /// Builds the window but does not show it. add receives the selected entries, and the window
    /// closes only after add returns. Passing place adds a second tab hosting the furniture studio,
    /// whose plan goes to place before the window closes.
    /// </summary>
    internal static Window CreateWindow(
        string category,
        Action<List<OfficeSiteCatalogEntry>> add,
        Action<OfficeFurniturePlan> place = null)
    {
        var entries = Load(category);
        var window = new Window
        {
            Title = "مكتبة " + OfficeDesignView.CategoryLabel(category).Split('—')[0].Trim(),
            Width = 1010,
            Height = 600,
            MinWidth = 650,
            MinHeight = 420,
            FlowDirection = FlowDirection.RightToLeft,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var root = new DockPanel { Margin = new Thickness(15) };
        var filterArea = new StackPanel();
        DockPanel.SetDock(filterArea, Dock.Top);
        root.Children.Add(filterArea);
        var search = new TextBox { MinHeight = 29, Margin = new Thickness(0, 0, 0, 8) };
        ToolControls.Field(filterArea, "بحث بالاسم أو الشركة أو الموديل أو المواصفة", search);

        var filters = new Grid();
        // Each call appends a new grid column, so the dropdowns sit side by side in call order
        // with equal widths. The first item's empty Tag means "no filter". Blank values are
        // dropped, duplicates are removed, and the rest are sorted by the current culture.
        ComboBox Filter(string label, string all, IEnumerable<string> values)
        {
            var panel = new StackPanel { Margin = new Thickness(4, 0, 4, 6) };
            filters.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(panel, filters.ColumnDefinitions.Count - 1);
            filters.Children.Add(panel);
            var box = new ComboBox { MinHeight = 26 };
            box.Items.Add(new ComboBoxItem { Content = all, Tag = "" });
            foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v))
                                        .Distinct()
                                        .OrderBy(v => v, StringComparer.CurrentCulture))
                box.Items.Add(new ComboBoxItem { Content = value, Tag = value });
            box.SelectedIndex = 0;
            ToolControls.Field(panel, label, box);
            return box;
        }

        var family = Filter("نوع البند", "كل الأنواع", entries.Select(e => e.Family));
        var market = Filter("السوق", "كل الأسواق", entries.Select(e => e.Market));
        var brand = Filter("الشركة", "كل الشركات", entries.Select(e => e.Brand));
        filterArea.Children.Add(filters);

        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var details = new TextBox { TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
            MaxHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 8) };
        footer.Children.Add(details);

        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            IsReadOnly = true,
            EnableRowVirtualization = true,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow
        };
        // The cell text is forced left-to-right inside the right-to-left window, so codes, models
        // and sizes keep their own reading order.
        void Column(string label, string field, DataGridLength width)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = label,
                Binding = new Binding(field),
                ElementStyle = style,
                Width = width
            });
        }

        Column("كود المصدر", nameof(OfficeSiteCatalogEntry.Code), new DataGridLength(85));
        Column("اسم البند", nameof(OfficeSiteCatalogEntry.Name), new DataGridLength(1, DataGridLengthUnitType.Star));
        Column("الشركة", nameof(OfficeSiteCatalogEntry.Brand), new DataGridLength(130));
        // Lighting entries get no colour column, and every other category shows one.
        if (category != "Lighting")
            Column("اللون", nameof(OfficeSiteCatalogEntry.Color), new DataGridLength(100));
        Column("الموديل", nameof(OfficeSiteCatalogEntry.Model), new DataGridLength(115));
        Column("السوق", nameof(OfficeSiteCatalogEntry.Market), new DataGridLength(70));
        Column("المقاس", nameof(OfficeSiteCatalogEntry.Size), new DataGridLength(140));
        Column("الرمز", nameof(OfficeSiteCatalogEntry.DrawingSymbol), new DataGridLength(90));

        // The handler only launches the link after TrySource accepts it, so a stale or non-https
        // URL is never opened.
        void Source()
        {
            if (TrySource(grid.SelectedItem as OfficeSiteCatalogEntry, out var source))
                Process.Start(new ProcessStartInfo(source.AbsoluteUri) { UseShellExecute = true });
        }
        var sourceButton = ToolControls.Button(footer, "فتح صفحة المنتج أو الكتالوج", Source);
        sourceButton.IsEnabled = false;
        // Material photos exist only for Hardscape. For every other category the preview panel is
        // never created and the selection handler skips the photo lookup.
        OfficePlantPhotos photos = category == "Hardscape"
            ? new OfficePlantPhotos(materials: true) : null;
        var materialPreview = new Image { Height = 174 };
        var materialCredit = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        if (photos != null)
        {
            var preview = new StackPanel { Width = 194, Margin = new Thickness(10, 0, 0, 0) };
            preview.Children.Add(materialPreview);
            preview.Children.Add(materialCredit);
            DockPanel.SetDock(preview, Dock.Left);
            root.Children.Add(preview);
            // Called with null before any row is selected, so the preview starts out with no
            // matched photo.
            OfficeMaterialPhotos.ShowPreview(materialPreview, materialCredit, null);
        }
        // Details, photo and the link button follow SelectedItem, which is a single row even when
        // several rows are selected. The details text joins description, specs, a colour line and
        // the URL, and skips any blank part.
        grid.SelectionChanged += (o, e) =>
        {
            var selected = grid.SelectedItem as OfficeSiteCatalogEntry;
            sourceButton.IsEnabled = TrySource(selected, out _);
            if (photos != null)
                OfficeMaterialPhotos.ShowPreview(materialPreview, materialCredit,
                    photos.Find(OfficePlantPhotos.MaterialKey(selected?.Id)));
            details.Text = selected == null ? "حدد بندًا أو عدة بنود باستخدام Ctrl أو Shift." :
                string.Join("\n",
                    new[] { selected.Description, selected.Specs,
                            string.IsNullOrWhiteSpace(selected.Color) ? null : "اللون والتشطيب — " + selected.Color,
                            selected.SourceUrl }
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
        };
        ToolControls.Button(footer, "إضافة البنود المحددة إلى الرسم", () =>
        {
            var selected = grid.SelectedItems.Cast<OfficeSiteCatalogEntry>().ToList();
            // An empty selection raises an exception before add is called, so the window stays
            // open.
            if (selected.Count == 0) throw new ArgumentException("اختر بندًا واحدًا أو أكثر.");
            add(selected);
            window.Close();
        });
        details.Text = "حدد بندًا أو عدة بنود باستخدام Ctrl أو Shift.";

        // The search text is split on whitespace, and every word must appear case-insensitively
        // somewhere in the joined fields. With an empty box the word list is empty and All is
        // true, so every row passes. For example, "bench oak" keeps an entry whose Name contains
        // "Bench" and whose Color contains "Oak". Null fields join as empty text.
        void Refresh()
        {
            var words = search.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var type = (string)((ComboBoxItem)family.SelectedItem).Tag;
            var region = (string)((ComboBoxItem)market.SelectedItem).Tag;
            var supplier = (string)((ComboBoxItem)brand.SelectedItem).Tag;
            // The three dropdowns combine as AND, and an empty Tag switches that test off. A fresh
            // list is assigned on every change, which also clears the current selection.
            grid.ItemsSource = entries.Where(entry => type.Length == 0 || type == entry.Family)
                .Where(entry => region.Length == 0 || region == entry.Market)
                .Where(entry => supplier.Length == 0 || supplier == entry.Brand)
                .Where(entry => words.All(word => string.Join(" ",
                    entry.Name, entry.Code, entry.Family, entry.Description,
                    entry.Color, entry.Size, entry.Brand, entry.Market,
                    entry.Model, entry.Specs, entry.Aliases).IndexOf(word,
                    StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
        }

        search.TextChanged += (o, e) => Refresh();
        family.SelectionChanged += (o, e) => Refresh();
        brand.SelectionChanged += (o, e) => Refresh();
        market.SelectionChanged += (o, e) => Refresh();
        // Fills the grid once, because none of the handlers above fire until the user changes
        // something.
        Refresh();

        // Added last so the DockPanel gives the grid the space left after the top, bottom and
        // left-docked panels.
        root.Children.Add(grid);
        if (place == null)
            window.Content = root;
        else
        {
            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "مكتبة الفرش", Content = root });
            tabs.Items.Add(new TabItem
            {
                Header = "فرش ديناميكي",
                Content = new OfficeFurnitureStudio(plan =>
                {
                    place(plan);
                    window.Close();
                })
            });
            window.Content = tabs;
        }

        return window;
    }

    /// <summary>
    /// A null entry or a missing or relative URL gives false. Only the https scheme is accepted, so
    /// an http link leaves the button disabled.
    /// </summary>
    static bool TrySource(OfficeSiteCatalogEntry entry, out Uri source)
        => Uri.TryCreate(entry?.SourceUrl, UriKind.Absolute, out source) &&
           source.Scheme == Uri.UriSchemeHttps;

    internal static OfficeItem CreateItem(
        OfficeSiteCatalogEntry entry, string code, double units)
    {
        // Brand and model are appended after " — " when either is present; for example, Name
        // "Bench", Brand "Acme" and Model "M1" give the sheet name "Bench — Acme M1".
        var details = string.Join(" ", new[] { entry.Brand, entry.Model }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        var item = new OfficeItem
        {
            SiteCatalogId = entry.Id,
            Category = entry.Category,
            Code = code,
            SheetName = details.Length == 0 ? entry.Name : entry.Name + " — " + details,
            Description = details.Length == 0 ? entry.Description : entry.Description + " — " + details,
            Remarks = entry.Specs ?? "",
            Color = entry.Color,
            Size = entry.Size,
            Aci = entry.Aci,
            DrawingUnitsPerMeter = units,
            HatchPattern = string.IsNullOrEmpty(entry.Pattern) ? "ANSI31" : entry.Pattern,
            HatchScale = string.IsNullOrEmpty(entry.Pattern)
                ? 1 : entry.PatternScale * units,
            HatchAngleDegrees = entry.PatternAngle
        };
        // Only the "pergola" glyph carries the catalogue's length and width into the item.
        if (entry.Glyph == "pergola")
            item.SetPergolaDimensions(entry.LengthMeters, entry.WidthMeters);
        return item;
    }

    /// <summary>
    /// Returns null unless the item is Hardscape, still linked to a catalogue entry that has a
    /// custom sample, and still uses that entry's pattern (case-insensitive), so an item whose
    /// pattern was changed falls back. The returned hatch belongs to no database, and the caller
    /// must dispose it or add it somewhere.
    /// </summary>
    internal static Hatch CreateCustomHatch(
        Database destination, OfficeItem item, double legendScale)
    {
        if (item.Category != "Hardscape" || string.IsNullOrEmpty(item.SiteCatalogId))
            return null;
        var entry = Load("Hardscape").FirstOrDefault(row => row.Id == item.SiteCatalogId);

        if (entry == null || string.IsNullOrEmpty(entry.CustomSample) ||
            !string.Equals(entry.Pattern, item.HatchPattern, StringComparison.OrdinalIgnoreCase))
            return null;

        using (var source = new Database(false, true))
        {
            source.ReadDwgFile(SymbolDrawing, FileOpenMode.OpenForReadAndAllShare, false, null);
            // CloseInput(true) reads the whole drawing into memory before the sample block is
            // looked up.
            source.CloseInput(true);
            using (var tr = source.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                var sampleName = "MOT_SITE_HATCH_" + entry.CustomSample;
                if (!table.Has(sampleName))
                    throw new InvalidDataException("عينة هاتش Legend مفقودة: " + entry.Code);

                // Single throws unless the sample block contains exactly one hatch.
                var original = ((BlockTableRecord)tr.GetObject(table[sampleName], OpenMode.ForRead))
                    .Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead))
                    .OfType<Hatch>()
                    .Single();
                var hatch = (Hatch)original.Clone();
                try
                {
                    // Extents are taken before any transform, so the sample's lower-left corner is
                    // moved to the origin and scaling and rotation pivot there.
                    var extents = hatch.GeometricExtents;
                    hatch.TransformBy(Matrix3d.Displacement(Point3d.Origin - extents.MinPoint));
                    // Rescales from the sample's own pattern scale to the item's scale times the
                    // legend scale; for example, item 500, legend 1 and sample 250 give a factor
                    // of 2.
                    hatch.TransformBy(Matrix3d.Scaling(
                        item.HatchScale * legendScale / original.PatternScale, Point3d.Origin));
                    // Turns the requested degrees into radians and subtracts the clone's current
                    // angle. A request of 45° on a sample at 0 rotates by π/4.
                    var rotation = item.HatchAngleDegrees * Math.PI / 180.0 - hatch.PatternAngle;
                    hatch.TransformBy(Matrix3d.Rotation(
                        rotation, Vector3d.ZAxis, Point3d.Origin));
                    // Removes loops from the last index down, leaving the pattern settings without
                    // any boundary.
                    while (hatch.NumberOfLoops > 0)
                        hatch.RemoveLoopAt(hatch.NumberOfLoops - 1);
                    hatch.SetDatabaseDefaults(destination);
                    return hatch;
                }
                catch
                {
                    // The clone is disposed only on failure; on success ownership passes to the
                    // caller.
                    hatch.Dispose();
                    throw;
                }
            }
        }
    }

    internal static List<OfficeItem> Add(
        Database db, IEnumerable<OfficeSiteCatalogEntry> entries, double units)
    {
        // Runs before the drawing is read, so nothing is loaded or changed when the check throws.
        AcademyAccess.Require();
        var existing = OfficeCad.Load(db, includeExcluded: true);
        // Holds the normalised codes of every existing item, hidden ones included, compared
        // case-insensitively. New codes are added to it as they are assigned, so two entries in
        // one call cannot receive the same code.
        var used = new HashSet<string>(
            existing.Select(item => OfficeStandard.Key(item.Code)),
            StringComparer.OrdinalIgnoreCase);

        var added = new List<OfficeItem>();
        // Repeated ids in the selection are collapsed to their first entry, so each catalogue id
        // is processed once.
        foreach (var entry in entries.GroupBy(item => item.Id).Select(group => group.First()))
        {
            var current = existing.FirstOrDefault(item => item.SiteCatalogId == entry.Id);
            if (current != null)
            {
                // An existing lighting item whose block still has the generated MOT_SITE_LIGHT_
                // name gets its symbol rebuilt from the glyph.
                if (entry.Category == "Lighting" &&
                    current.BlockName == "MOT_SITE_LIGHT_" + current.Id &&
                    !string.IsNullOrEmpty(entry.Glyph))
                    OfficeSiteSymbols.Create(db, current, entry.Glyph, 0, 0, true);
                // An excluded item is switched back on and saved. It is returned with the new
                // items instead of being duplicated.
                if (current.Excluded != 0)
                {
                    current.Excluded = 0;
                    OfficeCad.Save(db, current);
                }
                added.Add(current);
                continue;
            }
            // The stored code is the normalised key of the catalogue code, not the raw code.
            var key = OfficeStandard.Key(entry.Code);
            if (!used.Add(key))
            {
                // When that key is taken, the first free code from 001 to 999 with prefix H
                // (Hardscape), F (Furniture) or L (anything else) is used. For example, if H001 is
                // taken, H002 is chosen. used.Add both tests and reserves the code.
                var prefix = entry.Category == "Hardscape" ? "H"
                    : entry.Category == "Furniture" ? "F" : "L";
                key = Enumerable.Range(1, 999)
                    .Select(n => prefix + n.ToString("000", CultureInfo.InvariantCulture))
                    .FirstOrDefault(used.Add);
                if (key == null)
                    throw new ArgumentException("لا يوجد كود متاح للبند " + entry.Name);
            }

            var item = CreateItem(entry, key, units);
            // Measured items get no block. Otherwise a named symbol from the legend drawing takes
            // priority over a generated glyph, and an entry with neither keeps no block name.
            if (!item.IsMeasured && !string.IsNullOrEmpty(entry.Symbol))
                item.BlockName = OfficeCad.ImportBlock(
                    db, item, SymbolDrawing, entry.Symbol);
            else if (!item.IsMeasured && !string.IsNullOrEmpty(entry.Glyph))
                item.BlockName = OfficeSiteSymbols.Create(
                    db, item, entry.Glyph, entry.LengthMeters, entry.WidthMeters, false);
            // Each new item is saved as soon as it is built. The returned list holds reused and
            // new items in selection order.
            OfficeCad.Save(db, item);
            added.Add(item);
        }

        return added;
    }
}

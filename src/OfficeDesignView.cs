/*
 * The Design page and the Tables page, built in code like AcademyAccess.Page, and the category
 * names that the tables, the estimate, the item window and the catalogues show: each key of
 * OfficeStandard.Categories as "عربي — English". The class is static so that those names load
 * without WPF. Each page action builds an OfficeActionRequest for the drawing the page was built
 * for, stores it in OfficeDesignCommands.Pending and queues MOTOFFICEACTION; the plant layer link
 * and plant table go the same way through PlantCadStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Valbeno.OfficeTools;
internal static partial class OfficeDesignView
{
    /// <summary>
    /// Keys are compared ordinally, so only an exact spelling and casing gets an Arabic name:
    /// "tree" comes back from CategoryLabel unchanged.
    /// </summary>
    static readonly Dictionary<string, string> Arabic = new(StringComparer.Ordinal)
    {
        ["Tree"] = "أشجار", ["Palm"] = "نخيل", ["Shrub"] = "شجيرات", ["Ground cover"] = "مغطيات تربة", ["Turf"] = "نجيل",
        ["Hedge"] = "أسيجة نباتية", ["Succulent"] = "عصاريات", ["Bonsai"] = "بونساي", ["Flower"] = "زهور", ["Ornamental grass"] = "حشائش زينة",
        ["Hardscape"] = "عناصر صلبة", ["Furniture"] = "فرش الموقع", ["Lighting"] = "إضاءة", ["Climber"] = "متسلقات", ["Aquatic"] = "نباتات مائية", ["Other plant"] = "نباتات أخرى",
    };
    /// <summary>
    /// "عربي — English" for a key of OfficeStandard.Categories; an unknown key comes back as given.
    /// </summary>
    internal static string CategoryLabel(string category) => category != null && Arabic.TryGetValue(category, out var label) ? label + " — " + category : category;
    /// <summary>
    /// The categories that OfficeItem.IsPlant accepts, in OfficeStandard order.
    /// </summary>
    internal static readonly IReadOnlyList<string> PlantCategories = OfficeStandard.Categories.Where(c => new OfficeItem { Category = c }.IsPlant).ToList();

    /// <summary>
    /// The item fields that the page edits; doubles go through ToolControls.Number.
    /// </summary>
    static readonly (string Label, string Name)[] Fields =
    {
        ("الرمز", "Code"), ("الاسم العلمي", "Botanical"), ("الاسم الشائع", "Common"), ("الوصف", "Description"),
        ("الارتفاع", "Height"), ("الانتشار", "Spread"), ("الجذع", "Trunk"), ("الكثافة", "Density"), ("ملاحظات", "Remarks"),
        ("طريقة الحصر: Auto أو Count أو Area أو Length", "Measurement"), ("نمط الهاتش", "HatchPattern"),
        ("مقياس الهاتش", "HatchScale"), ("زاوية الهاتش بالدرجات", "HatchAngleDegrees"), ("مقياس نمط رمز الليجند", "LegendHatchScale"),
    };

    /// <summary>
    /// Throws when the page's drawing is no longer active, so a request never reaches another one.
    /// </summary>
    static void RequireActive(Document doc)
    {
        // The access check runs before the drawing check, so whatever Require enforces applies to
        // every action that passes through RequireActive or Queue.
        AcademyAccess.Require();
        // A null doc comes from a page built while no drawing was active; it is rejected here the
        // same way as a page whose drawing is no longer the active one.
        if (doc == null || doc != Application.DocumentManager.MdiActiveDocument)
            throw new ArgumentException("افتح صفحة التصميم من الرسم الحالي.");
    }

    /// <summary>
    /// Pending holds one request, so it must be filled before the command string is sent; another
    /// Queue call before MOTOFFICEACTION takes the slot would overwrite it.
    /// </summary>
    static void Queue(OfficeActionRequest request)
    {
        RequireActive(request.Document);
        OfficeDesignCommands.Pending = request;
        // The trailing space ends the command name as Enter would, so the command starts without
        // further input.
        request.Document.SendStringToExecute("MOTOFFICEACTION ", true, false, false);
    }

    internal static UIElement Page(Document doc)
    {
        var p = new StackPanel { Margin = new Thickness(8) };
        p.Children.Add(new TextBlock { Text = "التصميم ومكتبة البنود", FontSize = 19, FontWeight = FontWeights.Bold });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        p.Children.Add(status);
        var units = new ComboBox();
        units.Items.Add("متر"); units.Items.Add("مليمتر");
        // Only a millimetre drawing preselects the second entry; any other unit, or a missing
        // document, starts on metres.
        units.SelectedIndex = doc?.Database.Insunits == UnitsValue.Millimeters ? 1 : 0;
        ToolControls.Field(p, "وحدة الموديل", units);
        var items = new ComboBox();
        ToolControls.Field(p, "بنود الرسم", items);
        var header = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        p.Children.Add(header);
        // There is one text box per field, keyed by field name, so Show and Edited can both walk
        // Fields and reach each box through inputs.
        var inputs = Fields.ToDictionary(f => f.Name, f => ToolControls.Input(""));
        foreach (var f in Fields) ToolControls.Field(p, f.Label, inputs[f.Name]);
        var photo = new Image { MaxHeight = 180 };
        var credit = new TextBlock { TextWrapping = TextWrapping.Wrap };
        p.Children.Add(photo); p.Children.Add(credit);
        // item is shared by the closures below: Show sets it, and Edited, Request, the block
        // listing and the delete button read it. It stays null until an item is chosen in the list
        // or picked in the drawing through the Loaded callback.
        OfficeItem item = null;
        void Show(OfficeItem loaded)
        {
            item = loaded;
            header.Text = loaded.Code + " — " + CategoryLabel(loaded.Category);
            foreach (var f in Fields)
            {
                // The value is read by reflection, so each Name in Fields must be a public field
                // of OfficeItem; a property or a renamed field makes GetField return null and this
                // line throw.
                var value = typeof(OfficeItem).GetField(f.Name).GetValue(loaded);
                // Every field that is not a double is cast to string, so a field of any other type
                // would throw here.
                inputs[f.Name].Text = value is double d ? ToolControls.F(d) : (string)value;
            }
            // A failure while finding or showing the photo only replaces the credit text, so the
            // item's fields stay loaded.
            try { OfficeMaterialPhotos.ShowPreview(photo, credit, new OfficePresentationPhotoChoices(loaded.IsPlant, !loaded.IsPlant).Find(loaded)); }
            catch (Exception ex) { credit.Text = ex.Message; }
        }
        void Reload()
        {
            // Clearing the list drops the selection, but item keeps the last shown item until
            // another one is chosen.
            items.Items.Clear();
            foreach (var i in OfficeCad.Load(doc.Database))
                items.Items.Add(new ComboBoxItem { Content = i.Code + " — " + CategoryLabel(i.Category), Tag = i });
        }
        // Clearing the list in Reload raises this with no selected item, which the pattern test
        // skips, so item is not reset.
        items.SelectionChanged += (_, _) => { if (items.SelectedItem is ComboBoxItem c) Show((OfficeItem)c.Tag); };
        // The edited fields go on a copy, checked by Validate, which the action saves.
        OfficeItem Edited()
        {
            if (item == null) throw new ArgumentException("اختر بندًا من القائمة أو من الرسم أولًا.");
            // The edits go on a copy, so when a number or Validate fails the shown item is left as
            // it was.
            var copy = item.Copy();
            foreach (var f in Fields)
            {
                var field = typeof(OfficeItem).GetField(f.Name);
                field.SetValue(copy, field.FieldType == typeof(double) ? ToolControls.Number(inputs[f.Name]) : inputs[f.Name].Text);
            }
            copy.Validate();
            return copy;
        }
        // With withItem false the shown item goes as it is, possibly null and unvalidated. Units
        // is 1000 when the millimetre entry is selected and 1 otherwise. Completed shows the
        // action's text and reloads the item list; Loaded lets an action hand a picked item back
        // to Show.
        OfficeActionRequest Request(string action, bool withItem = true) => new OfficeActionRequest
        {
            Document = doc, Action = action, Item = withItem ? Edited() : item, Units = units.SelectedIndex == 1 ? 1000 : 1,
            Completed = text => { status.Text = text; Reload(); }, Loaded = Show
        };
        // With no document the list stays empty; the buttons are still added, and RequireActive
        // rejects their actions.
        if (doc != null) Reload();
        ToolControls.Button(p, "تحديث قائمة البنود", Reload);
        // PickItem sends no edited item, so it works before anything has been chosen; the picked
        // item then comes back through Loaded.
        ToolControls.Button(p, "اختيار بند من الرسم", () => Queue(Request("PickItem", false)));

        p.Children.Add(new TextBlock { Text = "إضافة بنود", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
        ToolControls.Button(p, "مكتبة النباتات", () =>
        {
            // The check comes before the catalogue is loaded, so the window never opens for a
            // drawing that is not the active one.
            RequireActive(doc);
            var entries = OfficePlantCatalog.Load();
            var panel = new StackPanel { Margin = new Thickness(12) };
            var destination = new ComboBox();
            // The empty tag stands for the catalogue's own category and becomes a null
            // PlantDestination below.
            destination.Items.Add(new ComboBoxItem { Content = "تصنيف الكتالوج", Tag = "" });
            foreach (var c in PlantCategories) destination.Items.Add(new ComboBoxItem { Content = CategoryLabel(c), Tag = c });
            destination.SelectedIndex = 0;
            ToolControls.Field(panel, "التصنيف في الرسم", destination);
            var list = new ListBox { Height = 380 };
            foreach (var e in entries)
            {
                var box = new CheckBox { Content = e.Code + " — " + e.Botanical + " — " + e.Common + " (" + e.CategoryName + " | " + e.SourceSummary + " | " + e.SymbolStatus + ")", ToolTip = string.Join("\n", e.Sources.Select(s => s.ToString())) };
                // The ticks are kept on the catalogue entries themselves, and the add button reads
                // them from there instead of from the check boxes.
                box.Checked += (_, _) => e.Selected = true; box.Unchecked += (_, _) => e.Selected = false;
                list.Items.Add(box);
            }
            panel.Children.Add(list);
            var window = new Window { Title = "مكتبة النباتات", Content = panel, Width = 720, SizeToContent = SizeToContent.Height, FlowDirection = FlowDirection.RightToLeft, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            ToolControls.Button(panel, "إضافة المحدد للرسم", () =>
            {
                var chosen = entries.Where(e => e.Selected).ToList();
                if (chosen.Count == 0) throw new ArgumentException("اختر نباتًا واحدًا على الأقل.");
                var request = Request("AddPlants", false);
                request.Plants = chosen;
                var tag = (string)((ComboBoxItem)destination.SelectedItem).Tag;
                request.PlantDestination = tag.Length == 0 ? null : tag;
                Queue(request);
                // The window is closed only after Queue returns; when Queue throws, the window
                // stays open.
                window.Close();
            });
            // ShowModalWindow returns only when the window is closed.
            Application.ShowModalWindow(window);
        });
        var siteCategory = new ComboBox();
        foreach (var c in new[] { "Hardscape", "Furniture", "Lighting" }) siteCategory.Items.Add(new ComboBoxItem { Content = CategoryLabel(c), Tag = c });
        siteCategory.SelectedIndex = 0;
        ToolControls.Field(p, "مكتبة بنود الموقع", siteCategory);
        ToolControls.Button(p, "فتح مكتبة بنود الموقع", () =>
        {
            RequireActive(doc);
            // The selected tag decides which site category the window opens on. Each callback
            // builds its request only when it is called, so Queue checks the active drawing at
            // that moment and not when the window opened.
            Application.ShowModalWindow(OfficeSiteCatalog.CreateWindow((string)((ComboBoxItem)siteCategory.SelectedItem).Tag,
                entries => { var request = Request("AddCatalogItems", false); request.SiteEntries = entries; Queue(request); },
                plan => { var request = Request("PlaceStudioFurniture", false); request.Furniture = plan; Queue(request); }));
        });

        p.Children.Add(new TextBlock { Text = "الرسم والربط", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
        var library = new ComboBox();
        library.Items.Add(new ComboBoxItem { Content = "Legend النباتات", Tag = OfficePlantCatalog.SymbolDrawing });
        library.Items.Add(new ComboBoxItem { Content = "Legend بنود الموقع", Tag = OfficeSiteCatalog.SymbolDrawing });
        // The empty tag means the current drawing, both when blocks are listed and as
        // LibrarySource for QuickPlace.
        library.Items.Add(new ComboBoxItem { Content = "الرسم الحالي", Tag = "" });
        library.SelectedIndex = 0;
        ToolControls.Field(p, "مصدر البلوك", library);
        var symbol = new ComboBox();
        ToolControls.Field(p, "البلوك", symbol);
        ToolControls.Button(p, "عرض البلوكات المتاحة", () =>
        {
            RequireActive(doc);
            var source = (string)((ComboBoxItem)library.SelectedItem).Tag;
            var db = doc.Database; int reserved;
            List<string> names;
            // item?.Id is null when no item is shown, and reserved receives the count reported in
            // the status line as blocks held by other items.
            if (source.Length == 0) names = OfficeCad.AvailableBlockNames(db, db, item?.Id, out reserved);
            else using (var external = new Database(false, true))
            {
                // The external drawing goes into a database made without its own document.
                // CloseInput(true) reads it fully into memory before its block names are listed,
                // and the using block disposes it afterwards.
                external.ReadDwgFile(source, FileOpenMode.OpenForReadAndAllShare, false, null);
                external.CloseInput(true);
                names = OfficeCad.AvailableBlockNames(db, external, item?.Id, out reserved);
            }
            symbol.ItemsSource = names;
            // When no block is available, nothing is selected, and QuickPlace then sends a null
            // LibrarySymbol.
            if (names.Count > 0) symbol.SelectedIndex = 0;
            status.Text = "بلوكات متاحة: " + names.Count + "، محجوزة لبنود أخرى: " + reserved;
        });
        ToolControls.Button(p, "إدراج سريع للنبات", () =>
        {
            // Request validates the edited item through Edited before the block source and block
            // are read.
            var request = Request("QuickPlace");
            request.LibrarySource = (string)((ComboBoxItem)library.SelectedItem).Tag;
            request.LibrarySymbol = symbol.SelectedItem as string;
            Queue(request);
        });
        var width = ToolControls.Input("3");
        ToolControls.Field(p, "عرض الرمز بالمتر", width);
        // The width is parsed from its box each time the button is pressed; the box starts at 3.
        ToolControls.Button(p, "إدراج بلوك البند", () => { var request = Request("PlaceBlock"); request.WidthMeters = ToolControls.Number(width); Queue(request); });
        ToolControls.Button(p, "هاتش داخل Polyline", () => Queue(Request("PlaceHatch")));
        ToolControls.Button(p, "اعتماد نمط هاتش موجود", () => Queue(Request("SampleHatch")));
        ToolControls.Button(p, "ربط عناصر بالبند", () => Queue(Request("Link")));
        ToolControls.Button(p, "حفظ مقياس نمط رمز الليجند", () => Queue(Request("LegendScale")));
        // Only the Id of the shown item is sent, with no validation of the page's edits; when no
        // item is shown, this throws before anything is queued.
        ToolControls.Button(p, "حذف البند من قائمة الرسم والحصر", () => { var request = Request("DeleteItems", false); request.ItemIds = new List<string> { (item ?? throw new ArgumentException("اختر بندًا أولًا.")).Id }; Queue(request); });
        ToolControls.Button(p, "ربط بلوكات النبات على لاير LP_", () =>
        {
            RequireActive(doc);
            // The record takes the page's unsaved edits through Edited, but the edited copy is
            // used only for the record and is not stored in the drawing by this button.
            var plant = Edited();
            if (!plant.IsPlant) throw new ArgumentException("اختر بند نبات.");
            // Pairing the record with doc lets LinkPendingPlant refuse it when another drawing is
            // active by the time the command runs.
            PlantCadStore.PendingPlant = (doc, PlantCadStore.Record(plant));
            doc.SendStringToExecute("MOTLINKPLANT ", true, false, false);
        });
        ToolControls.Button(p, "جدول النباتات من لايرات LP_", () =>
        {
            RequireActive(doc);
            // All plant items are read again from the drawing, not only the shown one, so edits
            // that have not been saved on the page are not in the table.
            PlantCadStore.PendingTable = (doc, OfficeCad.Load(doc.Database).Where(i => i.IsPlant).Select(PlantCadStore.Record).ToList());
            doc.SendStringToExecute("MOTMAKETABLE ", true, false, false);
        });

        p.Children.Add(new TextBlock { Text = "الجداول", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
        var height = ToolControls.Input("0.25");
        ToolControls.Field(p, "ارتفاع نص الجدول", height);
        // TableAll sends no item, while TableCategory below validates the edited item and sends
        // it.
        ToolControls.Button(p, "جداول كل التصنيفات", () => { var request = Request("TableAll", false); request.TextHeight = ToolControls.Number(height); Queue(request); });
        ToolControls.Button(p, "جدول تصنيف البند", () => { var request = Request("TableCategory"); request.TextHeight = ToolControls.Number(height); Queue(request); });
        ToolControls.Button(p, "تحديث الجداول", () => Queue(Request("RefreshTables", false)));
        return p;
    }

    /// <summary>
    /// The quantity take-off: the drawing's OfficeQuantity rows, filtered by category and search
    /// words; marked rows can be removed from the drawing's list, and the estimate exports all rows.
    /// </summary>
    internal static UIElement Takeoff(Document doc)
    {
        var p = new StackPanel { Margin = new Thickness(8) };
        p.Children.Add(new TextBlock { Text = "الجداول وحصر الكميات", FontSize = 19, FontWeight = FontWeights.Bold });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        p.Children.Add(status);
        var category = new ComboBox();
        category.Items.Add(new ComboBoxItem { Content = "كل التصنيفات", Tag = "" });
        foreach (var c in OfficeStandard.Categories) category.Items.Add(new ComboBoxItem { Content = CategoryLabel(c), Tag = c });
        category.SelectedIndex = 0;
        ToolControls.Field(p, "التصنيف", category);
        var search = ToolControls.Input("");
        ToolControls.Field(p, "بحث", search);
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, MaxHeight = 420 };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "تحديد", Binding = new System.Windows.Data.Binding("Marked") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        foreach (var (title, name) in new[] { ("الرمز", "Code"), ("الاسم", "Name"), ("التصنيف", "CategoryName"), ("العدد", "Count"), ("الكمية", "Measured"), ("النباتات", "Plants") })
            grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(name), IsReadOnly = true });
        var marked = new TextBlock();
        List<OfficeQuantity> quantities = new();
        List<OfficeTakeoffRow> rows = new();
        // The category tag and the search text are read on each call; the first entry passes an
        // empty tag.
        void Filter() => grid.ItemsSource = rows.Where(r => r.Matches((string)((ComboBoxItem)category.SelectedItem).Tag, search.Text)).ToList();
        void Reload()
        {
            quantities = OfficeCad.Quantities(doc.Database);
            // rows is read inside the callback when it runs, so after a Reload the count covers
            // the new list. New rows start unmarked, so a reload clears every mark.
            rows = quantities.Select(q => new OfficeTakeoffRow(q, false, () => marked.Text = "المحدد: " + rows.Count(r => r.Marked))).ToList();
            marked.Text = "";
            Filter();
        }
        category.SelectionChanged += (_, _) => Filter();
        search.TextChanged += (_, _) => Filter();
        // With no document the grid stays empty and quantities stays an empty list.
        if (doc != null) Reload();
        p.Children.Add(grid); p.Children.Add(marked);
        ToolControls.Button(p, "تحديث الحصر من الرسم", Reload);
        ToolControls.Button(p, "حذف المحدد من قائمة الرسم والحصر", () =>
        {
            // Marks are collected from all rows, including rows hidden by the current filter.
            var ids = rows.Where(r => r.Marked).Select(r => r.Id).ToList();
            if (ids.Count == 0) throw new ArgumentException("حدد بندًا واحدًا على الأقل.");
            // This request is built without Request, so it carries no Item or Units; Queue still
            // checks the active drawing and the access check.
            Queue(new OfficeActionRequest { Document = doc, Action = "DeleteItems", ItemIds = ids, Completed = text => { status.Text = text; Reload(); } });
        });
        ToolControls.Button(p, "تصدير المقايسة Excel", () =>
        {
            RequireActive(doc);
            // quantities is the list from the last Reload, so the export shows the drawing as it
            // was at the last refresh, not as it is now.
            var missing = OfficeEstimate.MissingDensity(quantities);
            if (missing.Length > 0) throw new ArgumentException("أدخل كثافة الزراعة لهذه البنود قبل التصدير:\n" + string.Join("\n", missing));
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "مقايسة.xlsx" };
            // Cancelling the dialog returns without writing a file or changing the status.
            if (dialog.ShowDialog() != true) return;
            // File.Create replaces an existing file of the same name.
            using (var stream = File.Create(dialog.FileName))
                OfficeEstimate.Write(stream, quantities, OfficeProjectLogo.ExcelBanner(OfficeProjectLogo.Read(doc.Database)));
            status.Text = "تم حفظ المقايسة: " + dialog.FileName;
        });
        return p;
    }
}

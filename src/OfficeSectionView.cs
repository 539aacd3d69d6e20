/*
 * Builds a right-to-left dialog whose left column holds a template selector and tabs for
 * dimensions, two layer stacks and an irrigation sleeve, and whose right column shows a scaled
 * preview. Almost every input change calls UpdatePreview, which reads the text boxes into a
 * SectionOptions, asks SectionDrawing.Build for a drawing and stores it in current, or shows the
 * exception message and clears current. Choosing a template runs SetTemplate, which rebuilds the
 * template-specific fields while the updating flag is set and prefills them from the initial
 * options when their Kind matches. The insert button stores the last built drawing in
 * OfficeSectionCommands.Pending, closes the window and queues a command to pick it up.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valbeno.OfficeTools;

internal sealed class OfficeSectionView : Window
{
    private readonly ComboBox template = new(), sleeveSide = new(), style = new(), plantProfile = new();
    /// <summary>
    /// Editable, so a typed material name is accepted as well as a listed one; its text becomes
    /// SoilName only for templates 0 to 4.
    /// </summary>
    private readonly ComboBox soilKind = new() { IsEditable = true, ItemsSource = new[] { "مخلوط تربة زراعية", "تربة زراعية محسّنة", "حصى صرف حسب المواصفة" } };
    private readonly StackPanel dimensions = new(), sleeveInputs = new();
    /// <summary>
    /// Maps field keys to their text boxes; Read returns 0 for a key with no box, so one
    /// SectionOptions initializer serves every template.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = [];
    private readonly CheckBox brace = new() { Content = "إظهار دعامات تثبيت مؤقتة" };
    private readonly TextBlock note = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 10) };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly SectionPreview preview = new();
    private readonly TextBox itemLabel = ToolControls.Input("");
    private readonly Button insert;
    private readonly StackEditor left, right;
    /// <summary>
    /// Prefill source, applied only while the selected template index equals its Kind.
    /// </summary>
    private SectionOptions? initial;
    /// <summary>
    /// Set while SetTemplate clears and refills fields, because each box it creates or loads raises
    /// TextChanged and would otherwise rebuild the preview from a half-filled form.
    /// </summary>
    private bool updating;
    /// <summary>
    /// The last successful build, or null after a failed one; the insert button is enabled only
    /// while this is non-null.
    /// </summary>
    private SectionDrawing? current;

    internal OfficeSectionView(Document doc, double fallbackUnits, SectionOptions? initial = null, ObjectId editing = default)
    {
        this.initial = initial;
        Title = "التفاصيل التنفيذية — مكتبة السكاشن";
        Width = 1140; Height = 730; MinWidth = 810; MinHeight = 500;
        FlowDirection = FlowDirection.RightToLeft; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new Grid { Margin = new(14), Background = Brushes.White };
        root.ColumnDefinitions.Add(new() { Width = new(355) });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Content = root;

        var controls = new DockPanel { Margin = new(0, 0, 14, 0) };
        root.Children.Add(controls);
        var buttons = new StackPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        controls.Children.Add(buttons);
        insert = ToolControls.Button(buttons, editing.IsNull ? "إدراج السكشن في Model" : "تطبيق التعديل على السكشن", () =>
        {
            // Commits any cell still being edited in either layer grid and rebuilds, so current
            // includes text typed but not yet committed.
            left.Commit(); right.Commit(); UpdatePreview();
            if (current is null) return;
            AcademyAccess.Require();
            // The request is handed over through a static slot that the queued command reads.
            OfficeSectionCommands.Pending = new SectionRequest
            {
                Document = doc,
                Drawing = current,
                Units = fallbackUnits,
                Editing = editing
            };
            Close();
            // The trailing space acts as Enter on the AutoCAD command line, so the command starts
            // without further input.
            doc.SendStringToExecute("MOTSECTION ", true, false, false);
        });

        var form = new StackPanel(); DockPanel.SetDock(form, Dock.Top); controls.Children.Add(form);
        template.ItemsSource = SectionLibrary.Names;
        ToolControls.Field(form, "القالب", template);
        form.Children.Add(note);

        var tabs = new TabControl();
        controls.Children.Add(tabs);
        void Tab(string name, UIElement child) => tabs.Items.Add(new TabItem { Header = name, Content = child });
        Tab("المقاسات", new ScrollViewer { Content = dimensions, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Created before the template index is set, because SetTemplate calls Reset and Load on
        // both editors.
        left = new(UpdatePreview); right = new(UpdatePreview);
        Tab("طبقات الشمال", left);
        Tab("طبقات اليمين", right);
        var sleeveTab = new StackPanel { Margin = new(8) };
        sleeveSide.ItemsSource = new[] { "بدون سليف", "ناحية الشمال A", "ناحية اليمين B" };
        sleeveSide.SelectedIndex = 0;
        ToolControls.Field(sleeveTab, "سليف لعبور ماسورة الري", sleeveSide);
        sleeveTab.Children.Add(sleeveInputs);
        Field(sleeveInputs, "sleeve", "القطر الخارجي للسليف (مم)", "110");
        Field(sleeveInputs, "pipe", "قطر ماسورة الري (مم)", "63");
        Field(sleeveInputs, "cover", "الغطاء من سطح التشطيب إلى أعلى السليف (سم)", "60");
        Tab("سليف الري", sleeveTab);

        var view = new DockPanel(); Grid.SetColumn(view, 1); root.Children.Add(view);
        var heading = new TextBlock { Text = "معاينة القطاع", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) };
        DockPanel.SetDock(heading, Dock.Top); view.Children.Add(heading);
        var previewFooter = new StackPanel();
        DockPanel.SetDock(previewFooter, Dock.Bottom);
        view.Children.Add(previewFooter);
        previewFooter.Children.Add(message);
        ToolControls.Button(previewFooter, "فتح المرجع الفني للقالب", () =>
        {
            // Template 7 with style 1 uses a fixed reference; every other case takes the library
            // entry at the template's index.
            string reference = template.SelectedIndex == 7 && style.SelectedIndex == 1
                ? "https://www.pergolakitsusa.com/learning-center/"
                : SectionLibrary.References[template.SelectedIndex];
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reference) { UseShellExecute = true });
        });
        view.Children.Add(new Border
        {
            CornerRadius = new(6),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(24, 34, 47)),
            Child = preview
        });

        brace.Checked += (a, b) => UpdatePreview(); brace.Unchecked += (a, b) => UpdatePreview();
        sleeveSide.SelectionChanged += (a, b) => UpdatePreview();
        style.SelectionChanged += (a, b) => UpdatePreview();
        plantProfile.SelectionChanged += (a, b) => UpdatePreview();
        soilKind.SelectionChanged += (a, b) => UpdatePreview();
        // Typing into the editable combo box changes its text without changing the selection, so
        // the TextChanged event bubbling from its inner text box is handled as well.
        soilKind.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((a, __) => UpdatePreview()));
        template.SelectionChanged += (a, b) => SetTemplate();
        // Set last so SetTemplate runs only after every control and handler exists; the index
        // starts at -1, so assigning 0 still raises SelectionChanged.
        template.SelectedIndex = initial?.Kind ?? 0;
    }

    /// <summary>
    /// Creates a box, registers it under key (replacing any earlier box with that key) and makes
    /// each edit rebuild the preview.
    /// </summary>
    private void Field(StackPanel panel, string key, string label, string value)
    {
        var box = ToolControls.Input(value);
        fields[key] = box;
        ToolControls.Field(panel, label, box);
        box.TextChanged += (a, b) => UpdatePreview();
    }

    private void SetTemplate()
    {
        int kind = template.SelectedIndex;
        // An index of -1 means nothing is selected.
        if (kind < 0) return;
        updating = true;
        dimensions.Children.Clear();
        // The sleeve boxes live on the sleeve tab, which is built once, so only their keys survive
        // the reset.
        foreach (var key in fields.Keys.Where(k => k != "sleeve" && k != "pipe" && k != "cover").ToArray()) fields.Remove(key);
        note.Text = SectionLibrary.ProjectFiles[kind] + (initial is not null && initial.Kind == kind && !string.IsNullOrWhiteSpace(initial.ItemName)
            ? "\n" + initial.ItemCode + " — " + initial.ItemName : "");
        // Templates 11 and above hide both layer editors and the panel holding the sleeve
        // selector, and get a reduced three-field form.
        left.Visibility = right.Visibility = kind >= 11 ? Visibility.Collapsed : Visibility.Visible;
        (sleeveSide.Parent as StackPanel)!.Visibility = kind >= 11 ? Visibility.Collapsed : Visibility.Visible;
        if (kind >= 11)
        {
            // Uses the initial options when they belong to this template; otherwise
            // DefaultLighting supplies the starting width, depth and height.
            var lighting = initial is not null && initial.Kind == kind ? initial : OfficeSectionCommands.DefaultLighting(kind);
            Field(dimensions, "width", "عرض جسم الوحدة (م)", Format(lighting.Width));
            Field(dimensions, "depth", "عمق التركيب أو الحامل (م)", Format(lighting.Depth));
            Field(dimensions, "height", "ارتفاع التثبيت أو مقطع البروفايل (م)", Format(lighting.Height));
            sleeveSide.SelectedIndex = 0;
            updating = false; UpdatePreview();
            return;
        }
        // A name containing Arabic text is dropped, because UpdatePreview rejects such names for
        // templates 0 to 4.
        itemLabel.Text = initial is not null && initial.Kind == kind && !SectionLibrary.HasArabic(initial.ItemName) ? initial.ItemName ?? "" : "";
        if (kind <= 4)
        {
            ToolControls.Field(dimensions, "اسم النبات بالإنجليزي في السكشن", itemLabel);
            // Removing the handler before adding it keeps exactly one subscription when the
            // template is chosen repeatedly.
            itemLabel.TextChanged -= ItemLabelChanged;
            itemLabel.TextChanged += ItemLabelChanged;
        }
        if (kind == 7 || kind == 8)
        {
            style.ItemsSource = kind == 7 ? new[] { "عوارض أفقية", "سقف جملوني", "شرائح مائلة" } : new[] { "طاولة مستطيلة", "طاولة بيضاوية" };
            style.SelectedIndex = 0;
            ToolControls.Field(dimensions, "الشكل", style);
        }
        // Each default array is indexed by template 0 to 10; for example, template 7 starts with
        // width "4".
        Field(dimensions, "width", kind == 7 ? "عرض البرجولة (م)" : kind <= 2 ? "عرض الجورة (م)" : "عرض الجزء الأوسط (م)", new[] { "1.8", "1.6", ".75", "1.5", "1.5", "1.25", "1.25", "4", "3", "3.6", "2.8" }[kind]);
        // Empty array entries belong to templates that the condition excludes, so they are never
        // shown.
        if (kind <= 2 || kind == 7 || kind == 8 || kind == 10) Field(dimensions, "depth", kind == 7 ? "طول البرجولة (م)" : kind == 8 ? "عرض الطاولة (م)" : kind == 10 ? "عمق الحوض (م)" : "عمق الجورة (م)", new[] { ".65", ".50", ".33", "", "", "", "", "5", "1.15", "", ".65" }[kind]);
        if (kind <= 4 || kind >= 7) Field(dimensions, "height", kind == 7 ? "الارتفاع الصافي للبرجولة (م)" : kind == 4 ? "سمك طبقة النجيل (م)" : kind == 8 ? "ارتفاع الطاولة (م)" : kind == 9 ? "ارتفاع العارضة (م)" : kind == 10 ? "ارتفاع النفاثة في القطاع (م)" : "ارتفاع النبات في السكشن (م)", new[] { "3.3", "2.8", ".55", ".22", ".03", "", "", "2.7", ".76", "2.4", ".80" }[kind]);
        if (kind <= 3)
        {
            plantProfile.Items.Clear();
            plantProfile.Items.Add(new ComboBoxItem { Content = "تلقائي حسب اسم النبات" });
            plantProfile.Items.Add(new ComboBoxItem { Content = "الشكل العام للقالب", Tag = "standard" });
            foreach (var profile in SectionPlantProfile.All)
                plantProfile.Items.Add(new ComboBoxItem { Content = profile.Display, Tag = profile.Key });
            // The first item's Tag is null, so it matches when there is no matching initial
            // options or its PlantProfile is null; an unknown profile key also falls back to it.
            plantProfile.SelectedItem = plantProfile.Items.OfType<ComboBoxItem>().FirstOrDefault(option =>
                (option.Tag as string) == (initial is not null && initial.Kind == kind ? initial.PlantProfile : null))
                ?? plantProfile.Items[0];
            ToolControls.Field(dimensions, "شكل النبات في القطاع", plantProfile);
        }
        if (kind <= 2)
        {
            Field(dimensions, "spread", "انتشار التاج أو الورق (م)", new[] { "2.5", "2", ".7" }[kind]);
            Field(dimensions, "stem", "قطر الساق (م) — اختياري", "0");
            Field(dimensions, "rootWidth", "عرض كرة الجذور (م)", new[] { ".85", ".72", ".32" }[kind]);
            Field(dimensions, "rootDepth", "عمق كرة الجذور (م)", new[] { ".65", ".50", ".33" }[kind]);
            // The brace box is re-added and unchecked on every rebuild; a matching initial options
            // overrides it below.
            dimensions.Children.Add(brace); brace.IsChecked = false;
        }
        if (kind <= 4)
        {
            Field(dimensions, "soil", kind <= 2 ? "طبقة إضافية تحت الجورة حسب المواصفة (سم)" : "سمك طبقة التأسيس (سم)", kind <= 2 ? "0" : kind == 3 ? "30" : "25");
            soilKind.SelectedIndex = 0;
            ToolControls.Field(dimensions, "مادة الطبقة", soilKind);
        }
        if (kind == 8 || kind == 9) Field(dimensions, "count", kind == 8 ? "عدد الكراسي" : "عدد مقاعد المرجيحة", kind == 8 ? "10" : "2");
        if (kind == 7)
        {
            Field(dimensions, "post", "عرض قطاع العمود المربع (سم)", "25.4");
            Field(dimensions, "footWidth", "عرض قاعدة مفترض للسكشن (سم)", "65");
            Field(dimensions, "footDepth", "عمق قاعدة مفترض للسكشن (سم)", "55");
            dimensions.Children.Add(new TextBlock { Text = "أبعاد الأساسات والمراسي حسب الاعتماد الإنشائي.", TextWrapping = TextWrapping.Wrap });
        }
        Field(dimensions, "leftWidth", "امتداد الشمال A (م)", "1.2"); Field(dimensions, "rightWidth", "امتداد اليمين B (م)", "1.2");
        // Loads a preset layer stack per template; for example, template 0 gives the left side
        // preset 1 and the right side preset 4.
        left.Reset(kind == 6 ? 3 : kind == 5 ? 1 : kind == 4 ? 4 : kind == 3 ? 5 : 1);
        right.Reset(kind == 6 ? 3 : kind == 5 ? 1 : kind == 4 ? 4 : kind == 3 ? 5 : 4);
        sleeveSide.SelectedIndex = 0;
        if (initial is not null && initial.Kind == kind)
        {
            // Required values of zero or less show as an empty box, so Depth 0 gives "", while an
            // optional StemDiameter of 0.5 gives "0.5".
            void Load(string key, double value, bool required = false)
            {
                if (fields.TryGetValue(key, out var box))
                    box.Text = required && value <= 0 ? "" : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            Load("width", initial.Width, true); Load("depth", initial.Depth, true); Load("height", initial.Height, true);
            Load("spread", initial.Spread, true); Load("rootWidth", initial.RootWidth, true); Load("rootDepth", initial.RootDepth, true); Load("stem", initial.StemDiameter);
            Load("soil", initial.SoilCm); Load("post", initial.PostCm); Load("footWidth", initial.FootWidthCm); Load("footDepth", initial.FootDepthCm);
            if (!string.IsNullOrWhiteSpace(initial.SoilName)) soilKind.Text = initial.SoilName;
            Load("leftWidth", initial.LeftWidth); Load("rightWidth", initial.RightWidth); Load("count", initial.Count);
            // Without a sleeve side the defaults 110, 63 and 60 remain in the sleeve boxes.
            if (initial.SleeveSide > 0) { Load("sleeve", initial.SleeveMm); Load("pipe", initial.PipeMm); Load("cover", initial.CoverCm); }
            if (kind == 7 || kind == 8) style.SelectedIndex = initial.Style;
            brace.IsChecked = initial.Brace; sleeveSide.SelectedIndex = initial.SleeveSide;
            left.Load(initial.Left); right.Load(initial.Right);
        }
        // One rebuild after all fields are filled, now that the flag no longer blocks it.
        updating = false; UpdatePreview();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark; 1.250 becomes "1.25" and 0.0004 becomes
    /// "0".
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private void ItemLabelChanged(object sender, TextChangedEventArgs args) => UpdatePreview();

    private void UpdatePreview()
    {
        if (updating || template.SelectedIndex < 0) return;
        int sleeve = sleeveSide.SelectedIndex;
        // The sleeve size boxes are shown only when a side other than index 0 is chosen.
        sleeveInputs.Visibility = sleeve > 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            int kind = template.SelectedIndex;
            if (kind <= 4 && SectionLibrary.HasArabic(itemLabel.Text)) throw new ArgumentException("اكتب اسم النبات بالإنجليزي في السكشن.");
            double count = Read("count");
            // A template without a count box reads 0 and passes; 2.5 or 21 raise the message.
            if (count != Math.Truncate(count) || count < 0 || count > 20) throw new ArgumentException("أدخل عددًا صحيحًا للمقاعد.");
            // Values for fields the current template lacks read as 0 through Read.
            var options = new SectionOptions
            {
                Kind = kind, Width = Read("width"), Depth = Read("depth"), Height = Read("height"),
                RootWidth = Read("rootWidth"), RootDepth = Read("rootDepth"), SoilCm = Read("soil"),
                SoilName = kind <= 4 && !string.IsNullOrWhiteSpace(soilKind.Text) ? soilKind.Text.Trim() : null,
                Spread = Read("spread"), StemDiameter = Read("stem"), Style = kind == 7 || kind == 8 ? style.SelectedIndex : 0,
                Count = (int)count,
                ItemName = kind <= 4 ? itemLabel.Text.Trim() : null, ItemCode = initial?.Kind == kind ? initial.ItemCode : null,
                PlantProfile = kind <= 3 ? (plantProfile.SelectedItem as ComboBoxItem)?.Tag as string : null,
                PlantIdentity = kind <= 3 && initial?.Kind == kind ? initial.PlantIdentity : null,
                LeftWidth = Read("leftWidth"), RightWidth = Read("rightWidth"), Brace = kind <= 2 && brace.IsChecked == true,
                Left = left.Rows.ToList(), Right = right.Rows.ToList(),
                SleeveSide = sleeve, SleeveMm = sleeve > 0 ? Read("sleeve") : 0,
                PipeMm = sleeve > 0 ? Read("pipe") : 0, CoverCm = sleeve > 0 ? Read("cover") : 0,
                PostCm = Read("post"), FootWidthCm = Read("footWidth"), FootDepthCm = Read("footDepth")
            };
            // Build receives the options; the plant profile shown in the message is then derived
            // from the drawing's own options.
            current = SectionDrawing.Build(options);
            var plant = SectionPlantProfile.ForOptions(current.Options);
            message.Text = (plant is null ? "" : "شكل النبات المعروض — " + plant.Display + "\n") +
                "اضبط القيم حسب مواصفات المشروع. ترتيب الطبقات من أعلى لأسفل.";
        }
        catch (ArgumentException error)
        {
            // Any ArgumentException raised while reading or building clears the drawing and shows
            // its message in place of the hint.
            current = null;
            message.Text = error.Message;
        }
        // Enabling, the preview's drawing and the redraw are all updated on both the success path
        // and the error path.
        insert.IsEnabled = current is not null;
        preview.Drawing = current;
        preview.InvalidateVisual();
    }

    /// <summary>
    /// Parsing is delegated to ToolControls.Number; keys without a box yield the fallback.
    /// </summary>
    private double Read(string key, double fallback = 0) => fields.TryGetValue(key, out var box) ? ToolControls.Number(box) : fallback;

    /// <summary>
    /// Edits one side's layer stack in a grid bound two-way to Rows and reports each change through
    /// the callback supplied by the dialog.
    /// </summary>
    private sealed class StackEditor : DockPanel
    {
        /// <summary>
        /// The dialog copies this list into the options on every rebuild, so grid edits reach the
        /// preview only once committed.
        /// </summary>
        internal readonly System.Collections.ObjectModel.ObservableCollection<SectionMaterial> Rows = [];
        private readonly DataGrid grid;
        internal StackEditor(Action changed)
        {
            Margin = new(8);
            var tools = new StackPanel();
            DockPanel.SetDock(tools, Dock.Top);
            Children.Add(tools);
            var presets = new ComboBox { ItemsSource = SectionLibrary.Surfaces, SelectedIndex = 0 };
            ToolControls.Field(tools, "تركيبة جاهزة قابلة للتعديل", presets);
            ToolControls.Button(tools, "تحميل التركيبة", () => { Reset(presets.SelectedIndex); changed(); });
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            tools.Children.Add(actions);
            // Adds a default row only below twelve rows; at twelve the click just rebuilds.
            ToolControls.Button(actions, "إضافة طبقة", () => { Commit(); if (Rows.Count < 12) Rows.Add(new("New layer", "", 10)); changed(); });
            // Commits first so the pending edit is not lost when the selected row is removed.
            ToolControls.Button(actions, "حذف", () => { Commit(); if (grid.SelectedItem is SectionMaterial row) Rows.Remove(row); changed(); });
            ToolControls.Button(actions, "↑", () => Reorder(-1));
            ToolControls.Button(actions, "↓", () => Reorder(1));
            grid = new DataGrid
            {
                ItemsSource = Rows,
                CanUserAddRows = false, CanUserDeleteRows = false, AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Single
            };
            Column("الخامة بالإنجليزي", nameof(SectionMaterial.Name), new(1, DataGridLengthUnitType.Star));
            Column("مقاس القطعة", nameof(SectionMaterial.Size), 100);
            Column("سمك سم", nameof(SectionMaterial.Cm), 70);
            // Deferred through the dispatcher because when CellEditEnding fires the edited value
            // has not yet reached the bound row.
            grid.CellEditEnding += (a, b) => Dispatcher.BeginInvoke(changed);
            Children.Add(grid);
        }
        /// <summary>
        /// Replaces the rows with the library preset at that index.
        /// </summary>
        internal void Reset(int key)
        {
            Rows.Clear();
            foreach (var row in SectionLibrary.Surface(key)) Rows.Add(row);
        }
        /// <summary>
        /// Fresh SectionMaterial instances are created, so grid edits change these rows rather than
        /// the objects in the list passed in.
        /// </summary>
        internal void Load(IEnumerable<SectionMaterial> rows)
        {
            Rows.Clear();
            foreach (var row in rows) Rows.Add(new SectionMaterial(row.Name, row.Size, row.Cm));
        }
        /// <summary>
        /// Commits the cell, then the row; if either reports failure the ArgumentException carries
        /// a message about the thickness entry.
        /// </summary>
        internal void Commit()
        {
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit())
                throw new ArgumentException("راجع سمك الطبقة المدخل بالسنتيمتر.");
        }
        private void Column(string name, string property, DataGridLength width) => grid.Columns.Add(new DataGridTextColumn
        {
            Header = name, Binding = new System.Windows.Data.Binding(property) { Mode = System.Windows.Data.BindingMode.TwoWay }, Width = width
        });
        /// <summary>
        /// Moves the selected row one step and keeps it selected; for example, index 2 with
        /// increment -1 moves it to 1, while moving up at index 0 or down at the last row does
        /// nothing.
        /// </summary>
        private void Reorder(int increment)
        {
            Commit();
            int index = grid.SelectedIndex, target = index + increment;
            if (index >= 0 && target >= 0 && target < Rows.Count) { Rows.Move(index, target); grid.SelectedIndex = target; }
        }
    }

    /// <summary>
    /// Draws the section's strokes and labels scaled to fit the element, with the drawing's Y axis
    /// pointing up.
    /// </summary>
    internal sealed class SectionPreview : FrameworkElement
    {
        internal SectionDrawing? Drawing;
        /// <summary>
        /// Forces left-to-right layout so the right-to-left window does not mirror the drawing.
        /// </summary>
        internal SectionPreview() => FlowDirection = FlowDirection.LeftToRight;
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Nothing is drawn until a drawing exists and the element is at least 85 pixels each
            // way.
            if (Drawing is null || ActualWidth < 85 || ActualHeight < 85) return;
            var points = Drawing.Strokes.SelectMany(s => s.Points).ToArray();
            double xmin = points.Min(p => p.X), xmax = points.Max(p => p.X);
            // Extents include the labels: the bottom extends 1.3 label heights below each label's
            // position.
            double ymin = Math.Min(points.Min(p => p.Y), Drawing.Labels.Min(l => l.Position.Y - l.Height * 1.3));
            double ymax = Math.Max(points.Max(p => p.Y), Drawing.Labels.Max(l => l.Position.Y + l.Height));
            // Label width is estimated as text length times height times 0.57, so long labels on
            // the right stay inside the frame.
            xmax = Math.Max(xmax, Drawing.Labels.Max(l => l.Position.X + l.Text.Length * l.Height * .57));
            // A few color codes map to preview brushes; all other codes draw in WhiteSmoke.
            Brush Shade(short color) => color switch { 32 => Brushes.Tan, 4 => Brushes.LightSkyBlue, 3 => Brushes.LightGreen, 9 => Brushes.LightSlateGray, 8 => Brushes.SlateGray, _ => Brushes.WhiteSmoke };
            // One uniform scale keeps the proportions; extents of 10 by 8 in a 500 by 400 element
            // give min(460/10, 366/8) = 45.75.
            double scale = Math.Min((ActualWidth - 40) / (xmax - xmin), (ActualHeight - 34) / (ymax - ymin));
            // Maps (xmin, ymax) to the pixel (20, 16) and flips Y so that larger drawing Y values
            // sit higher on screen.
            Point P(Point2d p) => new(20 + (p.X - xmin) * scale, 16 + (ymax - p.Y) * scale);
            foreach (var stroke in Drawing.Strokes)
            {
                // Codes 8 and 9 get a thinner pen than the rest.
                var pen = new Pen(Shade(stroke.Color), stroke.Color is 8 or 9 ? .65 : 1.05);
                for (int i = 1; i < stroke.Points.Length; i++) dc.DrawLine(pen, P(stroke.Points[i - 1]), P(stroke.Points[i]));
            }
            foreach (var label in Drawing.Labels)
            {
                var point = P(label.Position);
                // Font size follows the drawing scale but never drops below 3.5.
                var text = new FormattedText(label.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new("Segoe UI"), Math.Max(3.5, label.Height * scale), Brushes.WhiteSmoke, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Rotation is in radians; it is converted to degrees and negated because screen Y
                // points down, and it turns about the label's anchor point.
                if (label.Rotation != 0)
                    dc.PushTransform(new RotateTransform(-label.Rotation * 180 / Math.PI, point.X, point.Y));
                dc.DrawText(text, point);
                if (label.Rotation != 0) dc.Pop();
            }
        }
    }
}

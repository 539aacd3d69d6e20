/*
 * Collects furniture planning inputs in a form, rebuilds an OfficeFurniturePlan from them after
 * every edit, and draws that plan in a nested preview element. Each change to a text box, combo
 * box or check box calls UpdatePreview, which reads the controls into FurnitureOptions, calls
 * OfficeFurniturePlan.Build, and keeps the result in the plan field that the insert button passes
 * to the place callback. Choosing a template runs SelectTemplate, which fills in defaults while
 * the changing flag suppresses the intermediate rebuilds, then rebuilds once. The preview shares
 * the side check boxes: clicking one of its markers flips a box through SelectSide, and that box's
 * handlers rebuild and redraw.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools;

// Entry workflow for furniture requiring many planning inputs before insertion.
internal sealed class OfficeFurnitureStudio : Grid
{
    /// <summary>
    /// The middle combo's index goes straight into FurnitureOptions.Center; index 1 is the one that
    /// also makes UpdatePreview show and read the fire diameter.
    /// </summary>
    private readonly ComboBox templates = new(), styles = new(), middle = new();
    /// <summary>
    /// Length, width and count start empty and are filled by SelectTemplate; the other boxes keep
    /// these defaults until the user edits them.
    /// </summary>
    private readonly TextBox length = ToolControls.Input(""), width = ToolControls.Input(""), sofa = ToolControls.Input("3"), side = ToolControls.Input("1"), count = ToolControls.Input(""), steps = ToolControls.Input("3"), rotation = ToolControls.Input("0"), extraChairs = ToolControls.Input("0"),
        entryWidth = ToolControls.Input("0"), tread = ToolControls.Input("0.30"), seatDepth = ToolControls.Input("0.68"), gravelWidth = ToolControls.Input("0.20"), floorModule = ToolControls.Input("1.00"), fireSize = ToolControls.Input("1.35");
    private readonly ComboBox floorFinish = new();
    private readonly CheckBox planters = new() { Content = "حوض زراعة على كل جانب من السلم", IsChecked = true }, gravel = new() { Content = "شريط جرافل حول الجلسة", Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Fields are grouped into panels so UpdatePreview can show or collapse a whole group by
    /// setting one Visibility.
    /// </summary>
    private readonly StackPanel widthField = new(), seatingFields = new(), countField = new(), stepField = new(), builtInFields = new(), sofaFields = new(), chairFields = new(), gravelField = new(), floorModuleField = new(), fireField = new();
    private readonly TextBlock lengthLabel = new(), widthLabel = new(), countLabel = new(), sideLabel = new();
    /// <summary>
    /// The index of each box (0 to 3) matches the preview's anchor order: top, right, bottom, left.
    /// </summary>
    private readonly CheckBox[] sides = new[] { "1 · أعلى", "2 · يمين", "3 · أسفل", "4 · يسار" }.Select(s => new CheckBox { Content = s, Margin = new Thickness(4), IsChecked = false }).ToArray();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly FurniturePreview preview = new() { FlowDirection = FlowDirection.LeftToRight };
    /// <summary>
    /// plan is null whenever the last rebuild failed, and changing makes UpdatePreview return early
    /// while SelectTemplate is writing several controls.
    /// </summary>
    private readonly Button insert; private OfficeFurniturePlan? plan; private bool changing;
    internal OfficeFurnitureStudio(Action<OfficeFurniturePlan> place)
    {
        // The form is right-to-left, while the preview sets its own flow direction to
        // left-to-right so plan coordinates are not mirrored.
        Background = Brushes.White; FlowDirection = FlowDirection.RightToLeft;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(305) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var panel = new DockPanel(); Children.Add(panel);
        // The actions panel is docked and added before the scroll viewer, because a DockPanel
        // fills its remaining space with the last child; this keeps the button visible while the
        // form scrolls.
        var actions = new StackPanel { Margin = new Thickness(12, 0, 12, 6) }; DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
        var form = new StackPanel { Margin = new Thickness(12) }; panel.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        templates.ItemsSource = OfficeFurniturePlan.Templates; templates.DisplayMemberPath = "Name";
        ToolControls.Field(form, "عنصر الفرش", templates);
        ToolControls.Field(form, "الشكل", styles);
        form.Children.Add(lengthLabel); form.Children.Add(length);
        widthField.Children.Add(widthLabel); widthField.Children.Add(width); form.Children.Add(widthField);
        countField.Children.Add(countLabel); countField.Children.Add(count); form.Children.Add(countField);
        ToolControls.Field(stepField, "عدد درجات النزول", steps); form.Children.Add(stepField);
        ToolControls.Field(sofaFields, "طول الكنبة الرئيسية بالمتر", sofa); sofaFields.Children.Add(sideLabel); sofaFields.Children.Add(side); seatingFields.Children.Add(sofaFields);
        var facade = new WrapPanel(); foreach (var s in sides) facade.Children.Add(s); ToolControls.Field(seatingFields, "جهات الجلوس", facade);
        ToolControls.Field(chairFields, "عدد الكراسي المستقلة", extraChairs); seatingFields.Children.Add(chairFields);
        middle.ItemsSource = new[] { "فارغ", "موقد نار", "طاولة وسط" }; middle.SelectedIndex = 0;
        ToolControls.Field(seatingFields, "وسط الجلسة", middle); form.Children.Add(seatingFields);
        ToolControls.Field(builtInFields, "عرض السلم بالمتر — 0 يحسبه من عرض الواجهة", entryWidth);
        ToolControls.Field(builtInFields, "عمق الدرجة في المسقط بالمتر", tread);
        ToolControls.Field(builtInFields, "عمق المقعد المبني بالمتر", seatDepth);
        builtInFields.Children.Add(planters);
        floorFinish.ItemsSource = OfficeFurniturePlan.Finishes; floorFinish.SelectedIndex = 1;
        ToolControls.Field(builtInFields, "تشطيب أرضية الجلسة", floorFinish);
        ToolControls.Field(floorModuleField, "مقاس بلاطة الأرضية بالمتر", floorModule); builtInFields.Children.Add(floorModuleField);
        ToolControls.Field(fireField, "قطر موقد النار بالمتر", fireSize); builtInFields.Children.Add(fireField);
        builtInFields.Children.Add(gravel);
        ToolControls.Field(gravelField, "عرض الجرافل بالمتر خارج حدود الجلسة", gravelWidth); builtInFields.Children.Add(gravelField);
        form.Children.Add(builtInFields);
        ToolControls.Field(form, "الدوران بالدرجات عكس عقارب الساعة", rotation);
        // The handler also checks for null, although UpdatePreview already disables the button
        // when there is no plan.
        insert = ToolControls.Button(actions, "اعتمد الشكل وحدد مكانه في الرسم", () => { if (plan != null) place(plan); });
        var links = new Expander { Header = "مراجع بلوكات المنتجات", Margin = new Thickness(0, 12, 0, 0) };
        var linkPanel = new StackPanel();
        // Each button opens its address through the shell, so the system's default handler decides
        // how it opens.
        static void Link(string label, string url, StackPanel p) => ToolControls.Button(p, label, () =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }));
        Link("ألعاب الأطفال — ملفات KOMPAN", "https://www.kompan.com/en/us/inspiration/sectors/architects/architect-resources", linkPanel);
        Link("الشازلونج — Landscape Forms", "https://www.landscapeforms.com/products/chill-chaise-lounge", linkPanel);
        Link("الشمسيات — TUUCI", "https://www.tuuci.com/product/ocean-master-m1-crescent/", linkPanel);
        links.Content = linkPanel; form.Children.Add(links);
        var right = new DockPanel { Margin = new Thickness(8, 12, 12, 12) }; SetColumn(right, 1); Children.Add(right);
        var title = new TextBlock { Text = "معاينة المسقط", FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(title, Dock.Top); right.Children.Add(title);
        DockPanel.SetDock(status, Dock.Bottom); right.Children.Add(status);
        var border = new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromRgb(24, 34, 46)), ClipToBounds = true, Child = preview }; right.Children.Add(border);
        // A marker click flips the matching side box, with an unset state treated as unchecked;
        // the box's Checked or Unchecked handler then triggers the rebuild.
        preview.SelectSide = i => sides[i].IsChecked = !sides[i].IsChecked.GetValueOrDefault();
        templates.SelectionChanged += (_, _) => SelectTemplate();
        styles.SelectionChanged += (_, _) => UpdatePreview(); middle.SelectionChanged += (_, _) => UpdatePreview();
        floorFinish.SelectionChanged += (_, _) => UpdatePreview();
        foreach (var box in new[] { length, width, sofa, side, count, steps, rotation, extraChairs }) box.TextChanged += (_, _) => UpdatePreview();
        foreach (var box in new[] { entryWidth, tread, seatDepth, gravelWidth, floorModule, fireSize }) box.TextChanged += (_, _) => UpdatePreview();
        // Side boxes and the two sunken-seating toggles rebuild the preview whether they are
        // checked or cleared.
        foreach (var check in sides.Concat(new[] { planters, gravel })) { check.Checked += (_, _) => UpdatePreview(); check.Unchecked += (_, _) => UpdatePreview(); }
        // This is set last so the first SelectTemplate call runs only after insert is assigned and
        // every handler is attached; UpdatePreview writes insert.IsEnabled and would fail if this
        // ran earlier.
        templates.SelectedIndex = 0;
    }
    private void SelectTemplate()
    {
        if (templates.SelectedItem is not FurnitureTemplate t) return;
        // Setting ItemsSource, the texts and the check boxes below raises the handlers wired in
        // the constructor; with changing set, each of them returns at once, and one UpdatePreview
        // runs at the end.
        changing = true;
        styles.ItemsSource = t.Styles;
        // The lounge template opens on its second style, and every other template opens on its
        // first.
        styles.SelectedIndex = t.Key == "lounge" ? 1 : 0;
        length.Text = t.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        width.Text = t.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        count.Text = t.Key == "dining" ? "6" : "2";
        countLabel.Text = t.Key == "pool" ? "عدد الشازلونجات" : "عدد الكراسي";
        sofa.Text = t.Key == "sunken" ? "2.4" : "3";
        side.Text = "1"; steps.Text = t.Key == "sunken" ? "5" : "3"; extraChairs.Text = t.Key == "lounge" ? "2" : "0";
        middle.SelectedIndex = t.Key == "sunken" ? 1 : t.Key == "lounge" ? 2 : 0;
        // Top is always checked; right is also checked for lounge and sunken, and left only for
        // sunken.
        sides[0].IsChecked = true; sides[1].IsChecked = t.Key == "lounge" || t.Key == "sunken"; sides[2].IsChecked = false; sides[3].IsChecked = t.Key == "sunken";
        changing = false; UpdatePreview();
    }
    /// <summary>
    /// Accepts whole numbers from 0 to 100 inclusive, so "7" gives 7 while "2.5", "-1" and "101"
    /// throw. The ArgumentException is caught in UpdatePreview and its message is shown as the
    /// status.
    /// </summary>
    private static int Whole(TextBox box)
    {
        var value = Number(box);
        if (value < 0 || value > 100 || value != Math.Truncate(value)) throw new ArgumentException("أدخل عددًا صحيحًا.");
        return (int)value;
    }
    private static double Number(TextBox box)
    {
        // Arabic-Indic digits (U+0660 to U+0669) and extended Arabic-Indic digits (U+06F0 to
        // U+06F9) become ASCII digits, and the Arabic decimal separator becomes '.', so "٢٫٥"
        // parses as 2.5.
        var input = new string(box.Text.Trim().Select(c => c is >= '\u0660' and <= '\u0669' ? (char)('0' + c - '\u0660') : c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + c - '\u06F0') : c == '\u066B' ? '.' : c).ToArray());
        // The invariant culture is tried first and the current culture second. NumberStyles.Float
        // allows no thousands separator, so "2,5" fails the invariant parse and succeeds only
        // under a culture that uses a decimal comma. NaN and infinity parse successfully but are
        // rejected here.
        if (!(double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            double.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)) || double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException("راجع القيم الرقمية المدخلة.");
        return value;
    }
    private static Visibility Shown(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    private void UpdatePreview()
    {
        // Rebuilding needs a template and a selected style; while SelectTemplate is still swapping
        // the style list, the index can briefly be -1.
        if (changing || templates.SelectedItem is not FurnitureTemplate template || styles.SelectedIndex < 0) return;
        var index = styles.SelectedIndex;
        // Round and square styles are chosen by their position in the template's style list, and
        // round implies square so that width follows length.
        var round = (template.Key == "pergola" && index == 3) || (template.Key == "shade" && index == 0);
        var square = round || (template.Key == "pergola" && index == 1);
        // This style hides the width field and uses a fixed width of 0.67 below.
        var linearKitchen = template.Key == "kitchen" && index == 0;
        var sunken = template.Key == "sunken" && index == 0;
        builtInFields.Visibility = Shown(sunken);
        sofaFields.Visibility = chairFields.Visibility = Shown(!sunken);
        gravelField.Visibility = Shown(gravel.IsChecked == true);
        floorModuleField.Visibility = Shown(floorFinish.SelectedIndex > 0);
        fireField.Visibility = Shown(middle.SelectedIndex == 1);
        widthField.Visibility = Shown(!square && !linearKitchen);
        lengthLabel.Text = sunken ? "عرض واجهة المدخل بالمتر" : round ? "القطر بالمتر" : square ? "طول الضلع بالمتر" : template.Key == "dining" ? "طول الطاولة بالمتر" : "الطول بالمتر";
        widthLabel.Text = sunken ? "عمق الجلسة بالمتر" : "العرض بالمتر";
        seatingFields.Visibility = Shown(template.Seating);
        countField.Visibility = Shown(template.Chairs);
        stepField.Visibility = Shown(template.Key == "sunken");
        sides[2].Visibility = Shown(template.Key != "sunken");
        // Only the lounge's first style has no return arm; for that style ReturnLength falls back
        // to 1 and the arm-length field is hidden.
        var hasReturn = template.Key != "lounge" || index != 0;
        sideLabel.Text = "طول ذراع الكنبة بالمتر";
        sideLabel.Visibility = side.Visibility = Shown(hasReturn);
        // For sunken seating the bottom side is dropped even if its box is still checked, because
        // that box is hidden and the preview skips that marker.
        var chosen = sides.Select((s, i) => s.IsChecked == true && (template.Key != "sunken" || i != 2)).ToArray();
        try
        {
            // Any field that fails to parse throws into the catch below, which clears plan. Fields
            // are read in initializer order, so the first bad value decides the message.
            var shapeLength = Number(length);
            var options = new FurnitureOptions
            {
                Template = template,
                Style = index,
                Length = shapeLength,
                Width = square ? shapeLength : linearKitchen ? .67 : Number(width),
                Count = template.Chairs ? Whole(count) : 0,
                Center = middle.SelectedIndex,
                Steps = template.Key == "sunken" ? Whole(steps) : 0,
                Rotation = Number(rotation),
                ExtraChairs = template.Seating && !sunken ? Whole(extraChairs) : 0,
                SofaLength = template.Seating && !sunken ? Number(sofa) : 0,
                ReturnLength = template.Seating && hasReturn && !sunken ? Number(side) : 1,
                Sides = chosen,
            };
            // Sunken-only values are read only for that template, so invalid text in hidden fields
            // cannot block other templates.
            if (sunken)
            {
                options.EntryWidth = Number(entryWidth); options.Tread = Number(tread); options.SeatDepth = Number(seatDepth);
                options.EntryPlanters = planters.IsChecked == true; options.FloorFinish = floorFinish.SelectedIndex;
                // The tile size and the other values below are parsed only when their fields are
                // visible, which matches the visibility rules set earlier in this method.
                if (options.FloorFinish > 0) options.FloorModule = Number(floorModule);
                options.Gravel = gravel.IsChecked == true;
                if (options.Gravel) options.GravelWidth = Number(gravelWidth);
                if (options.Center == 1) options.FireDiameter = Number(fireSize);
            }
            plan = OfficeFurniturePlan.Build(options);
            status.Text = plan.Description + (template.Seating ? "\nاضغط دوائر الجهات في المعاينة لإضافة أو إزالة الفرش." : "") + (template.Key == "play" ? "\nراجع المسافات الآمنة ومواصفات التثبيت في ملف اللعبة المختارة." : "");
        }
        catch (ArgumentException ex) { plan = null; status.Text = ex.Message; }
        // Placement is possible only after a successful build.
        insert.IsEnabled = plan != null;
        // Sides is null for templates without seating, so the preview draws no markers and its hit
        // map stays empty.
        preview.Plan = plan; preview.Sides = template.Seating ? chosen : null; preview.HasSteps = template.Key == "sunken";
        preview.InvalidateVisual();
    }
    private sealed class FurniturePreview : FrameworkElement
    {
        internal OfficeFurniturePlan? Plan; internal bool[]? Sides; internal bool HasSteps;
        /// <summary>
        /// hit maps a side index to the screen centre of the marker drawn for it in the last
        /// render, and clicks are tested against it.
        /// </summary>
        internal Action<int>? SelectSide; private readonly Dictionary<int, Point> hit = new();
        private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(24, 34, 46)), GridLine = new SolidColorBrush(Color.FromRgb(45, 59, 73)),
            MainLine = new SolidColorBrush(Color.FromRgb(218, 233, 241)), Detail = new SolidColorBrush(Color.FromRgb(139, 175, 192)), Selected = new SolidColorBrush(Color.FromRgb(65, 210, 176)),
            Paving = new SolidColorBrush(Color.FromRgb(99, 117, 132)), Leaf = new SolidColorBrush(Color.FromRgb(115, 186, 113)),
            FireRing = new SolidColorBrush(Color.FromRgb(245, 204, 88)), Flame = new SolidColorBrush(Color.FromRgb(243, 158, 80));
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var box = new Rect(0, 0, ActualWidth, ActualHeight);
            dc.DrawRectangle(Background, null, box);
            hit.Clear();
            // The hit map is cleared before this early return, so a missing plan or a panel
            // smaller than 70 px accepts no marker clicks.
            if (Plan == null || box.Width < 70 || box.Height < 70) return;
            // Math.Cos and Math.Sin take radians, so Plan.Rotation is used as radians here.
            var cos = Math.Cos(Plan.Rotation); var sin = Math.Sin(Plan.Rotation);
            Point2d Turn(Point2d p) => new(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
            var all = Plan.Strokes.SelectMany(s => s.Points).Select(Turn).ToArray();
            // Side markers sit 0.32 plan units outside the layout's half length or half width on
            // each axis, before rotation. When they are shown they join the fitted points so they
            // are never clipped.
            var anchors = new[] { new Point2d(0, Plan.LayoutWidth / 2 + .32), new Point2d(Plan.LayoutLength / 2 + .32, 0), new Point2d(0, -Plan.LayoutWidth / 2 - .32), new Point2d(-Plan.LayoutLength / 2 - .32, 0) };
            if (Sides != null) all = all.Concat(anchors.Select(Turn)).ToArray();
            // The rotated extents are fitted symmetrically about the origin into the box, less 26
            // px on each side. For a 500×400 box with a maximum |x| of 2 and a maximum |y| of 1,
            // the scale is min(448/4, 348/2) = 112 px per unit. The 0.01 floor prevents division
            // by zero for flat shapes.
            var scale = Math.Min((box.Width - 52) / Math.Max(.01, 2 * all.Max(p => Math.Abs(p.X))), (box.Height - 52) / Math.Max(.01, 2 * all.Max(p => Math.Abs(p.Y))));
            // Below 24 px per unit, grid spacing becomes the smallest whole number of units that
            // is at least 26 px: at a scale of 10, ceil(2.6) = 3 units gives 30 px. Otherwise
            // there is one line per unit.
            var minor = scale < 24 ? Math.Ceiling(26 / scale) * scale : scale;
            var gridPen = new Pen(GridLine, 1);
            // Starting at half the width modulo the spacing puts one grid line through the centre,
            // where the plan origin is drawn.
            for (var x = box.Width / 2 % minor; x < box.Width; x += minor) dc.DrawLine(gridPen, new Point(x, 0), new Point(x, box.Height));
            for (var y = box.Height / 2 % minor; y < box.Height; y += minor) dc.DrawLine(gridPen, new Point(0, y), new Point(box.Width, y));
            // Points are rotated, scaled and centred, and Y is negated because screen Y grows
            // downward.
            Point T(Point2d p) { var q = Turn(p); return new Point(box.Width / 2 + q.X * scale, box.Height / 2 - q.Y * scale); }
            foreach (var stroke in Plan.Strokes)
            {
                var path = new StreamGeometry();
                // Figures are unfilled, and each one closes only when its stroke is marked Closed.
                using (var g = path.Open()) { g.BeginFigure(T(stroke.Points[0]), false, stroke.Closed); g.PolyLineTo(stroke.Points.Skip(1).Select(T).ToArray(), true, true); }
                // A few colour indices get their own brushes; other strokes are light, or muted
                // when marked Accent. Accent strokes are also drawn with a thinner pen.
                var brush = stroke.ColorIndex == 8 ? Paving : stroke.ColorIndex == 3 ? Leaf : stroke.ColorIndex == 2 ? FireRing : stroke.ColorIndex == 30 ? Flame : stroke.Accent ? Detail : MainLine;
                dc.DrawGeometry(null, new Pen(brush, stroke.Accent ? 1.0 : 1.55), path);
            }
            if (Sides == null) return;
            for (var i = 0; i < anchors.Length; i++)
            {
                // When steps are shown, the bottom marker is neither drawn nor recorded in hit, so
                // it cannot be clicked.
                if (i == 2 && HasSteps) continue;
                var p = T(anchors[i]); hit[i] = p;
                // A selected side is drawn filled with a dark number, and an unselected side is
                // drawn as a ring with a coloured number.
                dc.DrawEllipse(Sides[i] ? Selected : Background, new Pen(Selected, 1.4), p, 10, 10);
                var label = new FormattedText((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, Sides[i] ? Background : Selected, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(label, new Point(p.X - label.Width / 2, p.Y - label.Height / 2));
            }
        }
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            var p = e.GetPosition(this);
            // A click within 15 px of a marker centre counts as a hit, a little wider than the 10
            // px drawn radius. The first match toggles that side and consumes the event.
            foreach (var pair in hit) if ((p - pair.Value).Length <= 15) { SelectSide?.Invoke(pair.Key); e.Handled = true; return; }
            base.OnMouseLeftButtonDown(e);
        }
    }
}

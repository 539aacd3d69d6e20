/*
 * Builds the detail-library window: the left column holds a category box, a plant-group box shown
 * only for Planting, a search box, a result count, the result list and an insert button, and the
 * right column holds a dark preview. Entries come from plant profiles, SectionArt.Details and
 * three lighting kinds, all gathered once in the constructor. Every change to category, plant
 * group or search text runs Show, which refilters the entries and selects the first match. That
 * selection updates the preview and enables the button. Insertion stores a request in
 * OfficeSectionCommands.Pending, closes the window and then queues the MOTSECTION command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;

namespace Valbeno.OfficeTools
{
    internal sealed class OfficeSectionLibraryView : Window
    {
        internal OfficeSectionLibraryView(Document doc, double units)
        {
            Title = "مكتبة التفاصيل التنفيذية";
            Width = 1190;
            Height = 760;
            MinWidth = 850; MinHeight = 520;
            Background = Brushes.White;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Grid root = new Grid { Margin = new Thickness(16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Content = root;

            DockPanel left = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
            root.Children.Add(left);
            StackPanel controls = new StackPanel();
            DockPanel.SetDock(controls, Dock.Top);
            left.Children.Add(controls);
            // These item strings double as the keys that Show compares with each entry's Group, so
            // they must match the group values used when the entries are built.
            ComboBox category = new ComboBox { ItemsSource = new[] { "Planting", "Irrigation", "Lighting" }, SelectedIndex = 0 };
            ToolControls.Field(controls, "التصنيف", category);
            StackPanel plantFamilyPanel = new StackPanel();
            controls.Children.Add(plantFamilyPanel);
            ComboBox plantFamily = new ComboBox();
            // Each pair is a Tag compared with an entry's PlantGroup, followed by the label shown.
            // The first Tag is empty, which Show treats as no plant-group filter.
            foreach (string[] item in new[] { new[] { "", "كل رسومات الزراعة" }, new[] { "Trees", "الأشجار" }, new[] { "Shrubs", "الشجيرات" }, new[] { "Ground cover", "الغطاء الأرضي والأعشاب" }, new[] { "Palms and lookalikes", "النخيل وأشباه النخيل" }, new[] { "Architectural", "العصاريات والنباتات المعمارية" } })
                plantFamily.Items.Add(new ComboBoxItem { Tag = item[0], Content = item[1] });
            plantFamily.SelectedIndex = 0;
            ToolControls.Field(plantFamilyPanel, "مجموعة النباتات", plantFamily);
            TextBox search = ToolControls.Input("");
            ToolControls.Field(controls, "بحث باسم النبات أو التفصيلة", search);
            TextBlock count = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
            controls.Children.Add(count);
            StackPanel bottom = new StackPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            left.Children.Add(bottom);
            ListBox list = new ListBox { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            left.Children.Add(list);
            OfficeSectionView.SectionPreview preview = new OfficeSectionView.SectionPreview();
            Border previewHost = new Border { Background = new SolidColorBrush(Color.FromRgb(23, 33, 47)), CornerRadius = new CornerRadius(7), ClipToBounds = true, Child = preview };
            Grid.SetColumn(previewHost, 1); root.Children.Add(previewHost);

            List<SectionArt.Entry> entries = new List<SectionArt.Entry>();
            // Planting entries pass a function that builds the drawing from the profile's default
            // options, together with the profile's search text and group. The lighting entries
            // below pass a drawing that is already built.
            entries.AddRange(SectionPlantProfile.All.Select((profile) => new SectionArt.Entry(profile.LibraryTitle, "Planting", () => SectionDrawing.Build(profile.DefaultOptions()), profile.SearchText, profile.LibraryGroup)));
            entries.AddRange(SectionArt.Details);
            // Range(11, 3) yields kinds 11, 12 and 13, the last three of the 14 Names. The
            // Lighting tab therefore lists the accent light, the spotlight and the LED strip, each
            // drawing built here once.
            entries.AddRange(Enumerable.Range(11, 3).Select((kind) => new SectionArt.Entry(SectionLibrary.Names[kind], "Lighting", SectionDrawing.Build(OfficeSectionCommands.DefaultLighting(kind)))));
            Button place = ToolControls.Button(bottom, "إدراج التفصيلة المختارة", () =>
            {
                SectionArt.Entry entry = list.SelectedItem as SectionArt.Entry;
                // With nothing selected the click does nothing and the window stays open.
                if (entry == null) return;
                AcademyAccess.Require();
                // The request is stored in a static field and the window closes before the command
                // text is queued. The trailing space in the command string submits it as Enter
                // would.
                OfficeSectionCommands.Pending = new SectionRequest { Document = doc, Drawing = entry.Drawing, Units = units };
                Close();
                doc.SendStringToExecute("MOTSECTION ", true, false, false);
            });
            list.SelectionChanged += (s, e) =>
            {
                // A null selection, such as after a search with no matches, clears the preview and
                // disables insertion.
                preview.Drawing = (list.SelectedItem as SectionArt.Entry)?.Drawing;
                place.IsEnabled = preview.Drawing != null;
                preview.InvalidateVisual();
            };
            void Show()
            {
                string type = (string)category.SelectedItem;
                // Outside Planting the plant group is forced to empty, so a leftover plant-family
                // choice can't hide irrigation or lighting entries.
                string plantType = type == "Planting" ? (string)((ComboBoxItem)plantFamily.SelectedItem).Tag : "";
                string query = SectionPlantProfile.Normalize(search.Text);
                plantFamilyPanel.Visibility = type == "Planting" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // An entry passes when its Group equals the tab, the plant group is empty or
                // equal, and the normalized query occurs in SearchText under ordinal comparison.
                // An empty query matches every entry, since IndexOf of an empty string returns 0.
                // For example, the Planting tab with Trees and an empty search keeps only the tree
                // entries.
                List<SectionArt.Entry> filtered = entries.Where((e) => e.Group == type && (plantType.Length == 0 || e.PlantGroup == plantType) && e.SearchText.IndexOf(query, StringComparison.Ordinal) >= 0).ToList();
                count.Text = filtered.Count == 0 ? "لا توجد نتائج" : filtered.Count.ToString() + " تفصيلة";
                // Selecting the first result raises SelectionChanged, which refreshes the preview
                // and the button.
                list.ItemsSource = filtered; if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            category.SelectionChanged += (s, e) => Show();
            plantFamily.SelectionChanged += (s, e) => Show();
            // The last Show call fills the list once, after every handler is attached, so the
            // first selection also reaches the preview.
            search.TextChanged += (s, e) => Show(); Show();
        }
    }
}

/*
 * The palette's one control. PluginEntry.OpenPage creates it once and navigates it to a page key;
 * creating it starts AcademyAccess, so the Account page and the licence gate have their client.
 * Each page is built on first use and built again when the active drawing is no longer the one it
 * was built for, because the panels capture the active document when they are created.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Valbeno.OfficeTools;

internal sealed class MainView : UserControl
{
    static readonly string[] Pages = { "Account", "Design", "Tables", "Sheets", "Presentation", "Shop", "Survey", "2D to 3D" };
    readonly Dictionary<string, (Document Document, UIElement Page)> built = new();

    internal MainView()
    {
        FlowDirection = FlowDirection.RightToLeft;
        AcademyAccess.Start();
    }

    internal void Navigate(string page)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (!built.TryGetValue(page, out var shown) || shown.Document != doc)
            built[page] = shown = (doc, new ScrollViewer { Content = Build(page, doc), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = shown.Page;
    }

    /// <summary>
    /// "2D to 3D" and any unknown key show their navigation label alone.
    /// </summary>
    UIElement Build(string page, Document doc) => page switch
    {
        "Account" => AcademyAccess.Page(),
        "Home" => Home(),
        "Design" => OfficeDesignView.Page(doc),
        "Tables" => OfficeDesignView.Takeoff(doc),
        "Sheets" => new OfficeSheetView(doc, false),
        "Presentation" => new OfficeSheetView(doc, true),
        "Shop" => new OfficeShopView(),
        "Survey" => new SurveyView(),
        _ => new ContentControl { Content = OfficeIcons.Navigation(page), Margin = new Thickness(14) }
    };

    UIElement Home()
    {
        var list = new ListBox { Margin = new Thickness(8) };
        foreach (var page in Pages) list.Items.Add(new ListBoxItem { Content = OfficeIcons.Navigation(page), Tag = page, Padding = new Thickness(6) });
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is ListBoxItem item) { list.SelectedItem = null; Navigate((string)item.Tag); } };
        return list;
    }
}

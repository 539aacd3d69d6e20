/*
 * Adds a ribbon tab and a dockable palette to AutoCAD, and defines the commands that drive them.
 * On load it waits for AutoCAD's Idle event, then builds a tab with one large button per command;
 * each button sends its command name to the active document. The page commands share one palette
 * set holding a MainView, created on first use and then only navigated to a named page.
 * AcademyAccess decides which buttons are enabled and whether the plant, table and legacy LISP
 * tools run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;

namespace Valbeno.OfficeTools;

// مكتبة أدوات المكتب الفني — Valbeno Office Tools.
// A single AutoCAD plug-in that puts every office utility under one
// ribbon tab and one dockable palette. Drop the .dll into AutoCAD: the
// "مكتبة أدوات المكتب الفني" tab appears.
public sealed class PluginEntry : IExtensionApplication
{
    /// <summary>
    /// Runs on each Idle event. If the ribbon does not exist yet it returns while still subscribed,
    /// so it tries again on the next idle. Once the ribbon exists it unsubscribes, and the Id check
    /// stops a second tab being added when one with this Id is already present.
    /// </summary>
    private static void AddRibbonTab(object? sender, EventArgs e)
    {
        var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
        if (ribbon == null) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AddRibbonTab;
        foreach (var existing in ribbon.Tabs)
            if (existing.Id == "MOT_RIBBON_TAB") return;
        var tab = new Autodesk.Windows.RibbonTab { Title = "مكتبة أدوات المكتب الفني", Id = "MOT_RIBBON_TAB" };
        var source = new Autodesk.Windows.RibbonPanelSource { Title = "مكتبة الأدوات" };
        var panel = new Autodesk.Windows.RibbonPanel { Source = source };
        source.Items.Add(Ribbon("تسجيل الدخول", "MOTLOGIN"));
        source.Items.Add(Ribbon("الرئيسية", "MOT"));
        source.Items.Add(Ribbon("التصميم", "MOTDESIGN"));
        source.Items.Add(Ribbon("الجداول", "MOTTABLES"));
        source.Items.Add(Ribbon("الرسومات التنفيذية", "MOTSHOP"));
        source.Items.Add(Ribbon("اللوحات", "MOTSHEETS"));
        source.Items.Add(Ribbon("إظهار اللوحات", "MOTPRESENT"));
        source.Items.Add(Ribbon("ثنائي إلى ثلاثي", "MOT2DTO3D"));
        source.Items.Add(Ribbon("توقيع مساحي", "MOTSURVEY"));
        tab.Panels.Add(panel);
        ribbon.Tabs.Add(tab);
        ribbon.ActiveTab = tab;
    }

    /// <summary>
    /// Does nothing if access is refused or no drawing is open. Otherwise it loads TechLib.lsp from
    /// the assembly's folder and then runs the given command in the same string.
    /// </summary>
    internal static void RunLegacyTool(string command)
    {
        if (!AcademyAccess.CommandAllowed()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        // TechLib.lsp sits next to the DLL in the shipped bundle.
        var lsp = Path.Combine(folder, "TechLib.lsp");
        if (!File.Exists(lsp))
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("لم يتم العثور على ملف TechLib.lsp بجوار الإضافة.");
            return;
        }
        // Turns backslashes into forward slashes and escapes quotes so the path fits inside a
        // quoted AutoLISP string; for example C:\Tools\TechLib.lsp becomes C:/Tools/TechLib.lsp.
        var fwd = lsp.Replace('\\', '/').Replace("\"", "\\\"");
        // The trailing space submits the input the way Enter would, so the load runs first and the
        // command after it.
        doc.SendStringToExecute($"(load \"{fwd}\") {command} ", true, false, false);
    }

    /// <summary>
    /// Both icon sizes come from the same OfficeIcons index for the command, 16 pixels for the
    /// small image and 32 for the large one.
    /// </summary>
    private static RibbonButton Ribbon(string text, string command)
    {
        return new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = OfficeIcons.Get(OfficeIcons.Index(command), 16),
            LargeImage = OfficeIcons.Get(OfficeIcons.Index(command), 32),
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            CommandHandler = new RibbonCommandHandler(command)
        };
    }

    private sealed class RibbonCommandHandler : System.Windows.Input.ICommand
    {
        private readonly string command;

        public RibbonCommandHandler(string value)
        {
            command = value;
            // When access changes, raising CanExecuteChanged makes the ribbon ask CanExecute
            // again, so the buttons enable or disable without a restart.
            AcademyAccess.Changed += () => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// MOT and MOTLOGIN are always enabled, so the user can open the home page and sign in
        /// before access is granted.
        /// </summary>
        public bool CanExecute(object? parameter) => command == "MOT" || command == "MOTLOGIN" || AcademyAccess.Client.Allowed;

        public void Execute(object? parameter)
        {
            // Checked again at run time, because access may have changed since the button state
            // was last refreshed.
            if (!CanExecute(parameter)) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null) doc.SendStringToExecute(command + " ", true, false, false);
        }
    }

    /// <summary>
    /// Palette and View are created together in OpenPage and then reused by every page command, so
    /// View is set whenever Palette is.
    /// </summary>
    internal static PaletteSet? Palette;
    internal static MainView? View;

    public void Initialize() => Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AddRibbonTab;

    public void Terminate()
    {
    }

    internal static void OpenPage(string page)
    {
        if (Palette == null)
        {
            // A fixed Guid lets AutoCAD recognise the palette set from one session to the next and
            // restore its size and docking.
            Palette = new PaletteSet("مكتبة أدوات المكتب الفني",
                new Guid("502EDBB7-3E7A-45B5-8CE5-71DD9F118532"))
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new Size(360, 520),
                Size = new Size(430, 720),
                DockEnabled = DockSides.Left | DockSides.Right,
            };
            View = new MainView();
            Palette.AddVisual("مكتبة الأدوات", View);
        }
        View!.Navigate(page);
        Palette.Visible = true;
    }

    /// <summary>
    /// Each page command only maps its command name to a MainView page key; for example MOTLOGIN
    /// opens "Account" and MOT opens "Home".
    /// </summary>
    [CommandMethod("MOTLOGIN")]
    public void Login() => OpenPage("Account");

    [CommandMethod("MOT")]
    public void Home() => OpenPage("Home");

    [CommandMethod("MOTDESIGN")]
    public void Design() => OpenPage("Design");

    [CommandMethod("MOTTABLES")]
    public void Tables() => OpenPage("Tables");

    [CommandMethod("MOTSHEETS")]
    public void Sheets() => OpenPage("Sheets");

    [CommandMethod("MOTPRESENT")]
    public void Presentation() => OpenPage("Presentation");

    [CommandMethod("MOTSHOP")]
    public void Shop() => OpenPage("Shop");

    [CommandMethod("MOT2DTO3D")]
    public void TwoD3D() => OpenPage("2D to 3D");

    [CommandMethod("MOTSURVEY")]
    public void Survey() => OpenPage("Survey");

    /// <summary>
    /// Both of these commands check access first and then hand the work to PlantCadStore.
    /// </summary>
    [CommandMethod("MOTLINKPLANT")]
    public void LinkPlant()
    {
        if (!AcademyAccess.CommandAllowed()) return;
        PlantCadStore.LinkPendingPlant();
    }

    [CommandMethod("MOTMAKETABLE")]
    public void MakeTable()
    {
        if (!AcademyAccess.CommandAllowed()) return;
        PlantCadStore.RunPendingTable();
    }
}

// Stand-in for AutoCAD's palette set (Autodesk.AutoCAD.Windows) and the AdWindows ribbon
// (Autodesk.Windows): plain objects that hold what the plug-in sets. Not AutoCAD; nothing is shown.
// WPF-typed members (images, orientation, visuals) are plain objects here, as the stand-in has no WPF.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 32, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128 }
    [Flags] public enum DockSides { None = 0, Top = 0x1000, Bottom = 0x4000, Left = 0x1, Right = 0x2 }

    public sealed class PaletteSet
    {
        public PaletteSet(string name, Guid id) { Name = name; Id = id; }
        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }
        public List<KeyValuePair<string, object>> Palettes { get; } = new();
        public void AddVisual(string name, object visual) => Palettes.Add(new KeyValuePair<string, object>(name, visual));
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
    }

    public sealed class RibbonButton : RibbonItem
    {
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object Orientation { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new();
    }

    public sealed class RibbonPanel { public RibbonPanelSource Source { get; set; } }

    public sealed class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new();
    }

    public sealed class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new();
        public RibbonTab ActiveTab { get; set; }
    }

    public static class ComponentManager
    {
        /// <summary>
        /// This stub always has an empty control, while in AutoCAD this is null until the ribbon
        /// has been created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new();
    }
}

/*
 * Wraps one OfficeQuantity as a row of the quantity take-off list, turning its item and totals
 * into display strings. The Marked flag reports real changes through an optional callback, and
 * Matches filters rows by category and search words.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Valbeno.OfficeTools;

sealed class OfficeTakeoffRow
{
    private readonly OfficeQuantity quantity;
    private readonly Action? selectionChanged;
    private bool marked;

    internal OfficeTakeoffRow(OfficeQuantity quantity, bool marked, Action? selectionChanged)
    {
        this.quantity = quantity;
        this.marked = marked;
        this.selectionChanged = selectionChanged;
    }

    public string Id => quantity.Item.Id;
    public string Code => quantity.Item.Code;
    /// <summary>
    /// Plant items show their botanical name; all other items show their description.
    /// </summary>
    public string Name => quantity.Item.IsPlant ? quantity.Item.Botanical : quantity.Item.Description;
    public string CategoryName => OfficeDesignView.CategoryLabel(quantity.Item.Category);
    // في بنود المساحة والطول تبقى الخانة فارغة.
    public string Count => quantity.Item.IsMeasured ? "" : quantity.Count.ToString();
    public string Measured => quantity.MeasuredText;
    /// <summary>
    /// The plant count appears only for measured plant items with a density above zero. It is
    /// formatted with up to three decimals, so 12.5 shows as "12.5" and 3 shows as "3".
    /// </summary>
    public string Plants => quantity.Item.IsMeasured && quantity.Item.IsPlant && quantity.Item.Density > 0
        ? quantity.PlantCount.ToString("0.###") : "";
    public bool Marked
    {
        get => marked;
        // The callback fires only when the value actually changes, so setting the same value again
        // does nothing.
        set { if (marked == value) return; marked = value; selectionChanged?.Invoke(); }
    }

    /// <summary>
    /// An empty category matches every category. Each whitespace-separated word must appear,
    /// ignoring case, in the code, name, common name or category label; for example "rose red"
    /// needs both words to match. An empty query matches every row.
    /// </summary>
    internal bool Matches(string category, string query)
    {
        if (!string.IsNullOrEmpty(category) && quantity.Item.Category != category) return false;
        string searchText = Code + " " + Name + " " + quantity.Item.Common + " " + CategoryName;
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(word => searchText.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}

/*
 * Builds the bill-of-quantities workbook by copying an embedded spreadsheet template entry by
 * entry into a new zip. It appends one row per quantity to the first worksheet, starting at row 9,
 * followed by a total row. Description composes each row's text, PurchaseQuantity rounds the
 * amount to what is bought, and MissingDensity blocks export while a measured plant item lacks a
 * density. Without a banner, the template's drawing, image and sheet-relationship parts are left
 * out and their references removed; with one, the banner bytes replace the template image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Valbeno.OfficeTools;

static class OfficeEstimate
{
    static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string SheetPath = "xl/worksheets/sheet1.xml";
    const string Supply = "توريد وتركيب";

    /// <summary>
    /// Joins the non-empty parts with an em dash and adds the supply-and-install prefix unless the
    /// text already starts with it. Plants use common and botanical names (the botanical name is
    /// dropped when it equals the category), then height, then spread and stem thickness when the
    /// item has an estimate stem. Other items use description or sheet name, then size and colour.
    /// </summary>
    internal static string Description(OfficeItem item)
    {
        var names = new List<string>();
        if (item.IsPlant)
        {
            if (item.Category == "Turf")
                Add(item.Common.Trim().StartsWith("نجيل", StringComparison.Ordinal) ? "" : "نجيل");
            Add(item.Common);
            Add(item.Botanical.Equals(item.Category, StringComparison.OrdinalIgnoreCase) ? "" : item.Botanical);
            // For turf the leading word is joined to the rest by a space, not a dash, so the two
            // read as one name.
            var plant = item.Category == "Turf" && names.Count > 1 && names[0] == "نجيل"
                ? names[0] + " " + string.Join(" — ", names.Skip(1))
                : string.Join(" — ", names);
            names.Clear();
            Add(string.IsNullOrWhiteSpace(plant) ? OfficeDesignView.CategoryLabel(item.Category) : plant);
            Add(Detail("ارتفاع", item.Height));
            if (item.HasEstimateStem)
            {
                var spread = item.Spread?.Trim();
                // A spread made only of digits and decimal separators, including the Arabic one,
                // gets the metre suffix, e.g. 2.5; text such as 2-3 is left as is.
                if (!string.IsNullOrEmpty(spread) && spread.Any(char.IsDigit)
                    && spread.All(c => char.IsDigit(c) || c == '.' || c == ',' || c == '٫'))
                    spread += " م";
                Add(Detail("انتشار", spread));
                var thickness = item.StemThickness;
                // Trunk stands in for a missing stem thickness only on counted items, and only
                // when it does not mention spacing in either language.
                if (string.IsNullOrWhiteSpace(thickness) && !item.IsMeasured
                    && item.Trunk.IndexOf("مساف", StringComparison.Ordinal) < 0
                    && item.Trunk.IndexOf("spacing", StringComparison.OrdinalIgnoreCase) < 0)
                    thickness = item.Trunk;
                if (!string.IsNullOrWhiteSpace(thickness))
                    Add(Detail("سمك الساق", thickness));
            }
        }
        else
        {
            Add(string.IsNullOrWhiteSpace(item.Description) ? item.SheetName : item.Description);
            Add(item.Size);
            Add(item.Color);
        }
        if (names.Count == 0)
            Add(OfficeDesignView.CategoryLabel(item.Category));
        var text = string.Join(" — ", names);
        if (!text.StartsWith(Supply, StringComparison.Ordinal))
            text = Supply + " " + text;
        return text;
        string Detail(string label, string value)
        {
            value = value?.Trim();
            // An empty value yields the label with the not-specified phrase, so the gap shows in
            // the sheet. A value already starting with the label is kept unchanged.
            return string.IsNullOrEmpty(value) ? label + " غير محدد" : value.StartsWith(label, StringComparison.Ordinal) ? value : label + " " + value;
        }
        void Add(string value)
        {
            // Skips blanks and any value already contained, ignoring case, in an earlier part,
            // e.g. Ficus after Ficus nitida. The reverse case is not caught.
            value = value?.Trim();
            if (!string.IsNullOrWhiteSpace(value)
                && !names.Any(n => n.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0))
                names.Add(value);
        }
    }

    /// <summary>
    /// Measured plant items other than turf are billed by plant count instead of by their measured
    /// amount.
    /// </summary>
    static bool NeedsPlantCount(OfficeQuantity amount) =>
        amount.Item.IsPlant && amount.Item.Category != "Turf" && amount.Item.IsMeasured;

    /// <summary>
    /// Lists code and name for each such item that has a positive quantity but no density.
    /// </summary>
    internal static string[] MissingDensity(IReadOnlyList<OfficeQuantity> quantities) =>
        quantities.Where(q => NeedsPlantCount(q) && q.Quantity > 0 && q.Item.Density <= 0)
            .Select(q => q.Item.Code + " — " + (string.IsNullOrWhiteSpace(q.Item.Common) ? q.Item.Botanical : q.Item.Common))
            .ToArray();

    /// <summary>
    /// Plant-count items round PlantCount half away from zero. Other measured items round up to the
    /// next half unit, e.g. 12.3 → ceil(24.6) / 2 = 12.5, and the small epsilon keeps an exact 12.5
    /// from becoming 13. Counted items pass through unchanged.
    /// </summary>
    internal static double PurchaseQuantity(OfficeQuantity amount) =>
        NeedsPlantCount(amount) ? Math.Round(amount.PlantCount, MidpointRounding.AwayFromZero)
            : amount.Item.IsMeasured ? Math.Ceiling(amount.Quantity * 2 - 1e-9) / 2
            : amount.Quantity;

    internal static void Write(Stream target, IReadOnlyList<OfficeQuantity> quantities,
        byte[] banner = null)
    {
        if (MissingDensity(quantities).Length > 0)
            throw new ArgumentException("أدخل كثافة الزراعة للبنود المساحية والطولية قبل تصدير المقايسة.");
        using var source = typeof(OfficeEstimate).Assembly.GetManifestResourceStream("Valbeno.OfficeEstimate.xlsx")!;
        using var input = new ZipArchive(source, ZipArchiveMode.Read);
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        using var output = new ZipArchive(target, ZipArchiveMode.Create, true);
        foreach (var entry in input.Entries.Where(e => banner != null ||
            (!e.FullName.StartsWith("xl/drawings/", StringComparison.Ordinal)
            && e.FullName != "xl/media/image1.jpeg"
            && e.FullName != "xl/worksheets/_rels/sheet1.xml.rels")))
        {
            using var read = entry.Open();
            using var write = output.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open();
            if (entry.FullName == "xl/media/image1.jpeg" && banner != null)
            {
                write.Write(banner, 0, banner.Length);
                continue;
            }
            // Content types must also lose the drawing override and the jpeg default, or they
            // would still list parts that were skipped.
            if (entry.FullName == "[Content_Types].xml" && banner == null)
            {
                var types = XDocument.Load(read);
                types.Root.Elements().Where(e => (string)e.Attribute("PartName") == "/xl/drawings/drawing1.xml"
                    || (string)e.Attribute("Extension") == "jpeg").Remove();
                types.Save(write);
                continue;
            }
            if (entry.FullName != SheetPath)
            {
                read.CopyTo(write);
                continue;
            }
            var sheet = XDocument.Load(read);
            var root = sheet.Root;
            // The sheet's drawing reference goes too, since its relationship part was not copied.
            if (banner == null)
                root.Element(Sheet + "drawing")?.Remove();
            var data = root.Element(Sheet + "sheetData");
            // Three items fill rows 9–11, put the total on row 12 and set the dimension to A1:F12.
            var final = 9 + quantities.Count;
            root.Element(Sheet + "dimension").SetAttributeValue("ref", "A1:F" + final);
            for (var i = 0; i < quantities.Count; i++)
            {
                var rowNumber = 9 + i;
                var amount = quantities[i];
                var description = Description(amount.Item);
                var plantCount = NeedsPlantCount(amount);
                // Row height grows with the description at 17 points per 47 characters rounded up,
                // kept between 22.5 and 390; e.g. 100 characters give 3 × 17 = 51. Column E stays
                // empty for the unit price, and F shows D × E only once E is filled.
                data.Add(new XElement(Sheet + "row", new XAttribute("r", rowNumber),
                    new XAttribute("ht", Math.Min(390d, Math.Max(22.5, Math.Ceiling(description.Length / 47d) * 17))), new XAttribute("customHeight", 1),
                    Number("A", rowNumber, 3, i + 1),
                    Text("B", rowNumber, 7, description),
                    Text("C", rowNumber, 3, plantCount ? "عدد" : amount.Unit),
                    Number("D", rowNumber, 3, PurchaseQuantity(amount)),
                    Cell("E", rowNumber, 3),
                    Formula("F", rowNumber, 3, $"IF(E{rowNumber}=\"\",\"\",D{rowNumber}*E{rowNumber})")));
            }
            data.Add(new XElement(Sheet + "row", new XAttribute("r", final),
                Text("E", final, 2, "الإجمالي"),
                // Leave a blank cell instead of 0 until a real unit price is entered.
                Formula("F", final, 2, quantities.Count == 0
                    ? "0" : $"IF(COUNT(E9:E{final - 1})=0,\"\",SUM(F9:F{final - 1}))")));
            sheet.Save(write);
        }
    }

    static XElement Cell(string col, int row, int style) =>
        new XElement(Sheet + "c", new XAttribute("r", col + row), new XAttribute("s", style));

    static XElement Number(string col, int row, int style, double value)
    {
        var cell = Cell(col, row, style);
        // G17 with the invariant culture writes the full double with a dot separator, whatever the
        // user's locale.
        cell.Add(new XElement(Sheet + "v", value.ToString("G17", CultureInfo.InvariantCulture)));
        return cell;
    }

    static XElement Text(string col, int row, int style, string value)
    {
        var cell = Cell(col, row, style);
        cell.SetAttributeValue("t", "inlineStr");
        cell.Add(new XElement(Sheet + "is", new XElement(Sheet + "t", value)));
        return cell;
    }

    /// <summary>
    /// Formula cells carry an empty cached value, so the result is left for the spreadsheet
    /// application to compute.
    /// </summary>
    static XElement Formula(string col, int row, int style, string formula)
    {
        var cell = Cell(col, row, style);
        cell.SetAttributeValue("t", "str");
        cell.Add(new XElement(Sheet + "f", formula), new XElement(Sheet + "v"));
        return cell;
    }
}

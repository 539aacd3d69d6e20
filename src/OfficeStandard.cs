/*
 * Maps item categories to base layer names and derives and checks layer and block names for an
 * item. `LayerFor` uses an explicit layer or builds one from the category's base layer plus a
 * four-character key from the code, then passes the result through `ValidateLayer`. `BlockName`
 * uses an explicit name or joins sanitized category, descriptive-name and code parts, shortens
 * long results with a hash suffix, then passes the result through `ValidateBlockName`. All tables
 * are static and read-only after initialization.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbeno.OfficeTools;

internal static class OfficeStandard
{
    /// <summary>
    /// The position of each entry in this array is the sort rank returned by `CategoryOrder`.
    /// </summary>
    internal static readonly string[] Categories = ["Tree", "Palm", "Shrub", "Ground cover", "Turf", "Hedge", "Succulent", "Bonsai", "Flower", "Ornamental grass", "Hardscape", "Furniture", "Lighting", "Climber", "Aquatic", "Other plant"];
    /// <summary>
    /// Lookups are ordinal, so "tree" does not match "Tree" and makes `BaseLayer` throw.
    /// </summary>
    private static readonly Dictionary<string, string> Bases = new(StringComparer.Ordinal)
    {
        ["Tree"] = "LP-PLNT-TREE", ["Palm"] = "LP-PLNT-PALM", ["Shrub"] = "LP-PLNT-BUSH", ["Succulent"] = "LP-PLNT-BUSH",
        ["Bonsai"] = "LP-PLNT-TREE", ["Ornamental grass"] = "LP-PLNT-GCVR", ["Flower"] = "LP-PLNT-GCVR", ["Hedge"] = "LP-PLNT-BUSH",
        ["Ground cover"] = "LP-PLNT-GCVR", ["Turf"] = "LP-PLNT-TURF", ["Climber"] = "LP-PLNT", ["Aquatic"] = "LP-PLNT", ["Other plant"] = "LP-PLNT",
        ["Hardscape"] = "LS-PVMT-PAVR", ["Furniture"] = "LS-SITE-FURN", ["Lighting"] = "LL-LITE-EXTR"
    };

    /// <summary>
    /// Unknown or null keys rank `int.MaxValue`, so they sort after every known category.
    /// </summary>
    internal static int CategoryOrder(string key) { int i = Array.IndexOf(Categories, key); return i >= 0 ? i : int.MaxValue; }
    internal static string BaseLayer(string category) => category != null && Bases.TryGetValue(category, out string? layer) ? layer : throw new ArgumentException("فئة عنصر غير مدعومة: " + category);
    /// <summary>
    /// Keeps only ASCII letters and digits after upper-casing, takes the first four, and pads with
    /// X: "ab-1" becomes "AB1X", and null becomes "XXXX".
    /// </summary>
    internal static string Key(string code) { string raw = new([.. (code ?? "").ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').Take(4)]); return raw.PadRight(4, 'X'); }
    /// <summary>
    /// For example, a Tree with code "oak7" gets LP-PLNT-TREE-OAK7. An explicit layer is validated
    /// as well.
    /// </summary>
    internal static string LayerFor(OfficeItem item) { if (item == null) throw new ArgumentNullException(nameof(item)); string name = string.IsNullOrWhiteSpace(item.Layer) ? BaseLayer(item.Category) + "-" + Key(item.Code) : item.Layer; ValidateLayer(name); return name; }
    private static readonly HashSet<string> SupportedMajor = new(StringComparer.Ordinal) { "PLNT", "PVMT", "SITE", "LITE", "IRRG", "TOPO", "FENC", "ANNO" };
    private static readonly HashSet<string> VerifiedLevel2 = new(StringComparer.Ordinal) { "AD", "AE", "AF", "AG", "AI", "AJ", "AK", "AS", "LD", "LG", "LI", "LJ", "LK", "LL", "LP", "LR", "LS" };

    internal static void ValidateLayer(string? name)
    {
        // Names are capped at 19 characters; LP-PLNT-TREE-ABCD uses 17.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Length > 19) throw new ArgumentException("اسم الطبقة يجب أن يتبع بنية NCS بدون مسافات: LP-PLNT-TREE-ABCD.");
        string[] p = name.Split('-');
        if (p.Length is < 2 or > 5) throw new ArgumentException("NCS يسمح بتخصص، مجموعة رئيسية، مجموعتين فرعيتين كحد أقصى، وحالة اختيارية.");
        string discipline = p[0];
        if (discipline.Length == 1)
        { if (!"ABCDEFGHILMOPQRSTVXZ".Contains(discipline[0])) throw new ArgumentException("رمز تخصص NCS غير معروف."); }
        else if (discipline.Length != 2 || !VerifiedLevel2.Contains(discipline)) throw new ArgumentException("مصنف التخصص الثنائي غير متحقق في مرجع هذه المكتبة؛ استخدم رمزًا من المستوى الأول أو LP/LS/LL ونحوها.");
        if (!SupportedMajor.Contains(p[1])) throw new ArgumentException("المجموعة الرئيسية غير متحققة في مرجع المكتبة. لا يسمح NCS بابتكار مجموعة رئيسية؛ المدعوم PLNT/PVMT/SITE/LITE/IRRG/TOPO/FENC/ANNO.");
        int count = p.Length - 2;
        // A one-character final part after the major group is read as a status and not counted as
        // a subgroup. LP-PLNT-TREE-N passes with one subgroup, while LP-PLNT-A fails because A is
        // not a status letter.
        if (count > 0 && p[^1].Length == 1)
        { if (!"DEFMNTX123456789".Contains(p[^1][0])) throw new ArgumentException("حالة NCS غير صالحة؛ استخدم D/E/F/M/N/T/X أو رقم مرحلة 1–9."); count--; }
        if (count > 2) throw new ArgumentException("عدد المجموعات الفرعية يتجاوز اثنتين.");
        // Each remaining subgroup must be exactly four characters from A–Z, 0–9 or ~.
        for (int i = 2; i < 2 + count; i++) if (!Regex.IsMatch(p[i], "^[A-Z0-9~]{4}$", RegexOptions.CultureInvariant)) throw new ArgumentException("كل مجموعة فرعية يجب أن تكون أربعة أحرف إنجليزية كبيرة أو أرقام أو ~.");
    }

    internal static void ValidateBlockName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name!.Length > 255 || name != name.Trim() || name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`']) >= 0 || name.Any(char.IsControl))
            throw new ArgumentException("اسم البلوك غير صالح أو يتجاوز 255 حرفًا.");
    }
    /// <summary>
    /// Keeps letters and digits and turns each run of other characters between them into a single
    /// underscore. Separators at the start and end are dropped, and an empty result becomes "Item":
    /// "  Olea europaea 'x' " gives Olea_europaea_x.
    /// </summary>
    private static string Part(string? text)
    {
        StringBuilder s = new(); bool wasSeparator = false;
        foreach (char c in text ?? "")
        {
            if (char.IsLetterOrDigit(c)) { if (wasSeparator && s.Length > 0) s.Append('_'); s.Append(c); wasSeparator = false; }
            else wasSeparator = true;
        }
        return s.Length > 0 ? s.ToString() : "Item";
    }
    internal static string BlockName(OfficeItem item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (!string.IsNullOrWhiteSpace(item.BlockName)) { ValidateBlockName(item.BlockName); return item.BlockName; }
        // The descriptive part is taken from the botanical name, then the common name, then the
        // description, then the category.
        string descriptive = !string.IsNullOrWhiteSpace(item.Botanical) ? item.Botanical : !string.IsNullOrWhiteSpace(item.Common) ? item.Common : (string.IsNullOrWhiteSpace(item.Description) ? item.Category : item.Description);
        string name = Part(item.Category) + "_" + Part(descriptive) + "_" + Part(item.Code);
        if (name.Length > 255)
        {
            byte[] hash; using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(name));
            // Keeps 246 characters, an underscore and 8 hex digits of the full name's SHA-256, for
            // exactly 255 characters.
            name = name[..246] + "_" + System.Convert.ToHexString(hash)[..8];
        }
        ValidateBlockName(name);
        return name;
    }
}

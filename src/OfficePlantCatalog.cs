/*
 * Reads the XML plant catalogue and legend-symbol drawing from the assembly's folder, and turns
 * chosen catalogue entries into schedule items saved in the drawing database. Add loads the
 * current items, reuses a matching item through ExistingItem, or builds a new one with CreateItem
 * under a code not yet in use, importing its symbol block when it has one. Items created earlier
 * in the same call join the list that later entries are matched against. OfficePlantPhoto holds
 * one photo's path and its attribution text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;

namespace Valbeno.OfficeTools
{
    internal static class OfficePlantCatalog
    {
        /// <summary>
        /// Both the catalogue and the symbol drawing are resolved against the folder of the
        /// executing assembly.
        /// </summary>
        static string Folder { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
        internal static string SymbolDrawing { get { return Path.Combine(Folder, "plant-legend-symbols.dwg"); } }

        internal static List<OfficePlantCatalogEntry> Load()
        {
            var root = XDocument.Load(Path.Combine(Folder, "plant-catalog.xml")).Root;
            // Only a root named plantCatalog with version attribute "1" is accepted; anything else
            // throws InvalidDataException.
            if (root == null || root.Name != "plantCatalog" || (string)root.Attribute("version") != "1") throw new InvalidDataException("إصدار مكتبة النباتات غير مدعوم.");
            // Entries sort into three tiers: 0 if any source has scope "legend", 1 if one has
            // "egypt" or "gulf", and 2 otherwise. Within a tier they sort by botanical name,
            // ignoring case.
            return root.Elements("plant").Select(e => new OfficePlantCatalogEntry {
                Id = (string)e.Attribute("id"), Category = (string)e.Attribute("category"), Code = (string)e.Attribute("code"),
                Botanical = (string)e.Attribute("botanical"), Common = (string)e.Attribute("common") ?? "",
                Symbol = (string)e.Attribute("symbol"), Aliases = (string)e.Attribute("aliases") ?? "",
                Sources = e.Elements("source").Select(s => new OfficePlantSource { Name = (string)s.Attribute("name"), Scope = (string)s.Attribute("scope"), Url = (string)s.Attribute("url") }).ToArray()
            }).OrderBy(e => e.Sources.Any(s => s.Scope == "legend") ? 0 : e.Sources.Any(s => s.Scope == "egypt" || s.Scope == "gulf") ? 1 : 2)
                .ThenBy(e => e.Botanical, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static OfficeItem CreateItem(OfficePlantCatalogEntry entry, string category, string code, double units)
        {
            return new OfficeItem { PlantCatalogId = entry.Id, Code = code, Category = category, Botanical = entry.Botanical, Common = entry.Common, DrawingUnitsPerMeter = units };
        }

        /// <summary>
        /// With a destination, this returns a non-excluded item in that category, else an excluded
        /// one there, else null. Without one, it uses the entry's own category, then falls back to
        /// any non-excluded item in another category, then an excluded one anywhere.
        /// </summary>
        internal static OfficeItem ExistingItem(IEnumerable<OfficeItem> items, OfficePlantCatalogEntry entry, string destination)
        {
            List<OfficeItem> all = items.Where(item => item.PlantCatalogId == entry.Id).ToList();
            string category = string.IsNullOrEmpty(destination) ? entry.Category : destination;
            OfficeItem exact = all.FirstOrDefault(item => item.Category == category && item.Excluded == 0);
            if (exact != null) return exact;
            OfficeItem duplicate = all.FirstOrDefault(item => item.Category == category);
            if (!string.IsNullOrEmpty(destination)) return duplicate;
            return all.FirstOrDefault(item => item.Excluded == 0) ?? duplicate ?? all.FirstOrDefault();
        }

        internal static List<OfficeItem> Add(Database db, IEnumerable<OfficePlantCatalogEntry> entries, double units, string destination = null)
        {
            AcademyAccess.Require();
            if (!string.IsNullOrEmpty(destination) && !OfficeDesignView.PlantCategories.Contains(destination)) throw new ArgumentException("اختر تصنيفًا من تصنيفات الزراعة.");
            List<OfficeItem> result = new List<OfficeItem>();
            List<OfficeItem> items = OfficeCad.Load(db, true);
            // Reserves every code already in the drawing. Each Add below both tests and claims a
            // key, so entries later in this batch see it as taken.
            HashSet<string> used = new HashSet<string>(items.Select(i => OfficeStandard.Key(i.Code)), StringComparer.OrdinalIgnoreCase);
            // Duplicate catalogue ids are collapsed, keeping the first occurrence.
            foreach (var entry in entries.GroupBy(e => e.Id).Select(g => g.First()))
            {
                OfficeItem existing = ExistingItem(items, entry, destination);
                if (existing != null)
                {
                    // A reused excluded item is re-included and saved at once.
                    if (existing.Excluded != 0) { existing.Excluded = 0; OfficeCad.Save(db, existing); }
                    result.Add(existing); continue;
                }
                string key = OfficeStandard.Key(entry.Code);
                if (!used.Add(key))
                {
                    // Never duplicate another legend's three-character symbol key.
                    string stem = key.Substring(0, 2);
                    bool free = false;
                    const string suffixes = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    // Tries the first two characters of the key plus two suffix characters, up to
                    // 1296 combinations in order. For n = 37 the suffix is "11", so stem "AB"
                    // gives "AB11".
                    for (int n = 0; !free && n < suffixes.Length * suffixes.Length; n++) free = used.Add(key = stem + suffixes[n / suffixes.Length] + suffixes[n % suffixes.Length]);
                    if (!free) throw new ArgumentException("لا يوجد كود متاح للنبات " + entry.Botanical);
                }
                var item = CreateItem(entry, string.IsNullOrEmpty(destination) ? entry.Category : destination, key, units);
                // Measured items get no symbol block.
                if (!item.IsMeasured && !String.IsNullOrEmpty(entry.Symbol))
                    item.BlockName = OfficeCad.ImportBlock(db, item, SymbolDrawing, entry.Symbol);
                // Adding to items lets a later entry with the same id reuse this item through
                // ExistingItem.
                OfficeCad.Save(db, item); items.Add(item); result.Add(item);
            }
            return result;
        }
    }

    internal sealed class OfficePlantPhoto
    {
        internal string Path;
        internal string Creator, License, LicenseUrl, Source, Occurrence, Changes;
        internal string Key;
        internal bool IsReference;
        internal bool IsPersonal { get { return Key.StartsWith("user:", StringComparison.Ordinal); } }
        /// <summary>
        /// Joins only the non-blank attribution fields, one per line.
        /// </summary>
        internal string Credit { get { return string.Join("\n", new[] { Creator, License, LicenseUrl, Source, Occurrence, Changes }.Where(value => !string.IsNullOrWhiteSpace(value))); } }
    }
}

/*
 * Reads the plant drawings and standard details from resources embedded in the assembly: a gzip
 * XML catalogue, a gzip XML file of profiles, and a zip archive of extra profiles. Each source is
 * loaded lazily on first use and then kept. Parsed profile strokes are cached per key. Details
 * become Entry objects whose drawing is built on first access.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Valbeno.OfficeTools;

// Standard details and the compressed plant-drawing catalogue.
static class SectionArt
{
    /// <summary>
    /// Loaded on the first access to Details or Plant and then kept for later calls.
    /// </summary>
    static readonly Lazy<Catalog> Source = new(Load);
    /// <summary>
    /// Keyed by each plant element's id attribute; ToDictionary throws if two elements share an id.
    /// </summary>
    static readonly Lazy<Dictionary<string, XElement>> Profiles = new(() =>
    {
        using var zipped = typeof(SectionArt).Assembly.GetManifestResourceStream("Valbeno.section-plant-profiles.xml.gz")!;
        using var gzip = new GZipStream(zipped, CompressionMode.Decompress);
        return XDocument.Load(gzip).Root!.Elements("plant")
            .ToDictionary(p => (string)p.Attribute("id")!);
    });
    /// <summary>
    /// Holds parsed strokes per profile key, so each profile is parsed only once.
    /// </summary>
    static readonly ConcurrentDictionary<string, SectionDrawing.Stroke[]> ProfileStrokes = new();
    static readonly Lazy<XElement> ExpandedMetadata = new(() => ReadExpanded("catalog.xml"));
    /// <summary>
    /// A catalogue entry whose drawing is built only when Drawing is first read; the first
    /// constructor wraps a drawing that already exists.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Group;
        internal readonly string SearchText;
        internal readonly string PlantGroup;
        private readonly Lazy<SectionDrawing> preview;
        public string Title { get; }
        internal SectionDrawing Drawing => preview.Value;

        internal Entry(string title, string group, SectionDrawing drawing)
            : this(title, group, () => drawing) { }

        internal Entry(string title, string group, Func<SectionDrawing> build, string? searchText = null, string? plantGroup = null)
        {
            Title = title;
            Group = group;
            PlantGroup = plantGroup!;
            // When no search text is given, the normalized title is used.
            SearchText = searchText ?? SectionPlantProfile.Normalize(title);
            preview = new Lazy<SectionDrawing>(build);
        }

        public override string ToString() => Title;
    }

    sealed class Catalog
    {
        internal readonly Dictionary<string, SectionDrawing.Stroke[]> Plants = new();
        internal readonly List<Entry> Details = new();
    }

    internal static IReadOnlyList<Entry> Details => Source.Value.Details;
    internal static IEnumerable<SectionDrawing.Stroke> Plant(string key) => Source.Value.Plants[key];
    /// <summary>
    /// Keys starting with "bank-" are read from their own file in the zip archive, so "bank-12"
    /// reads "bank-12.xml". Other keys are looked up in Profiles, which throws if the key is not
    /// there.
    /// </summary>
    internal static IReadOnlyList<SectionDrawing.Stroke> Profile(string key) => ProfileStrokes.GetOrAdd(key, id =>
        ReadStrokes(id.StartsWith("bank-", StringComparison.Ordinal) ? ReadExpanded(id + ".xml") : Profiles.Value[id]));
    /// <summary>
    /// Includes only the profiles that have a name attribute, followed by every plant element in
    /// the archive's catalog.xml.
    /// </summary>
    internal static IEnumerable<XElement> ProfileMetadata => Profiles.Value.Values.Where(row => row.Attribute("name") != null)
        .Concat(ExpandedMetadata.Value.Elements("plant"));
    /// <summary>
    /// Opens the embedded archive again on each call and returns the root element of the named
    /// entry.
    /// </summary>
    static XElement ReadExpanded(string name)
    {
        using var zipped = typeof(SectionArt).Assembly.GetManifestResourceStream("Valbeno.section-expanded-profiles.zip")!;
        using var zip = new ZipArchive(zipped, ZipArchiveMode.Read);
        using var stream = zip.GetEntry(name)!.Open();
        return XDocument.Load(stream).Root!;
    }
    /// <summary>
    /// Uses the invariant culture so a decimal point parses the same way whatever the user's locale
    /// is.
    /// </summary>
    private static double Parse(string s) => double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Each p element is one stroke whose text is space-separated "x,y" pairs; for example "0,0
    /// 1.5,2" gives the points (0,0) and (1.5,2). The c attribute is cast to short.
    /// </summary>
    private static SectionDrawing.Stroke[] ReadStrokes(XElement part) => part.Elements("p").Select(p =>
        new SectionDrawing.Stroke(p.Value.Split(' ').Select(pair => { var xy = pair.Split(','); return new Point2d(Parse(xy[0]), Parse(xy[1])); }).ToArray(),
            (short)(int)p.Attribute("c")!, false)).ToArray();

    /// <summary>
    /// Each root child becomes either a plant's strokes keyed by id, or a detail with strokes and
    /// labels. Labels are built from each t element's x and y attributes, its text, then its h and
    /// a attributes.
    /// </summary>
    private static Catalog Load()
    {
        using var zipped = typeof(SectionArt).Assembly.GetManifestResourceStream("Valbeno.section-art.xml.gz")!;
        using var gzip = new GZipStream(zipped, CompressionMode.Decompress);
        var doc = XDocument.Load(gzip);
        var catalog = new Catalog();
        foreach (var item in doc.Root!.Elements())
        {
            var strokes = ReadStrokes(item);
            // Strokes are read before this branch so plants and details share the same parsing.
            // Plant elements go only into Plants, and continue skips the detail handling for them.
            if (item.Name == "plant") { catalog.Plants.Add((string)item.Attribute("id")!, strokes); continue; }
            var drawing = new SectionDrawing { Title = (string)item.Attribute("title")! };
            drawing.Strokes.AddRange(strokes);
            drawing.Labels.AddRange(item.Elements("t").Select(t => new SectionDrawing.Label(
                Parse((string)t.Attribute("x")!), Parse((string)t.Attribute("y")!),
                t.Value, Parse((string)t.Attribute("h")!), Parse((string)t.Attribute("a")!))));
            catalog.Details.Add(new Entry((string)item.Attribute("title")!, (string)item.Attribute("group")!, drawing));
        }
        return catalog;
    }
}

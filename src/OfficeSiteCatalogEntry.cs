/*
 * Holds one catalog item as a plain settable record. It stores text attributes, sizes in metres,
 * hatch pattern scale and angle, and an AutoCAD colour index, plus a derived label for how the
 * item appears in the drawing.
 */
namespace Valbeno.OfficeTools
{
    internal sealed class OfficeSiteCatalogEntry
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public string Symbol { get; set; }
        public string Pattern { get; set; }
        public string CustomSample { get; set; }
        public string Family { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public string Specs { get; set; }
        public string SourceUrl { get; set; }
        public string Aliases { get; set; }
        public string Glyph { get; set; }
        public string Market { get; set; }
        public double LengthMeters { get; set; }
        public double WidthMeters { get; set; }
        public double PatternScale { get; set; }
        public double PatternAngle { get; set; }
        public short Aci { get; set; }

        /// <summary>
        /// Checks Symbol first, then Pattern, then Glyph. An item with both Symbol and Pattern
        /// reports the legend-block label, and a pattern-only item returns the pattern name itself.
        /// An item with none of the three gets the set-in-drawing label.
        /// </summary>
        public string DrawingSymbol
        {
            get
            {
                if (!string.IsNullOrEmpty(Symbol))
                    return "بلوك من Legend";
                if (!string.IsNullOrEmpty(Pattern))
                    return Pattern;
                return string.IsNullOrEmpty(Glyph) ? "يُضبط في الرسم" : "بلوك مسقط";
            }
        }
    }
}

/*
 * Turns a model-space plan into paper-space sheet layouts and can later refresh them. Create
 * checks the options, picks scales and reads presentation cards from model entities. It then
 * creates or reuses layouts and writes the title block, logo, north arrow, viewport, cards,
 * legends and schedules into them. In separate per-layout transactions afterwards it switches each
 * viewport on, scales it and freezes layers in it. Marker Xrecords in extension dictionaries tag
 * everything generated here, so a later run erases and rebuilds only its own output. Which layers
 * each sheet shows comes from role numbers combined with per-layout overrides that
 * ApplyLayerChoices saves and LayerOverrides reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Valbeno.OfficeTools;

/// <summary>
/// All paper positions below are in a 410 by 262 frame space that Frame maps onto the chosen ISO
/// sheet in millimetres.
/// </summary>
internal static class OfficeSheetCad
{
    /// <summary>
    /// Assign moves base geometry onto this layer. Role maps it to 1, which Allowed shows on every
    /// sheet kind except Details.
    /// </summary>
    internal const string BaseLayer = "L-SITE-BASE";
    internal const string DimensionLayer = "L-ANNO-DIMS";
    internal const string SetOutLayer = "V-ANNO-SETO";
    /// <summary>
    /// Extension-dictionary key for layouts and for the frame block made here. Create and Template
    /// refuse a same-named layout or block that lacks it.
    /// </summary>
    const string SheetMarker = "MOT_OFFICE_SHEET_V1";
    /// <summary>
    /// Append adds this key to every entity it creates, so a rerun can find and erase them. Title
    /// entities carry it too.
    /// </summary>
    const string PartMarker = "MOT_OFFICE_SHEET_PART_V1";
    /// <summary>
    /// Marks exploded title-block entities and title text. When a title is preserved, entities with
    /// this key survive the rebuild.
    /// </summary>
    const string TitleMarker = "MOT_OFFICE_TITLE_PART_V2";
    /// <summary>
    /// Marks the scale caption and keeps the text last written there. UpdateScaleCaption compares
    /// against that text before overwriting.
    /// </summary>
    const string ScaleCaptionMarker = "MOT_OFFICE_TITLE_SCALE_V2";
    const string FrameName = "MOT_OFFICE_TITLE_V1";
    /// <summary>
    /// Sheet graphics go on a plottable layer. Viewports go on ViewLayer, which is created
    /// non-plottable, so viewport borders do not print.
    /// </summary>
    const string PaperLayer = "MOT-SHEET-PAPER";
    const string ViewLayer = "MOT-SHEET-VPORT";
    /// <summary>
    /// Key of the per-layout Xrecord that holds layer overrides as "+handle" or "-handle" strings.
    /// </summary>
    const string LayerOverrideMarker = "MOT_OFFICE_LAYER_OVERRIDES_V1";
    /// <summary>
    /// Handles, compared as Handle.ToString(), of template model-space entities that Template
    /// leaves out of the frame block.
    /// </summary>
    static readonly HashSet<string> TemplateOmissions = new(StringComparer.OrdinalIgnoreCase) { "34C", "34D", "36D", "372", "376", "378", "379", "37B", "3AF" };
    /// <summary>
    /// Must stay ascending: ScaleDenominator takes the first entry at or above the required
    /// denominator.
    /// </summary>
    static readonly int[] Scales = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 750, 1000, 1250, 1500, 2000, 2500, 5000, 10000, 25000, 50000 };
    /// <summary>
    /// Both arrays are indexed by (int)OfficeSheetKind, so they must follow the enum order. Title
    /// and WriteTitle read them.
    /// </summary>
    static readonly string[] Titles = { "SCHEDULING", "MASTER PLAN", "DIMENSION PLAN", "SOFTSCAPE", "HARDSCAPE", "FURNITURE", "LIGHTING", "SETTING OUT", "DETAILS", "WORKING", "PLANT PRESENTATION", "HARDSCAPE PRESENTATION", "FURNITURE PRESENTATION", "LIGHTING PRESENTATION" };
    static readonly string[] Codes = { "SCD", "MASTER", "DIM", "SOFT", "HARD", "FURN", "LITE", "SETO", "DETL", "WORK", "PLNT", "MATL", "FPRE", "LPRE" };

    /// <summary>
    /// One card on a presentation sheet. It groups every matching model entity of one item, or of
    /// one botanical name for plants, with their anchor points and item codes.
    /// </summary>
    sealed class PresentationCard
    {
        /// <summary>
        /// The item that opened the card. Name, Subtitle, photo lookup and link lookup all use it.
        /// </summary>
        internal OfficeItem Item;
        /// <summary>
        /// Codes of every item merged into the card; more than one only when plants share a
        /// botanical name.
        /// </summary>
        internal readonly HashSet<string> Codes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Model-space anchor of every entity counted for the card.
        /// </summary>
        internal readonly List<Point2d> Locations = new();
        /// <summary>
        /// Set after grouping to the location nearest the mean of Locations.
        /// </summary>
        internal Point2d Anchor;
        internal OfficePlantPhoto Photo;
        /// <summary>
        /// Filled by Create from the link table, keyed by Item.Id.
        /// </summary>
        internal string Url;
        internal string Name => Item.IsPlant
            ? FirstText(Item.Botanical, Item.Common, Item.Code)
            : FirstText(Item.SheetName, Item.Description, Item.Code);
        /// <summary>
        /// Non-plants join colour and size with " · ", dropping blank parts. The result is empty
        /// when both are blank.
        /// </summary>
        internal string Subtitle => Item.IsPlant ? Item.Common : string.Join(" · ", new[] { Item.Color, Item.Size }.Where(text => !string.IsNullOrWhiteSpace(text)));
        /// <summary>
        /// Returns the first non-blank value, or "" when all are blank.
        /// </summary>
        static string FirstText(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Card rows per side rail. For A3, Scale is 1, so 244 / max(20, 24) gives 10 rows. For A1,
    /// Scale is about 2.03, so 244 / 20 gives 12 rows, which is also the cap.
    /// </summary>
    static int PlantRows(Frame frame) => Math.Min(12, (int)(244 / Math.Max(20, 24 / frame.Scale)));

    /// <summary>
    /// Maps the 410 by 262 frame onto an ISO sheet at one uniform scale.
    /// </summary>
    sealed class Frame
    {
        public readonly Point2d Paper;
        public readonly double Scale;
        readonly double offsetX, offsetY;

        public Frame(string size)
        {
            Paper = PaperSize(size);
            // Largest uniform factor that fits the frame inside the paper less 10 mm. A3 (420 by
            // 297) gives min(1, 1.095) = 1.
            Scale = Math.Min((Paper.X - 10) / 410, (Paper.Y - 10) / 262);
            // Centres the scaled frame on the paper and then shifts it by small fixed amounts that
            // grow with Scale.
            offsetX = (Paper.X - 410 * Scale) / 2 + 0.171164113 * Scale;
            offsetY = (Paper.Y - 262 * Scale) / 2 - 1.844039758 * Scale;
        }
        public Point3d At(double x, double y) => new(offsetX + x * Scale, offsetY + y * Scale, 0);
        /// <summary>
        /// Callers pass the lower-left corner first; the corners are not reordered.
        /// </summary>
        public Extents2d Area(double x0, double y0, double x1, double y1)
        {
            Point3d a = At(x0, y0), b = At(x1, y1);
            return new(a.X, a.Y, b.X, b.Y);
        }
    }

    /// <summary>
    /// Builds the cards for one presentation kind by scanning model space for visible entities of
    /// items with the sheet's role that overlap the range. It groups them and checks they fit. It
    /// throws ArgumentException when no card is found or when there are more cards than the layout
    /// holds. Photos and anchors are set at the end, and the list is sorted by anchor X, then by
    /// name.
    /// </summary>
    static List<PresentationCard> ReadPresentationCards(Database db, List<OfficeQuantity> quantities, Extents2d range, Frame frame, OfficeSheetKind kind, bool bottom)
    {
        bool photos = kind == OfficeSheetKind.HardscapePresentation;
        bool plants = kind == OfficeSheetKind.PlantPresentation;
        int selectedRole = PresentationRole(kind);
        // ToDictionary throws if two selected items share an Id, or share a layer name ignoring
        // case.
        List<OfficeItem> selected = quantities.Select(q => q.Item).Where(i => Role(i) == selectedRole).ToList();
        Dictionary<string, OfficeItem> byId = selected.ToDictionary(i => i.Id, StringComparer.Ordinal);
        Dictionary<string, OfficeItem> byLayer = selected.ToDictionary(i => i.Layer, StringComparer.OrdinalIgnoreCase);
        var grouped = new Dictionary<string, PresentationCard>(StringComparer.OrdinalIgnoreCase);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            // Uses the saved overrides of an existing layout with the sheet's name. An empty map
            // means the default visibility.
            Dictionary<string, bool> overrides = layouts.Contains(Name(kind)) ? LayerOverrides((Layout)tr.GetObject(layouts.GetAt(Name(kind)), OpenMode.ForRead), tr) : [];
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in model)
            {
                // Only block references, hatches and curves count. Table is excluded explicitly
                // because it derives from BlockReference.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || entity is not (BlockReference or Hatch or Curve) || entity is Table || !entity.Visible) continue;
                // An entity linked to an item is matched only through that link. A link to an item
                // outside the selection drops the entity even when its layer matches. Unlinked
                // entities fall back to their layer.
                string linkedItem = OfficeCad.LinkedItemId(entity, tr);
                OfficeItem item = linkedItem == null ? byLayer.TryGetValue(entity.Layer, out OfficeItem layerItem) ? layerItem : null
                    : byId.TryGetValue(linkedItem, out OfficeItem linkedSelection) ? linkedSelection : null;
                if (item == null) continue;
                // Area items count only hatches, unmeasured items only block references, and
                // linear items only curves, or hatches when UsesHatchLength is set.
                if (item.IsArea && entity is not Hatch) continue;
                if (!(item.IsMeasured || entity is BlockReference)) continue;
                if (item.IsLinear && entity is not Curve && !(item.UsesHatchLength && entity is Hatch)) continue;
                var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                // The item's role applies when the entity sits on a registered item layer.
                // Otherwise the layer name decides, as for a linked entity on another layer.
                int role = byLayer.ContainsKey(entity.Layer) ? Role(item) : Role(layer.Name);
                if (layer.IsOff || layer.IsFrozen || !layer.IsPlottable || !LayerVisible(kind, layer.ObjectId, role, overrides)) continue;
                Point2d anchor;
                // GeometricExtents can throw for entities without extents, and those entities are
                // skipped. InWindow tests overlap, so partly visible entities count.
                try
                {
                    Extents3d extents = entity.GeometricExtents;
                    if (!InWindow(extents, range)) continue;
                    anchor = PlantAnchor(entity, extents, range);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                // Plants group by trimmed botanical name, case-insensitively through the
                // dictionary comparer, so several items of one species make one card. Everything
                // else groups by item id.
                string key = plants && !string.IsNullOrWhiteSpace(item.Botanical) ? item.Botanical.Trim() : item.Id;
                if (!grouped.TryGetValue(key, out PresentationCard card)) grouped.Add(key, card = new() { Item = item });
                card.Locations.Add(anchor); card.Codes.Add(item.Code);
            }
        }
        if (grouped.Count == 0) throw new ArgumentException(Name(kind) + " تحتاج إلى عناصر مرئية مرتبطة ببنود الأداة داخل النطاق.");
        // Bottom rows hold 12 cards. Side rails hold two columns of PlantRows, for example 20 on
        // A3.
        int capacity = bottom ? 12 : 2 * PlantRows(frame);
        if (grouped.Count > capacity) throw new ArgumentException("عدد الأنواع في النطاق " + grouped.Count + ". الورقة تستوعب " + capacity + " بطاقة بالحجم المقروء. اختر نطاق بلان أصغر" + (bottom ? " أو قالبًا جانبيًا للبطاقات." : " أو ورقة أكبر."));
        var photoChoices = new OfficePresentationPhotoChoices(plants, photos);
        foreach (PresentationCard card in grouped.Values)
        {
            card.Photo = photoChoices.Find(card.Item);
            // The anchor is always a real location. For locations (0,0), (10,0) and (11,0) the
            // mean is (7,0), so the anchor is (10,0).
            Point2d center = new(card.Locations.Average(p => p.X), card.Locations.Average(p => p.Y));
            card.Anchor = card.Locations.OrderBy(p => p.GetDistanceTo(center)).First();
        }
        // WritePresentationCards splits rails from this order, taking the leftmost cards for the
        // left rail.
        return grouped.Values.OrderBy(card => card.Anchor.X).ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns the item of every card for each kind in turn. Any capacity or empty-range error from
    /// ReadPresentationCards propagates to the caller.
    /// </summary>
    internal static List<OfficeItem> PresentationItems(Database db, IEnumerable<OfficeSheetKind> kinds, OfficeSheetOptions opt)
    {
        List<OfficeQuantity> quantities = OfficeCad.Quantities(db);
        return kinds.SelectMany(kind => ReadPresentationCards(db, quantities, opt.ModelWindow, new(opt.Paper), kind, opt.PlantMode == PlantPresentationMode.BottomCards)).Select(card => card.Item).ToList();
    }
    /// <summary>
    /// Picks a point on the entity inside the window. "near" is the centre of the overlap of the
    /// entity extents and the window. A block uses its insertion point, a curve its closest point
    /// to near, and a hatch its polyline-loop vertex nearest near. Whenever that point falls
    /// outside the window, near is returned.
    /// </summary>
    static Point2d PlantAnchor(Entity entity, Extents3d extents, Extents2d window)
    {
        Point2d near = new((Math.Max(window.MinPoint.X, extents.MinPoint.X) + Math.Min(window.MaxPoint.X, extents.MaxPoint.X)) / 2, (Math.Max(window.MinPoint.Y, extents.MinPoint.Y) + Math.Min(window.MaxPoint.Y, extents.MaxPoint.Y)) / 2);
        bool Inside(Point2d p) => p.X >= window.MinPoint.X && p.X <= window.MaxPoint.X && p.Y >= window.MinPoint.Y && p.Y <= window.MaxPoint.Y;
        if (entity is BlockReference block) { var p = new Point2d(block.Position.X, block.Position.Y); if (Inside(p)) return p; }
        if (entity is Curve curve) { Point3d p = curve.GetClosestPointTo(new Point3d(near.X, near.Y, 0), false); var point = new Point2d(p.X, p.Y); if (Inside(point)) return point; }
        if (entity is Hatch hatch)
        {
            var points = new List<Point2d>();
            // Loop vertices lie in the hatch plane, so Elevation and PlaneToWorld(Normal) bring
            // them to world coordinates. Non-polyline loops add no candidates.
            for (int i = 0; i < hatch.NumberOfLoops; i++) { HatchLoop loop = hatch.GetLoopAt(i); if (!loop.IsPolyline) continue; foreach (BulgeVertex vertex in loop.Polyline) { Point3d p = new Point3d(vertex.Vertex.X, vertex.Vertex.Y, hatch.Elevation).TransformBy(Matrix3d.PlaneToWorld(hatch.Normal)); var point = new Point2d(p.X, p.Y); if (Inside(point)) points.Add(point); } }
            if (points.Count > 0) return points.OrderBy(p => p.GetDistanceTo(near)).First();
        }
        return near;
    }
    /// <summary>
    /// Draws the cards for one presentation sheet in frame coordinates. It maps model sites to
    /// frame space through the viewport geometry and lays cards out on side rails or in bottom
    /// rows. It then links plan to cards with numbered markers or with leader lines, and finally
    /// draws each card with its image, QR code, name and codes.
    /// </summary>
    static void WritePresentationCards(Database db, Transaction tr, BlockTableRecord paper, ObjectId layer, Frame frame, Extents2d range, double plotScale, List<PresentationCard> cards, PlantPresentationMode mode, OfficeSheetKind kind, bool bottom)
    {
        bool plants = kind == OfficeSheetKind.PlantPresentation;
        bool photos = kind == OfficeSheetKind.HardscapePresentation, qr = cards.Any(card => !string.IsNullOrWhiteSpace(card.Url));
        // Hardscape presentations use a warm palette; every other kind uses the green one.
        Color ink = photos ? Color.FromRgb(68, 45, 35) : Color.FromRgb(26, 65, 51), muted = photos ? Color.FromRgb(118, 91, 74) : Color.FromRgb(82, 108, 94), rule = photos ? Color.FromRgb(201, 182, 165) : Color.FromRgb(178, 194, 183), surface = photos ? Color.FromRgb(244, 237, 227) : Color.FromRgb(236, 243, 233), white = Color.FromRgb(255, 255, 255);
        Extents2d viewRange = ViewArea(frame, presentation:true, bottom, qr);
        Point2d center = new((viewRange.MinPoint.X + viewRange.MaxPoint.X) / 2, (viewRange.MinPoint.Y + viewRange.MaxPoint.Y) / 2);
        Point2d target = new((range.MinPoint.X + range.MaxPoint.X) / 2, (range.MinPoint.Y + range.MaxPoint.Y) / 2);
        Point3d lower = frame.At(0, 0);
        // The viewport centre shows the range centre. Multiplying by plotScale gives paper
        // millimetres, and dividing by frame.Scale gives frame units. With plotScale 0.5 on A1
        // (Scale about 2.03), a point 20 model units right of the target lands 10 mm, or about
        // 4.93 frame units, right of the view centre.
        Point2d ModelToAnchor(Point2d model)
        {
            Point2d paperPoint = center + (model - target) * plotScale;
            return new Point2d((paperPoint.X - lower.X) / frame.Scale, (paperPoint.Y - lower.Y) / frame.Scale);
        }
        Dictionary<PresentationCard, Point2d[]> sites = cards.ToDictionary(card => card, card => card.Locations.Select(ModelToAnchor).ToArray());
        Point2d[] allSites = sites.Values.SelectMany(points => points).ToArray();
        // Cards allowed per rail. Sheets with QR codes allow at most 6.
        int rail = qr ? Math.Min(6, PlantRows(frame)) : PlantRows(frame);
        // Takes the leftmost cards: as many as sit at or left of the range centre (up to rail),
        // but never fewer than cards minus rail. For example, 15 cards, rail 10 and 3 on the left
        // side give max(5, 3) = 5 left and 10 right.
        PresentationCard[] left = cards.Take(Math.Max(cards.Count - rail, Math.Min(rail, cards.Count(card => card.Anchor.X <= target.X)))).ToArray();
        PresentationCard[] right = cards.Skip(left.Length).ToArray();
        // Site each card points at. Bottom mode takes the site nearest the anchor. Rail mode
        // favours sites level with the anchor (Y weighted 1.5) and close to the view edge on the
        // card's side (x 74 left, 286 right).
        Dictionary<PresentationCard, Point2d> representatives = cards.ToDictionary(card => card, card => sites[card].OrderBy(p => bottom ? p.GetDistanceTo(ModelToAnchor(card.Anchor)) : 1.5 * Math.Abs(p.Y - ModelToAnchor(card.Anchor).Y) + Math.Abs(p.X - (left.Contains(card) ? 74 : 286))).First());
        // Chooses numbered markers over leader lines. Markers are always used in bottom or
        // Numbered mode. In Automatic mode they are used with 10 or more cards, when any
        // horizontal leader would pass another site, or when 12 or more sites crowd into 3 or more
        // bands on either axis.
        bool NumberedMarkers()
        {
            // True when some site lies within 2.7 units vertically of the representative and more
            // than 2.5 units beyond it toward the card's rail. A straight leader would cross it.
            // The card's own other sites count too.
            bool LeaderCrossesSite(PresentationCard card)
            {
                Point2d point = representatives[card];
                bool onLeft = left.Contains(card);
                return allSites.Any(p => Math.Abs(p.Y - point.Y) < 2.7 && (onLeft ? p.X < point.X - 2.5 : p.X > point.X + 2.5));
            }
            // Counts clusters of at least 3 values. A new cluster starts when a value is more than
            // 2.6 above the first value of the current one. For 0, 1, 2, 10, 11 and 20 the
            // clusters are {0,1,2}, {10,11} and {20}, so the result is 1.
            static int OccupiedBands(IEnumerable<double> coordinates)
            {
                int bands = 0, points = 0;
                double previous = double.NegativeInfinity;
                foreach (double value in coordinates.OrderBy(value => value))
                {
                    if (value - previous > 2.6)
                    {
                        if (points >= 3) bands++;
                        previous = value; points = 0;
                    }
                    points++;
                }
                return bands + (points >= 3 ? 1 : 0);
            }
            return bottom || mode == PlantPresentationMode.Numbered || (mode == PlantPresentationMode.Automatic && (cards.Count >= 10 || cards.Any(LeaderCrossesSite) || (allSites.Length >= 12 && (OccupiedBands(allSites.Select(p => p.Y)) >= 3 || OccupiedBands(allSites.Select(p => p.X)) >= 3))));
        }
        bool numbered = NumberedMarkers();
        int slotCount = Math.Max(left.Length, right.Length);
        // pitch shares 226 units among the fuller rail, capped at 40. labelDx is half a card's
        // height: 14, or 20 with QR, in bottom mode, and half of pitch less a 2.5 gap on rails.
        // For example, 10 slots give pitch 22.6 and labelDx 10.05.
        double pitch = Math.Min(40, 226.0 / slotCount), labelDx = bottom ? qr ? 20 : 14 : (pitch - 2.5) / 2;
        var slots = new List<(PresentationCard Card, double X, double Y)>();
        void AddRail(IEnumerable<PresentationCard> rail, bool onLeft)
        {
            // Ordered top to bottom by representative Y, so leaders from a rail tend not to cross.
            PresentationCard[] ordered = rail.OrderByDescending(card => representatives[card].Y).ThenBy(card => card.Name).ToArray();
            // Centres the rail on y = 127. Cards are 56 wide, at x 8 on the left and 296 on the
            // right.
            double first = 127 + (ordered.Length - 1) * pitch / 2;
            for (int i = 0; i < ordered.Length; i++) slots.Add((ordered[i], onLeft ? 8 : 296, first - i * pitch));
        }
        if (bottom)
        {
            // Rows of up to 6 cards, 56 wide with 2 between, centred on x = 180. Four cards start
            // at 180 - (224 + 6) / 2 = 65 and sit at 65, 123, 181 and 239.
            int per = Math.Min(6, cards.Count);
            for (int i = 0; i < cards.Count; i += per)
            {
                // With more than 6 cards the first row is raised (59, or 71 with QR) above the
                // second (28, or 26 with QR).
                int count = Math.Min(per, cards.Count - i); double first = 180 - (count * 56 + (count - 1) * 2) / 2, y = cards.Count > 6 && i == 0 ? qr ? 71 : 59 : qr ? 26 : 28;
                for (int k = 0; k < count; k++) slots.Add((cards[i + k], first + 58 * k, y));
            }
        }
        else { AddRail(left, true); AddRail(right, false); }
        // Two-digit numbers in slot order, starting at "01". The same key labels the plan markers
        // and the card badge.
        Dictionary<PresentationCard, string> keys = slots.Select((slot, i) => new { slot.Card, Key = (i + 1).ToString("00") }).ToDictionary(entry => entry.Card, entry => entry.Key);
        void Link(MText label, string url)
        {
            // Only absolute https URLs become hyperlinks. A null label from a blank caption is
            // ignored.
            if (label != null && Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps) label.Hyperlinks.Add(new HyperLink { Name = uri.AbsoluteUri });
        }
        void AddEntity(Entity entity, Color color)
        {
            // Append already adds PartMarker, and Tag returns early when the key exists, so the
            // second tag changes nothing.
            entity.Color = color; Append(paper, tr, entity, layer); Tag(entity, tr, PartMarker);
        }
        void Line(Point2d a, Point2d b, Color color)
        {
            // Segments shorter than 1e-8 are not drawn.
            if (a.GetDistanceTo(b) < 1e-8) return;
            AddEntity(new Line(frame.At(a.X, a.Y), frame.At(b.X, b.Y)), color);
        }
        // A Solid joins vertices in zigzag order, so giving both lower corners and then both upper
        // corners fills a rectangle.
        void Rect(double x, double y, double width, double height, Color color) => AddEntity(new Solid(frame.At(x, y), frame.At(x + width, y), frame.At(x, y + height), frame.At(x + width, y + height)), color);
        void Arrow(Point2d tip, Point2d from, double length)
        {
            // Two strokes run back from the tip toward from, each spread by 0.35 of the length to
            // one side.
            Vector2d direction = (from - tip).GetNormal(), perpendicular = new(-direction.Y, direction.X);
            Line(tip, tip + direction * length + perpendicular * (length * .35), ink);
            Line(tip, tip + direction * length - perpendicular * (length * .35), ink);
        }
        MText Label(double x, double y, string content, double height, double width, double limit, Color color)
        {
            MText entity = Caption(db, paper, tr, layer, frame, x, y, content, height, width);
            if (entity == null) return null;
            entity.Color = color;
            while (entity.ActualHeight > limit * frame.Scale && entity.TextHeight > frame.Scale) entity.TextHeight *= .88;
            Tag(entity, tr, PartMarker);
            return entity;
        }
        Label(180, 251, plants ? "PLANTING PALETTE" : photos ? "HARDSCAPE MATERIAL PALETTE" : Title(kind), 4, 175, 7, ink);
        Line(new Point2d(89, 243), new Point2d(271, 243), rule);
        // The instruction line is drawn only with numbered markers, above the bottom rows or at
        // frame y 9.
        if (numbered) Label(180, bottom ? qr ? 97 : 79 : 9, "MATCH PLAN NUMBERS TO THE " + (plants ? "PLANT" : photos ? "MATERIAL" : "ITEM") + " CARDS", 1.9, 170, 4, muted);
        if (numbered)
        {
            var markers = new List<Point2d>();
            // Offsets tried around each site in this order. Required markers also try the doubled
            // and tripled rings.
            Vector2d[] candidates = { new(4, 5), new(-4, 5), new(4, -5), new(-4, -5), new(0, 8), new(0, -8), new(8, 0), new(-8, 0), new(7, 8), new(-7, 8), new(7, -8), new(-7, -8) };
            bool MarkerAt(Point2d tip, string markerKey, bool required)
            {
                IEnumerable<Vector2d> offsets = required ? candidates.Concat(candidates.Select(v => v * 2)).Concat(candidates.Select(v => v * 3)) : candidates;
                // Candidates must stay in the map area (x 78 to 282 on rails, 12 to 348 in bottom
                // mode; y above the cards up to 234) and at least 7.6 from earlier markers. Each
                // costs 50 per site within 4 plus its distance, so a candidate 6.4 away covering
                // one site scores 56.4 against 6.4 for a clear one.
                Point2d[] free = offsets.Select(offset => tip + offset).Where(p => p.X >= (bottom ? 12 : 78) && p.X <= (bottom ? 348 : 282) && p.Y >= (bottom ? qr ? 106 : 89 : 19) && p.Y <= 234 && markers.All(old => old.GetDistanceTo(p) >= 7.6)).OrderBy(p => allSites.Count(site => site.GetDistanceTo(p) < 4) * 50 + p.GetDistanceTo(tip)).ToArray();
                // An optional marker with no free spot is dropped. A required one falls back to
                // the site itself, even if it overlaps.
                if (free.Length == 0 && !required) return false;
                Point2d marker = free.Length == 0 ? tip : free[0];
                // A marker moved more than 3 units gets a leader from the site that stops 2.6
                // short of the marker centre, with an arrow at the site.
                if (marker.GetDistanceTo(tip) > 3)
                {
                    Point2d to = marker + (tip - marker).GetNormal() * 2.6; Line(tip, to, muted); Arrow(tip, to, 1.05);
                }
                Rect(marker.X - 3, marker.Y - 2.55, 6, 5.1, ink); Label(marker.X, marker.Y, markerKey, 2.25, 5.5, 4, white); markers.Add(marker); return true;
            }
            // First pass: every card gets a required marker at its representative, so each number
            // appears on the plan at least once.
            foreach ((PresentationCard card, _, _) in slots)
                MarkerAt(representatives[card], keys[card], true);
            // Second pass: each card may add up to 4 more markers, with at most 70 markers on the
            // sheet in total.
            foreach ((PresentationCard card, _, _) in slots)
            {
                var alternates = new List<Point2d> { representatives[card] };
                Point2d[] cardSites = sites[card];
                Point2d[] otherSites = sites.Where(entry => entry.Key != card).SelectMany(entry => entry.Value).ToArray();
                // True when a and b are joined by a short, nearly axis-aligned run of this card's
                // own sites: within 15 units, or under 64 with no other card's site in the
                // 2.6-wide corridor and no gap over 25 along it. Such a site is then skipped. For
                // sites at x 0, 10, 20, 30 and 40 on one row, only x 0 gets a marker.
                bool JoinedByOwnSites(Point2d a, Point2d b)
                {
                    Vector2d span = b - a; double length = span.Length;
                    if (length >= 64 || Math.Min(Math.Abs(span.X), Math.Abs(span.Y)) > 2.6) return false;
                    if (length <= 15) return true;
                    Vector2d direction = span / length; Vector2d across = new(-direction.Y, direction.X);
                    if (otherSites.Any(p => Math.Abs((p - a).DotProduct(across)) <= 2.6 && (p - a).DotProduct(direction) > 1 && (p - a).DotProduct(direction) < length - 1)) return false;
                    double previous = 0;
                    foreach (double along in sites[card].Where(p => Math.Abs((p - a).DotProduct(across)) <= 2.6 && (p - a).DotProduct(direction) > 1 && (p - a).DotProduct(direction) < length - 1).Select(p => (p - a).DotProduct(direction)).OrderBy(value => value))
                    {
                        if (along - previous > 25) return false;
                        previous = along;
                    }
                    return length - previous <= 25;
                }
                foreach (Point2d site in cardSites.OrderByDescending(p => p.Y).ThenBy(p => p.X))
                {
                    if (alternates.Count >= 5) break; if (markers.Count >= 70) break;
                    // A site needs a marker only when it lies at least 9 units from every marked
                    // site of the card and is not joined to any of them by such a run.
                    if (!alternates.All(p => p.GetDistanceTo(site) >= 9 && !JoinedByOwnSites(p, site))) continue;
                    if (MarkerAt(site, keys[card], false)) alternates.Add(site);
                }
            }
        }
        else foreach ((PresentationCard card, double x, double y) in slots)
        {
            // Leader from the site horizontally to x 69 or 291, just outside the view edges at 74
            // and 286. It then runs to the card edge at 64 or 296 at the slot height.
            Point2d a = representatives[card], elbow = new(x < 180 ? 69 : 291, a.Y), cardEdge = new(x < 180 ? 64 : 296, y);
            Line(a, elbow, muted); Line(elbow, cardEdge, muted); Arrow(a, elbow, 1.8);
        }
        foreach ((PresentationCard card, double x, double y) in slots)
        {
            // Card outline 56 wide and 2 * labelDx tall, with a surface strip along its base and a
            // surface panel on the left that holds the image.
            Rect(x, y - labelDx, 56, 2, surface); Line(new Point2d(x, y - labelDx), new Point2d(x + 56, y - labelDx), rule);
            Line(new Point2d(x, y + labelDx), new Point2d(x + 56, y + labelDx), rule); Line(new Point2d(x, y - labelDx), new Point2d(x, y + labelDx), rule); Line(new Point2d(x + 56, y - labelDx), new Point2d(x + 56, y + labelDx), rule);
            Rect(x + 1, y - labelDx + 2.2, 23, 2 * labelDx - 3.2, surface);
            bool hasUrl = !string.IsNullOrWhiteSpace(card.Url);
            // With a link, the image starts 17 units up, leaving the lower left for the QR code.
            double imageBottom = y - labelDx + (hasUrl ? 17 : 0), imageHeight;
            if (card.Photo != null)
            {
                bool hasSource = !string.IsNullOrEmpty(card.Photo.LicenseUrl);
                // The bottom margin reserves room for two credit lines (8), a reference note (5.6)
                // or nothing (2.7).
                imageHeight = hasSource ? 8 : card.Photo.IsReference ? 5.6 : 2.7;
                AddPlantPhoto(db, tr, paper, layer, frame.Area(x + 1.5, imageBottom + imageHeight, x + 23.5, y + labelDx - 1.5), card.Photo);
                if (hasSource)
                {
                    // The creator and licence lines link to the photo source and licence pages
                    // when those are https.
                    string attribution = card.Photo.Creator + (card.Photo.IsReference ? " · REFERENCE" : "");
                    Link(Label(x + 12.5, imageBottom + 6, attribution, 1.35, 21, 2.8, muted), card.Photo.Source);
                    Link(Label(x + 12.5, imageBottom + 3.7, card.Photo.License + " · resized", 1.25, 21, 2.8, muted), card.Photo.LicenseUrl);
                }
                else if (card.Photo.IsReference) Label(x + 12.5, imageBottom + 3.8, "REFERENCE", 1.5, 20, 2.6, muted);
            }
            else if (photos) AddMaterialSwatch(db, tr, paper, layer, frame.Area(x + 2, imageBottom + 3.3, x + 23, y + labelDx - 2), card.Item);
            else if (!plants) AddBlockSwatch(db, tr, paper, layer, frame.Area(x + 2, imageBottom + 3.3, x + 23, y + labelDx - 2), card.Item);
            else Label(x + 12.5, (imageBottom + y + labelDx) / 2, "PHOTO UNAVAILABLE", 1.55, 20, labelDx, muted);
            if (hasUrl)
            {
                // QR block scaled by 14 frame units at the lower left of the card.
                var qrReference = new BlockReference(frame.At(x + 5.5, y - labelDx + 2.2), OfficeQr.Block(db, tr, card.Url)) { ScaleFactors = new Scale3d(14 * frame.Scale) };
                Append(paper, tr, qrReference, layer); Tag(qrReference, tr, PartMarker);
            }
            // In numbered mode a filled badge with the card's key sits to the right of the image.
            if (numbered) { Rect(x + 27, y + labelDx - 6.5, 7, 4.9, ink); Label(x + 30.5, y + labelDx - 4.05, keys[card], 2, 6.5, 4, white); }
            Label(x + 40, y + labelDx * (numbered ? .02 : .49), card.Name, 2.55, 29, labelDx * .68, ink);
            string subtitle = card.Subtitle;
            // The subtitle is skipped when blank or equal to the name ignoring case.
            if (!string.IsNullOrWhiteSpace(subtitle) && !string.Equals(subtitle, card.Name, StringComparison.OrdinalIgnoreCase)) Label(x + 40, y - labelDx * (numbered ? .46 : .12), subtitle, 1.95, 29, labelDx * .45, muted);
            // Item codes sorted and joined with " / ". They go beside the badge in numbered mode,
            // otherwise at the foot of the text column.
            Label(x + (numbered ? 45 : 40), numbered ? y + labelDx - 4.05 : y - labelDx * .68, string.Join(" / ", card.Codes.OrderBy(code => code, StringComparer.OrdinalIgnoreCase)), 1.65, numbered ? 20 : 29, 4, muted);
        }
    }

    /// <summary>
    /// Places the item's measured symbol so that a span 2 * DrawingUnitsPerMeter wide and
    /// DrawingUnitsPerMeter tall fits the box. The insertion point sits at the left of that span.
    /// For a 21 by 14 box with 1000 units per metre, the scale is min(21/2000, 14/1000) = 0.0105.
    /// Unmeasured items get nothing.
    /// </summary>
    static void AddMaterialSwatch(Database db, Transaction tr, BlockTableRecord paper, ObjectId layer, Extents2d box, OfficeItem item)
    {
        if (!item.IsMeasured) return;
        double width = box.MaxPoint.X - box.MinPoint.X;
        double height = box.MaxPoint.Y - box.MinPoint.Y;
        double drawingScale = item.DrawingUnitsPerMeter;
        double paperScale = Math.Min(width / (2 * drawingScale), height / drawingScale);
        // Linear symbols sit on the box's horizontal centre line; other symbols are lowered by
        // half the span height.
        Point3d position = new(box.MinPoint.X + width / 2 - drawingScale * paperScale, box.MinPoint.Y + height / 2 - (item.IsLinear ? 0 : drawingScale * paperScale / 2), 0);
        var reference = new BlockReference(position, OfficeCad.MeasuredSymbol(db, tr, item)) { ScaleFactors = new Scale3d(paperScale) };
        reference.Color = Color.FromColorIndex(ColorMethod.ByAci, item.Aci);
        Append(paper, tr, reference, layer); Tag(reference, tr, PartMarker);
    }
    /// <summary>
    /// Inserts the item's block at the origin, measures it, then scales and moves it to fit and
    /// centre in the box. A blank or missing block name draws nothing. If extents cannot be read,
    /// the reference is erased.
    /// </summary>
    static void AddBlockSwatch(Database db, Transaction tr, BlockTableRecord paper, ObjectId layer, Extents2d box, OfficeItem item)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (string.IsNullOrEmpty(item.BlockName) || !table.Has(item.BlockName)) return;
        var reference = new BlockReference(Point3d.Origin, table[item.BlockName]);
        Append(paper, tr, reference, layer); Tag(reference, tr, PartMarker);
        try
        {
            Extents3d extents = reference.GeometricExtents;
            double sourceWidth = extents.MaxPoint.X - extents.MinPoint.X, sourceHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
            // Math.Max keeps a flat block from dividing by zero.
            double factor = Math.Min((box.MaxPoint.X - box.MinPoint.X) / Math.Max(.000001, sourceWidth), (box.MaxPoint.Y - box.MinPoint.Y) / Math.Max(.000001, sourceHeight));
            reference.ScaleFactors = new Scale3d(factor);
            // Extents were taken at scale 1 at the origin, so the scaled extents are factor times
            // them. This shift puts their centre on the box centre.
            reference.Position = new Point3d((box.MinPoint.X + box.MaxPoint.X - factor * (extents.MinPoint.X + extents.MaxPoint.X)) / 2, (box.MinPoint.Y + box.MaxPoint.Y - factor * (extents.MinPoint.Y + extents.MaxPoint.Y)) / 2, 0);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { reference.Erase(); }
    }

    /// <summary>
    /// Reuses the image definition stored under PhotoKey(path), loading it if needed, or creates
    /// and loads a new one in the drawing's image dictionary. It then adds an image that fits the
    /// box with its aspect kept.
    /// </summary>
    static void AddPlantPhoto(Database db, Transaction tr, BlockTableRecord paper, ObjectId layer, Extents2d box, OfficePlantPhoto photo)
    {
        ObjectId dictionaryId = RasterImageDef.GetImageDictionary(db);
        if (dictionaryId.IsNull) dictionaryId = RasterImageDef.CreateImageDictionary(db);
        var dictionary = (DBDictionary)tr.GetObject(dictionaryId, OpenMode.ForRead);
        string key = OfficePlantPhotos.PhotoKey(photo.Path);
        RasterImageDef definition; ObjectId definitionId;
        if (dictionary.Contains(key))
        {
            definitionId = dictionary.GetAt(key);
            definition = (RasterImageDef)tr.GetObject(definitionId, OpenMode.ForWrite);
            if (!definition.IsLoaded) definition.Load();
        }
        else
        {
            definition = new RasterImageDef { SourceFileName = photo.Path };
            definition.Load();
            dictionary.UpgradeOpen();
            definitionId = dictionary.SetAt(key, definition);
            tr.AddNewlyCreatedDBObject(definition, true);
        }
        double availableWidth = box.MaxPoint.X - box.MinPoint.X, availableHeight = box.MaxPoint.Y - box.MinPoint.Y;
        // For a 400 by 300 pixel image in a 22 by 15 box the factor is min(0.055, 0.05) = 0.05, so
        // the image is 20 by 15 and inset 1 on each side.
        double factor = Math.Min(availableWidth / definition.Size.X, availableHeight / definition.Size.Y);
        double imageWidth = definition.Size.X * factor, imageHeight = definition.Size.Y * factor;
        Point3d origin = new(box.MinPoint.X + (availableWidth - imageWidth) / 2, box.MinPoint.Y + (availableHeight - imageHeight) / 2, 0);
        var image = new RasterImage();
        image.SetDatabaseDefaults(db);
        image.ImageDefId = definitionId;
        image.Orientation = new CoordinateSystem3d(origin, new Vector3d(imageWidth, 0, 0), new Vector3d(0, imageHeight, 0));
        Append(paper, tr, image, layer);
        RasterImage.EnableReactors(true);
        image.AssociateRasterDef(definition);
        Tag(image, tr, PartMarker);
        // The credit is kept on the image under its own key.
        if (!string.IsNullOrWhiteSpace(photo.Credit)) Tag(image, tr, "MOT_PLANT_PHOTO_CREDIT", photo.Credit);
    }

    internal static string Title(OfficeSheetKind kind) => Titles[(int)kind];
    /// <summary>
    /// Presentation layouts have fixed names. Other kinds are numbered by enum index plus one, so
    /// index 1 gives "02 - MASTER PLAN".
    /// </summary>
    internal static string Name(OfficeSheetKind kind) => kind switch
    {
        OfficeSheetKind.LightingPresentation => "لوحة إظهار إضاءة",
        OfficeSheetKind.FurniturePresentation => "لوحة إظهار فرش",
        OfficeSheetKind.HardscapePresentation => "لوحة إظهار هاردسكيب",
        OfficeSheetKind.PlantPresentation => "لوحة إظهار نباتات",
        _ => ((int)kind + 1).ToString("00", CultureInfo.InvariantCulture) + " - " + Title(kind)
    };
    /// <summary>
    /// Relies on every presentation kind following PlantPresentation in the enum.
    /// </summary>
    internal static bool IsPresentation(OfficeSheetKind kind) => kind >= OfficeSheetKind.PlantPresentation;
    /// <summary>
    /// With the enum order the Titles array shows, plant, hardscape, furniture and lighting
    /// presentations map to roles 4 to 7, the numbers Role(OfficeItem) gives.
    /// </summary>
    static int PresentationRole(OfficeSheetKind kind) => 4 + ((int)kind - (int)OfficeSheetKind.PlantPresentation);
    internal static bool MatchesPresentation(OfficeSheetKind kind, OfficeItem item) => Role(item) == PresentationRole(kind);
    /// <summary>
    /// On a presentation sheet, item roles 4 to 7 other than its own and all callout roles 14 to 17
    /// are hidden. Saved overrides cannot bring them back.
    /// </summary>
    internal static bool PresentationExcludesRole(OfficeSheetKind kind, int role) => IsPresentation(kind) && ((role is >= 4 and <= 7) || (role is >= 14 and <= 17)) && !Allowed(kind, role);

    /// <summary>
    /// Legend kinds are Softscape through Lighting. ValidateTables pairs each with role (int)kind +
    /// 1.
    /// </summary>
    internal static bool HasLegend(OfficeSheetKind kind) => kind is >= OfficeSheetKind.Softscape and <= OfficeSheetKind.Lighting;

    internal static bool UsesSketchWindow(OfficeSheetKind kind) => kind is OfficeSheetKind.Details or OfficeSheetKind.Working;
    /// <summary>
    /// ISO sizes in landscape millimetres. Any other value throws.
    /// </summary>
    static Point2d PaperSize(string size) => size switch { "A0" => new(1189, 841), "A1" => new(841, 594), "A2" => new(594, 420), "A3" => new(420, 297), "A4" => new(297, 210), _ => throw new ArgumentException("اختر مقاس ISO من A0 إلى A4.") };
    /// <summary>
    /// Reuses an existing layer only when it is unlocked, thawed, on and has the requested
    /// plottability, and throws otherwise. A new layer gets ACI colour 7.
    /// </summary>
    static ObjectId Layer(Database db, Transaction tr, string name, bool plottable = true)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (table.Has(name))
        {
            var existing = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
            if (existing.IsLocked || existing.IsFrozen || existing.IsOff || existing.IsPlottable != plottable) throw new ArgumentException("راجع حالة لاير اللوحات: " + name);
            return existing.ObjectId;
        }
        table.UpgradeOpen();
        var layer = new LayerTableRecord { Name = name, IsPlottable = plottable, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
        ObjectId id = table.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
        return id;
    }
    /// <summary>
    /// Creates the extension dictionary on demand and opens it for write.
    /// </summary>
    static DBDictionary Extension(DBObject obj, Transaction tr) { if (obj.ExtensionDictionary.IsNull) obj.CreateExtensionDictionary(); return (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite); }
    static bool Tagged(DBObject obj, Transaction tr, string key) => !obj.ExtensionDictionary.IsNull && ((DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead)).Contains(key);
    /// <summary>
    /// Stores one text value under group code 1. An existing key is left untouched, so a second
    /// call never updates the text.
    /// </summary>
    static void Tag(DBObject obj, Transaction tr, string key, string text = "1")
    {
        DBDictionary d = Extension(obj, tr);
        if (d.Contains(key)) return;
        var x = new Xrecord(); d.SetAt(key, x); tr.AddNewlyCreatedDBObject(x, true);
        using var values = new ResultBuffer(new TypedValue((int)DxfCode.Text, text)); x.Data = values;
    }
    /// <summary>
    /// Rewrites the caption only while it still equals the text stored with its tag. With "1:200"
    /// stored and shown, a new "1:100" replaces both. A caption the user has edited is kept.
    /// </summary>
    static void UpdateScaleCaption(MText caption, Transaction tr, string scaleText)
    {
        if (!Tagged(caption, tr, ScaleCaptionMarker) || caption.Contents == scaleText) return;
        var dictionary = (DBDictionary)tr.GetObject(caption.ExtensionDictionary, OpenMode.ForRead);
        var tag = (Xrecord)tr.GetObject(dictionary.GetAt(ScaleCaptionMarker), OpenMode.ForRead);
        using ResultBuffer current = tag.Data;
        if (current == null || (string)current.AsArray()[0].Value != caption.Contents) return;
        if (!caption.IsWriteEnabled) caption.UpgradeOpen();
        caption.Contents = scaleText;
        tag.UpgradeOpen();
        using var updatedTag = new ResultBuffer(new TypedValue((int)DxfCode.Text, scaleText));
        tag.Data = updatedTag;
    }
    /// <summary>
    /// Every entity added here is also tagged with PartMarker.
    /// </summary>
    static ObjectId Append(BlockTableRecord paper, Transaction tr, Entity entity, ObjectId layer)
    { entity.LayerId = layer; ObjectId id = paper.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true); Tag(entity, tr, PartMarker); return id; }
    /// <summary>
    /// Moves selected model entities onto target in one transaction. It rejects empty selections,
    /// entities outside model space, tables, viewports, entities linked to an item, non-curve and
    /// non-block entities for the base layer, entities on registered item layers and entities on
    /// locked layers. All checks run before any change; on a throw nothing is committed.
    /// </summary>
    internal static void Assign(Database db, IEnumerable<ObjectId> selected, string target)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        ObjectId model = SymbolUtilityServices.GetBlockModelSpaceId(db);
        var entities = selected.Distinct().Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity).ToList();
        if (entities.Count == 0 || entities.Any(e => e == null || e.OwnerId != model || e is Table || e is Viewport || Tagged(e, tr, OfficeCad.EntityKey) || (target == BaseLayer && e is not Curve and not BlockReference))) throw new ArgumentException("اختر عناصر Model المناسبة وغير المرتبطة ببند حصر. للأساس اختر خطوطًا أو حدودًا أو بلوكات الأساس.");
        HashSet<string> registered = new(OfficeCad.Load(db, true).Select(OfficeStandard.LayerFor), StringComparer.OrdinalIgnoreCase);
        if (entities.Any(e => registered.Contains(e.Layer))) throw new ArgumentException("الاختيار يحتوي عناصر من لاير بند حصر.");
        ObjectId targetLayer = Layer(db, tr, target);
        foreach (Entity entity in entities)
        {
            var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
            if (layer.IsLocked) throw new ArgumentException("أحد العناصر على لاير مقفل: " + entity.Layer);
        }
        foreach (Entity entity in entities) { entity.UpgradeOpen(); entity.LayerId = targetLayer; }
        tr.Commit();
    }

    /// <summary>
    /// Maps a layer name, ignoring case, to a role. 1 is base, 2 dimensions, 3 setting-out and spot
    /// text, 4 to 7 planting, paving, furniture and lighting, 14 to 17 their callouts, 18 details
    /// and 0 anything else.
    /// </summary>
    static int Role(string layer)
    {
        string s = layer.ToUpperInvariant();
        if (s == BaseLayer) return 1;
        if (s == OfficeSectionCommands.DetailLayer) return 18;
        if (s == OfficeShopCad.SoftLayer) return 14;
        if (s == OfficeShopCad.HardLayer) return 15;
        if (s == OfficeShopCad.FurnitureLayer) return 16;
        if (s == OfficeShopCad.LightingLayer) return 17;
        if (s is DimensionLayer || s.StartsWith("L-ANNO-DIM") || s.StartsWith("A-ANNO-DIM")) return 2;
        if (s is SetOutLayer or "V-TOPO-SPOT" or "V-ANNO-TEXT") return 3;
        if (s.StartsWith("LP-PLNT") || s.StartsWith("L-PLNT")) return 4;
        if (s.StartsWith("LS-PVMT") || s.StartsWith("L-PVMT")) return 5;
        if (s.StartsWith("LS-SITE-FURN") || s.StartsWith("L-SITE-FURN")) return 6;
        if (s.StartsWith("LL-LITE") || s.StartsWith("L-LITE")) return 7;
        return 0;
    }
    /// <summary>
    /// Plants win over category. Category names are compared exactly, so other spellings give 0.
    /// </summary>
    static int Role(OfficeItem item)
    {
        if (item.IsPlant) return 4;
        if (item.Category == "Hardscape") return 5;
        if (item.Category == "Furniture") return 6;
        if (item.Category == "Lighting") return 7;
        return 0;
    }
    /// <summary>
    /// Default visibility of a role on a sheet. Details shows only 18 and Working shows 1 to 7 and
    /// 14 to 18. Every other kind shows base, presentations show their own role, and Scheduling
    /// shows nothing else.
    /// </summary>
    static bool Allowed(OfficeSheetKind sheet, int role)
    {
        if (sheet == OfficeSheetKind.Details) return role == 18;
        if (sheet == OfficeSheetKind.Working) return (role >= 1 && role <= 7) || (role >= 14 && role <= 18);
        if (role == 1) return true;
        if (IsPresentation(sheet)) return role == PresentationRole(sheet);
        return sheet switch { OfficeSheetKind.Master => role is >= 4 and <= 7, OfficeSheetKind.Dimension => role is 2 or 5, OfficeSheetKind.SettingOut => role == 3, OfficeSheetKind.Softscape => role is 4 or 14, OfficeSheetKind.Hardscape => role is 5 or 15, OfficeSheetKind.Furniture => role is 6 or 16, OfficeSheetKind.Lighting => role is 7 or 17, _ => false };
    }
    /// <summary>
    /// View rectangles in frame units. Plan sheets use 5 to 355 by 7 to 258. Presentation rails
    /// leave the sides free with 74 to 286 by 15 to 238, and bottom cards leave the lower band free
    /// with 8 to 352 by 85 (102 with QR) to 238.
    /// </summary>
    static Extents2d ViewArea(Frame f, bool presentation = false, bool bottom=false, bool qr=false) => presentation ? bottom ? f.Area(8, qr ? 102 : 85, 352, 238) : f.Area(74, 15, 286, 238) : f.Area(5, 7, 355, 258);
    /// <summary>
    /// Chooses the scale denominator for a model window and view area. The required value is 1040 /
    /// UnitsPerMeter times the larger of window-to-area ratios, which is the exact fit plus 4%. For
    /// a 60 by 30 m window on A3 (area 350 by 251 mm) this is 1040 * 0.1714, about 178.3, so the
    /// automatic choice is 200.
    /// </summary>
    internal static double ScaleDenominator(OfficeSheetOptions o, Extents2d? bounds = null, bool automatic = false, bool presentation = false, bool bottom = false, bool qr = false)
    {
        if (o.UnitsPerMeter != 1 && o.UnitsPerMeter != 1000) throw new ArgumentException("اختر المتر أو المليمتر لوحدة الموديل.");
        Extents2d b = bounds ?? o.ModelWindow;
        double w = b.MaxPoint.X - b.MinPoint.X, h = b.MaxPoint.Y - b.MinPoint.Y;
        if (w <= 0 || h <= 0 || !Finite(w) || !Finite(h)) throw new ArgumentException("حدد ركنين متقابلين لنطاق البلان.");
        Extents2d area = ViewArea(new(o.Paper), presentation, bottom, qr);
        double aw = area.MaxPoint.X - area.MinPoint.X, ah = area.MaxPoint.Y - area.MinPoint.Y, required = 1040.0 / o.UnitsPerMeter * Math.Max(w / aw, h / ah);
        if (!Finite(o.Denominator) || o.Denominator < 0) throw new ArgumentException("المقياس مطلوب كرقم موجب أو صفر للتلقائي.");
        // A user denominator is accepted unless automatic is forced, as long as it fits without
        // the 4% margin. Zero means automatic.
        if (o.Denominator > 0 && !automatic) { if (o.Denominator < required / 1.04) throw new ArgumentException("نطاق البلان لا يدخل بالمقياس المحدد. اختر مقاس ورق أكبر أو زِد رقم المقياس."); return o.Denominator; }
        // FirstOrDefault gives 0 when the required value exceeds every standard scale.
        double s = Scales.FirstOrDefault(x => x >= required);
        if (s == 0) throw new ArgumentException("نطاق البلان كبير على المقاس المختار.");
        return s;
    }
    static bool Finite(double d) => !(double.IsNaN(d) || double.IsInfinity(d));
    /// <summary>
    /// Overlap test with inclusive edges.
    /// </summary>
    static bool InWindow(Extents3d e, Extents2d w) => e.MaxPoint.X >= w.MinPoint.X && e.MinPoint.X <= w.MaxPoint.X && e.MaxPoint.Y >= w.MinPoint.Y && e.MinPoint.Y <= w.MaxPoint.Y;
    /// <summary>
    /// Returns the frame block, reusing a tagged one. Otherwise it reads the template DWG into a
    /// side database and copies its model-space entities into a new millimetre block, except the
    /// listed handles and viewports. Throws if the name belongs to an untagged block or the file is
    /// missing.
    /// </summary>
    static ObjectId Template(Database db, Transaction tr, string path)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (blocks.Has(FrameName)) { var existing = (BlockTableRecord)tr.GetObject(blocks[FrameName], OpenMode.ForRead); if (!Tagged(existing, tr, SheetMarker)) throw new ArgumentException("اسم بلوك الإطار مستخدم لبلوك آخر."); return existing.ObjectId; }
        if (!File.Exists(path)) throw new FileNotFoundException("قالب الإطار المرفق غير موجود.", path);
        using var source = new Database(false, true);
        source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
        var ids = new ObjectIdCollection();
        // Finishes reading the file into memory before the side database is used further.
        source.CloseInput(true);
        using (Transaction ct = source.TransactionManager.StartTransaction()) { foreach (ObjectId id in (BlockTableRecord)ct.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(source), OpenMode.ForRead)) if (!TemplateOmissions.Contains(id.Handle.ToString()) && ct.GetObject(id, OpenMode.ForRead) is not Viewport) ids.Add(id); }
        var block = new BlockTableRecord { Name = FrameName, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
        blocks.UpgradeOpen(); ObjectId blockId = blocks.Add(block); tr.AddNewlyCreatedDBObject(block, true); Tag(block, tr, SheetMarker);
        // Ignore keeps the drawing's own records when names clash during the clone.
        var map = new IdMapping(); source.WblockCloneObjects(ids, blockId, map, DuplicateRecordCloning.Ignore, false);
        foreach (ObjectId id in block) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).LayerId = db.LayerZero;
        return blockId;
    }
    /// <summary>
    /// Points the layout at DWG To PDF.pc3 with a full-bleed media whose name contains the paper
    /// size, such as 420.00_x_297.00 for A3. A portrait media is used with a 90 degree rotation
    /// when no landscape one exists. Plots 1:1 in millimetres.
    /// </summary>
    static void Plot(Layout target, Frame f)
    {
        string Dim(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        PlotSettingsValidator v = PlotSettingsValidator.Current;
        // Settings are changed on a copy and then copied back onto the layout.
        using var s = new PlotSettings(false); s.CopyFrom(target);
        v.SetPlotConfigurationName(s, "DWG To PDF.pc3", null); v.RefreshLists(s);
        string landscape = Dim(f.Paper.X) + "_x_" + Dim(f.Paper.Y);
        string portrait = Dim(f.Paper.Y) + "_x_" + Dim(f.Paper.X);
        var names = v.GetCanonicalMediaNameList(s).Cast<string>().ToList();
        string media = names.FirstOrDefault(m => m.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0 && m.Contains(landscape));
        bool rotate = false;
        if (media == null) { media = names.FirstOrDefault(m => m.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0 && m.Contains(portrait)); rotate = media != null; }
        if (media == null) throw new ArgumentException("لم يتوفر مقاس الورق ISO Full Bleed في جهاز DWG To PDF.pc3.");
        v.SetCanonicalMediaName(s, media); v.SetPlotPaperUnits(s, PlotPaperUnit.Millimeters); v.SetPlotRotation(s, rotate ? PlotRotation.Degrees090 : PlotRotation.Degrees000); v.SetPlotType(s, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
        v.SetUseStandardScale(s, true); v.SetStdScaleType(s, StdScaleType.StdScale1To1);
        target.CopyFrom(s);
    }
    /// <summary>
    /// Centred MText at a frame point, with height and width in frame units. Backslashes, braces
    /// and line breaks are replaced so the text cannot be read as MText formatting. Blank text
    /// returns null and adds nothing.
    /// </summary>
    static MText Caption(Database db, BlockTableRecord space, Transaction tr, ObjectId layer, Frame f, double x, double y, string value, double height, double width)
    { if (string.IsNullOrWhiteSpace(value)) return null; var m = new MText(); m.SetDatabaseDefaults(db); m.Location = f.At(x, y); m.Attachment = AttachmentPoint.MiddleCenter; m.TextHeight = height * f.Scale; m.Width = width * f.Scale; m.Contents = value.Replace("\\", " ").Replace("{", "(").Replace("}", ")").Replace("\n", " ").Replace("\r", " "); Append(space, tr, m, layer); return m; }
    /// <summary>
    /// Explodes the reference and flattens nested blocks recursively, appending each resulting
    /// entity tagged as title.
    /// </summary>
    static void UnpackTitle(BlockReference reference, BlockTableRecord paper, Transaction tr, ObjectId layer)
    {
        using var exploded = new DBObjectCollection();
        reference.Explode(exploded);
        foreach (DBObject item in exploded)
            using (item)
            {
                if (item is BlockReference nested) { UnpackTitle(nested, paper, tr, layer); continue; }
                if (item is not Entity output) continue;
                Append(paper, tr, output, layer); Tag(output, tr, TitleMarker);
            }
    }
    /// <summary>
    /// Explodes a temporary frame reference that is never added to the drawing, then writes the
    /// project fields at fixed title-block positions. The sheet code reads like "MASTER_01".
    /// </summary>
    static void WriteTitle(Database db, BlockTableRecord paper, Transaction tr, ObjectId layer, ObjectId template, Frame f, OfficeSheetKind kind, OfficeSheetOptions options, string scaleText)
    {
        using (var r = new BlockReference(f.At(0,0), template) { ScaleFactors = new Scale3d(f.Scale) }) { r.SetDatabaseDefaults(db); UnpackTitle(r, paper, tr, layer); }
        MText Label(double x, double y, string value, double height, double width) { MText label = Caption(db, paper, tr, layer, f, x, y, value, height, width); if (label != null) Tag(label, tr, TitleMarker); return label; }
        Label(384, 54, options.Project, 2.1, 46);
        Label(384, 29, Title(kind), 2.0, 46);
        Label(365, 19.5, options.Revision, 1.35, 10);
        Label(383, 19.5, options.ProjectNumber, 1.35, 20);
        // scaleText is never blank, so a caption exists to tag, and its stored text seeds
        // UpdateScaleCaption.
        Tag(Label(401, 19.5, scaleText, 1.35, 13), tr, ScaleCaptionMarker, scaleText);
        Label(384, 12, Codes[(int)kind] + "_01", 1.8, 43);
    }
    /// <summary>
    /// Draws a north arrow at frame (384, 147), turned clockwise from up by angle degrees: 0 points
    /// up and 90 points toward +X. Throws for NaN or infinite angles.
    /// </summary>
    static void North(Database db, BlockTableRecord paper, Transaction tr, ObjectId layer, Frame f, double angle)
    {
        if (!Finite(angle)) throw new ArgumentException("زاوية الشمال غير صالحة.");
        Point3d c = f.At(384, 147); double radians = angle * Math.PI / 180;
        var direction = new Vector3d(Math.Sin(radians), Math.Cos(radians), 0);
        var across = new Vector3d(direction.Y, -direction.X, 0);
        Point3d tip = c + direction * (10 * f.Scale);
        foreach (var l in new[] { Tuple.Create(c - direction * (7 * f.Scale), tip), Tuple.Create(tip, tip - direction * (4 * f.Scale) + across * (2 * f.Scale)), Tuple.Create(tip, tip - direction * (4 * f.Scale) - across * (2 * f.Scale)) })
        {
            var line = new Line(l.Item1, l.Item2);
            line.SetDatabaseDefaults(db);
            Append(paper, tr, line, layer);
        }
        // The "N" sits 14 frame units beyond the centre along the arrow.
        Caption(db, paper, tr, layer, f, 384 + direction.X * 14, 147 + direction.Y * 14, "N", 3, 12);
    }
    /// <summary>
    /// Sizes the viewport to the view area. For presentations it also shrinks it to the window at
    /// presentation scale, so no model beyond the window shows. The view centres on the window.
    /// Create sets the scale afterwards.
    /// </summary>
    static ObjectId AddViewport(Database db, Transaction tr, BlockTableRecord paper, ObjectId layer, Frame f, Extents2d range, double? presentationScale, bool bottom, bool qr)
    {
        Extents2d area = ViewArea(f, presentationScale != null, bottom, qr);
        var v = new Viewport(); v.SetDatabaseDefaults(db);
        v.CenterPoint = new Point3d((area.MinPoint.X + area.MaxPoint.X) / 2, (area.MinPoint.Y + area.MaxPoint.Y) / 2, 0);
        v.Width = area.MaxPoint.X - area.MinPoint.X; v.Height = area.MaxPoint.Y - area.MinPoint.Y;
        if (presentationScale != null) { v.Width = Math.Min(v.Width, (range.MaxPoint.X - range.MinPoint.X) * presentationScale.Value); v.Height = Math.Min(v.Height, (range.MaxPoint.Y - range.MinPoint.Y) * presentationScale.Value); }
        ObjectId id = Append(paper, tr, v, layer); var vp = (Viewport)tr.GetObject(id, OpenMode.ForWrite); vp.ViewDirection = Vector3d.ZAxis;
        vp.ViewTarget = new Point3d((range.MinPoint.X + range.MaxPoint.X) / 2, (range.MinPoint.Y + range.MaxPoint.Y) / 2, 0);
        vp.ViewCenter = Point2d.Origin; vp.TwistAngle = 0; vp.GridOn = false; return id;
    }

    /// <summary>
    /// For Scheduling, requires distinct symbols among items with quantity. For each legend sheet,
    /// it keeps rows whose layer has at least one visible, plottable entity in the window, whose
    /// role matches the sheet and whose layer the sheet shows, and requires distinct symbols among
    /// them. Returns the rows per legend kind.
    /// </summary>
    static Dictionary<OfficeSheetKind, List<OfficeQuantity>> ValidateTables(Database db, List<OfficeSheetKind> kinds, List<OfficeQuantity> quantities, Extents2d window)
    {
        var result = new Dictionary<OfficeSheetKind, List<OfficeQuantity>>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            if (kinds.Contains(OfficeSheetKind.Scheduling)) OfficeCad.RequireDistinctSymbols(db, tr, quantities.Where(row => row.Quantity > 0));
            var legendKinds = kinds.Where(HasLegend).ToList();
            if (legendKinds.Count == 0) return result;
            var registered = new HashSet<string>(quantities.Select(row => row.Item.Layer), StringComparer.OrdinalIgnoreCase);
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // A layer already found is not checked again; one entity in the window is enough.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !e.Visible || !registered.Contains(e.Layer) || visible.Contains(e.Layer)) continue;
                var layer = (LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead);
                if (layer.IsOff || layer.IsFrozen || !layer.IsPlottable) continue;
                try { if (InWindow(e.GeometricExtents, window)) visible.Add(e.Layer); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            foreach (OfficeSheetKind kind in legendKinds)
            {
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                var overrides = layouts.Contains(Name(kind)) ? LayerOverrides((Layout)tr.GetObject(layouts.GetAt(Name(kind)), OpenMode.ForRead), tr) : [];
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                List<OfficeQuantity> rows = quantities.Where(row => visible.Contains(row.Item.Layer) && Role(row.Item) == (int)kind + 1 && LayerVisible(kind, layers[row.Item.Layer], Role(row.Item), overrides)).ToList();
                OfficeCad.RequireDistinctSymbols(db, tr, rows);
                result.Add(kind, rows);
            }
        }
        return result;
    }

    internal static List<string> Create(Database db, IEnumerable<OfficeSheetKind> selection, OfficeSheetOptions opt)
    {
        // Duplicates are removed and kinds sorted by enum, so layouts are built in that order and
        // the first one ends current.
        List<OfficeSheetKind> kinds = selection.Distinct().OrderBy(x => x).ToList();
        if (kinds.Count == 0) throw new ArgumentException("حدد لوحة واحدة على الأقل.");
        if (!Finite(opt.LegendTextHeight) || opt.LegendTextHeight < 0) throw new ArgumentException("ارتفاع خط الليجند يجب أن يكون أكبر من صفر، أو صفر للتلقائي.");
        if (HostApplicationServices.WorkingDatabase != db) throw new ArgumentException("أنشئ اللوحات في الرسم النشط.");
        // The drawing units must agree with the chosen unit; undefined drawing units are accepted
        // with either.
        if ((db.Insunits == UnitsValue.Meters && opt.UnitsPerMeter != 1) || (db.Insunits == UnitsValue.Millimeters && opt.UnitsPerMeter != 1000) || (db.Insunits != UnitsValue.Meters && db.Insunits != UnitsValue.Millimeters && db.Insunits != UnitsValue.Undefined)) throw new ArgumentException("اختيار وحدة البلان يجب أن يطابق وحدة الموديل.");
        // The main scale is needed only for plan sheets that use the main window at a drawing
        // scale.
        bool drawingScaled = kinds.Any(k => k != OfficeSheetKind.Scheduling && !IsPresentation(k) && !UsesSketchWindow(k));
        double denominator = drawingScaled ? ScaleDenominator(opt) : 0;
        var presentationKinds = kinds.Where(IsPresentation).ToList();
        Extents2d detailWindow = opt.DetailsWindow ?? opt.ModelWindow, workingWindow = opt.WorkingWindow ?? opt.ModelWindow;
        // Details and Working use their own windows. Their scale is forced to a standard value
        // when plan sheets are also being scaled and a separate window was given.
        double detailScale = kinds.Contains(OfficeSheetKind.Details) ? ScaleDenominator(opt, detailWindow, drawingScaled && opt.DetailsWindow != null) : 0;
        double workingScale = kinds.Contains(OfficeSheetKind.Working) ? ScaleDenominator(opt, workingWindow, drawingScaled && opt.WorkingWindow != null) : 0;
        Frame frame = new(opt.Paper);
        List<OfficeQuantity> quantities = OfficeCad.Quantities(db);
        Dictionary<string, string> links = opt.PresentationLinks ?? OfficePresentationLinks.Read(db);
        // Cards are read before any layout changes, so capacity and empty-range errors leave the
        // drawing as it was.
        var presentationCards = presentationKinds.ToDictionary(kind => kind, kind =>
            ReadPresentationCards(db, quantities, opt.ModelWindow, frame, kind, opt.PlantMode == PlantPresentationMode.BottomCards));
        foreach (PresentationCard card in presentationCards.Values.SelectMany(cards => cards))
        {
            // Overrides and links are keyed by the card item's id; a plant group uses the id of
            // the item that opened it.
            if (opt.PhotoOverrides != null && opt.PhotoOverrides.TryGetValue(card.Item.Id, out OfficePlantPhoto selectedPhoto)) card.Photo = selectedPhoto;
            if (links.TryGetValue(card.Item.Id, out string selectedLink)) card.Url = selectedLink;
        }
        // Bottom cards are always used in BottomCards mode. In Automatic mode they are used for
        // non-plant presentations with at most 12 cards.
        bool MultiPage(OfficeSheetKind kind) => opt.PlantMode == PlantPresentationMode.BottomCards || (kind != OfficeSheetKind.PlantPresentation && opt.PlantMode == PlantPresentationMode.Automatic && presentationCards[kind].Count <= 12);
        bool AnyLinks(OfficeSheetKind kind) => presentationCards[kind].Any(card => !string.IsNullOrWhiteSpace(card.Url));
        foreach (OfficeSheetKind kind in presentationKinds) if (!MultiPage(kind) && AnyLinks(kind) && presentationCards[kind].Count > 12) throw new ArgumentException("عرض الصور مع QR يستوعب 12 بندًا في اللوحة. اختر نطاقًا أصغر.");
        // Presentation scales are measured against the smaller presentation view area, so they can
        // exceed the plan scale.
        Dictionary<OfficeSheetKind, double> presentationScales = presentationKinds.ToDictionary(kind => kind, kind => ScaleDenominator(opt, presentation : true, bottom : MultiPage(kind), qr : AnyLinks(kind)));
        double ScaleFor(OfficeSheetKind kind) => kind switch
        {
            OfficeSheetKind.Working => workingScale,
            OfficeSheetKind.Details => detailScale,
            OfficeSheetKind.PlantPresentation or OfficeSheetKind.HardscapePresentation or OfficeSheetKind.FurniturePresentation
                or OfficeSheetKind.LightingPresentation => presentationScales.TryGetValue(kind, out double scale) ? scale : denominator,
            _ => denominator
        };
        // Reports plant cards without a photo back to the caller through the options.
        opt.MissingPlantPhotos = presentationCards.TryGetValue(OfficeSheetKind.PlantPresentation, out var plantCards) ? plantCards.Where(card => card.Photo == null).Select(card => card.Name).ToList() : [];
        Dictionary<OfficeSheetKind, List<OfficeQuantity>> tables = ValidateTables(db, kinds, quantities, opt.ModelWindow);
        // ToDictionary throws if two items resolve to the same layer.
        var roleByLayer = quantities.ToDictionary(q => OfficeStandard.LayerFor(q.Item), q => Role(q.Item), StringComparer.OrdinalIgnoreCase);
        // Excluded items' layers get role 0 below, so every sheet hides them unless a saved
        // override shows them.
        var hiddenByProofing = new HashSet<string>(OfficeCad.Load(db, true).Where(i => i.Excluded != 0).Select(OfficeStandard.LayerFor), StringComparer.OrdinalIgnoreCase);
        LayoutManager manager = LayoutManager.Current;
        string originalLayout = manager.CurrentLayout;
        Dictionary<string, ObjectId> layoutIds = new(StringComparer.OrdinalIgnoreCase);
        var createdLayouts = new List<string>();
        var viewports = new Dictionary<OfficeSheetKind, Tuple<ObjectId, ObjectId[]>>();
        try
        {
            using (Transaction check = db.TransactionManager.StartTransaction())
            {
                DBDictionary layouts = (DBDictionary)check.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (OfficeSheetKind kind in kinds) { string name = Name(kind); if (layouts.Contains(name)) { ObjectId id = layouts.GetAt(name); if (!Tagged(check.GetObject(id, OpenMode.ForRead), check, SheetMarker)) throw new ArgumentException("اسم اللوحة " + name + " مستخدم بالفعل في الرسم."); layoutIds.Add(name, id); } }
            }
            foreach (OfficeSheetKind kind in kinds)
            {
                string name = Name(kind);
                // Each new layout is made current once. The cleanup loop below erases extra
                // viewports found in newly created layouts.
                if (!layoutIds.ContainsKey(name)) { layoutIds.Add(name, manager.CreateLayout(name)); createdLayouts.Add(name); manager.CurrentLayout = name; }
            }
            manager.CurrentLayout = "Model";
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId paperLayer = Layer(db, tr, PaperLayer, true), viewLayer = Layer(db, tr, ViewLayer, false);
                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var layerRoles = new List<Tuple<ObjectId, int>>();
                // Layers are ranked proofing exclusion first, then item role, then layer-name
                // role.
                foreach (ObjectId id in layerTable) { var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead); int role = hiddenByProofing.Contains(layer.Name) ? 0 : roleByLayer.TryGetValue(layer.Name, out int itemRole) ? itemRole : Role(layer.Name); layerRoles.Add(Tuple.Create(id, role)); }
                ObjectId template = Template(db, tr, opt.TemplatePath);
                ObjectId project = OfficeProjectLogo.CadSymbol(db, tr, OfficeProjectLogo.Read(db));
                foreach (OfficeSheetKind kind in kinds)
                {
                    string name = Name(kind);
                    var layout = (Layout)tr.GetObject(layoutIds[name], OpenMode.ForWrite);
                    var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                    // Snapshot of the sheet's existing entities, taken before anything is added.
                    List<Entity> old = paper.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                    Point2d size = layout.PlotPaperSize;
                    // Same frame means the existing plot paper matches the requested ISO size in
                    // either orientation within 0.1 mm.
                    bool sameFrame = Math.Abs(Math.Max(size.X, size.Y) - frame.Paper.X) < .1 && Math.Abs(Math.Min(size.X, size.Y) - frame.Paper.Y) < .1;
                    bool preserveTitle = !opt.ResetTitle & sameFrame && old.Any(e => Tagged(e, tr, TitleMarker));
                    // For layouts whose frame is still one tagged block reference, the block is
                    // exploded into title entities. Tagged text, other than the Master sheet's "N"
                    // of height 3, becomes title text, and scale-like text also becomes the scale
                    // caption. The title then counts as preserved.
                    BlockReference oldTitle = (!preserveTitle && !opt.ResetTitle) & sameFrame ? old.OfType<BlockReference>().FirstOrDefault(b => !(b is Table) && b.BlockTableRecord == template && Tagged(b, tr, PartMarker)) : null;
                    // For example "1:200", or "1:12.5" for a fractional denominator.
                    string scaleText = kind == OfficeSheetKind.Scheduling ? "NTS" : "1:" + ScaleFor(kind).ToString("0.##", CultureInfo.InvariantCulture);
                    if (oldTitle != null)
                    {
                        UnpackTitle(oldTitle, paper, tr, paperLayer);
                        foreach (MText oldText in old.OfType<MText>().Where(e => Tagged(e, tr, PartMarker) && (kind != OfficeSheetKind.Master || e.Contents != "N" || Math.Abs(e.TextHeight - 3 * frame.Scale) > .000001)))
                        {
                            oldText.UpgradeOpen(); Tag(oldText, tr, TitleMarker); if (oldText.Contents == "NTS" || oldText.Contents.StartsWith("1:", StringComparison.Ordinal)) Tag(oldText, tr, ScaleCaptionMarker, oldText.Contents);
                        }
                        preserveTitle = true;
                    }
                    foreach (Entity e in old)
                    {
                        // Preserved title entities stay, with the scale caption refreshed.
                        // Entities without PartMarker stay unless they are a non-overall viewport
                        // in a new layout. Everything else, including old title parts when not
                        // preserved, is erased.
                        if (preserveTitle && Tagged(e, tr, TitleMarker)) { if (e is MText titleText) UpdateScaleCaption(titleText, tr, scaleText); }
                        else if (!(e is Viewport oldViewport && oldViewport.Number != 1 && createdLayouts.Contains(name)) && !Tagged(e, tr, PartMarker)) continue;
                        else { e.UpgradeOpen(); e.Erase(); }
                    }
                    Tag(layout, tr, SheetMarker);
                    Plot(layout, frame);
                    if (!preserveTitle) WriteTitle(db, paper, tr, paperLayer, template, frame, kind, opt, scaleText);
                    // The logo is redrawn on every run at 42 frame units.
                    if (!project.IsNull) { var logo = new BlockReference(frame.At(384, 241), project) { ScaleFactors = new Scale3d(42 * frame.Scale) }; logo.SetDatabaseDefaults(db); Append(paper, tr, logo, paperLayer); Tag(logo, tr, PartMarker); }
                    if (kind == OfficeSheetKind.Master) North(db, paper, tr, paperLayer, frame, opt.NorthDegrees);
                    if (kind != OfficeSheetKind.Scheduling)
                    {
                        Dictionary<string, bool> overrides = LayerOverrides(layout, tr);
                        // Layers hidden on this sheet, never counting its own paper and viewport
                        // layers.
                        ObjectId[] frozen = layerRoles.Where(l => l.Item1 != viewLayer && l.Item1 != paperLayer && !LayerVisible(kind, l.Item1, l.Item2, overrides)).Select(l => l.Item1).ToArray();
                        Extents2d window = kind == OfficeSheetKind.Details ? detailWindow : kind == OfficeSheetKind.Working ? workingWindow : opt.ModelWindow;
                        bool multiPage = IsPresentation(kind) && MultiPage(kind);
                        // Paper millimetres per model unit. In metres at 1:200, this is 1000 / 1 /
                        // 200 = 5.
                        double? presentationScale = presentationScales.TryGetValue(kind, out double customScale) ? 1000 / opt.UnitsPerMeter / customScale : (double?)null;
                        viewports.Add(kind, Tuple.Create(AddViewport(db, tr, paper, viewLayer, frame, window, presentationScale, multiPage, IsPresentation(kind) && AnyLinks(kind)), frozen));
                        if (presentationScale != null) WritePresentationCards(db, tr, paper, paperLayer, frame, window, presentationScale.Value, presentationCards[kind], opt.PlantMode, kind, multiPage);
                    }
                    // Legends fill the right strip at frame 361 to 407 by 91 to 183. QR links go
                    // in only when requested.
                    if (tables.TryGetValue(kind, out var rows) && rows.Count > 0) OfficeCad.AddSheetLegend(db, tr, paper, paperLayer, rows, frame.Area(361, 91, 407, 183), kind, PartMarker, opt.LegendTextHeight, opt.IncludeLegendQr ? links : null);
                    if (kind == OfficeSheetKind.Scheduling) OfficeCad.AddSheetSchedules(db, tr, paper, paperLayer, quantities, frame.Area(8, 10, 352, 253), PartMarker);
                }
                DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                var all = new List<Layout>();
                foreach (DBDictionaryEntry entry in layouts)
                    if (!string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase)) all.Add((Layout)tr.GetObject(entry.Value, OpenMode.ForRead));
                all.Sort((a, b) => a.TabOrder.CompareTo(b.TabOrder));
                int order = 1;
                // Sheet-tagged layouts come first in ordinal name order. The rest follow in their
                // previous tab order, because OrderBy is stable. Numbering starts at 1 after
                // Model.
                foreach (Layout layout in all.OrderBy(l => Tagged(l, tr, SheetMarker) ? 0 : 1).ThenBy(l => Tagged(l, tr, SheetMarker) ? l.LayoutName : "", StringComparer.Ordinal))
                {
                    if (layout.TabOrder != order) { layout.UpgradeOpen(); layout.TabOrder = order; }
                    order++;
                }
                tr.Commit();
            }
            // After the commit, each layout is made current before its viewport is switched on,
            // scaled, frozen per layer and locked.
            foreach (KeyValuePair<OfficeSheetKind, Tuple<ObjectId, ObjectId[]>> item in viewports)
            {
                manager.CurrentLayout = Name(item.Key);
                using Transaction tr = db.TransactionManager.StartTransaction();
                var vp = (Viewport)tr.GetObject(item.Value.Item1, OpenMode.ForWrite);
                vp.On = true; vp.CustomScale = 1000 / opt.UnitsPerMeter / ScaleFor(item.Key);
                if (item.Value.Item2.Length > 0) vp.FreezeLayersInViewport(new ObjectIdCollection(item.Value.Item2).GetEnumerator());
                vp.Locked = true;
                tr.Commit();
            }
            manager.CurrentLayout = Name(kinds[0]); return kinds.Select(Name).ToList();
        }
        catch { manager.CurrentLayout = originalLayout; foreach (string name in createdLayouts.AsEnumerable().Reverse()) manager.DeleteLayout(name); throw; }
    }

    /// <summary>
    /// Reads "+handle" as shown and "-handle" as hidden. Values without a sign, such as the "0"
    /// placeholder, are skipped; a repeated handle keeps its last value.
    /// </summary>
    static Dictionary<string, bool> LayerOverrides(Layout layout, Transaction tr)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (layout.ExtensionDictionary.IsNull) return result;
        var dictionary = (DBDictionary)tr.GetObject(layout.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(LayerOverrideMarker)) return result;
        using ResultBuffer buffer = ((Xrecord)tr.GetObject(dictionary.GetAt(LayerOverrideMarker), OpenMode.ForRead)).Data;
        if (buffer != null) foreach (TypedValue value in buffer)
        {
            string marker = value.Value as string;
            if (marker?.Length > 1 && (marker[0] == '+' || marker[0] == '-')) result[marker.Substring(1)] = marker[0] == '+';
        }
        return result;
    }

    /// <summary>
    /// Presentation-excluded roles are always hidden. Otherwise an override by layer handle wins
    /// over Allowed, so "+" shows dimensions on a Master sheet.
    /// </summary>
    static bool LayerVisible(OfficeSheetKind kind, ObjectId layer, int role, Dictionary<string, bool> overrides) => !PresentationExcludesRole(kind, role) && (!overrides.TryGetValue(layer.Handle.ToString(), out bool visible) ? Allowed(kind, role) : visible);

    /// <summary>
    /// Returns the layout of a sheet kind only when it exists and carries SheetMarker. Scheduling
    /// is rejected because it has no viewport.
    /// </summary>
    static Layout FindViewportLayout(Database db, Transaction tr, OfficeSheetKind kind, OpenMode mode)
    {
        if (kind == OfficeSheetKind.Scheduling) throw new ArgumentException("لوحة Scheduling مخصصة للجداول.");
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        if (!layouts.Contains(Name(kind))) throw new ArgumentException("أنشئ اللوحة أولًا.");
        var layout = (Layout)tr.GetObject(layouts.GetAt(Name(kind)), mode);
        if (!Tagged(layout, tr, SheetMarker)) throw new ArgumentException("اختر لوحة أنشأتها المكتبة.");
        return layout;
    }

    /// <summary>
    /// Every layer except the sheet's own two, with its role: excluded items give 0, registered
    /// items their role, and other layers the role from their name.
    /// </summary>
    static List<Tuple<LayerTableRecord, int>> ModelLayers(Database db, Transaction tr, List<OfficeItem> items)
    {
        var roleByLayer = items.ToDictionary(OfficeStandard.LayerFor, item => item.Excluded == 0 ? Role(item) : 0, StringComparer.OrdinalIgnoreCase);
        return (((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .Where(layer => layer.Name != PaperLayer && layer.Name != ViewLayer)
            .Select(layer => Tuple.Create(layer, roleByLayer.TryGetValue(layer.Name, out int itemRole) ? itemRole : Role(layer.Name))).ToList());
    }

    /// <summary>
    /// Kinds other than Scheduling that have a tagged layout, in enum order.
    /// </summary>
    internal static List<OfficeSheetKind> ExistingViewportSheets(Database db)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        return Enum.GetValues(typeof(OfficeSheetKind)).Cast<OfficeSheetKind>()
            .Where(kind => kind != OfficeSheetKind.Scheduling && layouts.Contains(Name(kind)) && Tagged(tr.GetObject(layouts.GetAt(Name(kind)), OpenMode.ForRead), tr, SheetMarker))
            .ToList();
    }

    /// <summary>
    /// Builds rows for a layer-choice list, one per model layer the sheet may show, sorted by name.
    /// Key is the layer handle. The default follows Allowed, the drawing state notes off, frozen or
    /// non-plottable layers, and Choice is 0 for default, 1 for show and 2 for hide from the saved
    /// overrides.
    /// </summary>
    internal static List<OfficeSheetLayer> ReadLayerChoices(Database db, OfficeSheetKind kind)
    {
        List<OfficeItem> items = OfficeCad.Load(db, true);
        using Transaction tr = db.TransactionManager.StartTransaction();
        Dictionary<string, bool> saved = LayerOverrides(FindViewportLayout(db, tr, kind, OpenMode.ForRead), tr);
        return ModelLayers(db, tr, items).Where(entry => !PresentationExcludesRole(kind, entry.Item2)).OrderBy(entry => entry.Item1.Name, StringComparer.OrdinalIgnoreCase).Select(entry =>
        {
            LayerTableRecord layer = entry.Item1;
            string key = layer.Handle.ToString();
            return new OfficeSheetLayer { Key = key, Name = layer.Name, DefaultState = Allowed(kind, entry.Item2) ? "ظاهر" : "مخفي", DrawingState = layer.IsOff || layer.IsFrozen ? "مخفي في الرسم" : layer.IsPlottable ? "" : "غير قابل للطباعة", Choice = saved.TryGetValue(key, out bool visible) ? visible ? 1 : 2 : 0 };
        }).ToList();
    }

    /// <summary>
    /// Choice 1 and 2 rows become overrides; a repeated key throws in ToDictionary. The sheet's
    /// layout is made current. Layers whose visibility differs from their state in the tagged
    /// viewport are thawed or frozen, and the saved overrides are replaced. On success the sheet
    /// stays current; on failure the earlier layout is restored.
    /// </summary>
    internal static void ApplyLayerChoices(Database db, OfficeSheetKind kind, IEnumerable<OfficeSheetLayer> choices)
    {
        List<OfficeItem> items = OfficeCad.Load(db, true);
        var overrides = choices.Where(row => row.Choice == 1 || row.Choice == 2).ToDictionary(row => row.Key, row => row.Choice == 1, StringComparer.OrdinalIgnoreCase);
        LayoutManager manager = LayoutManager.Current;
        string originalLayout = manager.CurrentLayout;
        try
        {
            manager.CurrentLayout = Name(kind);
            using Transaction tr = db.TransactionManager.StartTransaction();
            Layout layout = FindViewportLayout(db, tr, kind, OpenMode.ForWrite);
            var viewport = ((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>().FirstOrDefault(v => Tagged(v, tr, PartMarker));
            if (viewport == null) throw new ArgumentException("نافذة اللوحة مفقودة. أعد إنشاء اللوحة أولًا.");
            List<Tuple<LayerTableRecord, int>> layers = ModelLayers(db, tr, items);
            var hide = new ObjectIdCollection(); var show = new ObjectIdCollection();
            foreach (Tuple<LayerTableRecord, int> entry in layers)
            {
                ObjectId id = entry.Item1.ObjectId;
                bool visible = LayerVisible(kind, id, entry.Item2, overrides);
                if (visible && viewport.IsLayerFrozenInViewport(id)) show.Add(id);
                if (!visible && !viewport.IsLayerFrozenInViewport(id)) hide.Add(id);
            }
            viewport.UpgradeOpen();
            if (show.Count > 0) viewport.ThawLayersInViewport(show.GetEnumerator());
            if (hide.Count > 0) viewport.FreezeLayersInViewport(hide.GetEnumerator());
            DBDictionary dictionary = Extension(layout, tr);
            Xrecord data = dictionary.Contains(LayerOverrideMarker) ? (Xrecord)tr.GetObject(dictionary.GetAt(LayerOverrideMarker), OpenMode.ForWrite) : new Xrecord();
            // The Xrecord is created and registered only the first time.
            if (!dictionary.Contains(LayerOverrideMarker)) { dictionary.SetAt(LayerOverrideMarker, data); tr.AddNewlyCreatedDBObject(data, true); }
            // Only overrides for layers that still exist are saved, so stale handles drop out.
            TypedValue[] values = layers.Where(entry => overrides.ContainsKey(entry.Item1.Handle.ToString())).Select(entry => entry.Item1.Handle.ToString()).Select(key => new TypedValue((int)DxfCode.Text, (overrides[key] ? "+" : "-") + key)).ToArray();
            // With no overrides a single "0" is stored, which LayerOverrides skips because it has
            // no sign.
            using var buffer = new ResultBuffer(values.Length == 0 ? new[] { new TypedValue((int)DxfCode.Text, "0") } : values);
            data.Data = buffer;
            tr.Commit();
        }
        catch
        {
            if (manager.CurrentLayout != originalLayout) manager.CurrentLayout = originalLayout;
            throw;
        }
    }
}

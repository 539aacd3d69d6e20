// Stand-in for AutoCAD's hatches, tables, layouts, viewports, plot settings and raster images
// (Autodesk.AutoCAD.DatabaseServices). Plain in-memory objects; not AutoCAD, nothing is drawn or plotted.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchObjectType { HatchObject = 0, GradientObject = 1 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public sealed class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(IEnumerable<double> values) : base(values) { }
    }

    public sealed class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; }
        public double Bulge { get; }
    }

    public sealed class BulgeVertexCollection : List<BulgeVertex> { }

    public sealed class HatchLoop
    {
        internal HatchLoop(HatchLoopTypes type) { LoopType = type; }
        public HatchLoopTypes LoopType { get; }
        public bool IsPolyline => Polyline.Count > 0;
        public BulgeVertexCollection Polyline { get; } = new();
        public ObjectIdCollection Boundaries { get; } = new();
    }

    public sealed class Hatch : Entity
    {
        readonly List<HatchLoop> loops = new();
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "SOLID";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool PatternDouble { get; set; }
        public bool Associative { get; set; }
        public HatchObjectType HatchObjectType { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfLoops => loops.Count;
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
        public HatchLoop GetLoopAt(int index) => loops[index];
        public void RemoveLoopAt(int index) => loops.RemoveAt(index);
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection boundary)
        {
            var loop = new HatchLoop(type);
            foreach (var id in boundary)
            {
                loop.Boundaries.Add(id);
                // Polylines keep their vertices and bulges, but any other curve is stored as 32
                // sampled points with zero bulge, where AutoCAD keeps the exact curve as an edge.
                if (id.Target is Polyline p)
                    for (int i = 0; i < p.NumberOfVertices; i++) loop.Polyline.Add(new BulgeVertex(p.GetPoint2dAt(i), p.GetBulgeAt(i)));
                else if (id.Target is Curve c)
                    foreach (var point in c.Sample(32)) loop.Polyline.Add(new BulgeVertex(new Point2d(point.X, point.Y), 0));
            }
            loops.Add(loop);
        }
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
        {
            var loop = new HatchLoop(type);
            for (int i = 0; i < vertices.Count; i++) loop.Polyline.Add(new BulgeVertex(vertices[i], i < bulges.Count ? bulges[i] : 0));
            loops.Add(loop);
        }
        /// <summary>
        /// Empty in this stub, so no pattern or fill is computed, unlike AutoCAD, which evaluates
        /// the hatch here.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public ObjectIdCollection GetAssociatedObjectIds() => new(loops.SelectMany(l => l.Boundaries).Where(id => !id.IsErased));
        /// <summary>Outer loops add, inner loops take away; bulges are read as straight edges.</summary>
        public double Area => Math.Abs(loops.Sum(l => (l.LoopType.HasFlag(HatchLoopTypes.External) || l.LoopType.HasFlag(HatchLoopTypes.Outermost) || loops.Count == 1 ? 1 : -1) * LoopArea(l)));
        static double LoopArea(HatchLoop loop)
        {
            double sum = 0; var v = loop.Polyline;
            for (int i = 0; i < v.Count; i++) { var a = v[i].Vertex; var b = v[(i + 1) % v.Count].Vertex; sum += a.X * b.Y - b.X * a.Y; }
            return Math.Abs(sum) / 2;
        }
        internal override IEnumerable<Point3d> Outline() => loops.SelectMany(l => l.Polyline).Select(v => new Point3d(v.Vertex.X, v.Vertex.Y, Elevation));
        public override void TransformBy(Matrix3d m)
        {
            var turn = new Vector3d(1, 0, 0).TransformBy(m);
            var moved = loops.Select(l => { var n = new HatchLoop(l.LoopType); n.Boundaries.AddRange(l.Boundaries); foreach (var v in l.Polyline) { var p = m.Apply(new Point3d(v.Vertex.X, v.Vertex.Y, Elevation)); n.Polyline.Add(new BulgeVertex(new Point2d(p.X, p.Y), v.Bulge)); } return n; }).ToList();
            loops.Clear(); loops.AddRange(moved);
            PatternScale *= m.Scale; PatternAngle += Math.Atan2(turn.Y, turn.X);
        }
        public override object Clone()
        {
            var copy = (Hatch)base.Clone();
            var list = loops.Select(l => { var n = new HatchLoop(l.LoopType); n.Polyline.AddRange(l.Polyline); return n; }).ToList();
            typeof(Hatch).GetField(nameof(loops), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(copy, list);
            return copy;
        }
    }

    public sealed class CellRange
    {
        CellRange(int topRow, int leftColumn, int bottomRow, int rightColumn) { TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) => new(topRow, leftColumn, bottomRow, rightColumn);
    }

    public sealed class CellContent { public double? TextHeight { get; set; } }

    public sealed class Cell
    {
        /// <summary>One text content per cell in the stand-in.</summary>
        public List<CellContent> Contents { get; } = new() { new CellContent() };
        public string TextString { get; set; } = "";
        public double? TextHeight { get; set; }
        public CellAlignment? Alignment { get; set; }
        public Color ContentColor { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public string Value => TextString;
    }

    public readonly struct TableHitTestInfo
    {
        internal TableHitTestInfo(int row, int column) { Row = row; Column = column; }
        public int Row { get; }
        public int Column { get; }
    }

    public sealed class Row { public double Height { get; set; } }
    public sealed class Column { public double Width { get; set; } }

    public sealed class CellCollection
    {
        readonly Table table;
        internal CellCollection(Table table) { this.table = table; }
        public Cell this[int row, int column] => table.CellAt(row, column);
    }

    public sealed class Table : BlockReference
    {
        readonly List<List<Cell>> cells = new();
        internal readonly List<CellRange> Merged = new();
        public Table() : base(Point3d.Origin, ObjectId.Null) { Cells = new CellCollection(this); }
        public CellCollection Cells { get; private set; }
        public List<Row> Rows { get; private set; } = new();
        public List<Column> Columns { get; private set; } = new();
        public ObjectId TableStyle { get; set; }
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public double Width => Columns.Sum(c => c.Width);
        public double Height => Rows.Sum(r => r.Height);
        internal Cell CellAt(int row, int column) => cells[row][column];
        /// <summary>Row and column under a point, or -1 outside the table.</summary>
        public TableHitTestInfo HitTest(Point3d point, Vector3d viewVector)
        {
            double dx = point.X - Position.X, dy = Position.Y - point.Y;
            int row = -1, column = -1; double y = 0, x = 0;
            for (int i = 0; i < Rows.Count && row < 0; i++) { if (dy >= y && dy <= y + Rows[i].Height) row = i; y += Rows[i].Height; }
            for (int j = 0; j < Columns.Count && column < 0; j++) { if (dx >= x && dx <= x + Columns[j].Width) column = j; x += Columns[j].Width; }
            return row < 0 || column < 0 ? new TableHitTestInfo(-1, -1) : new TableHitTestInfo(row, column);
        }
        public void SetSize(int rows, int columns)
        {
            while (cells.Count < rows) { cells.Add(new List<Cell>()); Rows.Add(new Row { Height = 9 }); }
            while (cells.Count > rows) { cells.RemoveAt(cells.Count - 1); Rows.RemoveAt(Rows.Count - 1); }
            while (Columns.Count < columns) Columns.Add(new Column { Width = 63.5 });
            while (Columns.Count > columns) Columns.RemoveAt(Columns.Count - 1);
            foreach (var row in cells) { while (row.Count < columns) row.Add(new Cell()); while (row.Count > columns) row.RemoveAt(row.Count - 1); }
        }
        public void InsertRows(int row, double height, int rows) { for (int i = 0; i < rows; i++) { cells.Insert(row, Enumerable.Range(0, Columns.Count).Select(_ => new Cell()).ToList()); Rows.Insert(row, new Row { Height = height }); } }
        public void SetRowHeight(double height) { foreach (var r in Rows) r.Height = height; }
        public void SetColumnWidth(double width) { foreach (var c in Columns) c.Width = width; }
        /// <summary>
        /// rowTypes is ignored and every cell gets the height, whereas AutoCAD applies it only to
        /// rows of the given types.
        /// </summary>
        public void SetTextHeight(double height, int rowTypes) { foreach (var row in cells) foreach (var c in row) c.TextHeight = height; }
        /// <summary>
        /// autoFit is ignored here, while AutoCAD scales the block to fit the cell when it is true.
        /// </summary>
        public void SetBlockTableRecordId(int row, int column, ObjectId blockId, bool autoFit) => cells[row][column].BlockTableRecordId = blockId;
        public void MergeCells(CellRange range) => Merged.Add(range);
        public void UnmergeCells(CellRange range) => Merged.RemoveAll(m => m.TopRow >= range.TopRow && m.BottomRow <= range.BottomRow && m.LeftColumn >= range.LeftColumn && m.RightColumn <= range.RightColumn);
        /// <summary>
        /// Both this and RecomputeTableBlock do nothing here, unlike AutoCAD, which rebuilds the
        /// table's graphics.
        /// </summary>
        public void GenerateLayout() { }
        public void RecomputeTableBlock(bool forceUpdate) { }
        /// <summary>The table hangs down and to the right of its position.</summary>
        internal override IEnumerable<Point3d> Outline() => new[] { Position, Position + new Vector3d(Width, -Height, 0) };
        /// <summary>
        /// Only the position moves; the table is not rotated or scaled as it is in AutoCAD.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Position = m.Apply(Position); }
        public override object Clone()
        {
            var copy = (Table)base.Clone();
            copy.Cells = new CellCollection(copy); copy.Rows = Rows.Select(r => new Row { Height = r.Height }).ToList(); copy.Columns = Columns.Select(c => new Column { Width = c.Width }).ToList();
            var field = typeof(Table).GetField(nameof(cells), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field.SetValue(copy, cells.Select(r => r.Select(c => new Cell { TextString = c.TextString, TextHeight = c.TextHeight, Alignment = c.Alignment, ContentColor = c.ContentColor, BlockTableRecordId = c.BlockTableRecordId }).ToList()).ToList());
            return copy;
        }
    }

    public sealed class Viewport : Entity
    {
        readonly HashSet<ObjectId> frozen = new();
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewHeight { get; set; }
        public double CustomScale { get => ViewHeight == 0 ? 1 : Height / ViewHeight; set => ViewHeight = value == 0 ? 0 : Height / value; }
        public double TwistAngle { get; set; }
        public bool On { get; set; }
        public bool Locked { get; set; }
        public bool GridOn { get; set; }
        /// <summary>
        /// A fixed number, 2 for every viewport that is on, unlike AutoCAD, which gives each
        /// viewport its own number.
        /// </summary>
        public int Number => On ? 2 : -1;
        public void FreezeLayersInViewport(System.Collections.IEnumerator layerIds) { while (layerIds.MoveNext()) frozen.Add((ObjectId)layerIds.Current); }
        public void ThawLayersInViewport(System.Collections.IEnumerator layerIds) { while (layerIds.MoveNext()) frozen.Remove((ObjectId)layerIds.Current); }
        public bool IsLayerFrozenInViewport(ObjectId layerId) => frozen.Contains(layerId);
        internal override IEnumerable<Point3d> Outline() => new[] { CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
        public override void TransformBy(Matrix3d m) { CenterPoint = m.Apply(CenterPoint); Width *= m.Scale; Height *= m.Scale; }
        public override object Clone() { var copy = (Viewport)base.Clone(); typeof(Viewport).GetField(nameof(frozen), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(copy, new HashSet<ObjectId>(frozen)); return copy; }
    }

    public class PlotSettings : DBObject
    {
        internal PlotSettings() { }
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public void CopyFrom(PlotSettings other)
        {
            PlotConfigurationName = other.PlotConfigurationName; CanonicalMediaName = other.CanonicalMediaName; PlotRotation = other.PlotRotation;
            PlotPaperUnits = other.PlotPaperUnits; PlotType = other.PlotType; UseStandardScale = other.UseStandardScale; StdScaleType = other.StdScaleType;
        }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public bool ModelType { get; internal set; }
        /// <summary>Width and height in millimetres, read from the media name (e.g. ISO_full_bleed_A1_(841.00_x_594.00_MM)).</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                var m = System.Text.RegularExpressions.Regex.Match(CanonicalMediaName, @"([\d.]+)_x_([\d.]+)");
                var size = m.Success ? new Point2d(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) : new Point2d(297, 210);
                return PlotRotation == PlotRotation.Degrees090 || PlotRotation == PlotRotation.Degrees270 ? new Point2d(size.Y, size.X) : size;
            }
        }
    }

    public sealed class Layout : PlotSettings
    {
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        public ObjectIdCollection GetViewports() => new(((BlockTableRecord)BlockTableRecordId.Target).Where(id => id.Target is Viewport));
        /// <summary>
        /// Empty in this stub, unlike AutoCAD, which sets up the layout's default viewport.
        /// </summary>
        public void Initialize() { }
    }

    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new();
        static readonly string[] Media = { "ISO_full_bleed_A0_(841.00_x_1189.00_MM)", "ISO_full_bleed_A1_(841.00_x_594.00_MM)", "ISO_full_bleed_A2_(594.00_x_420.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ISO_full_bleed_A4_(297.00_x_210.00_MM)" };
        /// <summary>
        /// Does nothing here; the media list is fixed and not tied to any device.
        /// </summary>
        public void RefreshLists(PlotSettings settings) { }
        /// <summary>
        /// Returns the same five ISO sheets for any settings, unlike AutoCAD, which lists the media
        /// of the configured device.
        /// </summary>
        public System.Collections.Specialized.StringCollection GetCanonicalMediaNameList(PlotSettings settings) { var list = new System.Collections.Specialized.StringCollection(); list.AddRange(Media); return list; }
        public void SetPlotConfigurationName(PlotSettings settings, string device, string media) { settings.PlotConfigurationName = device; if (media != null) settings.CanonicalMediaName = media; }
        public void SetCanonicalMediaName(PlotSettings settings, string media) { settings.CanonicalMediaName = media; }
        public void SetPlotPaperUnits(PlotSettings settings, PlotPaperUnit units) { settings.PlotPaperUnits = units; }
        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) { settings.PlotRotation = rotation; }
        public void SetPlotType(PlotSettings settings, PlotType type) { settings.PlotType = type; }
        public void SetUseStandardScale(PlotSettings settings, bool use) { settings.UseStandardScale = use; }
        public void SetStdScaleType(PlotSettings settings, StdScaleType type) { settings.StdScaleType = type; }
        /// <summary>
        /// Ignored here, so nothing records the centering.
        /// </summary>
        public void SetPlotCentered(PlotSettings settings, bool centered) { }
    }

    /// <summary>Layouts of the working database, as AutoCAD's layout manager keeps them.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new();
        static Database Db => HostApplicationServices.WorkingDatabase;
        static DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.Target;
        string current = "Model";
        public string CurrentLayout
        {
            get => Layouts.Contains(current) ? current : "Model";
            set { if (!Layouts.Contains(value)) throw new AcException(ErrorStatus.KeyNotFound, value); current = value; Db.TileMode = value == "Model"; }
        }
        public int LayoutCount => Layouts.Count;
        public bool LayoutExists(string name) => Layouts.Contains(name);
        public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;
        public ObjectId CreateLayout(string name)
        {
            if (Layouts.Contains(name)) throw new AcException(ErrorStatus.InvalidInput, "eDuplicateKey");
            var blocks = (BlockTable)Db.BlockTableId.Target;
            var space = new BlockTableRecord { Name = "*Paper_Space" + blocks.Count(id => ((BlockTableRecord)id.Target).IsLayout) };
            blocks.Add(space);
            var layout = new Layout { LayoutName = name, TabOrder = Layouts.Count, BlockTableRecordId = space.ObjectId };
            space.LayoutId = Layouts.SetAt(name, layout);
            return space.LayoutId;
        }
        /// <summary>
        /// Nothing here stops the Model layout from being deleted, which AutoCAD refuses.
        /// </summary>
        public void DeleteLayout(string name)
        {
            var layout = (Layout)Layouts.GetAt(name).Target;
            if (CurrentLayout == name) current = "Model";
            layout.BlockTableRecordId.Target.Erase();
            layout.Erase();
        }
        public void RenameLayout(string oldName, string newName)
        {
            var layout = (Layout)Layouts.GetAt(oldName).Target;
            Layouts.Remove(oldName); Layouts.SetAt(newName, layout); layout.LayoutName = newName;
        }
    }

    public sealed class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public bool IsLoaded { get; private set; }
        /// <summary>
        /// Only checks that the file exists; nothing is read until Size is asked for.
        /// </summary>
        public void Load() { IsLoaded = File.Exists(SourceFileName); }
        /// <summary>Pixel width and height read from the PNG or JPEG file's header; (1, 1) when it cannot be read.</summary>
        public Vector2d Size
        {
            get
            {
                try
                {
                    var b = File.ReadAllBytes(SourceFileName);
                    if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P') return new Vector2d(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
                    for (int i = 2; i + 9 < b.Length && b[0] == 0xFF && b[1] == 0xD8;)
                    {
                        if (b[i] != 0xFF) break;
                        int marker = b[i + 1], length = b[i + 2] << 8 | b[i + 3];
                        if (marker >= 0xC0 && marker <= 0xC3) return new Vector2d(b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                        i += 2 + length;
                    }
                }
                catch (IOException) { }
                return new Vector2d(1, 1);
            }
        }
        public static ObjectId GetImageDictionary(Database db)
        {
            var named = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            return named.Contains("ACAD_IMAGE_DICT") ? named.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database db) => ((DBDictionary)db.NamedObjectsDictionaryId.Target).SetAt("ACAD_IMAGE_DICT", new DBDictionary());
    }

    public sealed class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; } = new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool ShowImage { get; set; } = true;
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, which turns raster image reactors on or off.
        /// </summary>
        public static void EnableReactors(bool enable) { }
        public void AssociateRasterDef(RasterImageDef definition) { ImageDefId = definition.ObjectId; }
        internal override IEnumerable<Point3d> Outline()
        {
            var o = Orientation;
            return new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis };
        }
        public override void TransformBy(Matrix3d m) { var o = Orientation; Orientation = new CoordinateSystem3d(m.Apply(o.Origin), o.Xaxis.TransformBy(m), o.Yaxis.TransformBy(m)); }
    }
}

// Stand-in for AutoCAD's entities (Autodesk.AutoCAD.DatabaseServices): the geometry the plug-in
// creates and reads, with plain extents, transforms and measurements. Not AutoCAD; nothing is drawn.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Plain-geometry entities for the stub database. Each entity gives the points whose box is its
    /// extents, moves by a Matrix3d, and, for curves, measures by parameter. Block references build
    /// their extents from their children's transformed extents and explode into transformed clones
    /// of those children.
    /// </summary>
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight018 = 18, LineWeight025 = 25, LineWeight035 = 35, LineWeight050 = 50, LineWeight070 = 70 }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextMid = 4 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m) => this = Of(Corners().Select(m.Apply));
        internal IEnumerable<Point3d> Corners()
        {
            yield return MinPoint; yield return MaxPoint;
            yield return new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z); yield return new Point3d(MaxPoint.X, MinPoint.Y, MinPoint.Z);
        }
        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new AcException(ErrorStatus.InvalidExtents, "eInvalidExtents");
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }
    }

    public readonly struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public abstract class Entity : DBObject
    {
        public ObjectId LayerId { get; set; }
        public string Layer
        {
            get => LayerId.Target is LayerTableRecord l ? l.Name : "0";
            set
            {
                var layers = (LayerTable)(Database ?? HostApplicationServices.WorkingDatabase).LayerTableId.Target;
                LayerId = layers[value];
            }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = value == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : value == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectId BlockId => OwnerId;
        public void SetDatabaseDefaults(Database db) { LayerId = db.Clayer; }
        public void SetDatabaseDefaults() { SetDatabaseDefaults(HostApplicationServices.WorkingDatabase); }
        /// <summary>The points whose box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> Outline();
        public Extents3d GeometricExtents => Extents3d.Of(Outline());
        public abstract void TransformBy(Matrix3d transform);
        public Entity GetTransformedCopy(Matrix3d transform) { var copy = (Entity)Clone(); copy.TransformBy(transform); return copy; }
        public virtual void Explode(DBObjectCollection entitySet) => throw new AcException(ErrorStatus.NotApplicable, "eNotApplicable");
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; set; }
        public abstract Point3d EndPoint { get; set; }
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual bool Closed { get => false; set { } }
        public virtual double Area => 0;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public abstract Point3d GetPointAtParameter(double value);
        public abstract double GetDistanceAtParameter(double value);
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));
        /// <summary>
        /// Returns the nearest of 1001 evenly spaced samples, so a point off the curve still gets a
        /// parameter. AutoCAD finds the exact parameter instead and throws eInvalidInput for a
        /// point that is not on the curve.
        /// </summary>
        public virtual double GetParameterAtPoint(Point3d point)
        {
            double best = StartParam, bestDistance = double.MaxValue;
            for (int i = 0; i <= 1000; i++)
            {
                double t = StartParam + (EndParam - StartParam) * i / 1000;
                double d = GetPointAtParameter(t).DistanceTo(point);
                if (d < bestDistance) { bestDistance = d; best = t; }
            }
            return best;
        }
        /// <summary>
        /// In this stub the extend argument is ignored, and the result is only as exact as the
        /// sampled parameter. In AutoCAD, extend lets the curve run past its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) => GetPointAtParameter(GetParameterAtPoint(point));
        public Point3d GetPointAtDist(double distance)
        {
            double lo = StartParam, hi = EndParam;
            for (int i = 0; i < 60; i++) { double mid = (lo + hi) / 2; if (GetDistanceAtParameter(mid) < distance) lo = mid; else hi = mid; }
            return GetPointAtParameter(lo);
        }
        internal IEnumerable<Point3d> Sample(int steps) =>
            Enumerable.Range(0, steps + 1).Select(i => GetPointAtParameter(StartParam + (EndParam - StartParam) * i / steps));
    }

    public sealed class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public double Angle => Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X) is var a && a < 0 ? a + 2 * Math.PI : Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
        public Vector3d Delta => EndPoint - StartPoint;
        public double Thickness { get; set; }
        public override Point3d GetPointAtParameter(double value) => StartPoint + (EndPoint - StartPoint) * value;
        public override double GetDistanceAtParameter(double value) => Length * value;
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
        public override void TransformBy(Matrix3d m) { StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); }
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Radius;
        public override bool Closed => true;
        public override double Area => Math.PI * Radius * Radius;
        public override double EndParam => 2 * Math.PI;
        public override Point3d StartPoint { get => GetPointAtParameter(0); set { } }
        public override Point3d EndPoint { get => GetPointAtParameter(0); set { } }
        public override Point3d GetPointAtParameter(double value) => Center + new Vector3d(Math.Cos(value), Math.Sin(value), 0) * Radius;
        public override double GetDistanceAtParameter(double value) => Radius * value;
        internal override IEnumerable<Point3d> Outline() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        /// <summary>
        /// Only the center and radius change here and Normal stays as it was, unlike AutoCAD, which
        /// also transforms the circle's normal.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); Radius *= m.Scale; }
    }

    public sealed class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        double Sweep => ((EndAngle - StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) is var s && s == 0 ? 2 * Math.PI : ((EndAngle - StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        public double Length => Radius * Sweep;
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + Sweep;
        public override Point3d StartPoint { get => GetPointAtParameter(StartParam); set { } }
        public override Point3d EndPoint { get => GetPointAtParameter(EndParam); set { } }
        public override Point3d GetPointAtParameter(double value) => Center + new Vector3d(Math.Cos(value), Math.Sin(value), 0) * Radius;
        public override double GetDistanceAtParameter(double value) => Radius * (value - StartParam);
        internal override IEnumerable<Point3d> Outline() => Sample(32);
        public override void TransformBy(Matrix3d m)
        {
            var turn = new Vector3d(1, 0, 0).TransformBy(m); double a = Math.Atan2(turn.Y, turn.X);
            Center = m.Apply(Center); Radius *= m.Scale; StartAngle += a; EndAngle += a;
        }
    }

    public sealed class Polyline : Curve
    {
        internal sealed class Vertex { public Point2d Point; public double Bulge, StartWidth, EndWidth; }
        readonly List<Vertex> vertices = new();
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => vertices.Count;
        public override bool Closed { get; set; }
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public bool Plinegen { get; set; }
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, new Vertex { Point = point, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        public void RemoveVertexAt(int index) => vertices.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].Point.X, vertices[index].Point.Y, Elevation);
        public void SetPointAt(int index, Point2d point) => vertices[index].Point = point;
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public void SetBulgeAt(int index, double bulge) => vertices[index].Bulge = bulge;
        public double GetStartWidthAt(int index) => vertices[index].StartWidth;
        public double GetEndWidthAt(int index) => vertices[index].EndWidth;
        int Segments => Closed ? vertices.Count : Math.Max(0, vertices.Count - 1);
        public override double EndParam => Segments;
        public override Point3d StartPoint { get => GetPoint3dAt(0); set { } }
        public override Point3d EndPoint { get => Closed ? GetPoint3dAt(0) : GetPoint3dAt(vertices.Count - 1); set { } }
        double SegmentLength(int i)
        {
            var a = vertices[i].Point; var b = vertices[(i + 1) % vertices.Count].Point; double chord = a.GetDistanceTo(b), bulge = vertices[i].Bulge;
            if (bulge == 0) return chord;
            double angle = 4 * Math.Atan(Math.Abs(bulge)); return chord / (2 * Math.Sin(angle / 2)) * angle;
        }
        public double Length => Enumerable.Range(0, Segments).Sum(SegmentLength);
        public override double Area
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < vertices.Count; i++)
                {
                    var a = vertices[i].Point; var b = vertices[(i + 1) % vertices.Count].Point;
                    sum += a.X * b.Y - b.X * a.Y;
                    double bulge = vertices[i].Bulge;
                    if (bulge != 0 && (Closed || i < vertices.Count - 1))
                    {
                        double angle = 4 * Math.Atan(bulge), chord = a.GetDistanceTo(b), r = chord / (2 * Math.Sin(angle / 2));
                        sum += r * r * (angle - Math.Sin(angle));
                    }
                }
                return Math.Abs(sum) / 2;
            }
        }
        /// <summary>
        /// Each segment is interpolated as a straight chord even when its vertex has a bulge.
        /// AutoCAD instead follows the arc of a bulged segment.
        /// </summary>
        public override Point3d GetPointAtParameter(double value)
        {
            if (vertices.Count == 0) return Point3d.Origin;
            int i = Math.Clamp((int)Math.Floor(value), 0, Math.Max(0, Segments - 1)); double t = value - i;
            var a = vertices[i].Point; var b = vertices[(i + 1) % vertices.Count].Point;
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, Elevation);
        }
        public override double GetDistanceAtParameter(double value)
        {
            int i = Math.Clamp((int)Math.Floor(value), 0, Math.Max(0, Segments - 1));
            return Enumerable.Range(0, i).Sum(SegmentLength) + (Segments == 0 ? 0 : SegmentLength(i) * (value - i));
        }
        internal override IEnumerable<Point3d> Outline() => vertices.Select(v => new Point3d(v.Point.X, v.Point.Y, Elevation));
        public override void TransformBy(Matrix3d m)
        {
            foreach (var v in vertices) { var p = m.Apply(new Point3d(v.Point.X, v.Point.Y, Elevation)); v.Point = new Point2d(p.X, p.Y); }
            if (m.CoordinateSystem3d.Zaxis.Z < 0) foreach (var v in vertices) v.Bulge = -v.Bulge;
            ConstantWidth *= m.Scale;
        }
        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            var field = typeof(Polyline).GetField(nameof(vertices), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field.SetValue(copy, vertices.Select(v => new Vertex { Point = v.Point, Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth }).ToList());
            return copy;
        }
        /// <summary>
        /// Every segment becomes a Line that keeps the polyline's layer and colour, whether or not
        /// it has a bulge. AutoCAD's Explode gives an Arc for a bulged segment.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < Segments; i++) entitySet.Add(new Line(GetPoint3dAt(i), GetPoint3dAt((i + 1) % vertices.Count)) { LayerId = LayerId, Color = Color });
        }
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> Outline() => new[] { Position };
        public override void TransformBy(Matrix3d m) { Position = m.Apply(Position); }
    }

    public sealed class Solid : Entity
    {
        readonly Point3d[] points = new Point3d[4];
        public Solid() { }
        public Solid(Point3d a, Point3d b, Point3d c, Point3d d) { points[0] = a; points[1] = b; points[2] = c; points[3] = d; }
        public Point3d GetPointAt(short index) => points[index];
        public void SetPointAt(short index, Point3d point) => points[index] = point;
        internal override IEnumerable<Point3d> Outline() => points;
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) points[i] = m.Apply(points[i]); }
        public override object Clone() { var copy = (Solid)base.Clone(); typeof(Solid).GetField(nameof(points), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(copy, (Point3d[])points.Clone()); return copy; }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BottomLeft;
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public void AdjustAlignment(Database db) { if (IsDefaultAlignment) AlignmentPoint = Position; }
        /// <summary>Width estimated as 0.6 of the height per character.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            double w = Math.Max(1, TextString.Length) * Height * 0.6 * WidthFactor;
            var anchor = IsDefaultAlignment ? Position : AlignmentPoint;
            double x = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? -w / 2 : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double y = VerticalMode == TextVerticalMode.TextVerticalMid ? -Height / 2 : VerticalMode == TextVerticalMode.TextTop ? -Height : 0;
            return new[] { anchor + new Vector3d(x, y, 0), anchor + new Vector3d(x + w, y + Height, 0) };
        }
        public override void TransformBy(Matrix3d m)
        {
            var turn = new Vector3d(1, 0, 0).TransformBy(m);
            Position = m.Apply(Position); AlignmentPoint = m.Apply(AlignmentPoint); Height *= m.Scale; Rotation += Math.Atan2(turn.Y, turn.X);
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool LockPositionInBlock { get; set; }
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool IsConstant { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            Tag = definition.Tag; TextString = definition.TextString; Invisible = definition.Invisible; IsConstant = definition.Constant;
            Position = definition.Position; AlignmentPoint = definition.AlignmentPoint; Height = definition.Height; Rotation = definition.Rotation;
            HorizontalMode = definition.HorizontalMode; VerticalMode = definition.VerticalMode; LayerId = definition.LayerId; Color = definition.Color;
            TransformBy(transform);
        }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>Contents without formatting codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]", "");
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public List<HyperLink> Hyperlinks { get; private set; } = new();
        public double ActualHeight => Text.Split('\n').Length * TextHeight * 1.667;
        public double ActualWidth => Width > 0 ? Width : Text.Split('\n').Max(l => l.Length) * TextHeight * 0.6;
        internal override IEnumerable<Point3d> Outline()
        {
            int col = ((int)Attachment - 1) % 3, row = ((int)Attachment - 1) / 3;
            double w = ActualWidth, h = ActualHeight, x = -w * col / 2, y = -h + h * row / 2;
            return new[] { Location + new Vector3d(x, y, 0), Location + new Vector3d(x + w, y + h, 0) };
        }
        public override void TransformBy(Matrix3d m) { Location = m.Apply(Location); TextHeight *= m.Scale; Width *= m.Scale; }
        public override object Clone() { var copy = (MText)base.Clone(); copy.Hyperlinks = new List<HyperLink>(Hyperlinks); return copy; }
    }

    public sealed class HyperLink
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string SubLocation { get; set; } = "";
    }

    /// <summary>An unbounded line (Ray or Xline); the stand-in keeps its base point and direction only, and it has no extents.</summary>
    public abstract class UnboundedLine : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public override Point3d StartPoint { get => BasePoint; set => BasePoint = value; }
        public override Point3d EndPoint { get => BasePoint; set { } }
        public override Point3d GetPointAtParameter(double value) => BasePoint + UnitDir * value;
        public override double GetDistanceAtParameter(double value) => value;
        internal override IEnumerable<Point3d> Outline() => throw new AcException(ErrorStatus.InvalidExtents, "eInvalidExtents");
        public override void TransformBy(Matrix3d m) { BasePoint = m.Apply(BasePoint); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }

    /// <summary>Infinite in one direction.</summary>
    public sealed class Ray : UnboundedLine { }

    /// <summary>Infinite in both directions.</summary>
    public sealed class Xline : UnboundedLine { }

    public sealed class Ellipse : Curve
    {
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d normal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle) { Center = center; Normal = normal; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartParam = startAngle; EndParam = endAngle; }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis) * RadiusRatio;
        public override double StartParam { get; }
        public override double EndParam { get; } = 2 * Math.PI;
        public override Point3d StartPoint { get => GetPointAtParameter(StartParam); set { } }
        public override Point3d EndPoint { get => GetPointAtParameter(EndParam); set { } }
        public override Point3d GetPointAtParameter(double value) => Center + MajorAxis * Math.Cos(value) + MinorAxis * Math.Sin(value);
        public override double GetDistanceAtParameter(double value)
        {
            double sum = 0; var last = GetPointAtParameter(StartParam);
            for (int i = 1; i <= 256; i++) { var p = GetPointAtParameter(StartParam + (value - StartParam) * i / 256); sum += p.DistanceTo(last); last = p; }
            return sum;
        }
        internal override IEnumerable<Point3d> Outline() => Sample(64);
        public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); MajorAxis = MajorAxis.TransformBy(m); }
    }

    /// <summary>Old-style polyline; its vertices are separate objects that the stand-in never creates.</summary>
    public abstract class VertexPolyline : Curve, IEnumerable<ObjectId>
    {
        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }
        public override Point3d GetPointAtParameter(double value) => StartPoint;
        public override double GetDistanceAtParameter(double value) => 0;
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
        public override void TransformBy(Matrix3d m) { }
        public IEnumerator<ObjectId> GetEnumerator() => Enumerable.Empty<ObjectId>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Polyline2d : VertexPolyline { }

    public sealed class Polyline3d : VertexPolyline { }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference owner;
        readonly List<ObjectId> ids = new();
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => ids.Count(i => !i.IsErased);
        public ObjectId this[int index] => ids.Where(i => !i.IsErased).ElementAt(index);
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = owner.Database.Add(attribute, owner.ObjectId);
            ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        internal AttributeCollection Attributes;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; Attributes = new AttributeCollection(this); }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        /// <summary>
        /// Always false in this stub, so no reference counts as dynamic. AutoCAD reports true for a
        /// reference to a dynamic block.
        /// </summary>
        public bool IsDynamicBlock => false;
        public string Name => BlockTableRecord.Target is BlockTableRecord b ? b.Name : "";
        public AttributeCollection AttributeCollection => Attributes;
        Point3d BlockOrigin => BlockTableRecord.Target is BlockTableRecord b ? b.Origin : Point3d.Origin;
        public Matrix3d BlockTransform
        {
            get
            {
                var s = ScaleFactors; var o = BlockOrigin;
                var scale = Matrix3d.Scaling(1, Point3d.Origin);
                // Only the X factor is used here, so unequal X, Y and Z factors all scale by X,
                // and a Z factor alone is dropped. AutoCAD's block transform scales each axis by
                // its own factor.
                if (s.X != 1 || s.Y != 1) scale = Matrix3d.Scaling(s.X, Point3d.Origin);
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale * Matrix3d.Displacement(-o.GetAsVector());
            }
        }
        IEnumerable<Entity> Children => BlockTableRecord.Target is BlockTableRecord b ? b.Select(id => id.Target).OfType<Entity>() : Enumerable.Empty<Entity>();
        internal override IEnumerable<Point3d> Outline()
        {
            var transform = BlockTransform;
            var points = new List<Point3d>();
            foreach (var child in Children.Where(c => c is not AttributeDefinition))
            {
                try { var e = child.GeometricExtents; e.TransformBy(transform); points.AddRange(e.Corners()); } catch (AcException) { }
            }
            foreach (ObjectId a in Attributes) try { points.AddRange(((Entity)a.Target).GeometricExtents.Corners()); } catch (AcException) { }
            return points;
        }
        public override void TransformBy(Matrix3d m)
        {
            var turn = new Vector3d(1, 0, 0).TransformBy(m); double k = m.Scale;
            Position = m.Apply(Position); Rotation += Math.Atan2(turn.Y, turn.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
            foreach (ObjectId a in Attributes) ((Entity)a.Target).TransformBy(m);
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            var transform = BlockTransform;
            foreach (var child in Children.Where(c => c is not AttributeDefinition))
            {
                var copy = (Entity)child.Clone();
                copy.TransformBy(transform);
                if (copy.LayerId.IsNull || copy.Layer == "0") copy.LayerId = LayerId;
                entitySet.Add(copy);
            }
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A block inserted as a grid of rows and columns; the stand-in never creates one.</summary>
    public sealed class MInsertBlock : BlockReference
    {
        public MInsertBlock(Point3d position, ObjectId blockTableRecord) : base(position, blockTableRecord) { }
    }

    public sealed class Group : DBObject
    {
        readonly List<ObjectId> members = new();
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Description { get; set; }
        public bool Selectable { get; set; }
        public int NumEntities => members.Count(m => !m.IsErased);
        public void Append(ObjectId id) => members.Add(id);
        public ObjectId[] GetAllEntityIds() => members.Where(m => !m.IsErased).ToArray();
    }
}

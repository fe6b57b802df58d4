// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.DatabaseServices entities (text, blocks, tables, curves).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextVerticalMid = 2 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleCenter = 5, MiddleRight, BottomCenter = 8, BottomRight }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }
    public enum ContentType { MTextContent = 2 }
    public enum CellContentTypes { Unknown = 0, Value = 1 }
    public enum Poly2dType { SimplePoly }
    public enum Poly3dType { SimplePoly }
    public enum Vertex2dType { StandardVertex }
    public enum Vertex3dType { SimpleVertex }

    public class Entity : DBObject
    {
        internal ObjectId StyleId;
        internal string StyleName => (StyleId.Object as SymbolTableRecord)?.Name ?? "";
        internal static string N(double d) => d.ToString("R", CultureInfo.InvariantCulture);
        internal static string XY(Point3d p) => N(p.X) + " " + N(p.Y);

        public string Layer { get; set; } = "0";
        public ObjectId LayerId
        {
            get { var lt = Database?.LayerTableId.Object as LayerTable; return lt != null && lt.Has(Layer) ? lt[Layer] : ObjectId.Null; }
            set => Layer = ((LayerTableRecord)value.Object).Name;
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public ObjectId BlockId => OwnerId;
        /// <summary>
        /// Types that do not override this throw here, among them Circle, Arc, Ellipse, Spline,
        /// Polyline and Dimension, while the host returns their bounding box.
        /// </summary>
        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        /// <summary>
        /// Here and in every override, only the matrix's Move part is applied, so rotation, scaling
        /// and mirroring are dropped; the host transforms by the whole matrix.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }
        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        /// <summary>
        /// Only the text style is filled in here; the host also sets the layer, color, linetype and
        /// the database's other current settings.
        /// </summary>
        public void SetDatabaseDefaults(Database db) { if (StyleId.IsNull) StyleId = db.StandardStyleId; }
    }

    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public ObjectId TextStyleId { get => StyleId; set => StyleId = value; }
        public string TextStyleName => StyleName;
        double Width => TextString.Length * Height * WidthFactor;

        /// <summary>Places Position from AlignmentPoint for aligned text (unrotated, glyphs one height wide).</summary>
        public void AdjustAlignment(Database db)
        {
            if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return;
            double fx = HorizontalMode == TextHorizontalMode.TextRight ? 1 : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : 0.5;
            double fy = VerticalMode == TextVerticalMode.TextVerticalMid ? 0.5 : 0;
            Position = AlignmentPoint + new Vector3d(-Width * fx, -Height * fy, 0);
        }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position + new Vector3d(Width, Height, 0));
        public override void TransformBy(Matrix3d m) { Position += m.Move; AlignmentPoint += m.Move; }
        public override string ToString() => "TEXT " + Layer + " " + XY(Position) + " " + N(Height) + " " + TextString;
    }

    public class AttributeDefinition : DBText
    {
        internal override string DxfName => "ATTDEF";
        public string Tag { get; set; } = "";
        public bool IsMTextAttributeDefinition { get; set; }
    }

    public class AttributeReference : DBText
    {
        internal override string DxfName => "ATTRIB";
        public string Tag { get; set; } = "";
        /// <summary>
        /// Always false here; the host reports whether the attribute is constant.
        /// </summary>
        public bool IsConstant => false;
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }
        public override string ToString() => "ATTRIB " + Layer + " " + XY(Position) + " " + N(Height) + " " + Tag + " " + TextString;
    }

    public class MText : Entity
    {
        internal override string DxfName => "MTEXT";
        public string Contents { get; set; } = "";
        /// <summary>Contents without formatting codes; paragraph breaks become line breaks.</summary>
        public string Text => Regex.Replace(Regex.Replace(Contents, @"\\P", "\r\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]", "");
        public double TextHeight { get; set; } = 2.5;
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public LineSpacingStyle LineSpacingStyle { get; set; } = LineSpacingStyle.AtLeast;
        public double LineSpacingFactor { get; set; } = 1;
        /// <summary>The distance between baselines; the factor's spacing is 5/3 of the height.</summary>
        public double LineSpacingDistance { get => LineSpacingFactor * 5.0 / 3 * TextHeight; set => LineSpacingFactor = value / (5.0 / 3 * TextHeight); }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public ObjectId TextStyleId { get => StyleId; set => StyleId = value; }
        public string TextStyleName => StyleName;
        string[] Lines => Text.Split(new[] { "\r\n" }, StringSplitOptions.None);

        /// <summary>One single-line text per line, stacked down from Location.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            var lines = Lines;
            for (int i = 0; i < lines.Length; i++)
                entitySet.Add(new DBText
                {
                    TextString = lines[i], Height = TextHeight, Rotation = Rotation, Normal = Normal, Layer = Layer, Color = Color, StyleId = StyleId,
                    Position = Location + new Vector3d(0, -TextHeight * (1 + 5.0 / 3 * LineSpacingFactor * i), 0),
                });
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var lines = Lines;
                return new Extents3d(Location + new Vector3d(0, -TextHeight * 5 / 3 * lines.Length, 0),
                    Location + new Vector3d(lines.Max(l => l.Length) * TextHeight, 0, 0));
            }
        }
        public override void TransformBy(Matrix3d m) => Location += m.Move;
        public override string ToString() => "MTEXT " + Layer + " " + XY(Location) + " " + N(TextHeight) + " " + Contents;
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference _owner;
        readonly List<ObjectId> _ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _ids.Count;
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            _ids.Add(_owner.Database.Add(attribute, _owner.ObjectId));
            return attribute.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        internal override string DxfName => "INSERT";
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        /// <summary>
        /// There are no dynamic blocks here. IsDynamicBlock is always false and
        /// DynamicBlockTableRecord equals BlockTableRecord, whereas for a dynamic block reference
        /// the host gives true and the dynamic definition.
        /// </summary>
        public bool IsDynamicBlock => false;
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public AttributeCollection AttributeCollection { get; private set; }
        /// <summary>
        /// A zero-size box at the insertion point here, where the host bounds the block's contents.
        /// </summary>
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d m) => Position += m.Move;
        public override string ToString() => "INSERT " + Layer + " " + XY(Position) + " " + ((BlockTableRecord)BlockTableRecord.Object)?.Name
            + string.Concat(AttributeCollection.Select(i => Environment.NewLine + i.Object));
    }

    public class Row { public double Height { get; set; } = 1; }
    public class Column { public double Width { get; set; } = 10; }

    public class CellRange
    {
        public CellRange(int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public bool IsNull => TopRow < 0;
        public bool IsSingleCell => TopRow == BottomRow && LeftColumn == RightColumn;
    }

    /// <summary>A table cell holding at most one text value.</summary>
    public class Cell
    {
        internal readonly int _row, _column;
        internal Cell(int row, int column) { _row = row; _column = column; }
        public CellRange GetMergeRange() => new CellRange(_row, _column, _row, _column);
        public string TextString { get; set; } = "";
        public bool IsContentEditable => true;
        public CellContentTypes ContentTypes => TextString.Length > 0 ? CellContentTypes.Value : CellContentTypes.Unknown;
        public List<string> Contents => TextString.Length > 0 ? new List<string> { TextString } : new List<string>();
    }

    public class CellCollection
    {
        internal List<List<Cell>> Grid = new List<List<Cell>>();
        public Cell this[int row, int column] => Grid[row][column];
    }

    /// <summary>A table without merged cells.</summary>
    public class Table : BlockReference
    {
        internal override string DxfName => "ACAD_TABLE";
        public Table() : base(default(Point3d), ObjectId.Null) { }
        public List<Row> Rows { get; private set; } = new List<Row>();
        public List<Column> Columns { get; private set; } = new List<Column>();
        public CellCollection Cells { get; private set; } = new CellCollection();
        public void SetSize(int rows, int columns)
        {
            Rows = Enumerable.Range(0, rows).Select(_ => new Row()).ToList();
            Columns = Enumerable.Range(0, columns).Select(_ => new Column()).ToList();
            Cells.Grid = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, columns).Select(k => new Cell(r, k)).ToList()).ToList();
        }
        public bool IsMergedCell(int row, int column, out CellRange range)
        {
            range = Cells[row, column].GetMergeRange();
            return false;
        }
        /// <summary>
        /// Empty here; the host recomputes the table's layout.
        /// </summary>
        public void GenerateLayout() { }
        public override object Clone()
        {
            var c = (Table)base.Clone();
            c.Rows = Rows.Select(r => new Row { Height = r.Height }).ToList();
            c.Columns = Columns.Select(k => new Column { Width = k.Width }).ToList();
            c.Cells = new CellCollection { Grid = Cells.Grid.Select(r => r.Select(k => new Cell(k._row, k._column) { TextString = k.TextString }).ToList()).ToList() };
            return c;
        }
        public override string ToString()
        {
            var s = "TABLE " + Layer + " " + XY(Position) + " " + Rows.Count + " " + Columns.Count;
            for (int r = 0; r < Rows.Count; r++)
                for (int k = 0; k < Columns.Count; k++)
                    if (Cells[r, k].TextString.Length > 0) s += Environment.NewLine + "CELL " + r + " " + k + " " + Cells[r, k].TextString;
            return s;
        }
    }

    public class Dimension : Entity
    {
        internal override string DxfName => "DIMENSION";
        public string DimensionText { get; set; } = "";
        public double Measurement { get; set; }
        public ObjectId DimensionStyle { get; set; }
        public ObjectId TextStyleId { get => StyleId; set => StyleId = value; }
        /// <summary>
        /// RecomputeDimensionBlock does nothing here, and the reactor list is always empty, whereas
        /// the host returns the ids of the dimension's persistent reactors.
        /// </summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection();
    }

    public class MLeader : Entity
    {
        internal override string DxfName => "MULTILEADER";
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText MText { get; set; } = new MText();
        public ObjectId TextStyleId { get => StyleId; set => StyleId = value; }
        public Color TextColor { get; set; }
    }

    public class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public bool Closed { get; set; }
    }

    public class Line : Curve
    {
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override Extents3d GeometricExtents => new Extents3d(
            new Point3d(Math.Min(StartPoint.X, EndPoint.X), Math.Min(StartPoint.Y, EndPoint.Y), 0),
            new Point3d(Math.Max(StartPoint.X, EndPoint.X), Math.Max(StartPoint.Y, EndPoint.Y), 0));
        public override void TransformBy(Matrix3d m) { StartPoint += m.Move; EndPoint += m.Move; }
        public override string ToString() => "LINE " + Layer + " " + XY(StartPoint) + " " + XY(EndPoint);
    }

    /// <summary>A lightweight polyline: 2D vertices with bulges, in the XY plane.</summary>
    public class Polyline : Curve
    {
        internal override string DxfName => "LWPOLYLINE";
        readonly List<Point2d> _points = new List<Point2d>();
        readonly List<double> _bulges = new List<double>();
        public int NumberOfVertices => _points.Count;
        /// <summary>
        /// startWidth and endWidth are ignored here; the host stores them as the segment's widths.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            _points.Insert(index, point);
            _bulges.Insert(index, bulge);
        }
        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, 0);
        public double GetBulgeAt(int index) => _bulges[index];

        /// <summary>The arc from vertex index to the next: bulge b sweeps 4·atan(b).</summary>
        public CircularArc3d GetArcSegmentAt(int index)
        {
            Point3d p = GetPoint3dAt(index), q = GetPoint3dAt((index + 1) % NumberOfVertices);
            double b = _bulges[index], dx = q.X - p.X, dy = q.Y - p.Y, k = (1 - b * b) / (4 * b);
            var c = new Point3d((p.X + q.X) / 2 - k * dy, (p.Y + q.Y) / 2 + k * dx, 0);
            double r = Math.Sqrt(dx * dx + dy * dy) * (1 + b * b) / (4 * Math.Abs(b));
            return new CircularArc3d(c, r, Math.Atan2(p.Y - c.Y, p.X - c.X), 4 * Math.Atan(b));
        }
    }

    public class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public Vertex2dType VertexType { get; set; }
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; }
    }

    /// <summary>Old-style polylines enumerate the ids of their vertex objects.</summary>
    public class Polyline2d : Curve, IEnumerable<ObjectId>
    {
        internal override string DxfName => "POLYLINE";
        internal readonly List<ObjectId> Vertices = new List<ObjectId>();
        public Poly2dType PolyType { get; set; }
        public Point3d VertexPosition(Vertex2d vertex) => vertex.Position;
        public IEnumerator<ObjectId> GetEnumerator() => Vertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        internal override string DxfName => "POLYLINE";
        internal readonly List<ObjectId> Vertices = new List<ObjectId>();
        public Poly3dType PolyType { get; set; }
        public IEnumerator<ObjectId> GetEnumerator() => Vertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    public class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double TotalAngle { get; set; }
    }

    public class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public Vector3d MinorAxis { get; set; }
        public double StartParam { get; set; }
        public double EndParam { get; set; }
    }

    /// <summary>Evaluated as the straight segment between its end points.</summary>
    public class Spline : Curve
    {
        public double StartParam { get; set; }
        public double EndParam { get; set; } = 1;
        public int NumControlPoints { get; set; }
        public Point3d GetPointAtParameter(double value)
        {
            double t = (value - StartParam) / (EndParam - StartParam);
            return StartPoint + new Vector3d((EndPoint.X - StartPoint.X) * t, (EndPoint.Y - StartPoint.Y) * t, (EndPoint.Z - StartPoint.Z) * t);
        }
    }
}

// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.DatabaseServices: the entities the project draws),
// written for this project from its calls. Geometry is computed for real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using RxException = Gssoft.Gscad.Runtime.Exception;

namespace Gssoft.Gscad.DatabaseServices
{
    public sealed class Polyline : Curve
    {
        struct Vtx { public Point2d P; public double Bulge, W0, W1; }
        List<Vtx> v = new List<Vtx>();
        bool closed;
        public double Elevation { get; set; }
        public int NumberOfVertices => v.Count;
        public override bool Closed { get => closed; set { Db?.Touch(this); closed = value; } }
        public double Length => Segs().Sum(s => s.Length);
        public double ConstantWidth { get => v.Count == 0 ? 0 : v[0].W0; set { Db?.Touch(this); for (int i = 0; i < v.Count; i++) v[i] = new Vtx { P = v[i].P, Bulge = v[i].Bulge, W0 = value, W1 = value }; } }
        public void AddVertexAt(int index, Point2d p, double bulge, double startWidth, double endWidth)
        { Db?.Touch(this); v.Insert(index, new Vtx { P = p, Bulge = bulge, W0 = startWidth, W1 = endWidth }); }
        Vtx At(int i) { if (i < 0 || i >= v.Count) throw new RxException(ErrorStatus.InvalidInput, "Vertex index out of range"); return v[i]; }
        public Point2d GetPoint2dAt(int i) => At(i).P;
        public Point3d GetPoint3dAt(int i) { var p = At(i).P; return new Point3d(p.X, p.Y, Elevation); }
        public double GetBulgeAt(int i) => At(i).Bulge;
        internal override List<Seg> Segs()
        {
            var r = new List<Seg>(); int n = v.Count;
            for (int i = 0; i < (closed ? n : n - 1); i++) r.Add(new Seg(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), v[i].Bulge, i, i + 1));
            if (n == 1) r.Add(new Seg(GetPoint3dAt(0), GetPoint3dAt(0), 0, 0, 0));
            return r;
        }
        internal override string Describe() => "Vertices: " + string.Join("  ", v.Select((x, i) => P(GetPoint3dAt(i)) + (x.Bulge != 0 ? " bulge " + x.Bulge.ToString("0.####", CultureInfo.InvariantCulture) : ""))) + "\n  " + base.Describe();
        public override void TransformBy(Matrix3d m)
        {
            Db?.Touch(this);
            var flip = Vector3d.XAxis.TransformBy(m).CrossProduct(Vector3d.YAxis.TransformBy(m)).Z < 0;
            double z = Elevation;
            for (int i = 0; i < v.Count; i++)
            {
                var p = new Point3d(v[i].P.X, v[i].P.Y, Elevation).TransformBy(m); z = p.Z;
                v[i] = new Vtx { P = new Point2d(p.X, p.Y), Bulge = flip ? -v[i].Bulge : v[i].Bulge, W0 = v[i].W0, W1 = v[i].W1 };
            }
            Elevation = v.Count > 0 ? z : new Point3d(0, 0, Elevation).TransformBy(m).Z;
        }
    }

    public sealed class Circle : Curve
    {
        Point3d c; double r;
        public Circle() { }
        /// <summary>
        /// The normal is ignored, so this stub's circle always lies in the XY plane at its centre,
        /// while AutoCAD orients the circle by the normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { c = center; r = radius; }
        public Point3d Center { get => c; set { Db?.Touch(this); c = value; } }
        public double Radius { get => r; set { Db?.Touch(this); r = value; } }
        public override bool Closed => true;
        internal override List<Seg> Segs()
        {
            Point3d a = c + new Vector3d(r, 0, 0), b = c - new Vector3d(r, 0, 0);
            return new List<Seg> { new Seg(a, b, 1, 0, Math.PI), new Seg(b, a, 1, Math.PI, 2 * Math.PI) };
        }
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); c = c.TransformBy(m); r *= m.Scale; }
        internal override string Describe() => "Center: " + P(c) + "  Radius: " + r.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public class DBPoint : Entity
    {
        Point3d p;
        public DBPoint() { }
        public DBPoint(Point3d position) { p = position; }
        public Point3d Position { get => p; set { Db?.Touch(this); p = value; } }
        internal override IEnumerable<Point3d> Bounds() { yield return p; }
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); p = p.TransformBy(m); }
        internal override string Describe() => "Position: " + P(p);
    }

    /// <summary>Single-line text. Its box is Height tall and, per character, Height * WidthFactor wide.</summary>
    public class DBText : Entity
    {
        Point3d pos; string text = ""; double height = 2.5, rot, width = 1;
        internal long StyleH;
        public Point3d Position { get => pos; set { Db?.Touch(this); pos = value; } }
        public string TextString { get => text; set { Db?.Touch(this); text = value ?? ""; } }
        public double Height { get => height; set { Db?.Touch(this); height = value; } }
        public double Rotation { get => rot; set { Db?.Touch(this); rot = value; } }
        public double WidthFactor { get => width; set { Db?.Touch(this); width = value; } }
        public ObjectId TextStyleId { get => StyleH == 0 ? ObjectId.Null : new ObjectId(Db, StyleH); set => StyleH = value.H; }
        internal override IEnumerable<Point3d> Bounds()
        {
            // Width is estimated from the character count, while AutoCAD measures text with the
            // style's font, so real extents differ.
            double w = text.Length * height * width; var m = Matrix3d.Rotation(rot, Vector3d.ZAxis, pos);
            foreach (var (x, y) in new[] { (0, 0), (w, 0), (w, height), (0, height) })
                yield return new Point3d(pos.X + x, pos.Y + y, pos.Z).TransformBy(m);
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.Touch(this);
            var d = Vector3d.XAxis.TransformBy(m); rot += Math.Atan2(d.Y, d.X); height *= m.Scale;
            pos = pos.TransformBy(m);
        }
        internal override string Describe() => "Text: \"" + text + "\"  Position: " + P(pos) + "  Height: " + height.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Paragraph text: lines split at "\P" or new lines, each TextHeight tall, wrapped at Width when set.</summary>
    public sealed class MText : Entity
    {
        Point3d loc; string contents = ""; double height = 2.5, width, rot;
        public Point3d Location { get => loc; set { Db?.Touch(this); loc = value; } }
        public string Contents { get => contents; set { Db?.Touch(this); contents = value ?? ""; } }
        /// <summary>
        /// Only \P paragraph breaks are converted, and any other formatting codes stay in Text,
        /// while AutoCAD's Text returns the string without formatting.
        /// </summary>
        public string Text => contents.Replace("\\P", "\n");
        public double TextHeight { get => height; set { Db?.Touch(this); height = value; } }
        public double Width { get => width; set { Db?.Touch(this); width = value; } }
        public double Rotation { get => rot; set { Db?.Touch(this); rot = value; } }
        double ActualWidth => Lines().Select(l => l.Length * height).DefaultIfEmpty(0).Max();
        double ActualHeight => Lines().Count * height * 5 / 3 - height * 2 / 3;
        List<string> Lines()
        {
            // Wrapping counts characters as if each were TextHeight wide, while AutoCAD wraps by
            // font metrics. For example, Width 10 with height 2.5 gives 4 characters per line.
            var r = new List<string>(); int per = width > 0 ? Math.Max(1, (int)(width / height)) : int.MaxValue;
            foreach (var l in Text.Split('\n')) { var s = l; while (s.Length > per) { r.Add(s.Substring(0, per)); s = s.Substring(per); } r.Add(s); }
            return r;
        }
        internal override IEnumerable<Point3d> Bounds()
        {
            double w = width > 0 ? Math.Max(width, ActualWidth) : ActualWidth, h = ActualHeight;
            // The box always hangs down and to the right from Location, as with a top-left
            // attachment. AutoCAD places the box by the MText's attachment point, which this stub
            // lacks.
            double x0 = 0, y0 = -h;
            var m = Matrix3d.Rotation(rot, Vector3d.ZAxis, loc);
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0 + w, y0 + h), (x0, y0 + h) })
                yield return new Point3d(loc.X + x, loc.Y + y, loc.Z).TransformBy(m);
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.Touch(this);
            var d = Vector3d.XAxis.TransformBy(m); rot += Math.Atan2(d.Y, d.X); height *= m.Scale; width *= m.Scale; loc = loc.TransformBy(m);
        }
        internal override string Describe() => "MText: \"" + contents + "\"  Location: " + P(loc) + "  Height: " + height.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>An insert of a block definition, placed by position, rotation and scale.</summary>
    public class BlockReference : Entity
    {
        Point3d pos; double rot; internal double Sx = 1;
        internal long Block;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { pos = position; Block = blockTableRecord.H; }
        internal BlockReference() { }
        public Point3d Position { get => pos; set { Db?.Touch(this); pos = value; } }
        public double Rotation { get => rot; set { Db?.Touch(this); rot = value; } }
        public ObjectId BlockTableRecord => Block == 0 ? ObjectId.Null : new ObjectId(Db, Block);
        public string Name => Db != null && Db.Objects.TryGetValue(Block, out var b) ? ((BlockTableRecord)b).Name : "";
        /// <summary>
        /// No block base point enters this transform, while AutoCAD's BlockTransform also offsets
        /// by the block definition's origin.
        /// </summary>
        Matrix3d BlockTransform => Matrix3d.Mul(Matrix3d.Mul(Matrix3d.Displacement(pos - Point3d.Origin), Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin)), Matrix3d.Scaling(Sx, Point3d.Origin));
        internal override IEnumerable<Point3d> Bounds()
        {
            var ents = Db != null && Db.Objects.TryGetValue(Block, out var b) ? ((BlockTableRecord)b).Select(i => i.Target).OfType<Entity>().ToList() : new List<Entity>();
            var pts = ents.SelectMany(e => e.Bounds()).ToList();
            if (pts.Count == 0) { yield return pos; yield break; }
            var ex = Extents3d.Of(pts); ex.TransformBy(BlockTransform);
            yield return ex.MinPoint; yield return ex.MaxPoint;
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.Touch(this);
            var d = Vector3d.XAxis.TransformBy(m); rot += Math.Atan2(d.Y, d.X); Sx *= m.Scale; pos = pos.TransformBy(m);
        }
        internal override string Describe() => "Block: " + Name + "  Position: " + P(pos);
    }

    /// <summary>A masking frame: a closed outline of points.</summary>
    public sealed class Wipeout : Entity
    {
        List<Point3d> pts = new List<Point3d>();
        /// <summary>
        /// The normal is ignored and every point gets z 0.
        /// </summary>
        public void SetFrom(Point2dCollection points, Vector3d normal) { Db?.Touch(this); pts = points.Select(p => new Point3d(p.X, p.Y, 0)).ToList(); }
        internal override IEnumerable<Point3d> Bounds() => pts;
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); pts = pts.Select(p => p.TransformBy(m)).ToList(); }
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    /// <summary>A hatch filling the outlines of the curves given as loops (copied when the hatch is evaluated).</summary>
    public sealed class Hatch : Entity
    {
        List<long> loops = new List<long>();
        List<Point3d> outline = new List<Point3d>();
        double area;
        public string PatternName { get; private set; } = "";
        /// <summary>
        /// Associative is only stored. The outline follows its curves only when EvaluateHatch runs
        /// again, unlike AutoCAD's associative hatches, which update with their boundaries.
        /// </summary>
        public bool Associative { get; set; }
        public double Area => area;
        /// <summary>
        /// The pattern type is ignored and nothing is filled; only the name is kept.
        /// </summary>
        public void SetHatchPattern(HatchPatternType type, string name) { Db?.Touch(this); PatternName = name; }
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids) { Db?.Touch(this); loops.AddRange(ids.Select(i => i.H)); EvaluateHatch(true); }
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            var curves = loops.Select(h => Db != null && Db.Objects.TryGetValue(h, out var o) ? o as Curve : null).Where(c => c != null).ToList();
            outline = curves.SelectMany(c => c.Bounds()).ToList();
            // Area adds up the full areas of all loop curves, so inner loops are not subtracted as
            // holes the way they are in AutoCAD's hatch area.
            area = curves.Sum(c => c.Area);
        }
        internal override IEnumerable<Point3d> Bounds() => outline;
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); outline = outline.Select(p => p.TransformBy(m)).ToList(); area *= m.Scale * m.Scale; }
    }

    /// <summary>A solid body kept as the eight corners of its box.</summary>
    public sealed class Solid3d : Entity
    {
        List<Point3d> corners = new List<Point3d>();
        /// <summary>
        /// Only a bounding box is made. The wider of the two x radii sets its x extent and yRadius
        /// sets its y extent, while AutoCAD builds a real frustum solid.
        /// </summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            Db?.Touch(this);
            double r = Math.Max(xRadius, topXRadius);
            corners = new List<Point3d>();
            foreach (var z in new[] { -height / 2, height / 2 }) foreach (var x in new[] { -r, r }) foreach (var y in new[] { -yRadius, yRadius }) corners.Add(new Point3d(x, y, z));
        }
        internal override IEnumerable<Point3d> Bounds() => corners;
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); corners = corners.Select(p => p.TransformBy(m)).ToList(); }
    }

    /// <summary>A paper-space window onto model space.</summary>
    public sealed class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d ViewTarget { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public double CustomScale { get; set; } = 1;
        public bool On { get; set; }
        public bool Locked { get; set; }
        internal override IEnumerable<Point3d> Bounds()
        {
            yield return CenterPoint - new Vector3d(Width / 2, Height / 2, 0);
            yield return CenterPoint + new Vector3d(Width / 2, Height / 2, 0);
        }
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); var s = m.Scale; CenterPoint = CenterPoint.TransformBy(m); Width *= s; Height *= s; }
    }
}

namespace Gssoft.Gscad.DatabaseServices
{
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly, CubicSplinePoly }

    /// <summary>A 3D polyline; its vertices are objects of their own, made when the polyline joins a database.</summary>
    public sealed class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        List<Point3d> pending = new List<Point3d>();
        List<long> verts = new List<long>();
        bool closed;
        internal Polyline3d() { }
        /// <summary>
        /// The type argument is ignored and segments are always straight, while AutoCAD keeps it as
        /// the polyline's PolyType.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { pending.AddRange(vertices); this.closed = closed; }
        public override bool Closed { get => closed; set { Db?.Touch(this); closed = value; } }
        internal override void Added()
        {
            foreach (var p in pending) { var v = new PolylineVertex3d(p); verts.Add(Db.Add(v, H).H); }
            pending.Clear();
        }
        List<PolylineVertex3d> Vertices() => verts.Select(h => Db.Objects[h]).Where(o => !o.Erased).Cast<PolylineVertex3d>().ToList();
        List<Point3d> Points() => Db == null ? pending : Vertices().Select(v => v.Position).ToList();
        internal override List<Seg> Segs()
        {
            var p = Points(); var r = new List<Seg>();
            for (int i = 0; i < (closed ? p.Count : p.Count - 1); i++) r.Add(new Seg(p[i], p[(i + 1) % p.Count], 0, i, i + 1));
            return r;
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.Touch(this);
            if (Db == null) pending = pending.Select(p => p.TransformBy(m)).ToList();
            else foreach (var v in Vertices()) v.TransformBy(m);
        }
        public IEnumerator<ObjectId> GetEnumerator() => verts.Select(h => new ObjectId(Db, h)).Where(i => !i.IsErased).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A vertex of a 3D polyline: a point owned by the polyline.</summary>
    public sealed class PolylineVertex3d : DBPoint
    {
        internal PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) : base(position) { }
    }

    /// <summary>A 3D face of three or four corners.</summary>
    public sealed class Face : Entity
    {
        Point3d[] v = new Point3d[4];
        internal Face() { }
        /// <summary>
        /// The four edge-visibility flags are ignored in this stub, while AutoCAD's Face keeps
        /// them.
        /// </summary>
        public Face(Point3d a, Point3d b, Point3d c, Point3d d, bool e0, bool e1, bool e2, bool e3) { v = new[] { a, b, c, d }; }
        public Point3d GetVertexAt(short i) => v[i];
        internal override IEnumerable<Point3d> Bounds() => v;
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); v = v.Select(p => p.TransformBy(m)).ToArray(); }
    }

    /// <summary>The path to a picked entity: its id after the ids of the blocks it is nested in.</summary>
    public struct FullSubentityPath
    {
        readonly ObjectId[] ids;
        internal FullSubentityPath(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => ids ?? new ObjectId[0];
    }
}

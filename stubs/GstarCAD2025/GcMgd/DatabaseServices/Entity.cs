// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.DatabaseServices: Entity and Curve), written for this
// project from its calls. Curves are kept as chains of line and arc segments; every curve query works on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using RxException = Gssoft.Gscad.Runtime.Exception;

namespace Gssoft.Gscad.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        internal string layer = "0";
        internal Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Layer { get => layer; set { Db?.Touch(this); layer = value; } }
        public ObjectId LayerId
        {
            get { var lt = Db == null ? null : (SymbolTable)Db.Objects[Db.LayerTbl]; var h = lt?.Get(layer) ?? 0; return h == 0 ? ObjectId.Null : new ObjectId(Db, h); }
            set => Layer = ((SymbolTableRecord)value.Target).Name;
        }
        public Color Color { get => color; set { Db?.Touch(this); color = value; } }
        public int ColorIndex { get => color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public bool Visible { get; set; } = true;

        /// <summary>Gives the entity the drawing's defaults: layer 0 (the current layer here), colour by layer.</summary>
        public void SetDatabaseDefaults(Database db) { Db?.Touch(this); layer = "0"; color = Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        /// <summary>The points that bound the entity (in world coordinates).</summary>
        internal abstract IEnumerable<Point3d> Bounds();
        public Extents3d GeometricExtents
        {
            get
            {
                var pts = Bounds().ToList();
                if (pts.Count == 0) throw new RxException(ErrorStatus.InvalidInput, "Empty extents");
                return Extents3d.Of(pts);
            }
        }
        /// <summary>Moves every point of the entity through the transform.</summary>
        public abstract void TransformBy(Matrix3d m);
        /// <summary>
        /// Both bodies are empty, so nothing changes on screen; in the host, Highlight draws the
        /// entity highlighted and Unhighlight draws it normally again.
        /// </summary>
        public void Highlight() { }
        public void Unhighlight() { }

        /// <summary>What the host's LIST prints for this entity.</summary>
        internal virtual string ListText()
        {
            var s = new StringBuilder();
            s.Append(RXClass.Of(GetType()).DxfName).Append("  Handle = ").Append(Handle).Append("  Layer: ").Append(layer);
            if (!color.IsByLayer) s.Append("  Color: ").Append(color);
            var shown = GraphicsInterface.DrawableOverrule.DisplayColor(this);
            if (shown != null) s.Append("  Shown in color: ").Append(shown);
            s.Append("\n  ").Append(Describe());
            if (Xd.Count > 0) s.Append("\n  XData: ").Append(string.Join(" ", Xd.Select(v => v.TypeCode + "=" + Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
            return s.ToString();
        }
        /// <summary>The geometry and text part of <see cref="ListText"/>.</summary>
        internal virtual string Describe()
        {
            try { var e = GeometricExtents; return "Extents: " + P(e.MinPoint) + " - " + P(e.MaxPoint); } catch (RxException) { return ""; }
        }
        internal static string P(Point3d p) => string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.####},{2:0.####}", p.X, p.Y, p.Z);
    }

    /// <summary>
    /// Only a few members of the host's LineWeight enumeration are declared here, each with the
    /// host's value; the host also has the other weights, such as LineWeight013 or LineWeight100.
    /// </summary>
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50 }

    /// <summary>One piece of a curve: a line, or an arc in a plane parallel to XY given by its bulge
    /// (tangent of a quarter of its sweep, positive counter-clockwise); it spans parameters P0..P1.</summary>
    struct Seg
    {
        public Point3d A, B; public double Bulge, P0, P1;
        public Seg(Point3d a, Point3d b, double bulge, double p0, double p1) { A = a; B = b; Bulge = bulge; P0 = p0; P1 = p1; }
        bool IsArc => Math.Abs(Bulge) > 1e-12 && A.DistanceTo(B) > 1e-12;
        double Sweep => 4 * Math.Atan(Bulge);
        double Radius => A.DistanceTo(B) / 2 / Math.Abs(Math.Sin(Sweep / 2));
        Point3d Center
        {
            get
            {
                var mid = A + (B - A) / 2; var chord = B - A; var d = chord.Length;
                var h = Radius * Math.Cos(Sweep / 2) * Math.Sign(Bulge);
                var n = new Vector3d(-chord.Y, chord.X, 0).GetNormal();
                return mid + n * h;
            }
        }
        public double Length => IsArc ? Radius * Math.Abs(Sweep) : A.DistanceTo(B);
        /// <summary>The point a fraction <paramref name="f"/> (0..1) along the segment.</summary>
        public Point3d At(double f)
        {
            if (!IsArc) return A + (B - A) * f;
            var c = Center; var a0 = Math.Atan2(A.Y - c.Y, A.X - c.X) + Sweep * f; var r = Radius;
            return new Point3d(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0), A.Z + (B.Z - A.Z) * f);
        }
        /// <summary>The fraction (0..1) of the point of the segment nearest to <paramref name="p"/>.</summary>
        public double Nearest(Point3d p)
        {
            if (!IsArc) { var d = B - A; var l = d.DotProduct(d); return l == 0 ? 0 : Math.Max(0, Math.Min(1, (p - A).DotProduct(d) / l)); }
            var c = Center; var s = Math.Atan2(A.Y - c.Y, A.X - c.X); var a = Math.Atan2(p.Y - c.Y, p.X - c.X) - s;
            var sw = Sweep; a = Math.Sign(sw) * a;
            while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            var f = a / Math.Abs(sw);
            if (f <= 1) return f;
            return p.DistanceTo(A) <= p.DistanceTo(B) ? 0 : 1;
        }
        /// <summary>Points bounding the segment: its ends and the quadrant points its arc passes.</summary>
        public IEnumerable<Point3d> Bounds()
        {
            yield return A; yield return B;
            if (!IsArc) yield break;
            var c = Center; var r = Radius;
            for (int q = 0; q < 4; q++)
            {
                var p = new Point3d(c.X + r * Math.Cos(q * Math.PI / 2), c.Y + r * Math.Sin(q * Math.PI / 2), A.Z);
                var f = Nearest(p); if (At(f).DistanceTo(p) < 1e-9 * Math.Max(1, r)) yield return p;
            }
        }
        /// <summary>Twice the signed area between the segment and the origin (shoelace plus the arc's cap).</summary>
        public double Area2 => A.X * B.Y - B.X * A.Y + (IsArc ? Math.Sign(Bulge) * Radius * Radius * (Math.Abs(Sweep) - Math.Sin(Math.Abs(Sweep))) : 0);
    }

    public enum Intersect { OnBothOperands, ExtendThis, ExtendArgument, ExtendBoth }

    public abstract class Curve : Entity
    {
        /// <summary>The curve as segments, in order, covering StartParam..EndParam.</summary>
        internal abstract List<Seg> Segs();
        public virtual bool Closed { get => false; set { } }
        public virtual Point3d StartPoint { get => Segs()[0].A; set { } }
        public virtual Point3d EndPoint { get => Segs().Last().B; set { } }
        public virtual double EndParam => Segs().Count == 0 ? 0 : Segs().Last().P1;
        public virtual double Area { get { var s = Segs(); return Math.Abs(s.Sum(x => x.Area2) + (s.Count > 0 ? Close(s).Area2 : 0)) / 2; } }
        static Seg Close(List<Seg> s) => new Seg(s.Last().B, s[0].A, 0, 0, 0);
        internal override IEnumerable<Point3d> Bounds() => Segs().SelectMany(s => s.Bounds());

        public virtual double GetParameterAtPoint(Point3d p)
        {
            var (seg, f, q) = Nearest(p);
            if (q.DistanceTo(p) > 1e-6 * Math.Max(1, p.DistanceTo(Point3d.Origin))) throw new RxException(ErrorStatus.InvalidInput, "Point not on curve");
            return seg.P0 + (seg.P1 - seg.P0) * f;
        }
        (Seg seg, double f, Point3d q) Nearest(Point3d p)
        {
            var best = (seg: default(Seg), f: 0.0, q: default(Point3d)); double d = double.MaxValue;
            foreach (var s in Segs()) { var f = s.Nearest(p); var q = s.At(f); var e = q.DistanceTo(p); if (e < d) { d = e; best = (s, f, q); } }
            if (d == double.MaxValue) throw new RxException(ErrorStatus.InvalidInput, "Empty curve");
            return best;
        }
        public Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            var s = Segs();
            // Only a Line is extended here: its start plus the chord direction times (p − A)·d /
            // |d|², so the point can fall beyond either end. For every other curve the extend flag
            // is ignored and the nearest point on the curve itself is returned. The host also
            // extends other curves, for instance an arc to its full circle.
            if (extend && this is Line && s.Count == 1) { var d = s[0].B - s[0].A; var l = d.DotProduct(d); return l == 0 ? s[0].A : s[0].A + d * ((p - s[0].A).DotProduct(d) / l); }
            return Nearest(p).q;
        }

        internal override string Describe() => base.Describe() + "  Length: " + Segs().Sum(x => x.Length).ToString("0.####", CultureInfo.InvariantCulture)
            + (Closed ? "  Area: " + Area.ToString("0.####", CultureInfo.InvariantCulture) : "");
    }

    public sealed class Line : Curve
    {
        Point3d a, b;
        public Line() { }
        public Line(Point3d start, Point3d end) { a = start; b = end; }
        public override Point3d StartPoint { get => a; set { Db?.Touch(this); a = value; } }
        public override Point3d EndPoint { get => b; set { Db?.Touch(this); b = value; } }
        public double Length => a.DistanceTo(b);
        internal override List<Seg> Segs() => new List<Seg> { new Seg(a, b, 0, 0, Length) };
        internal override string Describe() => "From: " + P(a) + "  To: " + P(b) + "  Length: " + Length.ToString("0.####", CultureInfo.InvariantCulture);
        public override void TransformBy(Matrix3d m) { Db?.Touch(this); a = a.TransformBy(m); b = b.TransformBy(m); }
    }
}

// Stands in for GstarCAD 2025's .NET API (Gssoft.Gscad.EditorInput.Editor), written for this project from its
// calls: messages are printed; every prompt reads its answer from the command line (a point as x,y[,z] or
// @dx,dy relative; an entity as a point on or near it, or (handent "h"); keywords, strings, numbers as typed;
// an empty answer is Enter; *Cancel* or Esc cancels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Internal;

namespace Gssoft.Gscad.EditorInput
{
    public sealed class Editor
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        readonly Document doc;
        internal Editor(Document d) { doc = d; }
        /// <summary>The pickfirst set; the view (its centre and size decide the pick aperture).</summary>
        internal ObjectId[] Implied = new ObjectId[0];
        internal Point2d Center;
        internal double Height = 100, Width = 150;
        double Aperture => Height / 50;
        Point3d last;

        public event SelectionAddedEventHandler SelectionAdded;
        public event PointMonitorEventHandler PointMonitor;

        /// <summary>
        /// The message goes to this project's command line rather than to the host's command
        /// window.
        /// </summary>
        public void WriteMessage(string message, params object[] parameter) =>
            CommandLine.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        static object Ask(string message, bool spaces = false) => CommandLine.Ask(message, spaces);
        static bool Cancelled(object a) => a == null || a == CommandLine.Cancel;

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        /// <summary>
        /// Any answer turns into a point here, and nothing is sampled from a cursor. A relative @
        /// answer starts from the base point when UseBasePoint is set, otherwise from the last
        /// point typed.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options) =>
            Loop(options, options.AllowNone, (st, k) => new PromptPointResult(st, k),
                a => Point(a, options.UseBasePoint ? options.BasePoint : last) is Point3d p ? new PromptPointResult(PromptStatus.OK, "", p) : null, "\nPoint or option keyword required.\n");

        /// <summary>Asks until an answer gives a result: Cancel, Enter (None when allowed), a keyword, or what
        /// <paramref name="value"/> makes of it (null: say <paramref name="retry"/> and ask again).</summary>
        static T Loop<T>(PromptOptions o, bool allowNone, Func<PromptStatus, string, T> status, Func<object, T> value, string retry) where T : class
        {
            while (true)
            {
                object a = Ask(o.Message);
                if (Cancelled(a)) return status(PromptStatus.Cancel, "");
                if (a as string == "") { if (allowNone) return status(PromptStatus.None, ""); continue; }
                string k = o.Keywords.Match(a as string);
                if (k != null) return status(PromptStatus.Keyword, k);
                T r = value(a);
                if (r != null) return r;
                CommandLine.Write(retry);
            }
        }

        /// <summary>The point an answer gives: x,y[,z], @dx,dy[,dz] from <paramref name="from"/>, or an AutoLISP point list.</summary>
        internal Point3d? Point(object a, Point3d from)
        {
            double[] v = a is List<object> l ? l.OfType<double>().ToArray()
                : (a as string ?? "").TrimStart('@').Split(',').Select(x => double.TryParse(x, NumberStyles.Float, C, out double d) ? d : double.NaN).ToArray();
            if (v.Length < 2 || v.Length > 3 || v.Any(double.IsNaN)) return null;
            var p = new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
            if ((a as string ?? "").StartsWith("@")) p = from + (p - Point3d.Origin);
            last = p;
            // The event fires only when a point is typed, and only once for that point, with the
            // entities within the aperture as the picked paths. The host fires PointMonitor every
            // time the cursor moves.
            if (PointMonitor != null)
            {
                var near = Near(p, e => true).Select(id => new FullSubentityPath(new[] { id })).ToArray();
                PointMonitor(this, new PointMonitorEventArgs(new InputPointContext(near)));
            }
            return p;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        /// <summary>
        /// Any entity near the point is accepted. The host also applies the allowed-class list set
        /// on PromptEntityOptions and shows its reject message for other types.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options) =>
            Loop(options, options.AllowNone, (st, k) => new PromptEntityResult(st, k),
                a => Pick(a, e => true) is var hit && hit != null ? new PromptEntityResult(PromptStatus.OK, "", hit.Value.id, hit.Value.at) : null, "\nNothing selected.\n");

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        /// <summary>Picks until Enter: points, (handent "h"), ALL, or W / C followed by two corners.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var ids = new List<ObjectId>();
            Func<Entity, bool> keep = e => filter == null || filter.Accepts(e);
            while (true)
            {
                object a = Ask(options.MessageForAdding ?? "\nSelect objects: ");
                if (Cancelled(a)) return new PromptSelectionResult(PromptStatus.Cancel, null);
                string s = (a as string)?.ToUpperInvariant();
                if (s == "") break;
                List<ObjectId> found;
                if (s == "ALL") found = Scan(keep);
                else if (s == "W" || s == "C")
                {
                    Point3d? p = Point(Ask("\nFirst corner: "), last), q = p == null ? null : Point(Ask("\nOther corner: "), last);
                    if (q == null) continue;
                    var box = new Extents3d(new Point3d(Math.Min(p.Value.X, q.Value.X), Math.Min(p.Value.Y, q.Value.Y), -1e300), new Point3d(Math.Max(p.Value.X, q.Value.X), Math.Max(p.Value.Y, q.Value.Y), 1e300));
                    found = Scan(e => keep(e) && Extents(e) is Extents3d x && (s == "W" ? Inside(x.MinPoint, box) && Inside(x.MaxPoint, box)
                        : x.MinPoint.X <= box.MaxPoint.X && x.MaxPoint.X >= box.MinPoint.X && x.MinPoint.Y <= box.MaxPoint.Y && x.MaxPoint.Y >= box.MinPoint.Y));
                }
                else { var hit = Pick(a, keep); found = hit == null ? new List<ObjectId>() : new List<ObjectId> { hit.Value.id }; }
                found = found.Except(ids).ToList();
                WriteMessage(found.Count + " found\n");
                Add(ids, found);
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Adds objects to a selection, raising SelectionAdded (whose handlers may add more).</summary>
        void Add(List<ObjectId> ids, List<ObjectId> found)
        {
            if (found.Count == 0) return;
            var e = new SelectionAddedEventArgs(new SelectionSet(ids), new SelectionSet(found));
            SelectionAdded?.Invoke(this, e);
            ids.AddRange(e.AddedObjects.GetObjectIds().Except(ids));
        }

        public PromptSelectionResult SelectImplied()
        {
            var ids = Implied.Where(i => !i.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            var ids = new List<ObjectId>();
            Add(ids, selectedObjects.ToList());
            Implied = ids.ToArray();
        }
        /// <summary>A point (or handent) typed at the command prompt adds the entity there to the pickfirst set.</summary>
        internal void PickFirst(object a)
        {
            var hit = Pick(a, e => true);
            var ids = Implied.ToList();
            if (hit != null && !ids.Contains(hit.Value.id)) Add(ids, new List<ObjectId> { hit.Value.id });
            Implied = ids.ToArray();
            WriteMessage(Implied.Length + " selected\n");
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                object a = Ask(options.Message);
                if (Cancelled(a)) return new PromptResult(PromptStatus.Cancel);
                string s = CommandLine.Text(a);
                if (s == "" && options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                if (s == "" && options.AllowNone) return new PromptResult(PromptStatus.None);
                string k = options.Keywords.Match(s);
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                WriteMessage("\nInvalid option keyword.\n");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            object a = Ask(options.Message, options.AllowSpaces);
            if (Cancelled(a)) return new PromptResult(PromptStatus.Cancel);
            string s = CommandLine.Text(a);
            return new PromptResult(PromptStatus.OK, s == "" && options.UseDefaultValue ? options.DefaultValue : s);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            // A typed value counts as an integer when it parses as a double with no fractional
            // part and lies within the limits. For example, "3.0" gives 3, while "3.5" is refused
            // and asked again.
            var st = Number(options, options.DefaultValue, x => x == Math.Floor(x) && x >= options.LowerLimit && x <= options.UpperLimit, out double v, out string k);
            return new PromptIntegerResult(st, k, (int)v);
        }
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var st = Number(options, options.DefaultValue, x => true, out double v, out string k);
            return new PromptDoubleResult(st, k, v);
        }
        PromptStatus Number(PromptNumericalOptions o, double def, Func<double, bool> fits, out double v, out string k)
        {
            while (true)
            {
                v = 0; k = "";
                object a = Ask(o.Message);
                if (Cancelled(a)) return PromptStatus.Cancel;
                string s = CommandLine.Text(a);
                if (s == "" && o.UseDefaultValue) { v = def; return PromptStatus.OK; }
                if (s == "" && o.AllowNone) return PromptStatus.None;
                if ((k = o.Keywords.Match(s)) != null) return PromptStatus.Keyword;
                k = "";
                if (double.TryParse(s, NumberStyles.Float, C, out v) && fits(v) && (o.AllowZero || v != 0) && (o.AllowNegative || v >= 0)) return PromptStatus.OK;
                WriteMessage("\nValue out of range or not a number.\n");
            }
        }

        /// <summary>Runs the jig once per answer: its Sampler reads a point (or keyword, or Enter) from the
        /// command line; the jig then draws (calls WorldDraw) and the answer counts as the final click.</summary>
        public PromptResult Drag(Jig jig)
        {
            // The jig is sampled only once, and its Update is never called. The host keeps
            // sampling and redrawing as the cursor moves until the user clicks, presses Enter or
            // cancels.
            var prompts = new Prompts(this);
            var s = jig.Sample(prompts);
            var r = prompts.Last ?? new PromptPointResult(PromptStatus.Cancel);
            if (s == SamplerStatus.Cancel) return new PromptResult(r.Status == PromptStatus.OK ? PromptStatus.Cancel : r.Status, r.StringResult);
            jig.Draw();
            return new PromptResult(PromptStatus.OK, r.StringResult);
        }
        sealed class Prompts : JigPrompts
        {
            readonly Editor ed;
            internal PromptPointResult Last;
            internal Prompts(Editor e) { ed = e; }
            public override PromptPointResult AcquirePoint(JigPromptPointOptions options) { options.AllowNone = true; return Last = ed.GetPoint(options); }
        }

        /// <summary>
        /// Both methods do nothing here. In the host, Regen regenerates the drawing and
        /// UpdateScreen refreshes the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        /// <summary>
        /// Only the centre, height and width are set and kept here. The host's view record also
        /// carries the view direction, target, twist and lens settings, and SetCurrentView applies
        /// them.
        /// </summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord { CenterPoint = Center, Height = Height, Width = Width };
        public void SetCurrentView(ViewTableRecord value) { Center = value.CenterPoint; Height = value.Height; Width = value.Width; }

        // ---- picking: the entities of the current space, their distance to a point ----

        /// <summary>The entities of the current space the test keeps (or only <paramref name="only"/> if given).</summary>
        internal List<ObjectId> Scan(Func<Entity, bool> keep, ObjectId? only = null)
        {
            var r = new List<ObjectId>();
            var db = doc.Database;
            using (var t = db.TransactionManager.StartTransaction())
            {
                // only reads: left uncommitted so that it makes no undo step
                var ids = only != null ? new[] { only.Value } : ((BlockTableRecord)t.GetObject(((BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().ToArray();
                foreach (var id in ids)
                    if (!id.IsErased && t.GetObject(id, OpenMode.ForRead) is Entity e && keep(e)) r.Add(id);
            }
            return r;
        }

        /// <summary>The entity an answer picks: the one (kept by the test) at or nearest the point within the
        /// aperture, the last drawn winning a tie; or the one (handent "h") names.</summary>
        internal (ObjectId id, Point3d at)? Pick(object a, Func<Entity, bool> keep)
        {
            if (a is ObjectId named) return Scan(keep, named).Count == 1 ? (named, last) : ((ObjectId, Point3d)?)null;
            Point3d? p = Point(a, last);
            if (p == null) return null;
            var near = Near(p.Value, keep);
            return near.Count == 0 ? ((ObjectId, Point3d)?)null : (near[0], p.Value);
        }

        /// <summary>Entities within the aperture of <paramref name="p"/>, nearest first.</summary>
        List<ObjectId> Near(Point3d p, Func<Entity, bool> keep)
        {
            var d = new Dictionary<ObjectId, double>();
            // The scan callback always returns false, so Scan's own list stays empty. Distances
            // are gathered in the dictionary as a side effect instead.
            Scan(e => { if (keep(e)) { double x = Distance(e, p); if (x <= Aperture) d[e.ObjectId] = x; } return false; });
            // Reversing the dictionary before the stable OrderBy puts later-drawn entities first
            // among equal distances, so the last drawn wins a tie.
            return d.Reverse().OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
        }

        static double Distance(Entity e, Point3d p)
        {
            try
            {
                if (e is Curve c) { var q = c.GetClosestPointTo(p, false); return Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)); }
            }
            catch (Exception) { }
            if (!(Extents(e) is Extents3d x)) return double.MaxValue;
            double dx = Math.Max(0, Math.Max(x.MinPoint.X - p.X, p.X - x.MaxPoint.X)), dy = Math.Max(0, Math.Max(x.MinPoint.Y - p.Y, p.Y - x.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        internal static Extents3d? Extents(Entity e) { try { return e.GeometricExtents; } catch (Exception) { return null; } }
        static bool Inside(Point3d p, Extents3d b) => p.X >= b.MinPoint.X && p.X <= b.MaxPoint.X && p.Y >= b.MinPoint.Y && p.Y <= b.MaxPoint.Y;

        internal static readonly WorldDraw NoDraw = new WorldDraw();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // SBPROFIL's chart: x = ChartX + station * HorizontalScale / VerticalScale, y = BaseY + (level - BaseInvert) * VerticalScale.
    class ProfileSettings
    {
        public bool Accepted, ComparisonAtStart, TitleBlock = true;
        public double HorizontalScale = 1, VerticalScale = 1, ChartX, BaseY = -100, BaseInvert, AxisGround, CriticalDepth;
        // The profile being drawn, keyed as its frame is: the handle of its route's first pipe (set by the cleanup of its earlier drawing).
        public string Key;
    }
    public partial class Plugin : IExtensionApplication
    {
        // The chart being drawn: the settings SBPROFIL last accepted; a station stands at ChartX + station * ChartRatio.
        static ProfileSettings profileChart = new ProfileSettings();
        /// <summary>
        /// The form keeps VerticalScale at .001 or more; with both scales 1 a metre of station is
        /// one unit of x.
        /// </summary>
        static double ChartRatio { get { return profileChart.HorizontalScale / profileChart.VerticalScale; } }
        static ProfileSettings ProfileOptions(Document doc)
        {
            var settings = new ProfileSettings(); Transaction t = doc.Database.TransactionManager.TopTransaction;
            // The base invert default comes from node inverts only when a transaction is already
            // open.
            Model m = t == null ? null : Read(t, doc.Database); if (m != null && m.Nodes.Count > 0) settings.BaseInvert = Standards.Datum(m.Nodes.Select(n => n.Invert));
            using (var f = new Fields("Profil oluştur"))
            {
                var horizontal = f.Number("Yatay ölçek çarpanı", settings.HorizontalScale, .001, 1000, 3); var vertical = f.Number("Düşey ölçek çarpanı", settings.VerticalScale, .001, 1000, 3);
                var x = f.Number("Profil başlangıcı X", settings.ChartX, -1e7, 1e7, 2); var y = f.Number("Profil başlangıcı Y", settings.BaseY, -1e7, 1e7, 2);
                var baseInvert = f.Number("Kıyas akar kotu", settings.BaseInvert, -10000, 100000, 3); var axisGround = f.Number("Eksen zemin kotu", settings.AxisGround, -10000, 100000, 3);
                var criticalDepth = f.Number("Kritik derinlik m", settings.CriticalDepth, -10000, 100000, 3);
                var compare = f.Flag("İlk baca zeminiyle karşılaştır", settings.ComparisonAtStart); var title = f.Flag("Antet çiz", settings.TitleBlock);
                settings.Accepted = ShowBrandedDialog(f) == System.Windows.Forms.DialogResult.OK;
                settings.HorizontalScale = (double)horizontal.Value; settings.VerticalScale = (double)vertical.Value; settings.ChartX = (double)x.Value; settings.BaseY = (double)y.Value;
                settings.BaseInvert = (double)baseInvert.Value; settings.AxisGround = (double)axisGround.Value; settings.CriticalDepth = (double)criticalDepth.Value; settings.ComparisonAtStart = compare.Checked; settings.TitleBlock = title.Checked;
            }
            // The chart is replaced even on cancel, with Accepted false.
            return profileChart = settings;
        }
        // Profile graphics carry "SP", kind, key (plan pipe handle); a profile line "SP","PIPE",handle resolves to its plan pipe.
        // Station labels, ticks, axis and ground lines carry the profile's key, then ";" and their station, index or manhole key, so that drawing
        // the profile again erases them and another route's profile keeps its own at a manhole the two share.
        static Entity ProfileItem(Transaction t, BlockTableRecord b, string kind, string key, Func<Entity> make, string layer)
        {
            // An existing item with this kind and key is returned unchanged; make runs only when
            // none exists.
            foreach (ObjectId id in b) { var e = t.GetObject(id, OpenMode.ForRead) as Entity; var d = Data(e); if (d != null && d.Length == 3 && d[0] == "SP" && d[1] == kind && d[2] == key) return e; }
            Entity item = make(); Add(t, b, item, layer); Put(item, "SP", kind, key); return item;
        }
        static Line ProfileLine(Transaction t, BlockTableRecord b, string kind, string key, Point3d a, Point3d z, string layer)
        {
            var l = new Line(a, z); Add(t, b, l, layer); Put(l, "SP", kind, key); return l;
        }
        static void ProfileText(Transaction t, BlockTableRecord b, string kind, string key, string text, Point3d p, double angle)
        {
            var label = new DBText { TextString = text, Position = p, Height = 1, Rotation = angle }; Add(t, b, label, "TurProfTxt"); Put(label, "SP", kind, key);
        }
        static void CleanupProfileVertexLabels(Transaction t, BlockTableRecord b, IEnumerable<ObjectId> pipes)
        {
            // pipes must not be empty; the profile key is the first pipe's handle.
            var keys = new HashSet<string>(); profileChart.Key = pipes.First().Handle.ToString();
            // Old items keyed by a pipe's third or fourth data field are erased as well as those
            // keyed by its handle.
            foreach (ObjectId id in pipes) { keys.Add(id.Handle.ToString()); var d = Data(t.GetObject(id, OpenMode.ForRead) as Entity); if (d != null && d.Length > 3) { keys.Add(d[2]); keys.Add(d[3]); } }
            foreach (ObjectId id in b)
            {
                // Items made in this transaction are kept; older ones whose key before ";" matches
                // are erased.
                var e = t.GetObject(id, OpenMode.ForRead) as Entity; var d = Data(e); if (d == null || d.Length != 3 || d[0] != "SP") continue;
                // The axis drawn before the profile's key was known takes it now.
                if (e.IsNewObject && d[2].StartsWith(";")) Put(e, "SP", d[1], profileChart.Key + d[2]);
                else if (keys.Contains(d[2].Split(';')[0]) && !e.IsNewObject) { e.UpgradeOpen(); e.Erase(); }
            }
        }
        static ObjectId ProfileAxis(Transaction t, BlockTableRecord b, string key, double along, double x0, double y0)
        {
            // A zero-length line at the station.
            return ProfileItem(t, b, "AXIS", profileChart.Key + ";" + key, () => new Line(new Point3d(x0 + along * ChartRatio, y0, 0), new Point3d(x0 + along * ChartRatio, y0, 0)), "TurProfCizgi").ObjectId;
        }
        // The ground over the route's pipe that leaves the manhole, from its ground to the next manhole's. The manhole stands where the chart's
        // pipe from the previous point ends (the first one at the previous point), on that pipe's route; the last one is a point.
        static ObjectId PPipe(Transaction t, BlockTableRecord b, string key, double previousX, double previousZ, double x0, double y0, double vs, double hRatio)
        {
            Model m = Read(t, b.Database); Pipe into = null; double x = previousX, ground = previousZ;
            foreach (ObjectId id in b)
            {
                // Only chart pipe lines starting at the previous point's x count; if several
                // match, the last wins.
                var l = t.GetObject(id, OpenMode.ForRead) as Line; var d = Data(l); if (d == null || d.Length != 3 || d[0] != "SP" || d[1] != "PIPE" || Math.Abs(l.StartPoint.X - previousX) > 1e-6) continue;
                Pipe q = m.Pipes.FirstOrDefault(p => p.B == key && p.Id.Handle.ToString() == d[2]); if (q != null) { into = q; x = l.EndPoint.X; ground = m.Node(key).Ground; }
            }
            // Without an incoming pipe, an outgoing pipe of any route is used.
            Pipe next = m.Pipes.FirstOrDefault(p => p.A == key && (into == null || p.Route == into.Route)); double y = y0 + (ground - profileChart.BaseInvert) * vs;
            var a = new Point3d(x, y, 0); var z = next == null ? a : new Point3d(x + next.Length * hRatio, y0 + (m.Node(next.B).Ground - profileChart.BaseInvert) * vs, 0);
            return ProfileItem(t, b, "PPIPE", profileChart.Key + ";" + key, () => new Line(a, z), "TurProfZemin").ObjectId;
        }
        /// <summary>
        /// Route length in chart x units.
        /// </summary>
        static double MaxLength(List<Pipe> route) { return route.Sum(p => p.Length) * ChartRatio; }
        /// <summary>
        /// Rounded to millimetres.
        /// </summary>
        static double CriticalInvert(double level) { return Math.Round(level, 3); }
        static string CommandLayer(Transaction t, string name, short color) { EnsurePlanLayer(t, name, color); return name; }
        static void DrawProfileLine(Transaction t, BlockTableRecord b, double x1, double y1, double x2, double y2, short color)
        {
            ProfileLine(t, b, "LINE", "", new Point3d(x1, y1, 0), new Point3d(x2, y2, 0), "TurProfCizgi").ColorIndex = color;
        }
        // The frame: width drawn along the chart, height metres of level over the datum (a tick a metre).
        static void DrawProfilePaper(Transaction t, BlockTableRecord b, double x0, double y0, double width, double startGround, double endGround, double vs, double height, Pipe first, double compareGround, bool titleBlock)
        {
            // height arrives in metres of level and is turned into chart units by vs.
            string key = first.Id.Handle.ToString(); height *= vs; var corners = new[] { new Point3d(x0, y0, 0), new Point3d(x0 + width, y0, 0), new Point3d(x0 + width, y0 + height, 0), new Point3d(x0, y0 + height, 0) };
            for (int i = 0; i < 4; i++) ProfileLine(t, b, "PAPER", key, corners[i], corners[(i + 1) % 4], "TurProfTablo");
            // A compare ground of 0 draws no datum text.
            if (compareGround != 0) ProfileText(t, b, "DATUM", key, "Kıyas kotu=" + compareGround.ToString("0.000", DraftCulture), new Point3d(x0, y0 - 2.5, 0), 0);
            if (titleBlock) ProfileText(t, b, "TITLE", key, "BOYKESİT — " + first.Route, new Point3d(x0, y0 + height + 2, 0), 0);
        }
        static void DrawVerticalTicks(Transaction t, BlockTableRecord b, double x0, double y0, double vs, double height)
        {
            // The 1e-9 keeps the top tick against rounding; height 5 gives six ticks, 0 to 5.
            for (int i = 0; i <= height + 1e-9; i++)
                ProfileItem(t, b, "TICK", profileChart.Key + ";" + i, () => new Line(new Point3d(x0 - .5, y0 + i * vs, 0), new Point3d(x0, y0 + i * vs, 0)), "TurProfOlcek");
        }
        // The pipe's invert and crown lines in the chart.
        static void DrawDitchProfile(Transaction t, BlockTableRecord b, double xa, double ya, double xb, double yb, double za, double zb, double first, double axisGround, double compareY, double x0, double y0, double vs, double hRatio, Pipe p)
        {
            // Diameter is in millimetres: 300 mm at vs 10 puts the crown 3 units above the invert.
            string key = p.Id.Handle.ToString(); var crown = new Vector3d(0, p.Diameter / 1000 * vs, 0);
            ProfileLine(t, b, "PIPE", key, new Point3d(xa, ya, 0), new Point3d(xb, yb, 0), "TurProfBoru");
            ProfileLine(t, b, "CROWN", key, new Point3d(xa, ya, 0) + crown, new Point3d(xb, yb, 0) + crown, "TurProfBoru");
        }
        // A plan pipe is one straight line: it has no vertices between its two manholes.
        static int DrawIntermediateVertices(Transaction t, BlockTableRecord b, Pipe p, double x0, double y0, double vs, double hRatio, double first, double axisGround, double compareY, int counter) { return counter; }
        static void DrawPipeStationLabel(Transaction t, BlockTableRecord b, double x0, double y0, double station, double level, double axisGround, string caption)
        {
            // Keyed by the formatted station under the profile key, so cleanup erases it on
            // redraw.
            ProfileText(t, b, "STATION", profileChart.Key + ";" + F(station), caption + " " + level.ToString("0.00", DraftCulture) + " / " + station.ToString("0.00", DraftCulture), new Point3d(x0 + station * ChartRatio, y0 - 4, 0), Math.PI / 2);
        }
        // Names the pipe's upstream manhole station with its start invert, over the chart.
        static void DrawProfileVertexLabel(Transaction t, BlockTableRecord b, Pipe p, double x0, double y0, double vs, double hRatio, double first, double compareGround)
        {
            Line l = null; string key = p.Id.Handle.ToString();
            // The last matching profile line wins.
            foreach (ObjectId id in b) { var d = Data(t.GetObject(id, OpenMode.ForRead) as Entity); if (d != null && d.Length == 3 && d[0] == "SP" && d[1] == "PIPE" && d[2] == key) l = (Line)t.GetObject(id, OpenMode.ForRead); }
            // With a profile line the label goes at its end with Zb; without one, at the chart
            // origin with Za.
            Point3d at = l == null ? new Point3d(x0, y0, 0) : l.EndPoint;
            ProfileText(t, b, "VERTEX", key, (l == null ? p.Za : p.Zb).ToString("0.00", DraftCulture), at + new Vector3d(.3, 1, 0), Math.PI / 2);
        }
        static void MoveEndpoint(Transaction t, Pipe p, Node n)
        {
            var l = (Line)t.GetObject(p.Id, OpenMode.ForWrite);
            // Both ends move when the pipe starts and ends at the node; length is read back from
            // the moved line.
            if (p.A == n.Key) l.StartPoint = n.P; if (p.B == n.Key) l.EndPoint = n.P; p.Length = l.Length;
        }
        static void MoveLabel(Transaction t, Node n) { SaveNode(t, n); }
    }
}

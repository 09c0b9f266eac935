/*
 * Defines the in-memory network model the plugin works on, plus the option bags, a small dialog
 * builder, a colour overrule and an interactive jig that sit around it. Nodes carry a plan point
 * and ground and invert elevations. Pipes link two nodes by string key, not by object reference,
 * so every lookup goes through Model.Node or a key search, and a missing key yields null. Model
 * also holds profile markers and basins, and builds its demand list lazily from the basins.
 * RouteColorOverrule reads the shared routeViews dictionary on every redraw. InvertJig reads a
 * caller-owned point list while the caller appends the points the jig returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Color = Gssoft.Gscad.Colors.Color;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private class Node { public ObjectId Id; public string Key; public Point3d P; public double Ground; public double Invert; public string Name; public bool GroundAuto; public double LabelX = 5, LabelY = -0.8; public string GroundStatus = "Manuel";
            /// <summary>
            /// The label position is stored as an offset from P, so moving the node carries its
            /// label along. For example, with P=(10,20), setting Label to (16,19) stores LabelX=6
            /// and LabelY=-1, and the default offset is (5,-0.8).
            /// </summary>
            public Point3d Label { get { return P + new Vector3d(LabelX, LabelY, 0); } set { LabelX = value.X - P.X; LabelY = value.Y - P.Y; } } }
        /// <summary>
        /// Most of the named properties below are aliases that read and write the same few backing
        /// fields (A, B, Za, Zb, Diameter, N, Route, Length), so writing through any alias changes
        /// the pipe for every other alias.
        /// </summary>
        private class Pipe
        {
            public ObjectId Id; public string A, B, Route, Key; public double Diameter, Za, Zb;
            public bool LockA, LockB, LockDiameter;
            public double N = .013; public string Role = "Ana"; public string Material = "";
            public double Length; public double PlainLength { get { return Length; } set { Length = value; } }
            public string Start { get { return A; } set { A = value; } } public string End { get { return B; } set { B = value; } }
            public string NodeA { get { return A; } set { A = value; } } public string NodeB { get { return B; } set { B = value; } }
            public string UpperNode { get { return A; } set { A = value; } } public string DownstreamNode { get { return B; } set { B = value; } }
            public string SourceNodeKey { get { return A; } set { A = value; } } public string TargetNodeKey { get { return B; } set { B = value; } }
            public string Key1 { get { return A; } set { A = value; } } public string Key2 { get { return B; } set { B = value; } }
            public string Na { get { return A; } set { A = value; } } public string Nb { get { return B; } set { B = value; } }
            public string StartNode { get { return A; } set { A = value; } } public string To { get { return B; } set { B = value; } }
            public string IncomingNode { get { return A; } set { A = value; } } public string OutgoingNode { get { return B; } set { B = value; } }
            public double UpInvert { get { return Za; } set { Za = value; } } public double DownInvert { get { return Zb; } set { Zb = value; } }
            public double StartInvert { get { return Za; } set { Za = value; } } public double SegmentEndInvert { get { return Zb; } set { Zb = value; } }
            public double DiameterMm { get { return Diameter; } set { Diameter = value; } } public double Roughness { get { return N; } set { N = value; } }
            /// <summary>
            /// IsManhole is true when both end keys are equal. Slope is (Za-Zb)/Length: Za=103,
            /// Zb=102 and Length=40 give 0.025. It returns 0 instead of dividing when Length is
            /// zero or negative.
            /// </summary>
            public string Name { get { return Route; } set { Route = value; } } public double Xa, Ya, Xb, Yb; public bool IsManhole { get { return A == B; } } public double Slope { get { return Length > 0 ? (Za - Zb) / Length : 0; } }
            /// <summary>
            /// WaterLevel only reads the downstream invert Zb and has no setter.
            /// </summary>
            public double WaterLevel { get { return Zb; } } public double MinSlope, MaxSlope, MinCover, MinCoverB, MinOutOfFlowDepth, Subbase; public bool EqualSlope; public string Phase; public double[] MaterialAvailableDiameters;
        }
        private class Model { public List<Node> Nodes = new List<Node>(); public List<Pipe> Pipes = new List<Pipe>(); public List<ObjectId> Labels = new List<ObjectId>(); public List<DBPoint> Profiles = new List<DBPoint>(); public List<Basin> Basins = new List<Basin>();
            /// <summary>
            /// Node does a linear search by key, returns the first match when keys repeat, and
            /// returns null when none matches.
            /// </summary>
            public ObjectId Drawing; public Node Node(string key) { return Nodes.FirstOrDefault(n => n.Key == key); }
            /// <summary>
            /// Demands is built on first access from basins whose Input.Kind is "Atiksu" and then
            /// cached. Basins added or changed afterwards are not reflected until a new Model is
            /// built.
            /// </summary>
            public List<HydraulicDemand> Demands { get { return demands ?? (demands = Basins.Where(b => b.Input.Kind == "Atiksu").Select(b => new HydraulicDemand { Id = b.Id, Basin = b }).ToList()); } } List<HydraulicDemand> demands; }
        private class Basin { public ObjectId Id; public BasinInput Input; }
        /// <summary>
        /// A two-column form for editing values: captions go in the left column and controls in the
        /// right. Each helper call appends one row, and the OK and Cancel buttons set the
        /// DialogResult.
        /// </summary>
        private class Fields : Form
        {
            private readonly TableLayoutPanel table; private int row;
            public Fields(string title)
            {
                Text = title; Width = 550; Height = 560; MinimumSize = new Size(500, 480);
                StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10f);
                table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(15), AutoScroll = true };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
                Controls.Add(table);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                Button cancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Width = 100 };
                Button ok = new Button { Text = "Uygula", DialogResult = DialogResult.OK, Width = 100 };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel); Controls.Add(buttons);
                AcceptButton = ok; CancelButton = cancel;
            }
            /// <summary>
            /// Row height depends on the control: 140 for a multiline TextBox, 88 for an auto-sized
            /// Label and 44 otherwise. The caption goes in column 0, the control in column 1, and
            /// row is then advanced so the next call starts a new row.
            /// </summary>
            public void Add(string label, Control c) { table.RowStyles.Add(new RowStyle(SizeType.Absolute, c is TextBox && ((TextBox)c).Multiline ? 140 : (c is Label && c.AutoSize ? 88 : 44))); table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row); c.Dock = DockStyle.Fill; table.Controls.Add(c, 1, row++); }
            /// <summary>
            /// The value is clamped into [min, max] before assignment because NumericUpDown rejects
            /// values outside its range. For example, a value of 150 with range 0–100 shows 100.
            /// The increment is 0.01 (1 scaled by 10^-2) when decimals are shown, otherwise 1.
            /// </summary>
            public NumericUpDown Number(string label, double value, double min, double max, int digits) { NumericUpDown box = new NumericUpDown { Minimum = (decimal)min, Maximum = (decimal)max, DecimalPlaces = digits, Value = (decimal)Math.Max(min, Math.Min(max, value)), Increment = digits > 0 ? new decimal(1, 0, 0, false, 2) : new decimal(1) }; Add(label, box); return box; }
            public TextBox String(string label, string value) { TextBox box = new TextBox { Text = value, MaxLength = 100 }; Add(label, box); return box; }
            public CheckBox Flag(string label, bool value) { CheckBox box = new CheckBox { Checked = value }; Add(label, box); return box; }
            /// <summary>
            /// Returns the state of the last CheckBox in the table's control order, or false when
            /// the form has no check box.
            /// </summary>
            public bool Checked { get { return table.Controls.OfType<CheckBox>().Select(c => c.Checked).LastOrDefault(); } }
        }
        private class Point3dHolder { public Point3d P; }
        private class ProjectIssue { public ObjectId Id; public string Level, Element, Message; public ProjectIssue(ObjectId id, string level, string element, string message) { Id = id; Level = level; Element = element; Message = message; }
            /// <summary>
            /// Key returns the entity's stored data field 1, or an empty string when the id is null
            /// or erased. It opens the object with GetObject, so it must be read while a
            /// transaction is active.
            /// </summary>
            public string Key { get { return Id.IsNull || Id.IsErased ? "" : Get(Data(Id.GetObject(OpenMode.ForRead) as Entity), 1); } }
            /// <summary>
            /// Pipe is an alias for Element. The parameterless constructor leaves every field at
            /// its default.
            /// </summary>
            public string Scope; public string File; public double Value; public string Pipe { get { return Element; } set { Element = value; } } public ProjectIssue() { } }
        private class PlanOptions { public bool WholeNumbers = false; public int Scale = 500; public string Institution = "ILBANK"; public string Source = "Kullanıcı İLBANK örneği; hesap kriterleri doğrulanmadı"; }
        private class SheetFormula { public string Formula; public double Cached; public SheetFormula(string formula, double cached) { Formula = formula; Cached = cached; } }
        /// <summary>
        /// Default diameter catalogue in millimetres, in ascending order.
        /// </summary>
        private class DiameterOptions { public double[] Sizes = new double[] { 200, 250, 300, 400, 500, 600, 800, 1000, 1200, 1400, 1600, 1800, 2000 }; public bool AutoGrow = true; public bool DownstreamLock = true; }
        private class DeletionSnapshot { public List<Node> Nodes; public List<Pipe> Pipes; }
        private class DrawDefaults
        {
            public string Name; public bool Reverse;
            public double Ground = 100, Depth = 2, Diameter = 300, Spacing = 50;
            public string Prefix = "A", NodePrefix = "B", Material = "BB";
        }
        private class ParcelNode {
            public ObjectId Id; public string Key, Group; public Point3d P; public double Z;
            public bool FollowNetwork; public string Parent = "", Network = "";
            public double Denom = 200, Sign = -1;
            /// <summary>
            /// ManualInvert is an alias for Z.
            /// </summary>
            public int N; public string Child = ""; public double ManualInvert { get { return Z; } set { Z = value; } }
        }
        private class ParcelEdge { public ObjectId Id; public string Key, Group, A, B, Material = "BB"; public double Diameter = 200;
            public string GroupKey { get { return Group; } } public string Start { get { return A; } } public string End { get { return B; } } }
        private class ParcelGroup { public ObjectId Id; public string Key, Name; }
        private class ParcelModel { public List<ParcelNode> Nodes = new List<ParcelNode>(); public List<ParcelEdge> Edges = new List<ParcelEdge>(); public List<ParcelGroup> Groups = new List<ParcelGroup>(); public List<ObjectId> Labels = new List<ObjectId>();
            public ParcelNode FindNode(string key) { return Nodes.FirstOrDefault(n => n.Key == key); } }
        private class ParcelOptions {
            public bool Reverse = false, AskNetwork;
            public string Prefix = "P", Group = "", Material = "BB";
            public double StartZ = 100, Denom = 200, Diameter = 200;
            public string GroupKey { get { return Group; } }
        }
        private class TerrainCache {
            public string Hash; public TerrainSurface Surface; public int Sources, Points, Builds, Hits;
            public double Milliseconds;
        }
        private class Crossing {
            public Pipe Pipe; public string Name; public Point3d Point; public double Ratio, Bottom, Top, Gap, Required, HorizontalGap, RequiredHorizontal;
            /// <summary>
            /// Violates compares the vertical Gap with Required when IsCrossing is set, and the
            /// horizontal distance with RequiredHorizontal otherwise. For example, Gap=0.3 with
            /// Required=0.5 is a violation.
            /// </summary>
            public bool IsCrossing; public bool Violates { get { return IsCrossing ? Gap < Required : HorizontalGap < RequiredHorizontal; } }
        }
        /// <summary>
        /// Per-view colouring state. Drawables maps entity ids to the colour the overrule forces on
        /// them. Enabled and Suspended together decide whether the view is applied at all.
        /// </summary>
        private sealed class RouteView {
            public bool Enabled, Suspended, Dirty = true;
            public readonly Dictionary<ObjectId, Color> Drawables = new Dictionary<ObjectId, Color>();
            public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
            public readonly Random Random = new Random();
        }
        private sealed class RouteColorOverrule : DrawableOverrule {
            /// <summary>
            /// Base attributes are applied first and their result is returned unchanged. The loop
            /// then takes the first view that is enabled, not suspended and lists this drawable,
            /// and its colour wins; later views are not consulted.
            /// </summary>
            public override int SetAttributes(Drawable drawable, DrawableTraits traits) {
                int result = base.SetAttributes(drawable, traits); Color color;
                foreach (RouteView view in routeViews.Values)
                    if (view.Enabled && !view.Suspended && view.Drawables.TryGetValue(drawable.Id, out color)) { traits.TrueColor = color.EntityColor; break; }
                return result;
            }
        }
        private class SystemCrossing { public Pipe Pipe, Other; public Point3d Point; public double Fraction, OtherZ, Gap; }
        /// <summary>
        /// Lets the user sketch an invert line on a profile, point by point. The jig only reads
        /// Points and reports the picked position in Current; appending accepted points to the list
        /// is left to the caller.
        /// </summary>
        private sealed class InvertJig : DrawJig
        {
            public bool RequestedDrop, Finished; public readonly List<Point3d> Points; public Point3d Current;
            private readonly double[] Stations;
            private readonly double Vs, Datum, BaseY, Tolerance;
            /// <summary>
            /// Current starts at the last existing point, or at the default Point3d when the list
            /// is empty.
            /// </summary>
            public InvertJig(List<Point3d> points, double[] stations, double vs, double datum, double baseY, double tolerance) { Points = points; Stations = stations; Vs = vs; Datum = datum; BaseY = baseY; Tolerance = tolerance; Current = points.LastOrDefault(); }
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions options = new JigPromptPointOptions(Points.Count == 0 ? "\nYeni akar çizgisinin ilk noktası: " : "\nSonraki nokta veya [Dusu], bitirmek için Enter: ");
                options.UserInputControls = UserInputControls.Accept3dCoordinates;
                if (Points.Count >= 2) options.UserInputControls |= UserInputControls.UseBasePointElevation;
                if (Points.Count > 0) { options.Keywords.Add("Dusu"); options.UseBasePoint = true; options.BasePoint = Points.Last(); }
                PromptPointResult r = prompts.AcquirePoint(options);
                // The three non-point outcomes are kept apart: the keyword sets RequestedDrop,
                // Enter sets Finished, and any other status cancels with both flags unchanged.
                if (r.Status == PromptStatus.Keyword) { RequestedDrop = (r.StringResult == "Dusu"); return SamplerStatus.Cancel; }
                if (r.Status == PromptStatus.None) { Finished = true; return SamplerStatus.Cancel; }
                if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                Point3d raw = r.Value;
                // Snaps X to the nearest station when it is within Tolerance and flattens Z to 0.
                // For example, stations {0,40,80} with Tolerance 0.5 turn a pick at X=39.7 into
                // X=40. First() throws if Stations is empty.
                double nearest = Stations.OrderBy(x => Math.Abs(x - raw.X)).First();
                if (Math.Abs(nearest - raw.X) <= Tolerance) raw = new Point3d(nearest, raw.Y, 0);
                // Movement below 1e-8 reports NoChange, so the preview is not redrawn for jitter.
                if (raw.DistanceTo(Current) < .00000001) return SamplerStatus.NoChange;
                Current = raw; return SamplerStatus.OK;
            }
            protected override bool WorldDraw(WorldDraw draw)
            {
                Point3d[] pts = Points.Concat(new[] { Current }).ToArray();
                // Segments whose ends share an X value (vertical drops) get colour index 1; all
                // others get 3.
                for (int i = 1; i < pts.Length; i++) { draw.SubEntityTraits.Color = (short)(Math.Abs(pts[i].X - pts[i-1].X) < .0000001 ? 1 : 3); draw.Geometry.WorldLine(pts[i-1], pts[i]); }
                // Y differences are divided by the vertical factor Vs to get metres. A vertical
                // segment shows a drop: last Y=30, current Y=20 and Vs=10 give 1.000 m. Otherwise
                // the text shows an invert: Datum=100, BaseY=0, Y=25 and Vs=10 give 102.500. The
                // temporary text is disposed after it is drawn.
                if (Points.Count > 0) { double drop = (Points.Last().Y - Current.Y) / Vs;
                    using (DBText text = new DBText { Position = Current + new Vector3d(.5, .5, 0), Height = .8, TextString = Math.Abs(Current.X - Points.Last().X) < .0000001 ? "Düşü: " + drop.ToString("0.000") + " m" : "Akar: " + (Datum + (Current.Y - BaseY) / Vs).ToString("0.000") })
                        draw.Geometry.Draw(text); }
                return true;
            }
        }
    }
}

// Stands in for GstarCAD 2025's .NET API (Gssoft.Gscad.EditorInput), written for this project from its calls:
// prompt options and results, keywords, selection sets and filters, jigs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Internal;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.EditorInput
{
    /// <summary>
    /// Has only these five members, numbered 0 to 4 in declaration order; the platform's
    /// PromptStatus also has Modeless and Other and gives its members other numbers, so casts to or
    /// from int differ.
    /// </summary>
    public enum PromptStatus { OK, None, Cancel, Keyword, Error }

    public class KeywordCollection
    {
        readonly List<string> list = new List<string>();
        public string Default { get; set; }
        public void Add(string globalName) => list.Add(globalName);
        /// <summary>The keyword the answer names: its whole name or a unique beginning, any case, _ prefix allowed.</summary>
        internal string Match(string typed)
        {
            typed = (typed ?? "").TrimStart('_');
            if (typed == "") return null;
            var starts = list.Where(x => x.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ToList();
            return list.FirstOrDefault(x => x.Equals(typed, StringComparison.OrdinalIgnoreCase)) ?? (starts.Count == 1 ? starts[0] : null);
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => Status + " " + StringResult;
    }
    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, string text = "", Point3d value = default(Point3d)) : base(s, text) { Value = value; }
        public Point3d Value { get; }
    }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, string text = "", ObjectId id = default(ObjectId), Point3d picked = default(Point3d)) : base(s, text) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus s, string text = "", int value = 0) : base(s, text) { Value = value; }
        public int Value { get; }
    }
    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus s, string text = "", double value = 0) : base(s, text) { Value = value; }
        public double Value { get; }
    }
    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet value) { Status = s; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public enum SelectionMethod { NonGraphical, PickPoint }

    public class SelectedObject
    {
        /// <summary>
        /// The gsMarker argument is dropped and no GraphicsSystemMarker is kept, unlike the
        /// platform's SelectedObject, which exposes it.
        /// </summary>
        public SelectedObject(ObjectId id, SelectionMethod method, IntPtr gsMarker) { ObjectId = id; SelectionMethod = method; }
        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod { get; }
    }

    public class SelectionSet : IEnumerable
    {
        internal readonly List<SelectedObject> Items;
        /// <summary>
        /// Every object is recorded as PickPoint with a zero marker, whatever way it was chosen,
        /// whereas the platform reports each object's real selection method.
        /// </summary>
        internal SelectionSet(IEnumerable<ObjectId> ids) { Items = ids.Select(i => new SelectedObject(i, SelectionMethod.PickPoint, IntPtr.Zero)).ToList(); }
        public int Count => Items.Count;
        public SelectedObject this[int index] => Items[index];
        public ObjectId[] GetObjectIds() => Items.Select(i => i.ObjectId).ToArray();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);
    public class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(SelectionSet selection, SelectionSet added) { Selection = selection; AddedObjects = added; }
        /// <summary>What was selected before; the objects just added.</summary>
        public SelectionSet Selection { get; }
        public SelectionSet AddedObjects { get; }
        public void Add(SelectedObject value) => AddedObjects.Items.Add(value);
    }

    /// <summary>DXF codes the project filters on: 0 entity type, 8 layer, 1001 registered application of its XData.</summary>
    public class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }
        /// <summary>
        /// Only codes 0, 8 and 1001 are tested; names must match exactly after upper-casing and
        /// splitting on commas, and any other code lets every entity through, whereas the
        /// platform's filters also take wildcards, -4 groupings and all other DXF codes.
        /// </summary>
        internal bool Accepts(Entity e) => values.All(v =>
            v.TypeCode == 0 ? Names(v).Contains(Dxf(e)) :
            v.TypeCode == 8 ? Names(v).Contains(e.Layer.ToUpperInvariant()) :
            v.TypeCode == 1001 ? e.GetXDataForApplication(Convert.ToString(v.Value)) != null : true);
        static string[] Names(TypedValue v) => Convert.ToString(v.Value).ToUpperInvariant().Split(',').Select(s => s.Trim()).ToArray();
        static string Dxf(Entity e) =>
            e is DBText ? "TEXT" : e is Polyline ? "LWPOLYLINE" : e is DBPoint ? "POINT" : e is BlockReference ? "INSERT" : e is Face ? "3DFACE" : RXObject.GetClass(e.GetType()).DxfName;
    }

    public enum SamplerStatus { OK, NoChange, Cancel }

    [Flags]
    public enum UserInputControls { Accept3dCoordinates = 1, UseBasePointElevation = 2 }

    public class JigPromptPointOptions : PromptPointOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts p) => Sampler(p);
        internal abstract void Draw();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
        /// <summary>
        /// Passes the project's WorldDraw the shared Editor.NoDraw object rather than a display
        /// context, so a preview's geometry calls only raise a count and nothing reaches the
        /// screen.
        /// </summary>
        internal override void Draw() => WorldDraw(Editor.NoDraw);
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);
    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(InputPointContext c) { Context = c; }
        public InputPointContext Context { get; }
        /// <summary>The tooltip at the cursor: printed.</summary>
        public void AppendToolTipText(string value) => CommandLine.Write("\n" + value + "\n");
    }
    public class InputPointContext
    {
        readonly FullSubentityPath[] picked;
        internal InputPointContext(FullSubentityPath[] picked) { this.picked = picked; }
        public FullSubentityPath[] GetPickedEntities() => picked;
    }
}

// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.GraphicsInterface), written for this project from its
// calls. Nothing is drawn: overrules are asked for an entity's display attributes (the host's LIST shows them),
// and jig previews call the project's WorldDraw with a geometry that only counts what it was given.
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.GraphicsInterface
{
    public abstract class Drawable : RXObject
    {
        public abstract ObjectId Id { get; }
    }

    public class DrawableTraits
    {
        EntityColor trueColor;
        internal bool TrueColorSet;
        public EntityColor TrueColor { get => trueColor; set { trueColor = value; TrueColorSet = true; } }
    }

    public class SubEntityTraits : DrawableTraits
    {
        public short Color { get; set; } = 256;
    }

    public class WorldGeometry
    {
        internal int Count;
        public bool WorldLine(Point3d start, Point3d end) { Count++; return true; }
        public bool Draw(Drawable drawable) { Count++; return true; }
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }

    public abstract class DrawableOverrule : Overrule
    {
        public virtual int SetAttributes(Drawable drawable, DrawableTraits traits) => 0;

        /// <summary>The colour the registered drawable overrules give <paramref name="e"/> on screen, if any.</summary>
        internal static EntityColor? DisplayColor(Entity e)
        {
            if (!Overruling) return null;
            var traits = new DrawableTraits();
            foreach (var o in For(e.GetType()).OfType<DrawableOverrule>()) o.SetAttributes(e, traits);
            return traits.TrueColorSet ? traits.TrueColor : (EntityColor?)null;
        }
    }
}

namespace Gssoft.Gscad.Runtime
{
    /// <summary>Objects that change how instances of a class behave; registered per class.</summary>
    public abstract class Overrule : RXObject
    {
        static readonly List<(System.Type type, Overrule rule)> rules = new List<(System.Type, Overrule)>();
        public static bool Overruling { get; set; }
        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        { if (addAtLast) rules.Add((targetClass.Type, overrule)); else rules.Insert(0, (targetClass.Type, overrule)); }
        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) => rules.RemoveAll(r => r.type == targetClass.Type && r.rule == overrule);
        internal static IEnumerable<Overrule> For(System.Type t) => rules.Where(r => r.type.IsAssignableFrom(t)).Select(r => r.rule).ToList();
    }
}

// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.Colors), written for this project from its calls.
namespace Gssoft.Gscad.Colors
{
    /// <summary>
    /// This stub has only three colour methods, while the real ColorMethod also has ByColor for
    /// true colours, among others.
    /// </summary>
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByAci = 0xC3 }

    /// <summary>An entity colour: by layer, by block, an index (1..255) or a true colour.</summary>
    public sealed class Color
    {
        ColorMethod method = ColorMethod.ByLayer;
        short index = 256;
        Color() { }
        public ColorMethod ColorMethod => method;
        public short ColorIndex => index;
        internal bool IsByLayer => method == ColorMethod.ByLayer;
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer || index == 256) return new Color();
            if (method == ColorMethod.ByBlock || index == 0) return new Color { method = ColorMethod.ByBlock, index = 0 };
            return new Color { method = ColorMethod.ByAci, index = index };
        }
        public EntityColor EntityColor => new EntityColor(index);
        public override bool Equals(object o) => o is Color c && c.method == method && c.index == index;
        public override int GetHashCode() => index;
        public override string ToString() => IsByLayer ? "BYLAYER" : method == ColorMethod.ByBlock ? "BYBLOCK" : index.ToString();
    }

    public struct EntityColor
    {
        internal short ColorIndex { get; }
        internal EntityColor(short colorIndex) { ColorIndex = colorIndex; }
        public override string ToString() => ColorIndex.ToString();
    }
}

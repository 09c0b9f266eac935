// Stand-in for GstarCAD 2025's .NET API (Gssoft.Gscad.Colors), written for this project from its calls.
namespace Gssoft.Gscad.Colors
{
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    /// <summary>An entity colour: by layer, by block, an index (1..255) or a true colour.</summary>
    public sealed class Color
    {
        ColorMethod method = ColorMethod.ByLayer;
        short index = 256;
        int rgb;
        Color() { }
        public ColorMethod ColorMethod => method;
        public short ColorIndex => index;
        public bool IsByLayer => method == ColorMethod.ByLayer;
        public bool IsByBlock => method == ColorMethod.ByBlock;
        public byte Red => (byte)(rgb >> 16);
        public byte Green => (byte)(rgb >> 8);
        public byte Blue => (byte)rgb;
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer || index == 256) return new Color();
            if (method == ColorMethod.ByBlock || index == 0) return new Color { method = ColorMethod.ByBlock, index = 0 };
            return new Color { method = ColorMethod.ByAci, index = index };
        }
        public EntityColor EntityColor => new EntityColor(index, rgb);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color { method = ColorMethod.ByColor, index = -1, rgb = red << 16 | green << 8 | blue };
        public override bool Equals(object o) => o is Color c && c.method == method && c.index == index && c.rgb == rgb;
        public override int GetHashCode() => index ^ rgb;
        public override string ToString() => method == ColorMethod.ByColor ? Red + "," + Green + "," + Blue : IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : index.ToString();
    }

    public struct EntityColor
    {
        public short ColorIndex { get; }
        internal int Rgb { get; }
        internal EntityColor(short colorIndex, int rgb) { ColorIndex = colorIndex; Rgb = rgb; }
        public override string ToString() => ColorIndex >= 0 ? ColorIndex.ToString() : (Rgb >> 16 & 255) + "," + (Rgb >> 8 & 255) + "," + (Rgb & 255);
    }
}

// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.Colors.
namespace Gssoft.Gscad.Colors
{
    public enum ColorMethod { ByLayer = 192, ByAci = 195 }

    /// <summary>Keeps only the color index (256 by layer; -1 for a true color, whose value nothing reads).</summary>
    public class Color
    {
        internal short ColorIndex;
        public static Color FromColorIndex(ColorMethod method, short index) => new Color { ColorIndex = index };
        public static Color FromRgb(byte red, byte green, byte blue) => new Color { ColorIndex = -1 };
    }
}

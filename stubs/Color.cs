// Stand-in for WPF's System.Windows.Media.Color (PresentationCore), which can't be had on Linux:
// an sRGB colour with alpha, FromRgb and value equality.
namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new Color(255, r, g, b);
    }
}

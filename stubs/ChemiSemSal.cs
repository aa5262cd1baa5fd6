// Stand-in for the EDS analysis library (ChemiSemSal): the palette of element colours and the
// colour type it uses.
using System.Collections.Generic;

namespace ChemiSemSal.EdsAnalysis.Interface
{
    public readonly record struct Color(byte R, byte G, byte B);
}

namespace ChemiSemSal.Utilities
{
    using ChemiSemSal.EdsAnalysis.Interface;

    public static class SolidColorPalette
    {
        public static IReadOnlyList<Color> Colors { get; } = new[]
        {
            new Color(255, 0, 0), new Color(0, 255, 0), new Color(0, 0, 255), new Color(255, 255, 0),
            new Color(255, 0, 255), new Color(0, 255, 255), new Color(255, 128, 0), new Color(128, 0, 255),
            new Color(0, 128, 255), new Color(128, 255, 0), new Color(255, 0, 128), new Color(0, 255, 128)
        };
    }
}

// Stand-in for the EDS analysis library (ChemiSemSal): the palette of element colours, the colour
// type it uses, and a plain quantification in place of its analysis engine, which can't be had.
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

namespace ChemiSemSal.EdsAnalysis
{
    using System.Linq;

    /// <summary>
    /// The EDS analysis engine's quantification: keeps the element intensities recorded for a tile
    /// or a layer, by atomic number, and gives each listed element's share of their sum in percent.
    /// </summary>
    public class EdsQuantification
    {
        private readonly Dictionary<object, Dictionary<int, double>> intensities = new Dictionary<object, Dictionary<int, double>>();

        public void RecordIntensities(object source, Dictionary<int, double> elementIntensities) => intensities[source] = elementIntensities;

        public Dictionary<int, double> Quantify(object source, IEnumerable<int> elements)
        {
            var recorded = intensities.GetValueOrDefault(source) ?? new Dictionary<int, double>();
            var listed = elements.ToDictionary(e => e, e => recorded.GetValueOrDefault(e));
            var sum = listed.Values.Sum();
            return listed.ToDictionary(e => e.Key, e => sum > 0 ? 100 * e.Value / sum : 0);
        }
    }
}

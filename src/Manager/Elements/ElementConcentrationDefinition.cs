using System.Windows.Media;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.ChemiSem.Manager.Elements
{
    /// <summary>
    /// One element of the concentration pop-up.
    /// </summary>
    public class ElementConcentrationDefinition : ViewModelBase
    {
        public string ElementName
        {
            get => Get<string>();
            set => Set(value);
        }

        public Color ElementColor
        {
            get => Get<Color>();
            set => Set(value);
        }

        /// <summary>
        /// In percent, by weight or by atoms as the quant type says.
        /// </summary>
        public double Concentration
        {
            get => Get<double>();
            set => Set(value);
        }
    }
}

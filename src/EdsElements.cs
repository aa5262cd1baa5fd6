using System;
using System.Linq;
using System.Windows.Media;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Interfaces.Services.DialogService;
using System.ComponentModel;
using System.Collections.Generic;

namespace Maps.Plugin.ChemiSem.ViewModels
{
    /// <summary>
    /// Converter from input string representations of elements to numeric. 
    /// </summary>
    public sealed class EdsElements : IEdsTargetElements, IDisposable
    {
        private readonly IEdsAnalysisParameters edsAnalysisParameters;

        /// <inheritdoc/>
        public event EventHandler ElementsChanged;

        /// <summary>
        /// Default ctor
        /// </summary>
        /// <param name="edsParameters">Passing <see cref="IEdsParameters"/> which hold the analysis parameters.
        /// If this is <c>null</c>, no analysis parameters are assigned.</param>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="processingJobDirector">Job director.</param>
        /// <param name="dialogService">Dialogservice.</param>
        public EdsElements(IEdsParameters edsParameters,
            ITileLayer tileLayer,
            IProcessingJobDirector processingJobDirector,
            IDialogService dialogService)
            : base()
        {
            // A null parameter source leaves this field null, so no change notifications are
            // subscribed and GetElements returns an empty list.
            this.edsAnalysisParameters = edsParameters?.EdsAnalysisParameters;
            if (this.edsAnalysisParameters != null)
            {
                this.edsAnalysisParameters.PropertyChanged += this.EdsAnalysisParameters_PropertyChanged;
            }
        }

        #region IEdsTargetElements

        ///<inheritdoc/>
        public List<string> GetElements()
        {
            List<string> elements = new List<string>();
            if (this.edsAnalysisParameters?.Elements != null)
            {
                foreach (int element in this.edsAnalysisParameters.Elements)
                {
                    elements.Add(((Element)element).ToString());
                }
            }
            return elements;
        }

        ///<inheritdoc/>
        public bool TrySetElements(List<string> elements)
        {
            List<int> convertedElements = new List<int>();
            foreach (string element in elements)
            {
                // Names that do not parse as an Element are skipped silently, yet the method still
                // returns true and replaces the stored list with only the parsed ones. An empty or
                // fully invalid input therefore clears the elements.
                if (Enum.TryParse(element, out Element convertedElement))
                {
                    convertedElements.Add((int)convertedElement);
                }
            }
            // Stored element numbers are kept in ascending order regardless of input order. With no
            // parameter source nothing is stored and false is returned.
            this.edsAnalysisParameters?.Elements = convertedElements.OrderBy(e => e).ToList();
            return this.edsAnalysisParameters != null;
        }

        /// <inheritdoc/>
        public Dictionary<string, System.Windows.Media.Color> GetElementColors()
        {
            Dictionary<string, System.Windows.Media.Color> result = new Dictionary<string, System.Windows.Media.Color>();
            if (this.edsAnalysisParameters?.ElementColors != null)
            {
                foreach (KeyValuePair<int, System.Windows.Media.Color> entry in this.edsAnalysisParameters.ElementColors)
                {
                    string convertedElement = ((Element)entry.Key).ToString();
                    // Add throws on a duplicate name, which could only occur if two numeric keys
                    // map to the same Element name.
                    result.Add(convertedElement, entry.Value);
                }
            }
            return result;

        }

        /// <inheritdoc/>
        public bool TrySetElementColors(Dictionary<string, System.Windows.Media.Color> elementColors)
        {
            Dictionary<int, System.Windows.Media.Color> convertedColors = new Dictionary<int, System.Windows.Media.Color>();
            foreach (KeyValuePair<string, System.Windows.Media.Color> entry in elementColors)
            {
                // Unparsable names are dropped; two names that parse to the same Element make Add
                // throw.
                if (Enum.TryParse(entry.Key, out Element convertedElement))
                {
                    convertedColors.Add((int)convertedElement, entry.Value);
                }
            }

            // The colour map is rebuilt in ascending key order and replaces the previous one
            // entirely; with no parameter source nothing is stored and false is returned.
            this.edsAnalysisParameters?.ElementColors = convertedColors.OrderBy(e => e.Key).ToDictionary(kv=> kv.Key, kv => kv.Value);
            return this.edsAnalysisParameters != null;
        }
        #endregion // IEdsTargetElements

        private void EdsAnalysisParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the element list are forwarded; colour and other parameter changes
            // raise no ElementsChanged.
            if (e.PropertyName == nameof(IEdsAnalysisParameters.Elements))
            {
                this.ElementsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        ///<inheritdoc />
        public void Dispose()
        {
            // Unsubscribes the handler added in the constructor so the parameters object no longer
            // references this instance.
            if (this.edsAnalysisParameters != null)
            {
                this.edsAnalysisParameters.PropertyChanged -= this.EdsAnalysisParameters_PropertyChanged;
            }
        }
    }
}

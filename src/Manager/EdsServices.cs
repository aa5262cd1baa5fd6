/*
 * Acquired tiles enter through EdsTileProcessing. It counts them in the cached EdsParameters and
 * applies the analysis parameters when the last one arrives. ChemiSemTileLayerValidation watches
 * one tile set's cached parameters and logs out-of-range settings. EdsChannelsManager finds
 * element channels by their metadata keys. ElementConcentrationService uses those channels for
 * stitched image layers, while for a tile set it quantifies the tile from the cached element list
 * with the EDS analysis engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ChemiSemSal.EdsAnalysis;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Tells the EDS tab when its space estimates must be worked out again.
    /// </summary>
    public class EdsStatisticsService : IEdsStatisticsService
    {
        public event EventHandler OnMapsEstimatesChanged;

        public event EventHandler OnRawDataEstimateChanged;

        /// <summary>
        /// Nothing measured is kept for a tile set, so a reset asks for both estimates again.
        /// </summary>
        public void ResetAcquiredEstimation(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            OnMapsEstimatesChanged?.Invoke(this, EventArgs.Empty);
            OnRawDataEstimateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Follows one tile set and its EDS parameters and logs a warning for a dwell time or number of
    /// frames outside the detector's limits.
    /// </summary>
    public class ChemiSemTileLayerValidation : IChemiSemTileLayerValidation
    {
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly IMixedLoggingService loggingService;
        private readonly ChemiSemTileLayerLimits limits = new ChemiSemTileLayerLimits();
        private ITileLayer tileLayer;
        private IEdsParameters edsParameters;

        public ChemiSemTileLayerValidation(ITileLayerDataCache<EdsParameters> tileLayerDataCache, IMixedLoggingService loggingService)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.loggingService = loggingService;
        }

        /// <summary>
        /// The previous tile set's handlers are dropped first, so switching tile sets never leaves
        /// two sets validating. The parameters are read once here. If the cache gains parameters
        /// for this tile set later, they are watched only after another call.
        /// </summary>
        public void WatchOverTileLayer(ITileLayer tileLayer)
        {
            UnWatchCurrentTileLayer();
            this.tileLayer = tileLayer;
            edsParameters = tileLayerDataCache.GetParameters(tileLayer);
            tileLayer.PropertyChanged += Watched_PropertyChanged;
            if (edsParameters != null)
            {
                edsParameters.PropertyChanged += Watched_PropertyChanged;
            }
            Validate();
        }

        /// <summary>
        /// This can be called with nothing watched; each unsubscription is guarded by a null check.
        /// </summary>
        public void UnWatchCurrentTileLayer()
        {
            if (tileLayer != null)
            {
                tileLayer.PropertyChanged -= Watched_PropertyChanged;
            }
            if (edsParameters != null)
            {
                edsParameters.PropertyChanged -= Watched_PropertyChanged;
            }
            tileLayer = null;
            edsParameters = null;
        }

        private void Watched_PropertyChanged(object sender, PropertyChangedEventArgs e) => Validate();

        /// <summary>
        /// This only logs and never changes a value. A frame count of 0 logs that it is outside 1
        /// to 1000, and a dwell time of 2e-2 s logs a second, separate warning. Any property change
        /// re-runs both checks, so an out-of-range value is logged again on each unrelated change.
        /// Frame and acquisition times are not checked here.
        /// </summary>
        private void Validate()
        {
            if (edsParameters == null)
            {
                return;
            }
            if (!limits.DwellTimeSecondsLimits.ValueIsInLimits(edsParameters.DwellTimeInSeconds))
            {
                loggingService.LogWarning(GetType(), $"Dwell time {edsParameters.DwellTimeInSeconds} s of tile set {tileLayer.Guid} is outside {limits.DwellTimeSecondsLimits.Min} to {limits.DwellTimeSecondsLimits.Max} s.");
            }
            if (!limits.NumberOfFramesLimits.ValueIsInLimits(edsParameters.NumberOfFrames))
            {
                loggingService.LogWarning(GetType(), $"Number of frames {edsParameters.NumberOfFrames} of tile set {tileLayer.Guid} is outside {limits.NumberOfFramesLimits.Min} to {limits.NumberOfFramesLimits.Max}.");
            }
        }
    }

    /// <summary>
    /// The element channels of a layer: channels whose metadata names an element, with a quant
    /// type for quant maps.
    /// </summary>
    public class EdsChannelsManager : IEdsChannelsManager
    {
        public const string ElementKey = "Element";
        public const string QuantTypeKey = "QuantType";

        /// <summary>
        /// A channel is recoloured only when its Element metadata parses as an Element and that
        /// element's int value has an entry in ElementColors, which is keyed by atomic number. Both
        /// the intensity colour and the display colour are set. All other channels keep their
        /// colours.
        /// </summary>
        public void RecolorChannels(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters)
        {
            foreach (var channel in layer.ChannelDefinitions.Where(c => c.Metadata.ContainsKey(ElementKey)))
            {
                if (Enum.TryParse(channel.Metadata[ElementKey], out Element element) &&
                    edsAnalysisParameters.ElementColors.TryGetValue((int)element, out var color))
                {
                    channel.IntensityColor = color;
                    channel.DisplayColor = color;
                }
            }
        }

        /// <summary>
        /// Quant channels are those that carry a QuantType key, and count channels are those
        /// without one. The result is keyed by the Element metadata value. Two channels of the same
        /// map type naming the same element make ToDictionary throw.
        /// </summary>
        public Dictionary<string, IChannelDefinition> GetElementChannelsForMap(IImageLayer imageLayer, EdsMapType mapType)
        {
            return imageLayer.ChannelDefinitions
                .Where(c => c.Metadata.ContainsKey(ElementKey) && c.Metadata.ContainsKey(QuantTypeKey) == (mapType == EdsMapType.Qunat))
                .ToDictionary(c => c.Metadata[ElementKey]);
        }
    }

    /// <summary>
    /// The step that the host's acquisition hands each acquired tile to.
    /// </summary>
    public class EdsTileProcessing : IEdsTileProcessing
    {
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;

        public EdsTileProcessing(ITileLayerDataCache<EdsParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;
        }

        public event EventHandler TileProcessingFinished;

        /// <summary>
        /// Counts an acquired tile as processed; once every tile is, the analysis parameters are
        /// applied.
        /// </summary>
        public void ProcessTile(ITileLayer tileLayer, ITile tile)
        {
            var edsParameters = tileLayerDataCache.GetParameters(tileLayer);
            // A tile set with no cached parameters, with EDS acquisition off, or a tile that is
            // not acquired is not counted. TileProcessingFinished is still raised.
            if (edsParameters?.PerformEdsAcquisition == true && tile.Acquired)
            {
                edsParameters.ProcessedTiles++;
                // On a 2 x 2 tile set the fourth counted tile reaches 4 and applies the
                // parameters. Counting the same tile twice reaches the threshold early, and any
                // count past it applies them again.
                if (edsParameters.ProcessedTiles >= tileLayer.Tiles.Count)
                {
                    ChemiSemTileLayerManager.ApplyAnalysisParameters(edsParameters);
                }
            }
            TileProcessingFinished?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The element concentrations of a tile of a tile set, or of a stitched image layer, as the
    /// EDS analysis engine quantifies them.
    /// </summary>
    public class ElementConcentrationService : IElementConcentrationService
    {
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly IEdsChannelsManager channelsManager;
        private readonly EdsQuantification quantification;

        public ElementConcentrationService(ITileLayerDataCache<EdsParameters> tileLayerDataCache, IEdsChannelsManager channelsManager, EdsQuantification quantification)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.channelsManager = channelsManager;
            this.quantification = quantification;
        }

        /// <summary>
        /// For a tile set, the rows follow the cached element list order and are quantified for the
        /// given tile. This branch expects the tile set to have cached EdsParameters, and each
        /// listed element must be present in the quantification result.
        /// </summary>
        public Task<List<ElementConcentrationDefinition>> ConstructElementListEntries(ILayer layer, ITile tile)
        {
            if (layer is ITileLayer tileLayer)
            {
                var analysis = tileLayerDataCache.GetParameters(tileLayer).EdsAnalysisParameters;
                var concentrations = quantification.Quantify(tile, analysis.Elements);
                return Task.FromResult(analysis.Elements.Select(e => new ElementConcentrationDefinition
                {
                    ElementName = ((Element)e).ToString(),
                    ElementColor = analysis.ElementColors.GetValueOrDefault(e),
                    Concentration = concentrations[e]
                }).ToList());
            }

            // For any other layer the tile is not used. The layer must be an image layer. Its
            // quant channels' element names are parsed back to atomic numbers, and the rows take
            // the channel's display name and intensity colour.
            var channels = channelsManager.GetElementChannelsForMap((IImageLayer)layer, EdsMapType.Qunat)
                .ToDictionary(c => (int)Enum.Parse<Element>(c.Key), c => c.Value);
            var layerConcentrations = quantification.Quantify(layer, channels.Keys);
            return Task.FromResult(channels.Select(c => new ElementConcentrationDefinition
            {
                ElementName = c.Value.DisplayName,
                ElementColor = c.Value.IntensityColor,
                Concentration = layerConcentrations[c.Key]
            }).ToList());
        }
    }
}

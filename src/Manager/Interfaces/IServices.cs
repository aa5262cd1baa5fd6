using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsReprocessingJob : ITileLayerJob
    { }

    public interface IChemiSemTileLayerManager
    {
        /// <summary>
        /// Sets a tile set up for EDS: creates its EdsParameters in the tile layer data cache.
        /// </summary>
        void UpdateTileLayerForEds(ITileLayer tileLayer);

        /// <summary>
        /// Bytes that the quant and count maps will take; null for a map that is not processed.
        /// </summary>
        Task<(long? Quant, long? Count)> GetTotalSpaceEstimationForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocess);

        /// <summary>
        /// Bytes of the raw EDS data; null when it is not stored.
        /// </summary>
        Task<long?> GetRawEdsDataSpaceEstimation(ITileLayer tileLayer, IEdsParameters edsParameters);
    }

    public interface IChemiSemTileLayerValidation
    {
        void WatchOverTileLayer(ITileLayer tileLayer);

        void UnWatchCurrentTileLayer();
    }

    public interface IEdsStatisticsService
    {
        event EventHandler OnMapsEstimatesChanged;

        event EventHandler OnRawDataEstimateChanged;

        void ResetAcquiredEstimation(ITileLayer tileLayer, IEdsParameters edsParameters);
    }

    public interface IEdsChannelsManager
    {
        void RecolorChannels(IMultiChannelVisibleLayer layer, IEdsAnalysisParameters edsAnalysisParameters);

        /// <summary>
        /// The layer's channels of one map type, by element symbol.
        /// </summary>
        Dictionary<string, IChannelDefinition> GetElementChannelsForMap(IImageLayer imageLayer, EdsMapType mapType);
    }

    public interface IElementConcentrationService
    {
        Task<List<ElementConcentrationDefinition>> ConstructElementListEntries(ILayer layer, ITile tile);
    }

    public interface IEdsTileProcessing
    {
        event EventHandler TileProcessingFinished;

        void ProcessTile(ITileLayer tileLayer, ITile tile);
    }

    public interface IEdsAcquisitionService
    { }

    public interface IEdsAcquisitionProcessingService
    { }
}

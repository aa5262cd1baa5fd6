using System.Linq;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Sets tile sets up for EDS, estimates the space their EDS data takes, and reprocesses a tile
    /// set when the processing job director runs its EdsReprocessingJob.
    /// </summary>
    public class ChemiSemTileLayerManager : IChemiSemTileLayerManager
    {
        /// <summary>
        /// A count map pixel is a 32-bit count.
        /// </summary>
        public const long CountMapBytesPerPixel = 4;

        /// <summary>
        /// A quant map pixel is a 32-bit float concentration.
        /// </summary>
        public const long QuantMapBytesPerPixel = 4;

        /// <summary>
        /// A raw EDS data pixel is a spectrum of 2048 16-bit channels.
        /// </summary>
        public const long RawEdsDataBytesPerPixel = 2048 * 2;

        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly IEdsChannelsManager edsChannelsManager;

        public ChemiSemTileLayerManager(ITileLayerDataCache<EdsParameters> tileLayerDataCache,
            IProcessingJobDirector processingJobDirector,
            IEdsChannelsManager edsChannelsManager)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.processingJobDirector = processingJobDirector;
            this.edsChannelsManager = edsChannelsManager;
            processingJobDirector.CurrentJobChanged += ProcessingJobDirector_CurrentJobChanged;
        }

        public void UpdateTileLayerForEds(ITileLayer tileLayer)
        {
            if (tileLayerDataCache.GetParameters(tileLayer) == null)
            {
                tileLayerDataCache.AddParameters(tileLayer, new EdsParameters());
            }
        }

        public Task<(long? Quant, long? Count)> GetTotalSpaceEstimationForEdsMaps(ITileLayer tileLayer, IEdsParameters edsParameters, bool reprocess)
        {
            var analysis = edsParameters.EdsAnalysisParameters;
            // Reprocessing makes every tile's maps again; otherwise only the tiles still to process
            // add to what is stored.
            var tiles = reprocess ? tileLayer.Tiles.Count : tileLayer.Tiles.Count - edsParameters.ProcessedTiles;
            var mapPixels = tiles * EdsMapPixels(tileLayer, edsParameters) * analysis.Elements.Count;
            return Task.FromResult<(long?, long?)>((
                analysis.ProcessQuantMap ? mapPixels * QuantMapBytesPerPixel : null,
                analysis.ProcessCountMap ? mapPixels * CountMapBytesPerPixel : null));
        }

        public Task<long?> GetRawEdsDataSpaceEstimation(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            return Task.FromResult(edsParameters.EdsAnalysisParameters.StoreEdsData
                ? tileLayer.Tiles.Count * EdsMapPixels(tileLayer, edsParameters) * RawEdsDataBytesPerPixel
                : (long?)null);
        }

        /// <summary>
        /// The applied set becomes a copy of the edited analysis parameters.
        /// </summary>
        public static void ApplyAnalysisParameters(IEdsParameters edsParameters)
        {
            var applied = new EdsAnalysisParameters();
            applied.CopyFrom(edsParameters.EdsAnalysisParameters);
            edsParameters.EdsAnalysisParametersProcessed = applied;
            edsParameters.EdsProcessingCompleted = true;
        }

        /// <summary>
        /// The pixels of one tile's EDS map: the tile set's scan resolution divided by the
        /// resolution factor on each side.
        /// </summary>
        private static long EdsMapPixels(ITileLayer tileLayer, IEdsParameters edsParameters)
        {
            var scan = SemApi.Current.SemTileSetInfo.GetTileSetAcquisitionParameters(tileLayer).ScanResolution;
            var factor = (int)edsParameters.Resolution;
            return (long)(scan.Width / factor) * (scan.Height / factor);
        }

        private void ProcessingJobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            if (processingJobDirector.CurrentJob is EdsReprocessingJob job && tileLayerDataCache.GetParameters(job.TileLayer) is EdsParameters edsParameters)
            {
                ApplyAnalysisParameters(edsParameters);
                edsParameters.ProcessedTiles = job.TileLayer.Tiles.Count(t => t.Acquired);
                edsChannelsManager.RecolorChannels(job.TileLayer, edsParameters.EdsAnalysisParametersProcessed);
            }
        }
    }
}

/*
 * Unit tests for the EDS layer manager's space estimates, dwell-time validation, tile processing
 * and reprocessing jobs. Each test builds its fixture through EdsHost, changes one input and
 * checks the effect.
 */
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugins.Services.Layers;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// The layer is two by two tiles with three already processed. With reprocessing, every
        /// tile counts, giving 4 tiles for both the quant and count maps. Without it, only 4 - 3 =
        /// 1 tile remains. Once raw data is not stored, the raw estimate is null.
        /// </summary>
        [Fact]
        public void MapEstimateCountsAllTilesOnlyOnReprocess_RawNullUnstored()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(2, 2, 0);
            p.Resolution = ResolutionFactor.Quarter;
            p.ProcessedTiles = 3;
            // Expected size of one map tile at quarter resolution, which the test takes as 256 by
            // 192 pixels.
            const long tile = 256 * 192 * ChemiSemTileLayerManager.CountMapBytesPerPixel;
            var all = h.Manager.GetTotalSpaceEstimationForEdsMaps(layer, p, true).Result;
            var rest = h.Manager.GetTotalSpaceEstimationForEdsMaps(layer, p, false).Result;
            Assert.Equal((4 * tile, 4 * tile), (all.Quant.Value, all.Count.Value));
            Assert.Equal((tile, tile), (rest.Quant.Value, rest.Count.Value));
            p.EdsAnalysisParameters.StoreEdsData = false;
            Assert.Null(h.Manager.GetRawEdsDataSpaceEstimation(layer, p).Result);
        }

        [Fact]
        public void ValidationWarnsOfADwellOutsideTheLimits()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 1, 0);
            // The validation object logs nothing on its own. A warning appears only after a
            // watched parameter changes.
            var validation = new ChemiSemTileLayerValidation(h.Cache, h.Logger);
            validation.WatchOverTileLayer(layer);
            Assert.Equal("", h.Log.ToString());
            // One second lies above the 1e-2 s upper dwell limit checked in
            // LimitsHoldAtTheEdgesOnly.
            p.DwellTimeInSeconds = 1;
            Assert.Contains($"Warning ChemiSemTileLayerValidation: Dwell time 1 s of tile set {layer.Guid} is outside", h.Log.ToString());
        }

        [Fact]
        public void TileProcessingAppliesParametersOnceAllAcquiredTilesAre()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 2, 1);
            var finished = 0;
            h.TileProcessing.TileProcessingFinished += (s, e) => finished++;
            // Both calls run while the second tile is still unacquired, so the processed
            // parameters stay null.
            h.TileProcessing.ProcessTile(layer, layer.Tiles[0]);
            h.TileProcessing.ProcessTile(layer, layer.Tiles[1]);
            Assert.Null(p.EdsAnalysisParametersProcessed);
            ((Tile)layer.Tiles[1]).Acquired = true;
            h.TileProcessing.ProcessTile(layer, layer.Tiles[1]);
            Assert.True(p.EdsProcessingCompleted && p.EdsAnalysisParameters.CompareTo(p.EdsAnalysisParametersProcessed).Equal);
            // The event is raised once for each of the three ProcessTile calls, not only for the
            // call that completes the layer.
            Assert.Equal(3, finished);
        }

        [Fact]
        public void ReprocessingKeepsAHeldBackJobAndQueuesItsOwn()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 1, 1);
            ChemiSemTileLayerManager.ApplyAnalysisParameters(p);
            // A job that cannot start stays queued. The test checks that the new analysis command
            // neither replaces nor removes it.
            var held = new EdsReprocessingJob(layer) { CanBeStarted = false };
            h.Proc.QueueJob(held);
            // The tab gets a scripted "y" answer for any prompt the command shows.
            using var tab = h.Tab(layer, "y\n");
            p.EdsAnalysisParameters.Elements = new() { 8 };
            tab.ProcessEdsAnalysisCommand.Execute(null);
            Assert.Same(held, h.Proc.FindJob<IEdsReprocessingJob>(j => j == held));
            Assert.NotNull(h.Proc.FindJob<IEdsReprocessingJob>(j => j != held));
        }
    }
}

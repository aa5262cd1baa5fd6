/*
 * Exercises the EDS tab of a tile set, built by EdsHost over shared services. Turning EDS on
 * writes to the cached parameters and chooses the parameter editor, whose type depends on whether
 * EDS is combined with the BSE scan. Setup is allowed only while the layer is unlocked, has no
 * running acquisition job and has no acquired tile. Space estimates are computed on debounce
 * timers, so those checks poll through EdsHost.Wait. Reprocessing is driven by the dialog answers
 * passed to Tab, which are read in order.
 */
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugins.Services.Layers;
using System.Windows.Media;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class EdsTabTests
    {
        [Fact]
        public void SetUpMakesParametersAndEditor_LockJobOrAcquiredTileBlocksIt()
        {
            var h = new EdsHost();
            var layer = new TileLayer(2, 2);
            using var tab = h.Tab(layer);
            Assert.True(tab.CanSetupEds);

            // Turning EDS on creates the layer's cached parameters and an independent editor;
            // combining with BSE then swaps in the combined editor.
            tab.PerformEdsAcquisition = true;
            Assert.True(h.Cache.GetParameters(layer).PerformEdsAcquisition);
            Assert.IsType<TileSetIndependentEdsParametersViewModel>(tab.TileSetEdsParametersViewModel);
            tab.CombineWithBseAcquisition = true;
            Assert.IsType<TileSetCombinedEdsParametersViewModel>(tab.TileSetEdsParametersViewModel);

            // Each blocking condition is cleared before the next is tried, so each one alone
            // disables setup: a lock, then a started acquisition job (Finish re-enables it), then
            // an acquired tile.
            h.Locks[layer.Guid].IsLocked = true;
            Assert.False(tab.CanSetupEds);
            h.Locks[layer.Guid].IsLocked = false;
            h.Acq.QueueJob(new TileLayerJob(layer));
            h.Acq.StartNext();
            Assert.False(tab.CanSetupEds);
            h.Acq.Finish();
            Assert.True(tab.CanSetupEds);
            ((Tile)layer.Tiles[0]).Acquired = true;
            Assert.False(tab.CanSetupEds);
        }

        [Fact]
        public void ProcessingOptionsChangeParametersAndSpaceEstimates()
        {
            var h = new EdsHost();
            var layer = new TileLayer(2, 3);
            using var tab = h.Tab(layer);
            tab.PerformEdsAcquisition = true;
            var p = h.Cache.GetParameters(layer);
            // With the count map off, StoreEdsData and NormalizeMaps keep the values set; once the
            // quant map is also off, StoreEdsData is forced back to true and NormalizeMaps to
            // false.
            tab.StoreEdsData = false;
            tab.NormalizeMaps = true;
            tab.ProcessCountMap = false;
            Assert.False(tab.StoreEdsData);
            Assert.True(tab.NormalizeMaps);
            tab.ProcessQuantMap = false;
            Assert.True(tab.StoreEdsData);
            Assert.False(tab.NormalizeMaps);
            // Index 1 of each option list maps to AtomicPercentage and ObjectBased.
            tab.QuantMapsType = tab.QuantMapsTypes[1];
            tab.SegmentationType = tab.SegmentationTypes[1];
            Assert.Equal(QuantMapsType.AtomicPercentage, p.EdsAnalysisParameters.QuantMapsType);
            Assert.Equal(SegmentationType.ObjectBased, p.EdsAnalysisParameters.SegmentationType);

            tab.ProcessQuantMap = true;
            tab.ElementSettingsParameterViewModel.Elements = new() { "Fe", "Si" };
            ((TileSetEdsParametersBaseViewModel)tab.TileSetEdsParametersViewModel).Resolution = ResolutionFactor.Half;
            // For a 2 x 3 layer at Half: 6 tiles x 512 x 384 px x 2 elements (Fe, Si) x
            // QuantMapBytesPerPixel. The count map estimate is null because the count map is off.
            long Map(int tiles) => tiles * (1024 / 2) * (768 / 2) * 2 * ChemiSemTileLayerManager.QuantMapBytesPerPixel;
            Assert.True(EdsHost.Wait(() => tab.QuantMapSpaceEstimation == Map(6) && tab.CountMapSpaceEstimation == null
                && tab.EdsDataSpaceEstimation == 6L * 512 * 384 * ChemiSemTileLayerManager.RawEdsDataBytesPerPixel));

            // Adding a row makes 9 tiles; the statistics service raises one reset, then the
            // estimate is recomputed on the debounce timer.
            var resets = 0;
            h.Stats.OnMapsEstimatesChanged += (s, e) => resets++;
            layer.Rows = 3;
            Assert.Equal(1, resets);
            Assert.True(EdsHost.Wait(() => tab.QuantMapSpaceEstimation == Map(9)));
        }

        [Fact]
        public void CompletedTileSetIsReprocessedRecolouredAndReverted()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 2, 2);
            ChemiSemTileLayerManager.ApplyAnalysisParameters(p);
            var channel = new ChannelDefinition("Fe", EdsHost.Red, new Dictionary<string, string> { ["Element"] = "Fe" });
            layer.ChannelDefinitions.Add(channel);
            // The answers are consumed in order by the dialogs the commands raise.
            using var tab = h.Tab(layer, "y\ny\ny\nn\ny\n");
            var process = tab.ProcessEdsAnalysisCommand;
            var a = p.EdsAnalysisParameters;
            // Processing is disabled until the analysis parameters differ from the ones last
            // processed.
            Assert.False(process.CanExecute(null));

            tab.ElementSettingsParameterViewModel.Elements = new() { "Fe", "Si" };
            Assert.True(EdsHost.Wait(() => process.CanExecute(null)));
            // Executing a second time replaces the queued job, so only one run follows RunQueue.
            process.Execute(null);
            var first = h.Proc.FindJob<IEdsReprocessingJob>(j => true);
            process.Execute(null);
            Assert.Null(h.Proc.FindJob<IEdsReprocessingJob>(j => j == first));
            var runs = 0;
            h.Proc.JobCompleted += (s, e) => runs++;
            h.Proc.RunQueue();
            Assert.Equal(1, runs);
            // After the run the processed parameters equal the current ones and processing is
            // marked complete, which disables the command again.
            Assert.True(a.CompareTo(p.EdsAnalysisParametersProcessed).Equal && p.EdsProcessingCompleted);
            Assert.True(EdsHost.Wait(() => !process.CanExecute(null)));

            // Changing only the colours (Fe, 26, to blue) recolours the channel in place and
            // queues no job.
            a.ElementColors = new Dictionary<int, Color> { [14] = EdsHost.Red, [26] = EdsHost.Blue };
            Assert.True(EdsHost.Wait(() => process.CanExecute(null)));
            process.Execute(null);
            Assert.Equal(EdsHost.Blue, channel.IntensityColor);
            Assert.Null(h.Proc.FindJob<IEdsReprocessingJob>(j => true));
            Assert.True(EdsHost.Wait(() => !process.CanExecute(null)));

            // Turning StoreEdsData off cannot be applied to data already processed: a message is
            // shown, no job is queued, the processed value stays true, and revert restores it.
            tab.StoreEdsData = false;
            Assert.True(EdsHost.Wait(() => process.CanExecute(null)));
            process.Execute(null);
            Assert.Contains("cannot be reprocessed again", h.Dialog.Texts[^1]);
            Assert.Null(h.Proc.FindJob<IEdsReprocessingJob>(j => true));
            Assert.True(p.EdsAnalysisParametersProcessed.StoreEdsData);
            Assert.True(EdsHost.Wait(() => tab.RevertEdsAnalysisParametersCommand.CanExecute(null)));
            tab.RevertEdsAnalysisParametersCommand.Execute(null);
            Assert.True(tab.StoreEdsData && a.CompareTo(p.EdsAnalysisParametersProcessed).Equal);
        }
    }
}

/*
 * Covers edge cases of the EDS tab, the concentration popup and the template page.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class FaultTests
    {
        [Fact]
        public void ReprocessIsQueuedWhenProcessingDidNotComplete()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 2, 2);
            ChemiSemTileLayerManager.ApplyAnalysisParameters(p);
            // The parameters match the processed ones, but an incomplete run still enables
            // processing, and executing queues a job for the layer.
            p.EdsProcessingCompleted = false;
            using var tab = h.Tab(layer);
            Assert.True(EdsHost.Wait(() => tab.ProcessEdsAnalysisCommand.CanExecute(null)));

            tab.ProcessEdsAnalysisCommand.Execute(null);

            Assert.NotNull(h.Proc.FindJob<IEdsReprocessingJob>(j => j.Contains(layer.Guid)));
        }

        [Fact]
        public void SelectingTilesNoneQueuedOrAcquiredShowsNotYetAcquired()
        {
            var h = new EdsHost();
            // No tile is acquired, and the tile is selected before the layer. Both that order and
            // an empty selection give the not-yet-acquired message.
            var (layer, _) = h.EdsLayer(1, 2, 0);
            using var vm = h.Popup();
            h.Selection.SelectedTiles = new ITile[] { layer.Tiles[1] };

            h.Selection.CurrentLayer = layer;
            Assert.Contains("not yet acquired", vm.ErrorMessage);
            h.Selection.SelectedTiles = Enumerable.Empty<ITile>();
            Assert.Contains("not yet acquired", vm.ErrorMessage);
        }

        [Fact]
        public void TemplatePageOpensForSavedTemplateWithoutEdsParameters()
        {
            // A saved template (isNew false) with no EDS entry: EDS is off, there is no parameter
            // editor, and the element picker neither starts with elements nor keeps any set on it.
            var page = Host.Page(Host.Template(null), false, current: new TileLayer(1, 1));

            Assert.False(page.PerformEdsAcquisition);
            Assert.Null(page.EdsParametersViewModel);
            Assert.Empty(page.ElementSettingsParameterViewModel.ElementColors);
            page.ElementSettingsParameterViewModel.Elements = new List<string> { "Fe" };
            Assert.Empty(page.ElementSettingsParameterViewModel.Elements);
            page.Dispose();
        }
    }
}

/*
 * Checks the element concentration popup, which follows the selection service. For a tile set it
 * reads the cached EDS parameters and the intensities recorded on EdsQuantification; for a
 * stitched image layer it reads the layer's quant channels. Each case that cannot show
 * concentrations must give its own error message. Results arrive after a debounce, so tests poll
 * QuantType through EdsHost.Wait.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class ElementConcentrationTests
    {
        [Fact]
        public void SelectedTileSetListsItsElementConcentrations()
        {
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 2, 1);
            p.EdsAnalysisParameters.Elements = new() { 14, 26 };
            p.EdsAnalysisParameters.QuantMapsType = QuantMapsType.AtomicPercentage;
            // Intensities 1 and 3 give 1/4 = 25 % Si and 3/4 = 75 % Fe in atomic percent, listed
            // by atomic number; Fe keeps its red colour.
            h.Quant.RecordIntensities(layer.Tiles[0], new() { [14] = 1, [26] = 3 });
            using var vm = h.Popup();
            h.Selection.CurrentLayer = layer;
            Assert.True(EdsHost.Wait(() => vm.QuantType != null));
            Assert.Equal(new[] { "Si:25", "Fe:75" }, vm.ElementConcentrationDefinitions.Select(d => $"{d.ElementName}:{d.Concentration}"));
            Assert.Equal(EdsHost.Red, vm.ElementConcentrationDefinitions[1].ElementColor);
            Assert.Equal("At%", vm.QuantType);
        }

        [Theory]
        [InlineData("image", "Select a tile set or an image layer")]
        [InlineData("no EDS", "does not acquire EDS data")]
        [InlineData("no quant", "does not process quantitative maps")]
        [InlineData("no elements", "No elements are selected")]
        [InlineData("not acquired", "not yet acquired")]
        [InlineData("queued", "")]
        [InlineData("no data", "No EDS data was acquired for this tile")]
        public void EachValidationRuleShowsItsMessage(string fault, string message)
        {
            // Tile 1 is the selected tile and tile 0 is acquired by EdsLayer. An acquisition job
            // is started for the layer in every case.
            var h = new EdsHost();
            var (layer, p) = h.EdsLayer(1, 2, 1);
            var a = p.EdsAnalysisParameters;
            var tile = (Tile)layer.Tiles[1];
            p.PerformEdsAcquisition = fault != "no EDS";
            a.ProcessQuantMap = fault != "no quant";
            // An empty element list is the only fault in the "no elements" case.
            if (fault == "no elements") a.Elements = new();
            if (fault == "not acquired") ((Tile)layer.Tiles[0]).Acquired = false;
            // Tile 1 is queued in both the "not acquired" and "queued" cases. Only "queued"
            // expects the popup to load with an empty message.
            tile.Queued = fault is "not acquired" or "queued";
            h.Acq.QueueJob(new TileLayerJob(layer));
            h.Acq.StartNext();
            using var vm = h.Popup();
            h.Selection.CurrentLayer = fault == "image" ? new ImageLayer() : layer;
            h.Selection.SelectedTiles = new ITile[] { tile };
            Assert.Equal(fault == "queued", vm.IsLoading);
            // An empty expected message must mean an empty ErrorMessage and the reverse; Contains
            // with "" would pass on anything.
            Assert.Equal(message == "", vm.ErrorMessage == "");
            Assert.Contains(message, vm.ErrorMessage);
        }

        [Fact]
        public void StitchedLayerListsItsQuantChannels_AndFollowsTheirColour()
        {
            var h = new EdsHost();
            var layer = new ImageLayer();
            // Only channels carrying QuantType metadata count as quant channels; the "Fe counts"
            // channel has just an Element entry.
            ChannelDefinition Channel(string name, string element, bool quant) => new(name, EdsHost.Red, quant
                ? new Dictionary<string, string> { ["Element"] = element, ["QuantType"] = "WeightPercentage", ["MaxValue"] = "100", ["Normalized"] = "True" }
                : new Dictionary<string, string> { ["Element"] = element });
            var fe = Channel("Fe", "Fe", true);
            layer.ChannelDefinitions.Add(Channel("Fe counts", "Fe", false));
            layer.ChannelDefinitions.Add(fe);
            layer.ChannelDefinitions.Add(Channel("O", "O", true));
            // Equal intensities for O (8) and Fe (26) give 50 each; WeightPercentage is shown as
            // Wt%.
            h.Quant.RecordIntensities(layer, new() { [8] = 1, [26] = 1 });
            using var vm = h.Popup(stitched: true);
            h.Selection.CurrentLayer = layer;
            Assert.True(EdsHost.Wait(() => vm.QuantType != null));
            Assert.Equal(new[] { "Fe:50", "O:50" }, vm.ElementConcentrationDefinitions.Select(d => $"{d.ElementName}:{d.Concentration}"));
            Assert.Equal("Wt%", vm.QuantType);
            // A colour change on the channel shows up in the listed definition.
            fe.IntensityColor = EdsHost.Blue;
            Assert.Equal(EdsHost.Blue, vm.ElementConcentrationDefinitions[0].ElementColor);
        }
    }
}

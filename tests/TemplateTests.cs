/*
 * Tests for the template page and element picker in the EDS plugin. They cover how element names
 * become sorted atomic numbers with colours, and where the page gets its parameters. They also
 * cover when the EDS tab is disabled and how the map switches force the raw-data and normalization
 * settings. Host builds templates, pages and caches.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugins.Services.Layers;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void ElementPickerStoresKnownElementsAscendingWithColors()
        {
            var p = new EdsParameters();
            var page = Host.Page(Host.Template(p), false);
            var elements = new EdsElements(p, null, Host.Jobs, Host.Dialogs);
            int changed = 0;
            elements.ElementsChanged += (s, e) => changed++;

            // "Xx" is not a known element, so it is dropped. H, O and Fe are stored by atomic
            // number as 1, 8, 26 in ascending order, each with a colour entry.
            page.ElementSettingsParameterViewModel.Elements = new List<string> { "Fe", "Xx", "O", "H" };

            var a = p.EdsAnalysisParameters;
            Assert.Equal(new[] { 1, 8, 26 }, a.Elements);
            Assert.Equal(a.Elements, a.ElementColors.Keys.OrderBy(k => k));
            // The view model keys colours by element name, in the same ascending atomic-number
            // order.
            Assert.Equal(new[] { "H", "O", "Fe" }, page.ElementSettingsParameterViewModel.ElementColors.Keys);
            Assert.Equal(1, changed);

            // Setting colours for Fe alone reduces the stored colours to element 26. This does not
            // raise ElementsChanged a second time.
            elements.TrySetElementColors(new Dictionary<string, System.Windows.Media.Color> { ["Fe"] = default });
            Assert.Equal(new[] { 26 }, a.ElementColors.Keys);
            Assert.Equal(1, changed);
        }

        [Fact]
        public void TemplatePageTakesOwnCopiedOrDefaultParameters()
        {
            var own = new EdsParameters { DwellTimeInSeconds = 5e-6, NumberOfFrames = 3 };
            Assert.Equal(5e-6, Host.Page(Host.Template(own), false).EdsParametersViewModel.DwellTime);

            var layer = new TileLayer(2, 2);
            var cached = new EdsParameters { DwellTimeInSeconds = 4e-6, NumberOfFrames = 2 };
            var template = Host.Template(null);
            var page = Host.Page(template, true, Host.Cache(layer, cached), layer);
            var copy = (EdsParameters)template.ExternalPluginParameters[PluginGuidsHolder.Guid];
            Assert.NotSame(cached, copy);
            Assert.Equal((4e-6, 2u), (copy.DwellTimeInSeconds, page.EdsParametersViewModel.NumberOfFrames));
            page.EdsParametersViewModel.DwellTime = 6e-6;
            page.ElementSettingsParameterViewModel.Elements = new List<string> { "Fe" };
            page.ProcessCountMap = false;
            Assert.Equal(6e-6, copy.DwellTimeInSeconds);
            Assert.Equal(4e-6, cached.DwellTimeInSeconds);
            Assert.Empty(cached.EdsAnalysisParameters.Elements);
            Assert.True(cached.EdsAnalysisParameters.ProcessCountMap);

            // With no cache and no template parameters, the page falls back to the defaults of a
            // new EdsParameters.
            var fresh = Host.Page(Host.Template(null), true, null, layer);
            Assert.Equal(new EdsParameters().DwellTimeInSeconds, fresh.EdsParametersViewModel.DwellTime);
        }

        [Fact]
        public void EdsTabIsOffForFactoryTemplatesAndSquareScans()
        {
            Assert.True(Host.Page(Host.Template(new EdsParameters()), false).IsEdsTabEnabled);
            // The second argument marks the template as a factory one, which disables the EDS tab.
            Assert.False(Host.Page(Host.Template(new EdsParameters(), true), false).IsEdsTabEnabled);

            var p = new EdsParameters { PerformEdsAcquisition = true };
            var template = Host.Template(p);
            var page = Host.Page(template, false);
            // A square 1024 by 1024 scan resolution disables the tab and also turns off
            // PerformEdsAcquisition on the parameters.
            Host.Scan(template).ScanResolution = new ScanResolution(1024, 1024);
            Assert.False(page.IsEdsTabEnabled);
            Assert.False(p.PerformEdsAcquisition);
        }

        [Fact]
        public void BothMapsOffForcesRawDataAndClearsNormalization()
        {
            var p = new EdsParameters();
            p.EdsAnalysisParameters.StoreEdsData = false;
            p.EdsAnalysisParameters.NormalizeMaps = true;
            var page = Host.Page(Host.Template(p), false);

            // Turning off only the count map leaves StoreEdsData false and NormalizeMaps true.
            page.ProcessCountMap = false;
            Assert.False(page.StoreEdsData);
            Assert.True(page.NormalizeMaps);

            // With the quant map off as well, no map remains. Raw data storage is then forced on
            // and normalization is cleared.
            page.ProcessQuantMap = false;
            Assert.True(p.EdsAnalysisParameters.StoreEdsData);
            Assert.False(p.EdsAnalysisParameters.NormalizeMaps);
        }
    }
}

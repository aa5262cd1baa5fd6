/*
 * Tests the EDS acquisition parameter editors against shared host services held in the static Host
 * class. The independent editor derives its scan size and times from dwell time, frame count and
 * resolution, and writes them into the cached EdsParameters. The combined editor mirrors the dwell
 * time and frame count of the SEM scan in both directions. The template editor writes to the
 * template's scan and stores its parameters on the template. Host.Template and Host.Page are also
 * used by FaultTests, so changing their defaults affects both files.
 */
using System.IO;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugin.ChemiSem.ViewModels.Tileset_and_templates;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    /// <summary>
    /// Static readonly services are built once and shared by every test that touches Host, so any
    /// state a test leaves in Jobs or Dispatcher is seen by later tests.
    /// </summary>
    internal static class Host
    {
        public static readonly JobDirector Jobs = new JobDirector();
        /// <summary>
        /// Built over an empty answer script, unlike RecordingDialog in EdsHost, which is given
        /// scripted answers.
        /// </summary>
        public static readonly DialogService Dialogs = new DialogService(new StringReader(""));
        public static readonly DialogFactoryService Factory = new DialogFactoryService();
        public static readonly MixedLoggingService Log = new MixedLoggingService(TextWriter.Null);
        public static readonly DispatcherService Dispatcher = new DispatcherService();

        /// <summary>
        /// Returns the scan parameters the SEM API keeps for a layer or template; tests write to
        /// this object to play the scan side.
        /// </summary>
        public static ISemApiAcquisitionParameters Scan(ITileLayer l) => SemApi.Current.SemTileSetInfo.GetTileSetAcquisitionParameters(l);

        public static ISemApiAcquisitionParameters Scan(ITileSetTemplate t) => SemApi.Current.SemTileSetInfo.GetTemplateAcquisitionParameters(t);

        /// <summary>
        /// Registers p itself for the layer, so an editor built over this cache reads and writes
        /// that same object, as the assertion on p after the setters shows.
        /// </summary>
        public static TileLayerDataCache<EdsParameters> Cache(ITileLayer layer, EdsParameters p)
        {
            var cache = new TileLayerDataCache<EdsParameters>();
            cache.AddParameters(layer, p);
            return cache;
        }

        /// <summary>
        /// A null p leaves the template with no EDS entry under the plugin guid, which is the case
        /// FaultTests opens.
        /// </summary>
        public static TileSetTemplate Template(EdsParameters p, bool factory = false)
        {
            var t = new TileSetTemplate(new TileLayer(2, 2), factory);
            if (p != null)
            {
                t.AddOrUpdateExternallParameters(PluginGuidsHolder.Guid, p);
            }
            return t;
        }

        /// <summary>
        /// A null cache becomes a fresh empty one; current sets the selection's CurrentLayer.
        /// </summary>
        public static TileSetTemplateEditChemiSemViewModel Page(ITileSetTemplate t, bool isNew,
            TileLayerDataCache<EdsParameters> cache = null, ILayer current = null) =>
            new TileSetTemplateEditChemiSemViewModel(t, Jobs, Dialogs, Factory, cache ?? new TileLayerDataCache<EdsParameters>(),
                Log, Dispatcher, new SelectionService { CurrentLayer = current }, isNew);
    }

    public class EditorTests
    {
        [Fact]
        public void IndependentTimesFollowDwellFramesAndResolutionWithinLimits()
        {
            var layer = new TileLayer(2, 2);
            var p = new EdsParameters { DwellTimeInSeconds = 2e-6, NumberOfFrames = 2, Resolution = ResolutionFactor.Half };
            var vm = new TileSetIndependentEdsParametersViewModel(layer, Host.Cache(layer, p), Host.Jobs, Host.Log,
                Host.Dialogs, Host.Factory, Host.Dispatcher);
            // Half resolution gives 512 x 384, so frame time is 2e-6 s x 196608 px = 0.393216 s,
            // and two frames give 0.786432 s.
            Assert.Equal(new ScanResolution(512, 384), vm.EdsMapResolution);
            Assert.Equal(2e-6 * 512 * 384, vm.FrameTime, 12);
            Assert.Equal(2e-6 * 512 * 384 * 2, vm.AcquisitionTime, 12);

            // Each setter writes through to p; Quarter gives 256 x 192, so 4e-6 x 49152 = 0.196608
            // s per frame and 0.589824 s for three frames.
            vm.Resolution = ResolutionFactor.Quarter;
            vm.NumberOfFrames = 3;
            vm.DwellTime = 4e-6;
            Assert.Equal((4e-6, 3u, ResolutionFactor.Quarter), (p.DwellTimeInSeconds, p.NumberOfFrames, p.Resolution));
            Assert.Equal(4e-6 * 256 * 192, vm.FrameTime, 12);
            Assert.Equal(4e-6 * 256 * 192 * 3, vm.AcquisitionTime, 12);
            Assert.Null(vm["DwellTime"]);
            Assert.Null(vm["NumberOfFrames"]);

            // Both values are out of range, 0.5 above 1e-2 and 0 below 1. FrameTime fails too: 0.5
            // x 49152 = 24576 s, above 3600.
            vm.DwellTime = 0.5;
            vm.NumberOfFrames = 0;
            Assert.Equal(string.Format("Dwell time must be between {0} and {1}", 1e-6, 1e-2), vm["DwellTime"]);
            Assert.Equal(string.Format("Number of frames must be between {0} and {1}", 1, 1000), vm["NumberOfFrames"]);
            Assert.Equal(string.Format("Frame time must be between {0} and {1}", 1e-3, 3600), vm["FrameTime"]);
        }

        [Fact]
        public void CombinedDwellAndFramesFollowTheScanBothWays()
        {
            var layer = new TileLayer(2, 2);
            // The dwell time written to the scan before the editor exists is what the editor
            // reports on construction.
            var scan = Host.Scan(layer);
            scan.DwellTimeInSeconds = 3e-6;
            var p = new EdsParameters { PerformEdsAcquisition = true, CombineWithBseAcquisition = true };
            var vm = new TileSetCombinedEdsParametersViewModel(layer, Host.Cache(layer, p), Host.Jobs, Host.Log,
                Host.Dialogs, Host.Factory, Host.Dispatcher);
            Assert.Equal(3e-6, vm.DwellTime);

            vm.DwellTime = 5e-6;
            vm.NumberOfFrames = 4;
            Assert.Equal((5e-6, 4u), (scan.DwellTimeInSeconds, scan.NumberOfFrames));

            // Changes made on the scan side reach the editor without any call on it.
            scan.DwellTimeInSeconds = 2e-6;
            scan.NumberOfFrames = 2;
            Assert.Equal((2e-6, 2u), (vm.DwellTime, vm.NumberOfFrames));

            // Frame time follows the scan's own resolution (512 x 256 here), not a resolution
            // factor: 2e-6 x 131072 = 0.262144 s.
            scan.ScanResolution = new ScanResolution(512, 256);
            Assert.Equal(2e-6 * 512 * 256, vm.FrameTime, 12);
            Assert.Equal(2e-6 * 512 * 256 * 2, vm.AcquisitionTime, 12);
        }

        [Fact]
        public void TemplateEditorDropsBadDwellWritesScanAndStoresParameters()
        {
            var template = Host.Template(null);
            var p = new EdsParameters { CombineWithBseAcquisition = true };
            var vm = new EdsParametersTemplateEditViewModel(template.TileLayer, p, template, new TileLayerDataCache<EdsParameters>(),
                Host.Jobs, Host.Log, Host.Dialogs, Host.Factory, Host.Dispatcher);

            // An out-of-range dwell time is not kept; both the editor and p read 1e-5 afterwards.
            vm.DwellTime = 0.5;
            Assert.Equal((1e-5, 1e-5), (vm.DwellTime, p.DwellTimeInSeconds));

            vm.DwellTime = 3e-6;
            vm.NumberOfFrames = 5;
            var scan = Host.Scan(template);
            Assert.Equal((3e-6, 5u), (scan.DwellTimeInSeconds, scan.NumberOfFrames));

            // UpdateData stores p itself, not a copy, under the plugin guid on the template.
            vm.UpdateData();
            Assert.Same(p, template.ExternalPluginParameters[PluginGuidsHolder.Guid]);
        }
    }
}

/*
 * Main connects the host-side services and the plugin's own services to the plugin's view models,
 * then drives them the way a host would and prints what each one shows. First the settings page is
 * enabled. Then the EDS tab is given three elements. Inside one acquisition job, each tile of the
 * 2 x 2 tile set is marked acquired, given recorded intensities and passed to tile processing. The
 * template page and the concentration pop-up are then built on the same cache, selection and
 * directors, and tile 1 is selected before the pop-up's rows are printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ChemiSemSal.EdsAnalysis;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugin.ChemiSem.ViewModels.AnalyticsPopUp;
using Maps.Plugin.ChemiSem.ViewModels.Tileset_and_templates;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Example
{
    /// <summary>
    /// Plays the host: hands the plugin's view models their services and prints what they show.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The host's stand-ins and a 2 x 2 tile set.
            var cache = new TileLayerDataCache<EdsParameters>();
            // There are two separate directors. Acquisition jobs are queued on the first. The tile
            // layer manager built below listens to the second one's CurrentJobChanged to catch EDS
            // reprocessing jobs.
            var acquisitionDirector = new JobDirector();
            var processingDirector = new JobDirector();
            var logging = new MixedLoggingService();
            var dialogs = new DialogService();
            var dialogFactory = new DialogFactoryService();
            var dispatcher = new DispatcherService();
            var selection = new SelectionService();
            var translation = new TranslationService(Path.Combine(AppContext.BaseDirectory, "Translations.txt"));
            var layer = new TileLayer(2, 2);
            var quantification = new EdsQuantification();

            // The plugin's own services.
            var settings = new ChemiSemSettings();
            var channels = new EdsChannelsManager();
            var manager = new ChemiSemTileLayerManager(cache, processingDirector, channels);
            // Tile processing, the manager and the concentration service share one cache. The
            // ProcessedTiles count that tile processing raises is therefore the same state the
            // others read.
            var tileProcessing = new EdsTileProcessing(cache);
            // This service gets the same EdsQuantification that receives the recorded intensities
            // below, so the pop-up's concentrations are worked out from those numbers.
            var concentrations = new ElementConcentrationService(cache, channels, quantification);

            var settingsPage = new ChemiSemSettingsViewModel(settings);
            settingsPage.ImportSettings();
            settingsPage.ChemiSemIsEnabled = true;
            Console.WriteLine($"Settings: Apply -> {settingsPage.Apply()}, enabled {settings.Enabled}");

            var tab = new TileSetEdsTabViewModel(layer, cache, acquisitionDirector, processingDirector, channels,
                new ChemiSemTileLayerValidation(cache, logging), new LayerLockService(), logging, dialogs, dialogFactory,
                dispatcher, translation, manager, new EdsStatisticsService(), acquisitionDirector, settings.Enabled, true);
            Console.WriteLine($"EDS tab: CanSetupEds {tab.CanSetupEds}");
            tab.PerformEdsAcquisition = true;
            tab.ElementSettingsParameterViewModel.Elements = new List<string> { "Fe", "O", "Si" };
            Thread.Sleep(300);
            var editor = (TileSetEdsParametersBaseViewModel)tab.TileSetEdsParametersViewModel;
            Console.WriteLine($"EDS tab: {string.Join(", ", tab.ElementSettingsParameterViewModel.Elements)}; {editor.GetType().Name}: " +
                $"dwell {editor.DwellTime} s, frame {editor.FrameTime:0.##} s, acquisition {editor.AcquisitionTime:0.##} s");
            Console.WriteLine($"EDS tab: quant maps {tab.QuantMapSpaceEstimation} B, count maps {tab.CountMapSpaceEstimation} B, raw {tab.EdsDataSpaceEstimation} B");

            // The host's acquisition: each tile is acquired, its intensities recorded and the tile
            // handed to the plugin's tile processing.
            acquisitionDirector.QueueJob(new TileLayerJob(layer));
            acquisitionDirector.StartNext();
            for (var i = 0; i < layer.Tiles.Count; i++)
            {
                var tile = (Tile)layer.Tiles[i];
                tile.Acquired = true;
                // Intensities are keyed by atomic number: 26, 8 and 14 are iron, oxygen and
                // silicon, the elements set on the tab. Iron rises with the tile index, giving
                // 100, 200, 300 and 400 for tiles 0 to 3. Oxygen and silicon stay at 200 and 100.
                quantification.RecordIntensities(tile, new Dictionary<int, double> { { 26, 100 * (i + 1) }, { 8, 200 }, { 14, 100 } });
                // Each call counts the tile when the tile set's cached parameters have EDS
                // acquisition on. The fourth call brings ProcessedTiles up to the tile count, and
                // the analysis parameters are then applied.
                tileProcessing.ProcessTile(layer, tile);
            }
            acquisitionDirector.Finish();
            Thread.Sleep(300);
            Console.WriteLine($"EDS tab: acquired, CanSetupEds {tab.CanSetupEds}, reprocess {tab.ProcessEdsAnalysisCommand.CanExecute(null)}");

            selection.CurrentLayer = layer;
            var template = new TileSetTemplate(layer, false);
            var templatePage = new TileSetTemplateEditChemiSemViewModel(template, processingDirector, dialogs, dialogFactory,
                cache, logging, dispatcher, selection, true);
            Console.WriteLine($"Template: IsEdsTabEnabled {templatePage.IsEdsTabEnabled}, EDS {templatePage.PerformEdsAcquisition}, " +
                $"{string.Join(", ", templatePage.ElementSettingsParameterViewModel.Elements)}, count {templatePage.ProcessCountMap}, " +
                $"quant {templatePage.ProcessQuantMap}, {templatePage.QuantMapsType}, frame {templatePage.EdsParametersViewModel.FrameTime:0.##} s");

            // The pop-up keeps the acquisition service the host hands it but never calls it.
            var popUp = new ElementConcentrationViewModel(logging, null, dispatcher, selection, concentrations, translation,
                tileProcessing, cache, processingDirector, acquisitionDirector, channels, new LayersManagerService(), false);
            // Tile 1 is the second tile, recorded with iron 200, oxygen 200 and silicon 100.
            selection.SelectedTiles = new[] { layer.Tiles[1] };
            selection.CurrentLayer = layer;
            Thread.Sleep(300);
            Console.WriteLine($"Pop-up, tile 1: error '{popUp.ErrorMessage}'");
            // A null list is replaced by an empty one, so a pop-up with no definitions prints no
            // rows.
            foreach (var definition in popUp.ElementConcentrationDefinitions ?? new())
            {
                Console.WriteLine($"  {definition.ElementName}: {definition.Concentration:0.0} {popUp.QuantType}");
            }

            // The view models are disposed in the reverse order of their creation.
            popUp.Dispose();
            templatePage.Dispose();
            tab.Dispose();
            settingsPage.Dispose();
            Console.WriteLine("Disposed.");
        }
    }
}

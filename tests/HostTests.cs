/*
 * Joins one set of host services around a shared EdsParameters cache, so the EDS tab, the
 * concentration popup and the tile layer manager all see the same parameters and jobs. Tab and
 * Popup build the view models over these services. EdsLayer prepares a layer with EDS already on,
 * and Wait polls results that debounce timers set. RecordingDialog keeps the text of every message
 * shown, so tests can check what the user was told.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media;
using ChemiSemSal.EdsAnalysis;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugin.ChemiSem.ViewModels.AnalyticsPopUp;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Services.Layers.DataCache;

namespace Maps.Plugin.ChemiSem.Tests
{
    // The host's services, joined as the host joins them.
    public class EdsHost
    {
        public readonly TileLayerDataCache<EdsParameters> Cache = new();
        /// <summary>
        /// Acquisition and processing jobs run on separate directors; Tab is passed Acq twice.
        /// </summary>
        public readonly JobDirector Acq = new(), Proc = new();
        public readonly LayerLockService Locks = new();
        public readonly EdsChannelsManager Channels = new();
        public readonly EdsStatisticsService Stats = new();
        public readonly SelectionService Selection = new();
        public readonly EdsQuantification Quant = new();
        /// <summary>
        /// These depend on other instance fields, so they are assigned in the constructor, where
        /// field initializers could not refer to Cache or Log.
        /// </summary>
        public readonly EdsTileProcessing TileProcessing;
        public readonly StringWriter Log = new();
        public readonly MixedLoggingService Logger;
        public readonly ChemiSemTileLayerManager Manager;
        public static readonly Color Red = Color.FromRgb(255, 0, 0), Blue = Color.FromRgb(0, 0, 255);
        public RecordingDialog Dialog;
        /// <summary>
        /// Translations are loaded from a file next to the test binaries.
        /// </summary>
        public readonly TranslationService Tr = new(Path.Combine(AppContext.BaseDirectory, "Translations.txt"));

        public EdsHost()
        {
            Logger = new(Log);
            Manager = new(Cache, Proc, Channels);
            TileProcessing = new(Cache);
        }

        /// <summary>
        /// Each call replaces Dialog, so Dialog.Texts holds only the messages of the most recent
        /// tab.
        /// </summary>
        public TileSetEdsTabViewModel Tab(TileLayer layer, string answers = "") =>
            new(layer, Cache, Acq, Proc, Channels, new ChemiSemTileLayerValidation(Cache, Logger), Locks, Logger,
                Dialog = new(answers), new DialogFactoryService(), new DispatcherService(), Tr, Manager, Stats, Acq, true, true);

        public ElementConcentrationViewModel Popup(bool stitched = false) =>
            new(Logger, null, new DispatcherService(), Selection, new ElementConcentrationService(Cache, Channels, Quant), Tr,
                TileProcessing, Cache, Proc, Acq, Channels, new LayersManagerService(), stitched);

        // EDS on, Fe (red) mapped, the first tiles acquired.
        public (TileLayer, EdsParameters) EdsLayer(int rows, int columns, int acquired)
        {
            var layer = new TileLayer(rows, columns);
            // The layer is prepared by the manager before its parameters are read from the shared
            // cache and filled in.
            Manager.UpdateTileLayerForEds(layer);
            var p = Cache.GetParameters(layer);
            p.PerformEdsAcquisition = true;
            p.EdsAnalysisParameters.Elements = new() { 26 };
            p.EdsAnalysisParameters.ElementColors = new() { [26] = Red };
            // Marks the first acquired tiles in index order; the value must not exceed the layer's
            // tile count.
            for (var i = 0; i < acquired; i++) ((Tile)layer.Tiles[i]).Acquired = true;
            return (layer, p);
        }

        // Polls up to 3 s for what the 100 ms debounce timers set.
        public static bool Wait(Func<bool> condition)
        {
            // Checks every 10 ms for up to 3 s and evaluates once more at the end, so a condition
            // that turns true at the deadline still counts.
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000) Thread.Sleep(10);
            return condition();
        }
    }

    // The host's DialogService, recording its texts.
    public class RecordingDialog : DialogService, IDialogService
    {
        /// <summary>
        /// Messages are kept in the order shown; tests read the latest with [^1].
        /// </summary>
        public readonly List<string> Texts = new();

        public RecordingDialog(string answers) : base(new StringReader(answers)) { }

        /// <summary>
        /// Only calls made through IDialogService are recorded, since this is an explicit interface
        /// implementation; the answer still comes from the base dialog's script.
        /// </summary>
        MessageDialog.Result IDialogService.ShowMessage(string title, string text, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Texts.Add(text);
            return ShowMessage(title, text, buttons, icon);
        }
    }
}

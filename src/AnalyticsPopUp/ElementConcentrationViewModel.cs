/*
 * Keeps a list of per-element concentration entries for the selected layer and tile, along with a
 * quant-map label and an error or loading state. Selection, cache, layer-reset, job and
 * tile-processing events, plus edits to the EDS parameters, lead to UpdateState for the layer on
 * show. UpdateState validates the layer at once and, when it passes, restarts a one-shot 100 ms
 * timer, so a burst of events produces a single rebuild. When the timer fires, UpdateList fetches
 * fresh entries and assigns them and the quant type through the dispatcher. Channel colour changes
 * recolour the existing entries in place instead of rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Elements;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.ChemiSem.ViewModels.AnalyticsPopUp;

public class ElementConcentrationViewModel : ViewModelBase
{
    private readonly ISelectionService selectionService;
    private readonly IElementConcentrationService elementConcentrationService;
    private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
    private readonly ITranslationService translationService;
    private readonly IEdsTileProcessing edsTileProcessing;
    private readonly IProcessingJobDirector edsProcessingDirector;
    private readonly IDispatcherService dispatcherService;
    private readonly IMixedLoggingService loggingService;
    private readonly IEdsAcquisitionProcessingService processingService;
    private readonly IJobDirector jobDirector;
    private readonly IEdsChannelsManager channelsManager;
    private readonly IEdsAcquisitionService edsAcquisitionService;
    private readonly ILayersManagerService layersManagerService;
    /// <summary>
    /// These metadata keys are looked up in the channel definitions' Metadata dictionaries of image
    /// layers.
    /// </summary>
    private const string MaxValueKey = "MaxValue";
    private const string IsNormalizedKey = "Normalized";
    private const string ElementKey = "Element";
    /// <summary>
    /// Besides naming channel metadata, this key is also the storage key of the QuantType property.
    /// </summary>
    private const string QuantMapKey = "QuantType";
    /// <summary>
    /// One-shot timer (AutoReset false), so it fires once per start; Debounce restarts it and
    /// DebounceTimer_Elapsed stops it before rebuilding.
    /// </summary>
    private readonly Timer updateStateTimer;
    private ILayer layer;
    private IEdsParameters edsParameters;

    /// <summary>
    /// Fixed at construction; when false, ValidateLayer rejects image layers with the non-tile-set
    /// message.
    /// </summary>
    private bool StitchedLayerViewEnabled { get; }

    /// <summary>
    /// UpdateList replaces the whole list; RecolorChannel only mutates colours on its entries.
    /// </summary>
    public List<ElementConcentrationDefinition> ElementConcentrationDefinitions
    {
        get => Get<List<ElementConcentrationDefinition>>();
        set => Set(value);
    }

    public string QuantType
    {
        get => Get<string>(QuantMapKey);
        set => Set(value, QuantMapKey);
    }

    public string ErrorMessage
    {
        get => Get<string>();
        set
        {
            // IsErrorState is raised only when Set returns true, the case the code treats as a
            // changed message.
            if (Set(value))
            {
                OnPropertyChanged(nameof(IsErrorState));
            }
        }
    }

    /// <summary>
    /// An empty message means no error; ValidateLayer clears the message to string.Empty before
    /// each check.
    /// </summary>
    public bool IsErrorState => ErrorMessage != string.Empty;

    /// <summary>
    /// DetermineQuantMapType picks the label from these two entries with First, so the quant type
    /// in the parameters or channel metadata must match one of them or First throws.
    /// </summary>
    public ObservableCollection<Parameter<QuantMapsType>> QuantMapsTypes { get; } = new()
    {
        new Parameter<QuantMapsType>(QuantMapsType.WeightPercentage, "Wt%"),
        new Parameter<QuantMapsType>(QuantMapsType.AtomicPercentage, "At%")
    };

    public bool IsLoading
    {
        get => Get<bool>();
        set => Set(value);
    }

    public ILayer CurrentLayer
    {
        get => layer;
        set
        {
            // The channel handler is moved from the old layer's channels to the new layer's, so
            // only the layer on show can trigger recolouring.
            if (layer is IMultiChannelVisibleLayer multiChannelVisibleLayer)
            {
                foreach (var channel in multiChannelVisibleLayer.ChannelDefinitions)
                {
                    channel.PropertyChanged -= Channel_PropertyChanged;
                }
            }
            layer = value;
            if (layer is IMultiChannelVisibleLayer newMultiChannelVisibleLayer)
            {
                foreach (var channel in newMultiChannelVisibleLayer.ChannelDefinitions)
                {
                    channel.PropertyChanged += Channel_PropertyChanged;
                }
            }
        }
    }

    public ITile CurrentTile
    {
        get => Get<ITile>();
        set => Set(value);
    }

    public IEdsParameters CurrentEdsParameters
    {
        get => edsParameters;
        set
        {
            // The handler moves with the parameters object, so edits to parameters of a layer no
            // longer shown are not heard.
            if (edsParameters != null)
            {
                edsParameters.PropertyChanged -= EdsParameters_PropertyChanged;
            }
            edsParameters = value;
            if (edsParameters != null)
            {
                edsParameters.PropertyChanged += EdsParameters_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// Guards the disposed check and the timer stop/start, which run on the UI thread in Debounce
    /// and on a timer thread in DebounceTimer_Elapsed.
    /// </summary>
    private readonly object lockDebounceTimer = new();

    public ElementConcentrationViewModel(IMixedLoggingService loggingService, IEdsAcquisitionService edsAcquisitionService, IDispatcherService dispatcherService, ISelectionService selectionService, IElementConcentrationService elementConcentrationService,
        ITranslationService translationService, IEdsTileProcessing edsTileProcessing, ITileLayerDataCache<EdsParameters> tileLayerDataCache, IProcessingJobDirector edsProcessingDirector, IJobDirector jobDirector, 
        IEdsChannelsManager channelsManager, ILayersManagerService layersManagerService, bool enableQuantDataOnStitchedLayers)
    {
        this.tileLayerDataCache = tileLayerDataCache;
        this.translationService = translationService;
        this.elementConcentrationService = elementConcentrationService;
        this.selectionService = selectionService;
        this.dispatcherService = dispatcherService;
        this.loggingService = loggingService;
        this.edsTileProcessing = edsTileProcessing;
        this.edsProcessingDirector = edsProcessingDirector;
        this.jobDirector = jobDirector;
        this.edsAcquisitionService = edsAcquisitionService;
        this.channelsManager = channelsManager;
        this.layersManagerService = layersManagerService;
        StitchedLayerViewEnabled = enableQuantDataOnStitchedLayers;
        // Each handler below compares the event's layer Guid with CurrentLayer before calling
        // UpdateState; with no current layer, the Guid comparison is false.
        layersManagerService.TileLayerReset += LayersManagerService_TileLayerReset;
        tileLayerDataCache.LayerDataCreated += TileLayerDataCache_LayerDataCreated;
        this.selectionService.SelectedTilesChanged += SelectionService_SelectedTilesChanged;
        this.selectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;
        this.edsTileProcessing.TileProcessingFinished += EdsTileProcessing_TileProcessingFinished;
        this.edsProcessingDirector.JobCompleted += EdsProcessingDirector_JobCompleted;
        this.jobDirector.JobStopped += JobDirector_JobStopped;
        // Use a timer to slow down the frequency of spectra updates.
        updateStateTimer = new Timer(100) { AutoReset = false };
        // Elapsed runs on a thread-pool thread, which is why UpdateList hands its results to the
        // dispatcher.
        updateStateTimer.Elapsed += (s, e) => DebounceTimer_Elapsed((Timer)s, () => UpdateList());
    }

    private void LayersManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
    {
        if (e.TileLayer.Guid == CurrentLayer?.Guid)
        {
            UpdateState();
        }
    }

    /// <summary>
    /// The check reads the director's current job rather than the event argument, and updates only
    /// when that job targets the layer on show.
    /// </summary>
    private void JobDirector_JobStopped(object sender, JobEventArgs e)
    {
        if (jobDirector.CurrentJob is ITileLayerJob job)
        {
            if (CurrentLayer is ITileLayer tileLayer && job.TileLayerGuid == tileLayer.Guid)
            {
                UpdateState();
            }
        }
    }

    private void TileLayerDataCache_LayerDataCreated(object sender, LayerDataArgs<EdsParameters> e)
    {
        // Parameters are re-read for the current layer on every cache creation, even when another
        // layer's data was created, because they may have been missing until now.
        CurrentEdsParameters = tileLayerDataCache.GetParameters(CurrentLayer);
        if (e.Layer is ITileLayer tileLayer && CurrentLayer != null && CurrentEdsParameters != null && tileLayer.Guid == CurrentLayer.Guid)
        {
            UpdateState();
        }
    }

    private void EdsProcessingDirector_JobCompleted(object sender, JobEventArgs e)
    {
        if (e.Job is IEdsReprocessingJob edsReprocessingJob && edsReprocessingJob.TileLayerGuid == CurrentLayer?.Guid)
        {
            UpdateState();
        }
    }

    /// <summary>
    /// The event carries no layer, so the running job of the director decides whether it concerns
    /// the layer on show.
    /// </summary>
    private void EdsTileProcessing_TileProcessingFinished(object sender, EventArgs e)
    {
        if (jobDirector.CurrentJob is ITileLayerJob job && job.TileLayerGuid == CurrentLayer?.Guid)
        {
            UpdateState();
        }
    }

    // We listento this when double click on another layer to open view.
    private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
    {
        // A null current layer is ignored, so the view keeps showing the previous layer.
        if (selectionService.CurrentLayer is not null)
        {
            CurrentLayer = selectionService.CurrentLayer;

            if (CurrentLayer is ITileLayer tileLayer)
            {
                // Prefers the last selected tile that is queued or acquired, otherwise the first
                // such tile in the layer, or none.
                CurrentTile = selectionService.SelectedTiles.LastOrDefault(t => t.Queued || t.Acquired)
                    ?? tileLayer.Tiles.FirstOrDefault(t => t.Queued || t.Acquired);
            }
            else
            {
                // Non-tile layers have no tile; IsLayerWithoutErrors reads CurrentTile only for
                // tile layers.
                CurrentTile = null;
            }

            // Both the tile and the parameters must be set before UpdateState, because
            // ValidateLayer reads them.
            CurrentEdsParameters = tileLayerDataCache.GetParameters(CurrentLayer);

            UpdateState();
        }
    }

    // We listen to this when we select diferent tile in the same layer
    private void SelectionService_SelectedTilesChanged(object sender, EventArgs e)
    {
        if (selectionService.CurrentLayer is not null)
        {
            if (selectionService.CurrentLayer is ITileLayer tileLayer)
            {
                // The last selected tile is taken even if it is neither queued nor acquired;
                // validation then shows loading or a no-data message for it. The tile comes from
                // the selection service's layer, while validation uses the CurrentLayer field.
                CurrentTile = selectionService.SelectedTiles.Any()
                ? selectionService.SelectedTiles.Last()
                : tileLayer.Tiles.FirstOrDefault(t => t.Queued || t.Acquired);

                UpdateState();
            }
        }
    }

    private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (CurrentLayer is IMultiChannelVisibleLayer)
        {
            // Either colour change copies IntensityColor, whichever property actually changed.
            if (e.PropertyName == nameof(IChannelDefinition.IntensityColor) ||
                e.PropertyName == nameof(IChannelDefinition.DisplayColor))
            {
                RecolorChannel((IChannelDefinition)sender);
            }
        }
    }

    private void EdsParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Once every tile is acquired, edits to these parameters no longer update the view.
        if (CurrentLayer is ITileLayer tileLayer && !tileLayer.AllTilesAreAcquired)
        {
            if (e.PropertyName == nameof(IProcessingParameters.ProcessQuantMap) ||
                e.PropertyName == nameof(IProcessingParameters.Elements) ||
                e.PropertyName == nameof(IProcessingParameters.PerformEdsAcquisition))
            {
                UpdateState();
            }
        }
    }

    private void UpdateState()
    {
        // Validation runs at once on the calling thread, so the error and loading states show
        // immediately. Only a successful validation restarts the timer.
        if (ValidateLayer(CurrentLayer))
        {
            Debounce(updateStateTimer);
        }
    }

    private async void UpdateList()
    {
        // The layer and tile are read when the timer fires, so a rebuild always uses the latest
        // selection.
        var elementList = await elementConcentrationService.ConstructElementListEntries(CurrentLayer, CurrentTile);

        // be sure the window is opened and the event is created as the work is performed on an other thread
        dispatcherService.Invoke(() =>
        {
            // this forces to recreate the UI which trigger the animations
            ElementConcentrationDefinitions = elementList;
            QuantType = DetermineQuantMapType(CurrentLayer);
        });
    }

    /// <summary>
    /// For a tile layer, the label comes from the cached EDS parameters. For an image layer, it
    /// comes from the first quant channel's metadata. Any other layer, or missing data, gives an
    /// empty string.
    /// </summary>
    private string DetermineQuantMapType(ILayer layer)
    {
        if (layer is not null)
        {
            if (layer is ITileLayer)
            {
                if (CurrentEdsParameters == null)
                {
                    return string.Empty;
                }

                var quantMapType = QuantMapsTypes.First(qmt => qmt.Value == CurrentEdsParameters.EdsAnalysisParameters.QuantMapsType);

                return quantMapType.ToString();
            }

            if (layer is IImageLayer imageLayer)
            {
                var quantChannels = channelsManager.GetElementChannelsForMap(imageLayer, EdsMapType.Qunat);

                if (quantChannels.Any() && quantChannels.First().Value.Metadata.ContainsKey(QuantMapKey))
                {
                    // The metadata text is compared with the enum member name. For example,
                    // "AtomicPercentage" selects the At% entry.
                    var quantMapType = QuantMapsTypes.First(qmt => qmt.Value.ToString() == quantChannels.First().Value.Metadata[QuantMapKey].ToString());

                    return quantMapType.ToString();
                }
            }
        }

        return string.Empty;
    }

    private void RecolorChannel(IChannelDefinition channel)
    {
        // Entries are matched by element name against the channel's display name. A missing list,
        // before the first rebuild, or no match leaves everything unchanged.
        var channelDef = ElementConcentrationDefinitions?.FirstOrDefault(entry => entry.ElementName == channel.DisplayName);
        if (channelDef != null)
        {
            channelDef.ElementColor = channel.IntensityColor;
        }
    }

    private bool ValidateLayer(ILayer layer)
    {
        // Both states are reset first, so each validation starts from no error and not loading.
        IsLoading = false;
        ErrorMessage = string.Empty;

        // && binds tighter than ||, so tile layers always pass here and image layers pass only
        // when stitched view is enabled.
        if (layer is ITileLayer || layer is IImageLayer && StitchedLayerViewEnabled)
        {
            return IsLayerWithoutErrors(layer);
        }

        ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NonTileSetOrImage");
        return false;
    }

    /// <summary>
    /// Checks run in order and the first failure sets its message and returns false. Tile layers
    /// need: parameters with EDS acquisition on, quant map processing, at least one element, some
    /// acquired tile, then an acquired current tile.
    /// </summary>
    private bool IsLayerWithoutErrors(ILayer layer)
    {
        if (layer is ITileLayer tileLayer)
        {
            if (CurrentEdsParameters == null || !CurrentEdsParameters.PerformEdsAcquisition)
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NonEDStileSet");
                return false;
            }
            if (!CurrentEdsParameters.EdsAnalysisParameters.ProcessQuantMap)
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.EDSnoQuantMap");
                return false;
            }
            if (!CurrentEdsParameters.EdsAnalysisParameters.Elements.Any())
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NoElementsSelected");
                return false;
            }
            if (!tileLayer.Tiles.Any(t => t.Acquired))
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.EDSnotYetAcquired");
                return false;
            }
            // CurrentTile must be set here; the selection handlers assign it from the selected or
            // first queued or acquired tile.
            if (!CurrentTile.Acquired)
            {
                // A queued tile in a running job for this layer means data is coming, so loading
                // is shown instead of an error. The return is still false, so no rebuild is
                // scheduled.
                if (jobDirector.IsLayerInRunningJob<ITileLayerJob>(CurrentLayer.Guid) && CurrentTile.Queued)
                {
                    IsLoading = true;
                    return false;
                }
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NoDataForTileAcquired");
                return false;
            }
        }

        if (layer is IImageLayer imageLayer)
        {
            // Image layers need some channel with an element key and some channel with a max
            // value, not necessarily the same one, plus at least one quant element channel.
            if (!imageLayer.ChannelDefinitions.Any(c => c.Metadata.ContainsKey(ElementKey)) ||
                !imageLayer.ChannelDefinitions.Any(c => c.Metadata.ContainsKey(MaxValueKey)) ||
                !channelsManager.GetElementChannelsForMap(imageLayer, EdsMapType.Qunat).Any())
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NoDataAvailable");
                return false;
            }
            // bool.Parse accepts "true" or "false" in any case. Any other metadata text makes it
            // throw.
            if (!imageLayer.ChannelDefinitions.Any(c => c.Metadata.ContainsKey(IsNormalizedKey) && bool.Parse(c.Metadata[IsNormalizedKey])))
            {
                ErrorMessage = translationService.Translate("ChemiSem.ElementConcentrationView.NotNormalizedTileSet");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The timer is stopped under the lock, but the action runs outside it, so a slow rebuild does
    /// not block Debounce. Nothing runs after disposal, and failures are logged instead of escaping
    /// the timer thread.
    /// </summary>
    private void DebounceTimer_Elapsed(Timer timer, Action action)
    {
        try
        {
            lock (lockDebounceTimer)
            {
                if (IsDisposed)
                {
                    return;
                }

                timer?.Stop();
            }

            action();
        }
        catch (Exception exception)
        {
            loggingService.LogError(typeof(TileSetIndependentEdsParametersViewModel), "@Exception occured in updateStateTimer_Elapsed event", exception);
        }
    }
    /// <summary>
    /// Stop followed by Start restarts the 100 ms countdown. For example, calls at 0, 50 and 120 ms
    /// give one tick at about 220 ms.
    /// </summary>
    private void Debounce(Timer timer)
    {
        lock (lockDebounceTimer)
        {
            if (IsDisposed)
            {
                return;
            }

            timer?.Stop();

            if (timer == null)
            {
                return;
            }

            timer.Start();
        }
    }
}

/*
 * Backs the EDS tab of a tile set. It exposes the acquisition and analysis settings of the current
 * tile layer's cached EDS parameters and works out which settings may be edited from the layer's
 * tile state, its lock and the acquisition and processing job directors. It also runs the
 * reprocess and revert commands on the analysis parameters. Events from the layer, the parameters,
 * the lock service and both job directors restart one of three 100 ms one-shot timers. When a
 * timer fires, it raises the state notifications, recomputes command availability or refreshes the
 * space estimates. The constructor must assign CurrentTileLayer before ServeEdsParameters, because
 * that assignment loads EdsParameters, which the child view models are built from.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using ChemiSemSal.Utilities;

using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using Maps.Plugins.ViewModels.Validation.Base;

using IMapsCommand = Maps.Plugins.Interfaces.IMapsCommand;
using MapsCommand = Maps.Plugins.ViewModels.MapsCommand;

namespace Maps.Plugin.ChemiSem.ViewModels
{
  public class TileSetEdsTabViewModel : ValidationViewModelBase
  {
    /// <summary>
    /// The getter reports false while no parameters exist. Turning the flag on in that case first
    /// has the manager prepare the layer for EDS, then reads the parameters from the cache again
    /// and rebuilds the dependent view models, so the flag is written into the newly obtained
    /// parameters object.
    /// </summary>
    public bool PerformEdsAcquisition
    {
      get => EdsParameters?.PerformEdsAcquisition == true;
      set
      {
        // The order matters: the cache is queried only after UpdateTileLayerForEds, and
        // ServeEdsParameters needs the new EdsParameters to build EdsElements and pick the
        // parameters view model.
        if (value && EdsParameters == null)
        {
          chemiSemTileLayerManager.UpdateTileLayerForEds(CurrentTileLayer);
          EdsParameters = tileLayerDataCache.GetParameters(CurrentTileLayer);
          ServeEdsParameters();
        }

        EdsParameters.PerformEdsAcquisition = value;
      }
    }

    /// <summary>
    /// Switching this swaps the parameters view model between the combined and the independent
    /// variant; the equality check keeps the current child view model from being disposed and
    /// rebuilt when the value does not change.
    /// </summary>
    public bool CombineWithBseAcquisition
    {
      get => EdsParameters?.CombineWithBseAcquisition == true;
      set
      {
        if (EdsParameters.CombineWithBseAcquisition != value)
        {
          EdsParameters.CombineWithBseAcquisition = value;
          SetEdsParametersViewModel();
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// After the flag is stored, two dependent flags are adjusted from the new values. StoreEdsData
    /// is forced on when neither map is processed and the layer has no acquired tiles, and
    /// NormalizeMaps is forced off when neither map is processed. Example: on an empty layer with
    /// quant off, clearing this flag sets StoreEdsData true and NormalizeMaps false.
    /// </summary>
    public bool ProcessCountMap
    {
      get => EdsAnalysisParameters?.ProcessCountMap == true;
      set
      {
        EdsAnalysisParameters.ProcessCountMap = value;
        // StoreEdsData is only OR-ed here, so these setters can raise it but never clear it;
        // turning count maps back on leaves it true.
        StoreEdsData = StoreEdsData || (!ProcessCountMap && !ProcessQuantMap && TileLayerEmpty);
        NormalizeMaps = NormalizeMaps && (ProcessCountMap || ProcessQuantMap);
      }
    }

    /// <summary>
    /// Mirrors ProcessCountMap, with the same StoreEdsData and NormalizeMaps adjustments made after
    /// the quant flag is stored.
    /// </summary>
    public bool ProcessQuantMap
    {
      get => EdsAnalysisParameters?.ProcessQuantMap == true;
      set
      {
        EdsAnalysisParameters.ProcessQuantMap = value;
        StoreEdsData = StoreEdsData || (!ProcessCountMap && !ProcessQuantMap && TileLayerEmpty);
        NormalizeMaps = NormalizeMaps && (ProcessCountMap || ProcessQuantMap);
      }
    }

    /// <summary>
    /// Plain pass-through to the analysis parameters with no notification of its own;
    /// UpdateParameters raises it when EdsParameters reports a change.
    /// </summary>
    public bool StoreEdsData
    {
      get => EdsAnalysisParameters?.StoreEdsData == true;
      set => EdsAnalysisParameters.StoreEdsData = value;
    }

    public bool NormalizeMaps
    {
      get => EdsAnalysisParameters?.NormalizeMaps == true;
      set => EdsAnalysisParameters.NormalizeMaps = value;
    }

    /// <summary>
    /// The getter maps the enum stored in the analysis parameters to the matching entry of
    /// QuantMapsTypes, or null when there are no parameters or no entry matches. The setter
    /// compares enum values, so selecting another Parameter with the same Value changes nothing.
    /// </summary>
    public Parameter<QuantMapsType> QuantMapsType
    {
      get => QuantMapsTypes.FirstOrDefault(qmt => qmt.Value == EdsAnalysisParameters?.QuantMapsType);
      set
      {
        if (EdsAnalysisParameters.QuantMapsType != value.Value)
        {
          EdsAnalysisParameters.QuantMapsType = value.Value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Fixed choices offered for the quant map type, each pairing an enum value with its display
    /// label.
    /// </summary>
    public ObservableCollection<Parameter<QuantMapsType>> QuantMapsTypes { get; } =
      new ObservableCollection<Parameter<QuantMapsType>>()
      {
        new Parameter<QuantMapsType>(Manager.Interfaces.QuantMapsType.WeightPercentage, "Weight Percentage"),
        new Parameter<QuantMapsType>(Manager.Interfaces.QuantMapsType.AtomicPercentage, "Atomic Percentage"),
      };

    /// <summary>
    /// Same lookup and compare-by-value scheme as QuantMapsType, applied to the segmentation
    /// choice.
    /// </summary>
    public Parameter<SegmentationType> SegmentationType
    {
      get => SegmentationTypes.FirstOrDefault(sgt => sgt.Value == EdsAnalysisParameters?.SegmentationType);
      set
      {
        if (EdsAnalysisParameters.SegmentationType != value.Value)
        {
          EdsAnalysisParameters.SegmentationType = value.Value;
          OnPropertyChanged();
        }
      }
    }

    public ObservableCollection<Parameter<SegmentationType>> SegmentationTypes { get; } =
      new ObservableCollection<Parameter<SegmentationType>>()
      {
        new Parameter<SegmentationType>(Manager.Interfaces.SegmentationType.Regular, "Regular"),
        new Parameter<SegmentationType>(Manager.Interfaces.SegmentationType.ObjectBased, "Object-based"),
      };

    /// <summary>
    /// Setup requires the device online, a layer that is neither acquiring, processing nor locked,
    /// and no acquired tiles yet.
    /// </summary>
    public bool CanSetupEds => EdsOnline && TileLayerReady && TileLayerEmpty;

    public bool CanEditAcquisitionParameters => EdsOnline && PerformEdsAcquisition && TileLayerReady && TileLayerEmpty;

    /// <summary>
    /// Two routes allow editing. The first is before acquisition: EDS is turned on and the layer is
    /// ready and empty. The second is after a fully acquired layer whose last run stored EDS data
    /// and which is not processing now. The second route checks EdsEnabled rather than EdsOnline,
    /// and it does not need PerformEdsAcquisition.
    /// </summary>
    public bool CanChangeProcessingParameters => EdsEnabled && ((PerformEdsAcquisition && TileLayerReady && TileLayerEmpty) ||
                                                                (TileLayerCompleted && EdsParameters != null && EdsDataStored && !TileLayerProcessing));

    public bool CanChangeEdsDataStore => ProcessCountMap || ProcessQuantMap || TileLayerCompleted;

    private bool EdsEnabled { get; }

    private bool EdsOnline { get; }

    public bool CanChangeNormalization => ProcessCountMap || ProcessQuantMap;

    /// <summary>
    /// Besides storing the value, the setter notifies the command property and re-requests the
    /// space estimates, because GetTotalSpaceEstimationForEdsMaps takes this flag as an argument.
    /// It has no equality check, so every UpdateAnalysisState run also triggers an estimation
    /// refresh.
    /// </summary>
    private bool CanReprocessEdsData
    {
      get => canReprocessEdsData;
      set
      {
        canReprocessEdsData = value;
        OnPropertyChanged(nameof(ProcessEdsAnalysisCommand));
        UpdateSpaceEstimation();
      }
    }

    /// <summary>
    /// Reads StoreEdsData from the processed snapshot when one exists, otherwise from the current
    /// analysis parameters. It dereferences EdsParameters directly; both callers reach it only
    /// after confirming that parameters exist.
    /// </summary>
    private bool EdsDataStored => (EdsParameters.EdsAnalysisParametersProcessed ?? EdsParameters.EdsAnalysisParameters).StoreEdsData;

    /// <summary>
    /// Set by UpdateSpaceEstimation and the statistics handlers; left untouched while there is no
    /// layer or no parameters.
    /// </summary>
    public long? CountMapSpaceEstimation
    {
      get => Get<long?>();
      private set => Set(value);
    }

    public long? QuantMapSpaceEstimation
    {
      get => Get<long?>();
      private set => Set(value);
    }

    public long? EdsDataSpaceEstimation
    {
      get => Get<long?>();
      private set => Set(value);
    }

    public IMapsCommand ProcessEdsAnalysisCommand { get; }

    public IMapsCommand RevertEdsAnalysisParametersCommand { get; }

    /// <summary>
    /// The view model owns the child instance: replacing it disposes the previous one, and
    /// assigning the same instance does nothing.
    /// </summary>
    public IEdsParametersViewModel TileSetEdsParametersViewModel
    {
      get => edsParametersViewModel;
      set
      {
        if (edsParametersViewModel != value)
        {
          edsParametersViewModel?.Dispose();
          edsParametersViewModel = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Same ownership rule as TileSetEdsParametersViewModel: the previous element-settings view
    /// model is disposed on replacement.
    /// </summary>
    public EdsTargetElementsViewModel ElementSettingsParameterViewModel
    {
      get => edsTargetElementsViewModel;
      private set
      {
        if (edsTargetElementsViewModel != value)
        {
          edsTargetElementsViewModel?.Dispose();
          edsTargetElementsViewModel = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Owned here; ServeEdsParameters disposes it and creates a new one from the current
    /// EdsParameters.
    /// </summary>
    private EdsElements EdsElements { get; set; }

    #region private

    /// <summary>
    /// Guards the stop/start of all three timers together with the IsDisposed check, because
    /// Elapsed handlers run on thread-pool threads while Debounce is called from event sources.
    /// </summary>
    private readonly object lockDebounceTimer = new object();

    /// <summary>
    /// The enabled and online flags are fixed for the lifetime of the instance.
    /// </summary>
    public TileSetEdsTabViewModel(
      ITileLayer tileLayer,
      ITileLayerDataCache<EdsParameters> tileLayerDataCache,
      IAcquisitionJobDirector acquisitionJobDirector,
      IProcessingJobDirector processingJobDirector,
      IEdsChannelsManager edsChannelsManager,
      IChemiSemTileLayerValidation tileLayerValidation,
      ILayerLockService layerLockService,
      IMixedLoggingService loggingService,
      IDialogService dialogService,
      IDialogFactoryService dialogFactoryService,
      IDispatcherService dispatcherService,
      ITranslationService translationService,
      IChemiSemTileLayerManager chemiSemTileLayerManager,
      IEdsStatisticsService statisticsService,
      IJobDirector jobDirector,
      bool chemiSemEnabled,
      bool chemiSemOnline)
    {
      EdsEnabled = chemiSemEnabled;
      EdsOnline = chemiSemOnline;
      this.jobDirector = jobDirector;
      this.statisticsService = statisticsService;
      this.chemiSemTileLayerManager = chemiSemTileLayerManager;
      this.tileLayerValidation = tileLayerValidation;
      this.translationService = translationService;
      this.acquisitionJobDirector = acquisitionJobDirector;
      this.processingJobDirector = processingJobDirector;
      this.loggingService = loggingService;
      this.tileLayerDataCache = tileLayerDataCache;
      this.layerLockService = layerLockService;
      this.dialogService = dialogService;
      this.dialogFactoryService = dialogFactoryService;
      this.dispatcherService = dispatcherService;
      this.edsChannelsManager = edsChannelsManager;
      // Loads EdsParameters from the cache and hooks the layer, lock and parameter events, so this
      // assignment must precede ServeEdsParameters.
      CurrentTileLayer = tileLayer;
      // Each timer is one-shot (AutoReset false) with a 100 ms interval, so one Debounce leads to
      // at most one action. Debounce tolerates a null timer, which covers layer events raised
      // before this line.
      debounceTimer = new System.Timers.Timer(100) { AutoReset = false };
      debounceTimer.Elapsed += (s, e) => { DebounceTimer_Elapsed((System.Timers.Timer)s, () => { UpdateState(); }); };
      debounceAnalysisTimer = new System.Timers.Timer(100) { AutoReset = false };
      debounceAnalysisTimer.Elapsed += (s, e) => { DebounceTimer_Elapsed((System.Timers.Timer)s, () => { UpdateAnalysisState(); }); };
      debounceEstimationsTimer = new System.Timers.Timer(100) { AutoReset = false };
      debounceEstimationsTimer.Elapsed += (s, e) => { DebounceTimer_Elapsed((System.Timers.Timer)s, () => { UpdateSpaceEstimation(); }); };
      acquisitionJobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
      acquisitionJobDirector.StateChanged += JobDirector_StateChanged;
      processingJobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
      processingJobDirector.StateChanged += JobDirector_StateChanged;
      statisticsService.OnMapsEstimatesChanged += StatisticsService_OnMapsEstimatesChanged;
      statisticsService.OnRawDataEstimateChanged += StatisticsService_OnRawDataEstimateChanged;

      // Both can-execute delegates read cached flags; UpdateAnalysisState refreshes those flags
      // and then raises RaiseCanExecuteChanged.
      ProcessEdsAnalysisCommand = new MapsCommand(_ => { ProcessTileLayer(); }, () => CanReprocessEdsData);
      RevertEdsAnalysisParametersCommand = new MapsCommand(_ => { RevertEdsAnalysisParameters(); }, () => canRevertEdsData);
      AddRules();
      ServeEdsParameters();
    }

    /// <summary>
    /// Rebuilds everything that depends on EdsParameters: the elements, the element-settings view
    /// model with the palette converted to WPF colors, the validation watch and the parameters view
    /// model. It then refreshes state, analysis and estimates directly rather than through the
    /// timers.
    /// </summary>
    private void ServeEdsParameters()
    {
      EdsElements?.Dispose();
      EdsElements = new EdsElements(EdsParameters, CurrentTileLayer, processingJobDirector, dialogService);
      ElementSettingsParameterViewModel =
        new EdsTargetElementsViewModel(EdsElements, dialogFactoryService, true,
          ChemiSemSal.Utilities.SolidColorPalette.Colors.Select(c => System.Windows.Media.Color.FromRgb(c.R, c.G, c.B)).ToList());
      // The layer is put under validation only when the device is online and parameters exist.
      if (EdsOnline && EdsParameters != null) tileLayerValidation.WatchOverTileLayer(CurrentTileLayer);
      SetEdsParametersViewModel();
      UpdateState();
      UpdateAnalysisState();
      UpdateSpaceEstimation();
    }

    /// <summary>
    /// The combined variant is chosen only when CombineWithBseAcquisition is true, which implies
    /// that parameters exist because the getter returns false without them. Otherwise the
    /// independent variant is used, or null when there are no parameters. The property setter
    /// disposes whichever instance is replaced.
    /// </summary>
    private void SetEdsParametersViewModel()
    {
      if (CombineWithBseAcquisition)
      {
        TileSetEdsParametersViewModel = new TileSetCombinedEdsParametersViewModel(CurrentTileLayer, tileLayerDataCache,
          processingJobDirector, loggingService, dialogService, dialogFactoryService, dispatcherService);
      }
      else
      {
        if (EdsParameters != null)
          TileSetEdsParametersViewModel = new TileSetIndependentEdsParametersViewModel(CurrentTileLayer, tileLayerDataCache,
            processingJobDirector, loggingService, dialogService, dialogFactoryService, dispatcherService);
        else
          TileSetEdsParametersViewModel = null;
      }
    }

    /// <summary>
    /// Changing the layer moves the PropertyChanged, DataSizeParameterChanged and lock
    /// subscriptions from the old layer to the new one. The lock service is indexed by the layer's
    /// Guid on both sides.
    /// </summary>
    private ITileLayer CurrentTileLayer
    {
      get => currentTileLayer;
      set
      {
        if (currentTileLayer != value)
        {
          if (currentTileLayer != null)
          {
            currentTileLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
            currentTileLayer.DataSizeParameterChanged -= CurrentTileLayer_DataSizeChanged;
            layerLockService[currentTileLayer.Guid].IsLockedChanged -= LayerLockService_IsLockedChanged;
          }

          currentTileLayer = value;
          // Reloading the parameters here also moves the parameters' PropertyChanged subscription,
          // through the EdsParameters setter.
          EdsParameters = tileLayerDataCache.GetParameters(currentTileLayer);
          if (currentTileLayer != null)
          {
            currentTileLayer.PropertyChanged += CurrentTileLayer_PropertyChanged;
            layerLockService[currentTileLayer.Guid].IsLockedChanged += LayerLockService_IsLockedChanged;
            currentTileLayer.DataSizeParameterChanged += CurrentTileLayer_DataSizeChanged;
          }
        }
      }
    }

    /// <summary>
    /// Keeps exactly one PropertyChanged subscription on the current parameters object, detaching
    /// it from the previous one before switching.
    /// </summary>
    private IEdsParameters EdsParameters
    {
      get => edsParameters;
      set
      {
        if (edsParameters != value)
        {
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
    }

    /// <summary>
    /// Callers continue without waiting for this method. The map estimates are set first and the
    /// raw-data estimate after a second awaited call, using the current value of
    /// CanReprocessEdsData.
    /// </summary>
    private async void UpdateSpaceEstimation()
    {
      if (EdsParameters != null && CurrentTileLayer != null)
      {
        var mapsSizes = await chemiSemTileLayerManager.GetTotalSpaceEstimationForEdsMaps(CurrentTileLayer, EdsParameters, CanReprocessEdsData);
        QuantMapSpaceEstimation = mapsSizes.Quant;
        CountMapSpaceEstimation = mapsSizes.Count;
        EdsDataSpaceEstimation = await chemiSemTileLayerManager.GetRawEdsDataSpaceEstimation(CurrentTileLayer, EdsParameters);
      }
    }

    /// <summary>
    /// Refreshes only the raw-data estimate, in response to the statistics service.
    /// </summary>
    private async Task OnRawEstimationsChanged()
    {
      if (EdsParameters != null && CurrentTileLayer != null)
      {
        EdsDataSpaceEstimation = await chemiSemTileLayerManager.GetRawEdsDataSpaceEstimation(CurrentTileLayer, EdsParameters);
      }
    }

    /// <summary>
    /// Refreshes only the count and quant map estimates, in response to the statistics service.
    /// </summary>
    private async Task OnMapsEstimationsChanged()
    {
      if (EdsParameters != null && CurrentTileLayer != null)
      {
        var mapsSizes = await chemiSemTileLayerManager.GetTotalSpaceEstimationForEdsMaps(CurrentTileLayer, EdsParameters, CanReprocessEdsData);
        QuantMapSpaceEstimation = mapsSizes.Quant;
        CountMapSpaceEstimation = mapsSizes.Count;
      }
    }

    /// <summary>
    /// Null when no parameters are loaded; the flag getters guard it with ?.
    /// </summary>
    private IEdsAnalysisParameters EdsAnalysisParameters => EdsParameters?.EdsAnalysisParameters;

    /// <summary>
    /// Raises notifications for every flag that depends on the layer, job or lock state. It runs
    /// when debounceTimer fires and once from ServeEdsParameters.
    /// </summary>
    private void UpdateState()
    {
      OnPropertyChanged(nameof(CombineWithBseAcquisition));
      OnPropertyChanged(nameof(PerformEdsAcquisition));
      OnPropertyChanged(nameof(CanSetupEds));
      OnPropertyChanged(nameof(CanChangeProcessingParameters));
      OnPropertyChanged(nameof(CanChangeNormalization));
      OnPropertyChanged(nameof(CanChangeEdsDataStore));
      OnPropertyChanged(nameof(CanEditAcquisitionParameters));
    }

    /// <summary>
    /// Raises the analysis-value notifications synchronously, so edits show immediately while the
    /// costlier state work is debounced.
    /// </summary>
    private void UpdateParameters()
    {
      OnPropertyChanged(nameof(ProcessCountMap));
      OnPropertyChanged(nameof(ProcessQuantMap));
      OnPropertyChanged(nameof(StoreEdsData));
      OnPropertyChanged(nameof(NormalizeMaps));
      OnPropertyChanged(nameof(QuantMapsType));
      OnPropertyChanged(nameof(SegmentationType));
      OnPropertyChanged(nameof(CanChangeNormalization));
      OnPropertyChanged(nameof(CanChangeEdsDataStore));
    }

    /// <summary>
    /// Compares the current analysis parameters with the processed snapshot. Revert is possible
    /// when the layer is not processing, the parameters differ and a processed state exists.
    /// Reprocess also needs a fully acquired layer, acquisition enabled and stored EDS data. It
    /// then needs either unfinished processing or real differences. Example: after a completed run,
    /// changing the quant type gives Equal false and NotProcessed false, so both commands become
    /// available while data is stored.
    /// </summary>
    private void UpdateAnalysisState()
    {
      if (EdsAnalysisParameters != null)
      {
        var dif = EdsAnalysisParameters.CompareTo(EdsParameters.EdsAnalysisParametersProcessed);
        canRevertEdsData =
          !TileLayerProcessing &&
          !dif.Equal &&
          !dif.NotProcessed;
        CanReprocessEdsData =
          !TileLayerProcessing &&
          TileLayerCompleted &&
          EdsParameters.PerformEdsAcquisition &&
          (!EdsParameters.EdsProcessingCompleted || (!dif.Equal && !dif.NotProcessed)) &&
          EdsDataStored;
      }
      else
      {
        CanReprocessEdsData = false;
        canRevertEdsData = false;
      }

      // This may run on a timer thread, so the can-execute notifications are marshalled through
      // the dispatcher.
      dispatcherService.BeginInvoke(() =>
      {
        ProcessEdsAnalysisCommand.RaiseCanExecuteChanged();
        RevertEdsAnalysisParametersCommand.RaiseCanExecuteChanged();
      });
    }

    /// <summary>
    /// Returns early, with a warning log, when nothing differs and processing has completed. If the
    /// parameters differ, the user must answer Yes to a dialog first. The dialog says whether the
    /// layer will be reprocessed or only recolored. When data deletion is requested, it appends a
    /// deletion warning and switches the icon to Error. Example: reprocess plus delete gives the
    /// message "This tile set will be reprocessed. Then all EDS data in this tile set will be
    /// deleted." followed by the warning line. When the parameters are equal but processing is
    /// unfinished, no dialog is shown.
    /// </summary>
    private void ProcessTileLayer()
    {
      var dif = EdsAnalysisParameters.CompareTo(EdsParameters.EdsAnalysisParametersProcessed);
      var icon = MessageDialog.DialogIcon.Question;
      string message = string.Empty;
      if (dif.Equal && edsParameters.EdsProcessingCompleted)
      {
        loggingService.LogWarning(typeof(TileSetEdsTabViewModel), "ProcessTileLayer called when no processing is required.");
        return;
      }

      if (!dif.Equal)
      {
        //Display reprocessing message, if any reprocessing is required.
        if (dif.AnyReprocessRequested || dif.NotProcessed)
        {
          message = "This tile set will be reprocessed.";
        }
        else if (!dif.AnyReprocessRequested && dif.ColorsChanged)
        {
          message = "This tile set will be recolored.";
        }

        if (dif.DeleteEdsDataRequested)
        {
          icon = MessageDialog.DialogIcon.Error;
          message += string.IsNullOrEmpty(message)
            ? "All EDS data in this tile set will be deleted."
            : " Then all EDS data in this tile set will be deleted.";
          message += "\r\nWarning: If EDS data is deleted, the tile set cannot be reprocessed again.";
        }

        if (MessageDialog.Result.Yes !=
            dialogService.ShowMessage("Reprocess Tile Set", message + "\r\n\r\nDo you wish to continue?",
              MessageDialog.ButtonPreset.YesNo, icon))
        {
          return;
        }
      }

      //Begin processing
      if (!EdsParameters.EdsProcessingCompleted || dif.AnyReprocessRequested || dif.DeleteEdsDataRequested || dif.NotProcessed)
      {
        // Removes a matching pending job for this layer that has not started, then queues a fresh
        // one, so an earlier waiting request is replaced instead of duplicated.
        var job = processingJobDirector.FindJob<IEdsReprocessingJob>(job =>
          job.Contains(CurrentTileLayer.Guid) && job.JobState == JobState.Created && job.CanBeStarted);
        if (job != null) processingJobDirector.DequeueJob(job);
        processingJobDirector.QueueJob(new EdsReprocessingJob(CurrentTileLayer));
      }
      else if (dif.ColorsChanged)
      {
        RecolorChannels(CurrentTileLayer, EdsAnalysisParameters);
        // Copying the current parameters into the snapshot makes the next comparison report Equal,
        // which turns off both reprocess and revert.
        EdsParameters.EdsAnalysisParametersProcessed.CopyFrom(EdsParameters.EdsAnalysisParameters);
        UpdateAnalysisState();
      }
    }

    /// <summary>
    /// The layer must implement IMultiChannelVisibleLayer; the cast throws otherwise.
    /// </summary>
    private void RecolorChannels(ITileLayer tileLayer, IEdsAnalysisParameters edsAnalysisParameters)
    {
      loggingService.LogTrace(typeof(TileSetEdsTabViewModel), "Recoloring channels");
      edsChannelsManager.RecolorChannels((IMultiChannelVisibleLayer)tileLayer, edsAnalysisParameters);
    }

    /// <summary>
    /// After confirmation, copies the processed snapshot back over the current analysis parameters;
    /// when no snapshot exists, nothing changes.
    /// </summary>
    private void RevertEdsAnalysisParameters()
    {
      if (MessageDialog.Result.Yes !=
          dialogService.ShowMessage("Revert changes", "Do you want to revert changes to the EDS analysis parameters?",
            MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Question))
      {
        return;
      }

      if (EdsParameters.EdsAnalysisParametersProcessed != null)
      {
        EdsParameters.EdsAnalysisParameters.CopyFrom(EdsParameters.EdsAnalysisParametersProcessed);
      }
    }

    #region Tile layer state properties

    /// <summary>
    /// Ready means a layer exists and it is not processing, not acquiring and not locked.
    /// </summary>
    private bool TileLayerReady => CurrentTileLayer != null && !TileLayerProcessing && !TileLayerAcquiring && !TileLayerLocked;

    private bool TileLayerProcessing => DetermineIfTileLayerIsCurrentlyProcessing();

    private bool TileLayerAcquiring => DetermineIfTileLayerIsCurrentlyAcquiring();

    private bool TileLayerEmpty => CurrentTileLayer?.HasAcquiredTiles == false;

    private bool TileLayerCompleted => CurrentTileLayer?.AllTilesAreAcquired == true;

    private bool TileLayerLocked => layerLockService[CurrentTileLayer?.Guid ?? Guid.Empty].IsLocked;

    #endregion

    #region Tile layer state

    /// <summary>
    /// A layer counts as acquiring only when the director is in progress or paused and its current
    /// job is a tile-layer job containing this layer's Guid; queued jobs do not count.
    /// </summary>
    private bool DetermineIfTileLayerIsCurrentlyAcquiring()
    {
      if (CurrentTileLayer != null)
      {
        if (acquisitionJobDirector.State == JobState.InProgress || acquisitionJobDirector.State == JobState.Paused)
        {
          if (acquisitionJobDirector.CurrentJob is ITileLayerJob job)
          {
            return job.Contains(CurrentTileLayer.Guid);
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Same test as DetermineIfTileLayerIsCurrentlyAcquiring, applied to the processing director.
    /// </summary>
    private bool DetermineIfTileLayerIsCurrentlyProcessing()
    {
      if (CurrentTileLayer != null)
      {
        if (processingJobDirector.State == JobState.InProgress || processingJobDirector.State == JobState.Paused)
        {
          if (processingJobDirector.CurrentJob is ITileLayerJob job)
          {
            return job.Contains(CurrentTileLayer.Guid);
          }
        }
      }

      return false;
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Estimate changes from the statistics service are applied immediately, without a debounce
    /// timer.
    /// </summary>
    private async void StatisticsService_OnRawDataEstimateChanged(object sender, EventArgs e)
    {
      await OnRawEstimationsChanged();
    }

    private async void StatisticsService_OnMapsEstimatesChanged(object sender, EventArgs e)
    {
      await OnMapsEstimationsChanged();
    }

    /// <summary>
    /// A lock change only affects the readiness flags, so only the state timer is restarted.
    /// </summary>
    private void LayerLockService_IsLockedChanged(object sender, Maps.Plugins.Interfaces.Services.LockChangedEventArgs lockChangedEventArgs)
    {
      Debounce(debounceTimer);
    }

    /// <summary>
    /// Value notifications go out at once and the state and estimate timers are restarted. The
    /// analysis timer is restarted only for changes to the analysis parameters, the processed
    /// snapshot or the completion flag.
    /// </summary>
    private void EdsParameters_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      UpdateParameters();
      Debounce(debounceTimer);
      if (e.PropertyName == nameof(IEdsParameters.EdsAnalysisParameters)
          || e.PropertyName == nameof(IEdsParameters.EdsAnalysisParametersProcessed)
          || e.PropertyName == nameof(IEdsParameters.EdsProcessingCompleted))
      {
        Debounce(debounceAnalysisTimer);
      }

      Debounce(debounceEstimationsTimer);
    }

    /// <summary>
    /// A change in rows or columns resets the acquired estimation and recounts acquired tiles into
    /// ProcessedTiles. The estimate timer is restarted only while no tile is acquired. Example:
    /// resizing a grid that holds 5 acquired tiles sets ProcessedTiles to 5 and skips the estimate
    /// refresh.
    /// </summary>
    private void CurrentTileLayer_DataSizeChanged(object sender, string e)
    {
      if (e == nameof(CurrentTileLayer.Rows) || e == nameof(CurrentTileLayer.Columns))
      {
        if (EdsParameters != null)
        {
          statisticsService.ResetAcquiredEstimation(CurrentTileLayer, EdsParameters);
          EdsParameters.ProcessedTiles = CurrentTileLayer.Tiles.Count(t => t.Acquired);
        }
      }

      if (CurrentTileLayer != null && !CurrentTileLayer.Tiles.Any(t => t.Acquired))
      {
        Debounce(debounceEstimationsTimer);
      }
    }

    /// <summary>
    /// Any layer property change can affect readiness, completion and reprocess eligibility, so
    /// both the state and analysis timers are restarted.
    /// </summary>
    private void CurrentTileLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      Debounce(debounceTimer);
      Debounce(debounceAnalysisTimer);
    }

    /// <summary>
    /// Job state changes alter the acquiring and processing tests, so both the state and analysis
    /// timers are restarted.
    /// </summary>
    private void JobDirector_StateChanged(object sender, EventArgs e)
    {
      Debounce(debounceTimer);
      Debounce(debounceAnalysisTimer);
    }

    private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
    {
      Debounce(debounceTimer);
      Debounce(debounceAnalysisTimer);
    }

    #endregion

    #region Timer management

    /// <summary>
    /// The disposal check and Stop run under the lock so they cannot interleave with Debounce or
    /// disposal. The action runs outside the lock, so slow work does not block new debounces.
    /// Exceptions are logged rather than rethrown.
    /// </summary>
    private void DebounceTimer_Elapsed(System.Timers.Timer timer, Action action)
    {
      try
      {
        lock (lockDebounceTimer)
        {
          if (IsDisposed) return;
          timer?.Stop();
        }

        action();
      }
      catch (Exception e)
      {
        loggingService.LogError(typeof(TileSetIndependentEdsParametersViewModel), "@Exception occured in DebounceTimer Elepsed event", e);
      }
    }

    /// <summary>
    /// Stop followed by Start restarts the 100 ms countdown, so a burst collapses into one action.
    /// Example: events at 0, 50 and 90 ms lead to a single action at about 190 ms.
    /// </summary>
    private void Debounce(System.Timers.Timer timer)
    {
      lock (lockDebounceTimer)
      {
        if (IsDisposed) return;
        timer?.Stop();
        timer?.Start();
      }
    }

    #endregion

    #region Disposable

    /// <summary>
    /// Stops the timer before disposing it so no further Elapsed is scheduled.
    /// </summary>
    void DisposeTimer(System.Timers.Timer timer)
    {
      if (timer != null)
      {
        timer.Stop();
        timer.Dispose();
      }
    }

    /// <summary>
    /// Setting CurrentTileLayer to null first detaches the layer and lock handlers. The job
    /// director and statistics subscriptions and the owned child view models are released next, and
    /// the timers last.
    /// </summary>
    protected override void OnDispose(bool disposing)
    {
      if (disposing)
      {
        CurrentTileLayer = null;
        acquisitionJobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
        acquisitionJobDirector.StateChanged -= JobDirector_StateChanged;
        processingJobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
        processingJobDirector.StateChanged -= JobDirector_StateChanged;
        statisticsService.OnMapsEstimatesChanged -= StatisticsService_OnMapsEstimatesChanged;
        statisticsService.OnRawDataEstimateChanged -= StatisticsService_OnRawDataEstimateChanged;
        TileSetEdsParametersViewModel?.Dispose();
        ElementSettingsParameterViewModel?.Dispose();
        EdsElements?.Dispose();
        tileLayerValidation?.UnWatchCurrentTileLayer();
        DisposeTimer(debounceTimer);
        DisposeTimer(debounceAnalysisTimer);
        DisposeTimer(debounceEstimationsTimer);
      }

      base.OnDispose(disposing);
    }

    #endregion

    #region Validation

    /// <summary>
    /// Attaches a validation rule to ProcessEdsAnalysisCommand. Its message is null while
    /// reprocessing is not possible, and otherwise the text translated from WarningUid; the
    /// visibility delegate returns ShowReprocessingWarning.
    /// </summary>
    protected void AddRules()
    {
      var propertyName = nameof(ProcessEdsAnalysisCommand);
      Rules.Add(propertyName, () =>
        {
          if (!CanReprocessEdsData)
          {
            return null;
          }

          return translationService.Translate(WarningUid);
        }, () => ShowReprocessingWarning, true);
    }

    private bool ShowReprocessingWarning => !CanReprocessEdsData;

    private string WarningUid => "ChemiSem.AcquisitionTab.ReprocessingTooltip";

    #endregion

    #region Props

    private Maps.Plugins.Interfaces.ITileLayer currentTileLayer;
    private IEdsParameters edsParameters;
    private readonly IJobDirector jobDirector;
    private readonly IEdsStatisticsService statisticsService;
    private readonly ILayerLockService layerLockService;
    private readonly IMixedLoggingService loggingService;
    private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
    private readonly IAcquisitionJobDirector acquisitionJobDirector;
    private readonly IProcessingJobDirector processingJobDirector;
    private readonly IDialogService dialogService;
    private readonly IDialogFactoryService dialogFactoryService;
    private readonly IDispatcherService dispatcherService;
    private readonly ITranslationService translationService;
    private readonly IChemiSemTileLayerManager chemiSemTileLayerManager;
    private readonly IChemiSemTileLayerValidation tileLayerValidation;
    private readonly IEdsChannelsManager edsChannelsManager;
    private readonly System.Timers.Timer debounceTimer;
    private readonly System.Timers.Timer debounceAnalysisTimer;
    private readonly System.Timers.Timer debounceEstimationsTimer;
    /// <summary>
    /// Backing field for CanReprocessEdsData, written only through its property so the
    /// notifications and estimate refresh take place.
    /// </summary>
    private bool canReprocessEdsData;
    /// <summary>
    /// Written directly by UpdateAnalysisState and read by the revert command's can-execute, which
    /// is refreshed through the dispatcher.
    /// </summary>
    private bool canRevertEdsData;
    private IEdsParametersViewModel edsParametersViewModel;
    private EdsTargetElementsViewModel edsTargetElementsViewModel;

    #endregion

    #endregion
  }
}

/*
 * Backs the EDS part of the tile set template editor: it decides which EDS parameters a template
 * carries, exposes the analysis switches as bindable properties, and hosts two child view models
 * for element selection and acquisition parameters. Initialization takes the template's SEM
 * acquisition parameters, then resolves the EdsParameters, then builds the children. The children
 * share that one IEdsParameters instance, so edits made anywhere land in the same object. Most
 * setters write straight through to EdsParameters or its EdsAnalysisParameters and raise
 * PropertyChanged. The EDS tab is enabled only for non-factory templates whose scan resolution is
 * not square, and SEM parameter changes re-raise that flag.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Color = ChemiSemSal.EdsAnalysis.Interface.Color;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces.Services;
using ChemiSemSal.Utilities;

namespace Maps.Plugin.ChemiSem.ViewModels.Tileset_and_templates
{
    public class TileSetTemplateEditChemiSemViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly LoggingService.IMixedLoggingService loggingService;
        private readonly IDialogService dialogService;
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly IDispatcherService dispatcherService;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly ISelectionService selectionService;

        /// <summary>
        /// These are the choices offered for quantitative maps. SetOtherParameters looks the stored
        /// type up here by value, so a stored type missing from this list makes First throw.
        /// </summary>
        public ObservableCollection<Parameter<QuantMapsType>> QuantMapsTypes { get; } = new ObservableCollection<Parameter<QuantMapsType>>()
        {
            new Parameter<QuantMapsType>(Maps.Plugin.ChemiSem.Manager.Interfaces.QuantMapsType.AtomicPercentage, "Atomic Percentage"),
            new Parameter<QuantMapsType>(Maps.Plugin.ChemiSem.Manager.Interfaces.QuantMapsType.WeightPercentage, "Weight Percentage")
        };

        public ObservableCollection<Parameter<SegmentationType>> SegmentationTypes { get; } = new ObservableCollection<Parameter<SegmentationType>>()
        {
            new Parameter<SegmentationType>(Maps.Plugin.ChemiSem.Manager.Interfaces.SegmentationType.ObjectBased, "Object-based"),
            new Parameter<SegmentationType>(Maps.Plugin.ChemiSem.Manager.Interfaces.SegmentationType.Regular, "Regular")
        };

        private readonly ITileSetTemplatesService tileSetTemplatesService;
        private EdsTargetElementsViewModel elementSettingsParameterViewModel;
        private EdsParametersTemplateEditViewModel edsParametersViewModel;
        private ISemApiAcquisitionParameters semApiAcquisitionParameters;
        private IEdsParameters edsParameters;
        private Parameter<QuantMapsType> quantMapsType;
        private Parameter<SegmentationType> segmentationType;
        private bool disposed;

        public TileSetTemplateEditChemiSemViewModel(ITileSetTemplate semTemplateData,
                                                           IProcessingJobDirector processingJobDirector,
                                                           IDialogService dialogService,
                                                           IDialogFactoryService dialogFactoryService,
                                                           ITileLayerDataCache<EdsParameters> tileLayerDataCache,
                                                           IMixedLoggingService loggingService,
                                                           IDispatcherService dispatcherService,
                                                           ISelectionService selectionService,
                                                           bool templateIsNew)
        {
            // Services are stored before Initialize runs, because SetupEdsData reads
            // tileLayerDataCache and selectionService and checks TemplateIsNew.
            this.selectionService = selectionService;
            this.dispatcherService = dispatcherService;
            this.loggingService = loggingService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.dialogFactoryService = dialogFactoryService;
            this.dialogService = dialogService;
            this.processingJobDirector = processingJobDirector;
            this.TemplateIsNew = templateIsNew;
            Initialize(semTemplateData);
        }

        private void Initialize(ITileSetTemplate semTemplateData)
        {
            Template = semTemplateData;

            // These parameters are taken before the EDS data is set up, so IsEdsTabEnabled can
            // read the scan resolution. Assigning through the property also subscribes to their
            // changes.
            SemApiAcquisitionParameters = SemApi.Current.SemTileSetInfo.GetTemplateAcquisitionParameters(Template);

            // Order matters: the child view models are built from EdsParameters, which
            // SetupEdsData resolves.
            SetupEdsData();
            SetupViewModels();
        }

        private void SemApiAcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The tab state depends on the scan resolution, so bindings are told to re-query it.
            if (e.PropertyName == "ScanResolution")
            {
                OnPropertyChanged("IsEdsTabEnabled");
            }
        }

        private void SetupViewModels()
        {
            // Both children get the same EdsParameters. Palette colors are converted to WPF colors
            // from their RGB parts, which FromRgb makes fully opaque.
            ElementSettingsParameterViewModel = new EdsTargetElementsViewModel(new EdsElements(EdsParameters, TemplateTileLayer, processingJobDirector, dialogService),
                                                                                       dialogFactoryService,
                                                                                       true,
                                                                                       SolidColorPalette.Colors.Select(c => System.Windows.Media.Color.FromRgb(c.R, c.G, c.B)).ToList());
            SetEdsParametersViewModel();
        }

        private void SetupEdsData()
        {
            EdsParameters = null;

            object val = null;
            if (Template.ExternalPluginParameters.TryGetValue(PluginGuidsHolder.Guid, out val)) // Is this Eds template?
            {
                // A template that carries EDS data stores it under the plugin's key, and the
                // stored object must be an EdsParameters for this cast to succeed.
                EdsParameters = (EdsParameters)val;
            }

            if (TemplateIsNew && !Template.IsFactory)
            {
                // Either this is a new EDS template and we need to copy the most recent edsParameters to it
                // or it is a "clone" of a template

                if (tileLayerDataCache.GetParameters(selectionService.CurrentLayer) != null)
                {
                    // A fresh copy is made so the template does not hold the object kept in the
                    // layer cache, and it is registered with the template at once. The default
                    // created in the else branch is not registered here.
                    var newParams = new EdsParameters();
                    newParams.CopyFrom(tileLayerDataCache.GetParameters(selectionService.CurrentLayer));
                    EdsParameters = newParams;

                    Template.AddOrUpdateExternallParameters(PluginGuidsHolder.Guid, EdsParameters);
                }
                else
                {
                    // Create default eds parameters
                    EdsParameters = new EdsParameters();
                }

            }
            // This is skipped when neither the template nor the new-template branch provided
            // parameters, which leaves the property getters on their null fallbacks.
            if (EdsParameters != null) SetOtherParameters();
        }

        void SetOtherParameters()
        {
            // Re-assigning the stored values goes through the setters, which re-apply their rules.
            // For example, if stored ProcessCountMap and ProcessQuantMap are both false, the first
            // assignment forces StoreEdsData to true and NormalizeMaps to false.
            ProcessCountMap = EdsParameters.EdsAnalysisParameters.ProcessCountMap;
            ProcessQuantMap = EdsParameters.EdsAnalysisParameters.ProcessQuantMap;
            StoreEdsData = EdsParameters.EdsAnalysisParameters.StoreEdsData;
            PerformEdsAcquisition = EdsParameters.PerformEdsAcquisition;
            // Each choice is rebuilt from the stored enum value, with its display name taken from
            // the list. The setter then writes the value back to EdsAnalysisParameters.
            QuantMapsType = new Parameter<QuantMapsType>(EdsParameters.EdsAnalysisParameters.QuantMapsType, QuantMapsTypes.First(qmt => qmt.Value == EdsParameters.EdsAnalysisParameters.QuantMapsType).Name);
            SegmentationType = new Parameter<SegmentationType>(EdsParameters.EdsAnalysisParameters.SegmentationType, SegmentationTypes.First(smt => smt.Value == EdsParameters.EdsAnalysisParameters.SegmentationType).Name);

        }

        private void SetEdsParametersViewModel()
        {
            if (EdsParameters != null)
            {
                EdsParametersViewModel = new EdsParametersTemplateEditViewModel(TemplateTileLayer,
                                                                                EdsParameters,
                                                                                Template,
                                                                                tileLayerDataCache,
                                                                                processingJobDirector,
                                                                                loggingService,
                                                                                dialogService,
                                                                                dialogFactoryService,
                                                                                dispatcherService);
                // The tab flag is re-raised once the parameters view model exists.
                OnPropertyChanged("IsEdsTabEnabled");
            }
            else
            {
                EdsParametersViewModel = null;
            }

        }

        private void SyncParameters(bool combineWithBse)
        {
            // This acts only when combining is switched on: EDS dwell time and frame count are
            // overwritten with the SEM values. Turning combining off leaves the EDS values as they
            // were.
            if (SemApiAcquisitionParameters != null & combineWithBse)
            {
                EdsParameters.DwellTimeInSeconds = SemApiAcquisitionParameters.DwellTimeInSeconds;
                EdsParameters.NumberOfFrames = SemApiAcquisitionParameters.NumberOfFrames;
            }
        }

        private bool ValidateForBigSnapshot()
        {
            // Called from IsEdsTabEnabled, so reading that property can clear
            // PerformEdsAcquisition. A square resolution such as 1024 by 1024 returns false and
            // switches EDS acquisition off, while 2048 by 1024 returns true.
            ScanResolution scanResolution = SemApiAcquisitionParameters.ScanResolution;
            if (scanResolution.Width == scanResolution.Height)
            {
                PerformEdsAcquisition = false;
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool ValidateForFactoryTemplate()
        {
            if (Template.IsFactory)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Going through the property unhooks the change handler and disposes the SEM
            // parameters object this view model holds.
            SemApiAcquisitionParameters = null;

            // The element view model is created in the constructor, so it is present here; the
            // parameters view model exists only when EDS parameters were found.
            ElementSettingsParameterViewModel.Dispose();
            if (EdsParametersViewModel != null)
            {
                EdsParametersViewModel.Dispose();
            }

            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Properties

        public EdsTargetElementsViewModel ElementSettingsParameterViewModel
        {
            get => elementSettingsParameterViewModel;
            set
            {
                // Null is ignored, so once set the child cannot be cleared through this property.
                if (value != null)
                {
                    elementSettingsParameterViewModel = value;
                }
            }
        }

        public EdsParametersTemplateEditViewModel EdsParametersViewModel
        {
            get => edsParametersViewModel;
            set
            {
                if (value != null)
                {
                    edsParametersViewModel = value;
                }
            }
        }
        private ITileSetTemplate Template { get; set; }
        private ITileLayer TemplateTileLayer
        {
            get
            {
                // Templates without EDS data fall back to the selected layer, which is null when
                // that selection is not an ITileLayer.
                if (!Template.ExternalPluginParameters.ContainsKey(PluginGuidsHolder.Guid))
                {
                    return selectionService.CurrentLayer as ITileLayer;
                }
                else
                    return Template.TileLayer;
            }
        }


        /// <summary>
        /// Short-circuit order keeps factory templates from reaching ValidateForBigSnapshot and its
        /// side effect on PerformEdsAcquisition.
        /// </summary>
        public bool IsEdsTabEnabled { get => ValidateForFactoryTemplate() && ValidateForBigSnapshot(); }
        private bool TemplateIsNew { get; set; }

        public ISemApiAcquisitionParameters SemApiAcquisitionParameters
        {
            get => semApiAcquisitionParameters;
            set
            {
                // Assigning the same object does nothing. A replaced object is unhooked and
                // disposed, so this view model owns whatever is stored here.
                if (semApiAcquisitionParameters != value)
                {
                    if (semApiAcquisitionParameters != null)
                    {
                        semApiAcquisitionParameters.PropertyChanged -= SemApiAcquisitionParameters_PropertyChanged;
                        semApiAcquisitionParameters.Dispose();
                    }
                    semApiAcquisitionParameters = value;
                    if (semApiAcquisitionParameters != null)
                    {
                        semApiAcquisitionParameters.PropertyChanged += SemApiAcquisitionParameters_PropertyChanged;
                    }
                }
            }
        }


        public bool PerformEdsAcquisition
        {
            get => EdsParameters != null && EdsParameters.PerformEdsAcquisition;

            set
            {
                if (EdsParameters != null)
                {
                    EdsParameters.PerformEdsAcquisition = value;
                }

                // The notification is raised even when there is no EdsParameters to update.
                OnPropertyChanged("PerformEdsAcquisition");
            }
        }

        public bool CombineWithBseAcquisition
        {
            // Reads as true when no EDS parameters exist.
            get => EdsParameters == null || EdsParameters.CombineWithBseAcquisition;

            set
            {
                if (EdsParameters != null)
                {
                    EdsParameters.CombineWithBseAcquisition = value;
                    OnPropertyChanged("CombineWithBseAcquisition");
                    // Copies SEM dwell time and frame count into the EDS values when combining is
                    // turned on.
                    SyncParameters(value);
                }
            }
        }

        public bool ProcessCountMap
        {
            get => (EdsParameters != null) && EdsParameters.EdsAnalysisParameters.ProcessCountMap;
            set
            {
                // Requires EdsParameters. If both map kinds end up off, StoreEdsData is forced to
                // true and NormalizeMaps is forced off. When either is on, both are reassigned
                // their current values, which still raises their notifications.
                EdsParameters.EdsAnalysisParameters.ProcessCountMap = value;
                StoreEdsData |= (ProcessCountMap == false && ProcessQuantMap == false);  // if all false, set StoreEdsData to true
                NormalizeMaps &= (ProcessCountMap || ProcessQuantMap);
                OnPropertyChanged("CanChangeNormalization");
            }
        }

        public bool ProcessQuantMap
        {
            get => (EdsParameters != null) && EdsParameters.EdsAnalysisParameters.ProcessQuantMap;
            set
            {
                // Same rule as ProcessCountMap: turning off the last processed map forces raw data
                // storage on and normalization off.
                EdsParameters.EdsAnalysisParameters.ProcessQuantMap = value;
                StoreEdsData |= (ProcessCountMap == false && ProcessQuantMap == false);  // if all false, set StoreEdsData to true
                NormalizeMaps &= (ProcessCountMap || ProcessQuantMap);
                OnPropertyChanged("CanChangeNormalization");
            }
        }

        public bool StoreEdsData
        {
            get => (EdsParameters != null) && EdsParameters.EdsAnalysisParameters.StoreEdsData;
            set
            {
                // Requires EdsParameters. This setter stores any value, even false while both maps
                // are off, because only the map setters enforce that rule.
                EdsParameters.EdsAnalysisParameters.StoreEdsData = value;
                OnPropertyChanged("CanChangeStoreEdsData");
                OnPropertyChanged("StoreEdsData");
            }
        }

        /// <summary>
        /// Storing raw data and normalizing become optional only while at least one map kind is
        /// processed. With both off, StoreEdsData is held true and NormalizeMaps false by the map
        /// setters.
        /// </summary>
        public bool CanChangeStoreEdsData => (ProcessCountMap || ProcessQuantMap);
        public bool CanChangeNormalization => (ProcessCountMap || ProcessQuantMap);

        private IEdsParameters EdsParameters
        {
            get => edsParameters;
            set
            {
                // Null is ignored, so the parameters cannot be cleared once set.
                if (value != null)
                {
                    edsParameters = value;
                    OnPropertyChanged("EdsParameters");
                }
            }
        }

        public Parameter<QuantMapsType> QuantMapsType
        {
            get => quantMapsType;
            set
            {
                // Null and the current object are ignored. Other values are written to
                // EdsAnalysisParameters, which must exist.
                if ((value != null) && (value != quantMapsType))
                {
                    quantMapsType = value;
                    EdsParameters.EdsAnalysisParameters.QuantMapsType = value.Value;
                    OnPropertyChanged("QuantMapsType");
                }
            }
        }

        public Parameter<SegmentationType> SegmentationType
        {
            get => segmentationType;
            set
            {
                if ((value != null) && (value != segmentationType))
                {
                    segmentationType = value;
                    EdsParameters.EdsAnalysisParameters.SegmentationType = value.Value;
                    OnPropertyChanged("SegmentationType");
                }
            }
        }

        public bool NormalizeMaps
        {
            // False when either the parameters or their analysis part is missing; in that case the
            // setter does nothing.
            get => EdsParameters?.EdsAnalysisParameters?.NormalizeMaps == true;
            set
            {
                if (EdsParameters?.EdsAnalysisParameters != null)
                {
                    EdsParameters.EdsAnalysisParameters.NormalizeMaps = value;
                    OnPropertyChanged("NormalizeMaps");
                }
            }
        }

        #endregion
    }
}

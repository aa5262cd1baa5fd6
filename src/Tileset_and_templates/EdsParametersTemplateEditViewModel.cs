/*
 * Edits the EDS parameters stored in one tile set template, reusing the shared EDS parameter view
 * model but binding it to the template rather than to a live layer. The constructor assigns the
 * template and parameters, attaches the layer, loads values and installs rules; UpdateData writes
 * the edited parameters back into the template. When CombineWithBseAcquisition is on, dwell time
 * and frame count are mirrored both ways between the EDS values and the template's SEM acquisition
 * parameters, and acquisition time is then derived from them.
 */
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using System;

namespace Maps.Plugin.ChemiSem.ViewModels.Tileset_and_templates
{
    public class EdsParametersTemplateEditViewModel : TileSetEdsParametersBaseViewModel
    {
        private ITileSetTemplate Template { get; set; }
        private ITileLayer currentLayer;

        public EdsParametersTemplateEditViewModel(ITileLayer tileLayer,
                                                            IEdsParameters edsParameters,
                                                            ITileSetTemplate semTemplate,
                                                            ITileLayerDataCache<EdsParameters> tileLayerDataCache,
                                                            IProcessingJobDirector processingJobDirector,
                                                            IMixedLoggingService loggingService,
                                                            IDialogService dialogService,
                                                            IDialogFactoryService dialogFactoryService,
                                                            IDispatcherService dispatcherService) :
             base(tileLayer, tileLayerDataCache, processingJobDirector, loggingService, dialogService, dialogFactoryService, dispatcherService)
        {
            // Template must be assigned before CurrentTileLayer, because its setter asks the SEM
            // API for this template's acquisition parameters. EdsParameters must be set before
            // PrepareParameters, which reads from it.
            Template = semTemplate;
            EdsParameters = edsParameters;
            CurrentTileLayer = tileLayer;
            PrepareParameters();
            EvaluateResolution();
            UpdateState();
            AddRules();
        }

        /// <summary>
        /// Does nothing; the layer is attached in the constructor through CurrentTileLayer instead.
        /// </summary>
        protected override void Initialize(ITileLayer tileLayer)
        {
        }

        public override void UpdateData()
        {
            // Stores the edited object under the plugin's key, adding it when the template has
            // none yet.
            Template.AddOrUpdateExternallParameters(PluginGuidsHolder.Guid, EdsParameters);
        }

        protected override void PrepareParameters()
        {
            dwellTime = EdsParameters.DwellTimeInSeconds;
            numberOfFrames = EdsParameters.NumberOfFrames;
            OnPropertyChanged("DwellTime");
            OnPropertyChanged("FrameTime");
            CalculateTimeFromDwell(dwellTime);
        }

        protected override void OnResolutionSet()
        {
            base.OnResolutionSet();
            // Only independent EDS acquisitions recompute their time when the resolution changes.
            if (!EdsParameters.CombineWithBseAcquisition)
            {
                CalculateTime();
            }
        }

        protected override void OnDwellTimeSet(double value)
        {
            // An out-of-range dwell is dropped without calling the base, so neither the EDS value
            // nor the mirrored SEM value changes.
            if (ValidateDwell(value, out _))
            {
                base.OnDwellTimeSet(value);
                if (EdsParameters.CombineWithBseAcquisition)
                    SemApiAcquisitionParameters.DwellTimeInSeconds = value;
                CalculateTimeFromDwell(value);
            }
        }

        protected override void OnNumberOfFramesSet(uint value)
        {
            base.OnNumberOfFramesSet(value);
            if (EdsParameters.CombineWithBseAcquisition)
                SemApiAcquisitionParameters.NumberOfFrames = value;
            CalculateTime();
        }

        protected override void UpdateSemApiAcquisitionParameters(string propertyname)
        {
            base.UpdateSemApiAcquisitionParameters(propertyname);
            // This is the reverse direction of the mirroring: a change reported by the SEM
            // parameters is copied into the EDS property of the same meaning. Other property names
            // are handled only by the base.
            if (EdsParameters.CombineWithBseAcquisition)
            {
                if (propertyname == "DwellTimeInSeconds")
                {
                    DwellTime = SemApiAcquisitionParameters.DwellTimeInSeconds;
                }
                else if (propertyname == "NumberOfFrames")
                {
                    NumberOfFrames = SemApiAcquisitionParameters.NumberOfFrames;
                }
            }
        }

        protected override ITileLayer CurrentTileLayer
        {
            get
            {
                return currentLayer;
            }

            set
            {
                // Unhooks the old layer before replacing it so it no longer drives this view
                // model. With a null layer the SEM parameters and limits are cleared too;
                // otherwise a fresh ChemiSemTileLayerLimits is created for each new layer.
                if (currentLayer != null)
                {
                    currentLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
                }
                currentLayer = value;
                SemApiAcquisitionParameters = currentLayer == null ? null : SemApi.Current.SemTileSetInfo.GetTemplateAcquisitionParameters(Template);
                chemiSemTileLayerLimits = (currentLayer == null) ? null : new ChemiSemTileLayerLimits();
                if (currentLayer != null)
                {
                    currentLayer.PropertyChanged += CurrentTileLayer_PropertyChanged;
                }
            }
        }
    }
}

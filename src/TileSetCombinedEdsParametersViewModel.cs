/*
 * Keeps the view model's dwell time and frame count in step with the SEM API acquisition
 * parameters in both directions. PrepareParameters seeds the base fields from the API values and
 * then recalculates the time. Local changes to dwell time or frame count are pushed to the API
 * only while PerformEdsAcquisition is true. API property changes are copied back into the view
 * model, and a scan resolution change only triggers a time recalculation.
 */
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Maps.Plugin.ChemiSem.ViewModels
{
    public class TileSetCombinedEdsParametersViewModel : TileSetEdsParametersBaseViewModel
    {
        public TileSetCombinedEdsParametersViewModel(ITileLayer tileLayer,
            ITileLayerDataCache<EdsParameters> tileLayerDataCache,
            IProcessingJobDirector processingJobDirector,
            IMixedLoggingService loggingService,
            IDialogService dialogService,
            IDialogFactoryService dialogFactoryService, IDispatcherService dispatcherService)
            : base(tileLayer, tileLayerDataCache, processingJobDirector, loggingService, dialogService, dialogFactoryService, dispatcherService)
        {
        }

        protected override void PrepareParameters()
        {
            // Writing the base fields directly skips the DwellTime and NumberOfFrames setters, so
            // nothing is written back to the API during seeding. Because no setter runs, the
            // change notifications are raised by hand below.
            base.dwellTime = this.SemApiAcquisitionParameters.DwellTimeInSeconds;
            base.numberOfFrames = this.SemApiAcquisitionParameters.NumberOfFrames;

            this.OnPropertyChanged(nameof(DwellTime));
            this.OnPropertyChanged(nameof(FrameTime));

            this.CalculateTimeFromDwell(this.dwellTime);
        }

        /// <inheritdoc />
        protected override void OnDwellTimeSet(double value)
        {
            // The base handling runs first. The value reaches the API only during EDS acquisition,
            // so it is kept locally otherwise.
            base.OnDwellTimeSet(value);

            if (this.PerformEdsAcquisition)
            {
                this.SemApiAcquisitionParameters.DwellTimeInSeconds = value;
            }
        }

        /// <inheritdoc />
        protected override void OnNumberOfFramesSet(uint value)
        {
            // Same rule as for dwell time: the frame count goes to the API only while
            // PerformEdsAcquisition is true.
            base.OnNumberOfFramesSet(value);
            if (this.PerformEdsAcquisition)
            {
                this.SemApiAcquisitionParameters.NumberOfFrames = value;
            }
        }

        protected override void UpdateSemApiAcquisitionParameters(string propertyname)
        {
            base.UpdateSemApiAcquisitionParameters(propertyname);

            if (propertyname == nameof(ISemApiAcquisitionParameters.DwellTimeInSeconds))
            {
                // The new API value is assigned through the DwellTime property so that the view
                // model's own handling and notifications run.
                this.DwellTime = this.SemApiAcquisitionParameters.DwellTimeInSeconds;
            }
            else if (propertyname == nameof(ISemApiAcquisitionParameters.NumberOfFrames))
            {
                this.NumberOfFrames = this.SemApiAcquisitionParameters.NumberOfFrames;
            }
            else if (propertyname == nameof(ISemApiAcquisitionParameters.ScanResolution))
            {
                // Scan resolution has no matching property here, so a change to it only triggers a
                // recalculation of the time.
                this.CalculateTime();
            }
        }
    }
}

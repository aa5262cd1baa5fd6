/*
 * Edits EDS acquisition parameters for a tile set through the shared base view model, adding only
 * how the editable values are loaded and when acquisition time is recomputed. PrepareParameters
 * pulls dwell time and frame count out of EdsParameters, announces the changed display values and
 * derives the time from the dwell. OnResolutionSet recomputes the time after the base has handled
 * the new resolution. The four private checks share one pattern: each tests a value against the
 * matching range in chemiSemTileLayerLimits and returns a message naming its bounds.
 */
using System;
using System.Linq;

using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugin.SEM.API.Services.TileSets;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.ChemiSem.ViewModels
{
    public class TileSetIndependentEdsParametersViewModel : TileSetEdsParametersBaseViewModel
    {
        public TileSetIndependentEdsParametersViewModel(ITileLayer tileLayer,
      ITileLayerDataCache<EdsParameters> tileLayerDataCache,
      IProcessingJobDirector processingJobDirector,
      IMixedLoggingService loggingService,
      IDialogService dialogService, IDialogFactoryService dialogFactoryService, IDispatcherService dispatcherService) :
      base(tileLayer, tileLayerDataCache, processingJobDirector, loggingService, dialogService, dialogFactoryService, dispatcherService)
        {
        }


        /// <summary>
        /// Loads the lowercase dwellTime and numberOfFrames members straight from EdsParameters, so
        /// EdsParameters must already be set. The notifications follow so bound views re-read the
        /// values, and the time is then derived from the loaded dwell.
        /// </summary>
        protected override void PrepareParameters()
        {
            dwellTime = EdsParameters.DwellTimeInSeconds;
            numberOfFrames = EdsParameters.NumberOfFrames;
            OnPropertyChanged("DwellTime");
            OnPropertyChanged("FrameTime");
            CalculateTimeFromDwell(dwellTime);
        }

        /// <summary>
        /// The base runs first, so CalculateTime runs only after the base has handled the new
        /// resolution.
        /// </summary>
        protected override void OnResolutionSet()
        {
            base.OnResolutionSet();
            CalculateTime();
        }

        private bool ValidateDwell(double value, out string reason)
        {
            // When chemiSemTileLayerLimits is null the comparison is null == false, which is
            // false, so any value is accepted while no limits are loaded. On success, reason is
            // null.
            if (chemiSemTileLayerLimits?.DwellTimeSecondsLimits.ValueIsInLimits(value) == false)
            {
                reason = String.Format(@"Dwell time must be between {0} and {1}", chemiSemTileLayerLimits?.DwellTimeSecondsLimits.Min, chemiSemTileLayerLimits?.DwellTimeSecondsLimits.Max);
                return false;
            }
            reason = null;
            return true;
        }

        private bool ValidateAcquisitionTime(double value, out string reason)
        {
            if (chemiSemTileLayerLimits?.AcquisitionTimeSecondsLimits.ValueIsInLimits(value) == false)
            {
                reason = String.Format(@"Acquisition time must be between {0} and {1}", chemiSemTileLayerLimits?.AcquisitionTimeSecondsLimits.Min,
                                                                                        chemiSemTileLayerLimits?.AcquisitionTimeSecondsLimits.Max);
                return false;
            }
            reason = null;
            return true;
        }

        private bool ValidateFrameTime(double value, out string reason)
        {
            if (chemiSemTileLayerLimits?.FrameTimeSecondsLimits.ValueIsInLimits(value) == false)
            {
                reason = String.Format(@"Frame time must be between {0} and {1}", chemiSemTileLayerLimits?.FrameTimeSecondsLimits.Min, chemiSemTileLayerLimits?.FrameTimeSecondsLimits.Max);
                return false;
            }
            reason = null;
            return true;
        }

        private bool ValidateNumberOfFrames(uint value, out string reason)
        {
            if (chemiSemTileLayerLimits?.NumberOfFramesLimits.ValueIsInLimits(value) == false)
            {
                reason = String.Format(@"Number of frames must be between {0} and {1}", chemiSemTileLayerLimits?.NumberOfFramesLimits.Min, chemiSemTileLayerLimits?.NumberOfFramesLimits.Max);
                return false;
            }
            reason = null;
            return true;
        }

    }
}

/*
 * Edits the EDS dwell time, frame count and resolution factor of one tile layer, writing each edit
 * through to the layer's cached EdsParameters and recomputing frame time, acquisition time and EDS
 * map size from the layer's scan settings. The constructor runs Initialize, which sets
 * CurrentTileLayer to gather the layer's data, lets the subclass load dwell time and frames,
 * computes the map size, raises the dependent properties and registers the validation rules, in
 * that order. Scan-setting changes come back through the dispatcher before the map size is
 * recomputed. Disposing sets the layer to null, which drops every subscription.
 */
using System;
using System.ComponentModel;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels.EdsAcquisitionsParameters;
using Maps.Plugins.ViewModels.Validation.Base;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.ChemiSem.ViewModels
{
    /// <summary>
    /// EDS acquisition parameter editor: dwell time, number of frames and the EDS map resolution,
    /// with the frame and acquisition times they give, checked against the detector's limits.
    /// </summary>
    public abstract class TileSetEdsParametersBaseViewModel : ValidationViewModelBase, IEdsParametersViewModel
    {
        /// <summary>
        /// Subclasses write these two fields directly in PrepareParameters, which skips the
        /// write-through and time recalculation that the public setters do.
        /// </summary>
        protected double dwellTime;
        protected uint numberOfFrames;
        /// <summary>
        /// Null while there is no layer; then every validation rule and ValidateDwell pass any
        /// value.
        /// </summary>
        protected ChemiSemTileLayerLimits chemiSemTileLayerLimits;
        private readonly ITileLayerDataCache<EdsParameters> tileLayerDataCache;
        private readonly IDispatcherService dispatcherService;
        private ITileLayer currentTileLayer;
        private ISemApiAcquisitionParameters semApiAcquisitionParameters;

        protected TileSetEdsParametersBaseViewModel(ITileLayer tileLayer,
            ITileLayerDataCache<EdsParameters> tileLayerDataCache,
            IProcessingJobDirector processingJobDirector,
            IMixedLoggingService loggingService,
            IDialogService dialogService,
            IDialogFactoryService dialogFactoryService, IDispatcherService dispatcherService)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.dispatcherService = dispatcherService;
            // Initialize and the abstract PrepareParameters it calls run inside the base
            // constructor, before any derived constructor body, so an override can only rely on
            // state set by field initializers or by this class.
            Initialize(tileLayer);
        }

        protected virtual void Initialize(ITileLayer tileLayer)
        {
            CurrentTileLayer = tileLayer;
            PrepareParameters();
            EvaluateResolution();
            UpdateState();
            AddRules();
        }

        /// <summary>
        /// Loads dwell time and number of frames into the fields.
        /// </summary>
        protected abstract void PrepareParameters();

        /// <summary>
        /// Null when the cache holds nothing for the layer; every setter checks for that, so edits
        /// then change only the fields and derived times.
        /// </summary>
        protected IEdsParameters EdsParameters { get; set; }

        /// <summary>
        /// Moves the handler to the new layer and takes its EDS parameters, its scan settings and
        /// the limits; null clears them.
        /// </summary>
        protected virtual ITileLayer CurrentTileLayer
        {
            get => currentTileLayer;
            set
            {
                // Unsubscribing before replacing the layer keeps a previously shown layer from
                // re-raising UpdateState on this editor.
                if (currentTileLayer != null)
                {
                    currentTileLayer.PropertyChanged -= CurrentTileLayer_PropertyChanged;
                }
                currentTileLayer = value;
                EdsParameters = tileLayerDataCache.GetParameters(currentTileLayer);
                // Assigning through the property, not the field, moves the PropertyChanged
                // subscription from the old scan settings to the new ones, or drops it for null.
                SemApiAcquisitionParameters = currentTileLayer == null ? null : SemApi.Current.SemTileSetInfo.GetTileSetAcquisitionParameters(currentTileLayer);
                // A fresh limits object for each layer; the validation lambdas read this field at
                // check time, so they follow the swap.
                chemiSemTileLayerLimits = currentTileLayer == null ? null : new ChemiSemTileLayerLimits();
                if (currentTileLayer != null)
                {
                    currentTileLayer.PropertyChanged += CurrentTileLayer_PropertyChanged;
                }
            }
        }

        protected ISemApiAcquisitionParameters SemApiAcquisitionParameters
        {
            get => semApiAcquisitionParameters;
            set
            {
                if (semApiAcquisitionParameters != null)
                {
                    semApiAcquisitionParameters.PropertyChanged -= SemApiAcquisitionParameters_PropertyChanged;
                }
                semApiAcquisitionParameters = value;
                if (semApiAcquisitionParameters != null)
                {
                    semApiAcquisitionParameters.PropertyChanged += SemApiAcquisitionParameters_PropertyChanged;
                }
            }
        }

        public bool PerformEdsAcquisition => EdsParameters?.PerformEdsAcquisition == true;

        public double DwellTime
        {
            get => dwellTime;
            // The virtual hook keeps the order: field, cached parameters, change notice, then
            // recomputed times.
            set => OnDwellTimeSet(value);
        }

        public uint NumberOfFrames
        {
            get => numberOfFrames;
            set => OnNumberOfFramesSet(value);
        }

        public double FrameTime
        {
            get => Get<double>();
            private set => Set(value);
        }

        public double AcquisitionTime
        {
            get => Get<double>();
            private set => Set(value);
        }

        public ResolutionFactor Resolution
        {
            // Full is shown while there are no parameters; the getter's value is also the divisor
            // in CalculateEdsMapResolution.
            get => EdsParameters?.Resolution ?? ResolutionFactor.Full;
            set
            {
                // With no parameters the new value is dropped, yet OnResolutionSet still runs and
                // the getter keeps returning Full.
                if (EdsParameters != null)
                {
                    EdsParameters.Resolution = value;
                }
                OnResolutionSet();
            }
        }

        /// <summary>
        /// The EDS map's pixels: the scan resolution divided by the resolution factor on each side.
        /// </summary>
        public ScanResolution EdsMapResolution
        {
            get => Get<ScanResolution>();
            private set => Set(value);
        }

        protected virtual void OnDwellTimeSet(double value)
        {
            dwellTime = value;
            if (EdsParameters != null)
            {
                EdsParameters.DwellTimeInSeconds = value;
            }
            OnPropertyChanged(nameof(DwellTime));
            // Passes the value just stored, so this is the same as CalculateTime here.
            CalculateTimeFromDwell(value);
        }

        protected virtual void OnNumberOfFramesSet(uint value)
        {
            numberOfFrames = value;
            if (EdsParameters != null)
            {
                EdsParameters.NumberOfFrames = value;
            }
            OnPropertyChanged(nameof(NumberOfFrames));
            // Recomputes from the stored dwellTime, since only the frame count changed.
            CalculateTime();
        }

        protected virtual void OnResolutionSet()
        {
            OnPropertyChanged(nameof(Resolution));
            EvaluateResolution();
        }

        protected void EvaluateResolution()
        {
            EdsMapResolution = CalculateEdsMapResolution();
        }

        private ScanResolution CalculateEdsMapResolution()
        {
            // Without scan settings the default ScanResolution is 0×0, which gives a 0×0 map and
            // zero times.
            var scan = SemApiAcquisitionParameters?.ScanResolution ?? default;
            // Integer division truncates: a factor whose integer value is 3 on a 1000×750 scan
            // gives 333×250.
            return new ScanResolution(scan.Width / (int)Resolution, scan.Height / (int)Resolution);
        }

        /// <summary>
        /// Frame time is the dwell on every pixel of one frame: the scan's pixels when EDS is
        /// combined with the image scan, the EDS map's otherwise.
        /// </summary>
        protected void CalculateTimeFromDwell(double dwell)
        {
            // Example: dwell 1e-6 s over 1024×768 pixels gives a frame time of 0.786432 s; with 4
            // frames the acquisition time is 3.145728 s.
            var pixels = EdsParameters?.CombineWithBseAcquisition == true
                ? SemApiAcquisitionParameters?.ScanResolution ?? default
                : CalculateEdsMapResolution();
            FrameTime = dwell * pixels.Width * pixels.Height;
            // Uses the field, so zero frames gives an acquisition time of zero.
            AcquisitionTime = FrameTime * numberOfFrames;
        }

        protected void CalculateTime() => CalculateTimeFromDwell(dwellTime);

        /// <summary>
        /// Raises what depends on the layer and its parameters.
        /// </summary>
        protected void UpdateState()
        {
            OnPropertyChanged(nameof(PerformEdsAcquisition));
            OnPropertyChanged(nameof(DwellTime));
            OnPropertyChanged(nameof(NumberOfFrames));
            OnPropertyChanged(nameof(Resolution));
        }

        /// <summary>
        /// Stores the parameters where the editor keeps them; a tile set's live in the data cache.
        /// </summary>
        public virtual void UpdateData()
        { }

        protected virtual void UpdateSemApiAcquisitionParameters(string propertyname)
        {
            // Only a scan-resolution change is handled here; other scan-setting changes are left
            // to overrides.
            if (propertyname == nameof(ISemApiAcquisitionParameters.ScanResolution))
            {
                EvaluateResolution();
            }
        }

        protected void CurrentTileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on the layer re-raises all the layer-dependent properties,
            // whatever its name.
            UpdateState();
        }

        private void SemApiAcquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The scan settings may raise their event on another thread; BeginInvoke hands the
            // recomputation and its property changes to the dispatcher, with the property name
            // captured from e.
            dispatcherService.BeginInvoke(() => UpdateSemApiAcquisitionParameters(e.PropertyName));
        }

        #region Validation

        protected void AddRules()
        {
            // Each rule reads the limits and the value through lambdas at check time, so rules
            // added once in Initialize stay correct after the layer, and with it the limits
            // object, changes.
            AddRule(nameof(DwellTime), () => chemiSemTileLayerLimits?.DwellTimeSecondsLimits, () => DwellTime, "Dwell time");
            AddRule(nameof(NumberOfFrames), () => chemiSemTileLayerLimits?.NumberOfFramesLimits, () => NumberOfFrames, "Number of frames");
            AddRule(nameof(FrameTime), () => chemiSemTileLayerLimits?.FrameTimeSecondsLimits, () => FrameTime, "Frame time");
            AddRule(nameof(AcquisitionTime), () => chemiSemTileLayerLimits?.AcquisitionTimeSecondsLimits, () => AcquisitionTime, "Acquisition time");
        }

        private void AddRule<T>(string property, Func<Limits<T>> limits, Func<T> value, string what) where T : IComparable<T>
        {
            // The same Validate call gives both the message and the pass test, so a rule passes
            // exactly when no message is produced.
            Rules.Add(property, () => Validate(limits(), value(), what), () => Validate(limits(), value(), what) == null, false);
        }

        /// <summary>
        /// With no limits loaded every value passes.
        /// </summary>
        protected bool ValidateDwell(double value, out string reason)
        {
            // Checks a candidate dwell time against the current limits without assigning it, and
            // gives the same message the DwellTime rule would.
            reason = Validate(chemiSemTileLayerLimits?.DwellTimeSecondsLimits, value, "Dwell time");
            return reason == null;
        }

        private static string Validate<T>(Limits<T> limits, T value, string what) where T : IComparable<T>
        {
            // Only non-null limits can fail a value; the message names both bounds, for example
            // "Dwell time must be between" followed by the minimum and maximum.
            return limits?.ValueIsInLimits(value) == false
                ? String.Format(@"{0} must be between {1} and {2}", what, limits.Min, limits.Max)
                : null;
        }

        #endregion

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the layer to null unsubscribes from the layer and, through
                // SemApiAcquisitionParameters, from its scan settings, and clears the limits
                // before the base dispose runs.
                CurrentTileLayer = null;
            }
            base.OnDispose(disposing);
        }
    }
}

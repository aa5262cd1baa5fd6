/*
 * Holds a tile set's or template's acquisition settings together with its processing state. The
 * processing state is the applied analysis copy, the completion flag and the processed tile count,
 * which EdsTileProcessing and ChemiSemTileLayerManager write. The edited analysis parameters
 * object is created once and never replaced, so one subscription keeps relaying its changes.
 */
using System.ComponentModel;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// The EDS settings of a tile set or a template. A change inside the analysis parameters is
    /// raised again under its own name and as EdsAnalysisParameters.
    /// </summary>
    public class EdsParameters : ViewModelBase, IEdsParameters
    {
        public EdsParameters()
        {
            // These defaults lie inside ChemiSemTileLayerLimits: 1e-5 s is within 1e-6 to 1e-2 s,
            // and 1 frame is within 1 to 1000. Watching new parameters therefore logs no warning.
            DwellTimeInSeconds = 1e-5;
            NumberOfFrames = 1;
            Resolution = ResolutionFactor.Full;
            // The get-only initializer has already created the object by the time the constructor
            // body runs, so the handler can be attached here.
            EdsAnalysisParameters.PropertyChanged += EdsAnalysisParameters_PropertyChanged;
        }

        public bool PerformEdsAcquisition
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool CombineWithBseAcquisition
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DwellTimeInSeconds
        {
            get => Get<double>();
            set => Set(value);
        }

        public uint NumberOfFrames
        {
            get => Get<uint>();
            set => Set(value);
        }

        public ResolutionFactor Resolution
        {
            get => Get<ResolutionFactor>();
            set => Set(value);
        }

        public IEdsAnalysisParameters EdsAnalysisParameters { get; } = new EdsAnalysisParameters();

        public IEdsAnalysisParameters EdsAnalysisParametersProcessed
        {
            get => Get<IEdsAnalysisParameters>();
            set => Set(value);
        }

        public bool EdsProcessingCompleted
        {
            get => Get<bool>();
            set => Set(value);
        }

        public int ProcessedTiles
        {
            get => Get<int>();
            set => Set(value);
        }

        public void CopyFrom(IEdsParameters other)
        {
            PerformEdsAcquisition = other.PerformEdsAcquisition;
            CombineWithBseAcquisition = other.CombineWithBseAcquisition;
            DwellTimeInSeconds = other.DwellTimeInSeconds;
            NumberOfFrames = other.NumberOfFrames;
            Resolution = other.Resolution;
            // The analysis parameters are copied into the existing object rather than swapped, so
            // the subscription stays attached and each copied field is relayed.
            EdsAnalysisParameters.CopyFrom(other.EdsAnalysisParameters);
        }

        private void EdsAnalysisParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of Elements, for example, is raised as "Elements" and then as
            // "EdsAnalysisParameters".
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(EdsAnalysisParameters));
        }
    }
}

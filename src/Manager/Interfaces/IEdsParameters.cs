using System.ComponentModel;
using Maps.Plugin.ChemiSem.ViewModels;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    /// <summary>
    /// The EDS settings of a tile set or a template, and the processing state of a tile set.
    /// </summary>
    public interface IEdsParameters : INotifyPropertyChanged
    {
        bool PerformEdsAcquisition { get; set; }

        bool CombineWithBseAcquisition { get; set; }

        double DwellTimeInSeconds { get; set; }

        uint NumberOfFrames { get; set; }

        /// <summary>
        /// The EDS map's resolution as a divisor of the scan resolution.
        /// </summary>
        ResolutionFactor Resolution { get; set; }

        /// <summary>
        /// The analysis parameters as edited.
        /// </summary>
        IEdsAnalysisParameters EdsAnalysisParameters { get; }

        /// <summary>
        /// The analysis parameters last applied to the tile set; null before any processing.
        /// </summary>
        IEdsAnalysisParameters EdsAnalysisParametersProcessed { get; set; }

        bool EdsProcessingCompleted { get; set; }

        int ProcessedTiles { get; set; }

        /// <summary>
        /// Copies the settings and a copy of the analysis parameters, not the processing state.
        /// </summary>
        void CopyFrom(IEdsParameters other);
    }
}

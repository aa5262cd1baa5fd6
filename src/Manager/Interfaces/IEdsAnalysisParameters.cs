using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IEdsAnalysisParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Atomic numbers of the elements to map, ascending.
        /// </summary>
        List<int> Elements { get; set; }

        /// <summary>
        /// Map colour by atomic number.
        /// </summary>
        Dictionary<int, Color> ElementColors { get; set; }

        bool ProcessCountMap { get; set; }

        bool ProcessQuantMap { get; set; }

        bool StoreEdsData { get; set; }

        bool NormalizeMaps { get; set; }

        QuantMapsType QuantMapsType { get; set; }

        SegmentationType SegmentationType { get; set; }

        void CopyFrom(IEdsAnalysisParameters other);

        /// <summary>
        /// What applying these parameters to a tile set processed with <paramref name="applied"/>
        /// would take.
        /// </summary>
        EdsAnalysisParametersDifference CompareTo(IEdsAnalysisParameters applied);
    }

    public class EdsAnalysisParametersDifference
    {
        public bool NotProcessed { get; init; }

        public bool AnyReprocessRequested { get; init; }

        public bool ColorsChanged { get; init; }

        public bool DeleteEdsDataRequested { get; init; }

        public bool Equal => !NotProcessed && !AnyReprocessRequested && !ColorsChanged && !DeleteEdsDataRequested;
    }

    /// <summary>
    /// The settings whose change refreshes the element concentrations while a tile set is acquired.
    /// </summary>
    public interface IProcessingParameters
    {
        bool PerformEdsAcquisition { get; }

        bool ProcessQuantMap { get; }

        List<int> Elements { get; }
    }

    public enum QuantMapsType
    {
        WeightPercentage,
        AtomicPercentage
    }

    public enum SegmentationType
    {
        Regular,
        ObjectBased
    }

    public enum EdsMapType
    {
        Count,
        Qunat
    }
}

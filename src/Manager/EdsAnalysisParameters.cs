/*
 * Holds the editable analysis choices for a tile set's EDS data, stored through the base class's
 * Get and Set; the owning EdsParameters relays their changes. CopyFrom makes a detached copy,
 * which ChemiSemTileLayerManager uses to record the applied set. CompareTo sets this edited set
 * against that applied set to tell whether applying it would mean no processing yet, reprocessing,
 * recolouring or deleting stored data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// What is made of a tile set's EDS data: the elements, the maps and how they are quantified.
    /// </summary>
    public class EdsAnalysisParameters : ViewModelBase, IEdsAnalysisParameters
    {
        public EdsAnalysisParameters()
        {
            Elements = new List<int>();
            ElementColors = new Dictionary<int, Color>();
            ProcessCountMap = true;
            ProcessQuantMap = true;
            StoreEdsData = true;
        }

        public List<int> Elements
        {
            get => Get<List<int>>();
            set => Set(value);
        }

        public Dictionary<int, Color> ElementColors
        {
            get => Get<Dictionary<int, Color>>();
            set => Set(value);
        }

        public bool ProcessCountMap
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool ProcessQuantMap
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool StoreEdsData
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool NormalizeMaps
        {
            get => Get<bool>();
            set => Set(value);
        }

        public QuantMapsType QuantMapsType
        {
            get => Get<QuantMapsType>();
            set => Set(value);
        }

        public SegmentationType SegmentationType
        {
            get => Get<SegmentationType>();
            set => Set(value);
        }

        public void CopyFrom(IEdsAnalysisParameters other)
        {
            // New list and dictionary instances are built, so later edits to the source's
            // collections do not reach this copy, and the reverse holds too.
            Elements = other.Elements.ToList();
            ElementColors = other.ElementColors.ToDictionary(kv => kv.Key, kv => kv.Value);
            ProcessCountMap = other.ProcessCountMap;
            ProcessQuantMap = other.ProcessQuantMap;
            StoreEdsData = other.StoreEdsData;
            NormalizeMaps = other.NormalizeMaps;
            QuantMapsType = other.QuantMapsType;
            SegmentationType = other.SegmentationType;
        }

        public EdsAnalysisParametersDifference CompareTo(IEdsAnalysisParameters applied)
        {
            // A tile set that was never processed has no applied set. Only NotProcessed is set, so
            // Equal is false.
            if (applied == null)
            {
                return new EdsAnalysisParametersDifference { NotProcessed = true };
            }

            // Element order counts: [8, 26] against [26, 8] asks for reprocessing. Colours are
            // compared as key and value pairs, so a new colour for an existing element sets only
            // ColorsChanged. StoreEdsData going from on to off sets DeleteEdsDataRequested.
            // Turning it on sets no flag, which leaves Equal true if nothing else changed.
            return new EdsAnalysisParametersDifference
            {
                AnyReprocessRequested = !Elements.SequenceEqual(applied.Elements) ||
                                        ProcessCountMap != applied.ProcessCountMap ||
                                        ProcessQuantMap != applied.ProcessQuantMap ||
                                        QuantMapsType != applied.QuantMapsType ||
                                        SegmentationType != applied.SegmentationType ||
                                        NormalizeMaps != applied.NormalizeMaps,
                ColorsChanged = ElementColors.Count != applied.ElementColors.Count || ElementColors.Except(applied.ElementColors).Any(),
                DeleteEdsDataRequested = applied.StoreEdsData && !StoreEdsData
            };
        }
    }
}

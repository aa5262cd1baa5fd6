// Stand-in for the microscope's API (Maps.Plugin.SEM.API): the scan settings that the host keeps
// for each tile set and each template. No microscope is driven; the settings are plain values
// that raise PropertyChanged when they change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugin.SEM.API.Services.TileSets;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugin.SEM.API
{
    public interface ISemApiAcquisitionParameters : INotifyPropertyChanged, IDisposable
    {
        double DwellTimeInSeconds { get; set; }
        uint NumberOfFrames { get; set; }
        ScanResolution ScanResolution { get; set; }
    }

    public class SemApiAcquisitionParameters : ViewModelBase, ISemApiAcquisitionParameters
    {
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

        public ScanResolution ScanResolution
        {
            get => Get<ScanResolution>();
            set => Set(value);
        }
    }

    public class SemApi
    {
        public static SemApi Current { get; } = new SemApi();

        public ISemTileSetInfo SemTileSetInfo { get; } = new SemTileSetInfo();
    }
}

namespace Maps.Plugin.SEM.API.Services.Interfaces
{
    public interface ISemTileSetInfo
    {
        ISemApiAcquisitionParameters GetTileSetAcquisitionParameters(ITileLayer tileLayer);
        ISemApiAcquisitionParameters GetTemplateAcquisitionParameters(ITileSetTemplate template);
    }
}

namespace Maps.Plugin.SEM.API.Services.TileSets
{
    /// <summary>
    /// One set of scan settings per tile set and per template, made on first use with the
    /// microscope's defaults.
    /// </summary>
    public class SemTileSetInfo : ISemTileSetInfo
    {
        private readonly Dictionary<object, ISemApiAcquisitionParameters> parameters = new Dictionary<object, ISemApiAcquisitionParameters>();

        public ISemApiAcquisitionParameters GetTileSetAcquisitionParameters(ITileLayer tileLayer) => GetOrCreate(tileLayer);

        public ISemApiAcquisitionParameters GetTemplateAcquisitionParameters(ITileSetTemplate template) => GetOrCreate(template);

        private ISemApiAcquisitionParameters GetOrCreate(object key)
        {
            lock (parameters)
            {
                if (!parameters.TryGetValue(key, out var value))
                {
                    parameters[key] = value = new SemApiAcquisitionParameters
                    {
                        ScanResolution = new ScanResolution(1024, 768),
                        DwellTimeInSeconds = 1e-6,
                        NumberOfFrames = 1
                    };
                }
                return value;
            }
        }
    }
}

namespace Rendario.Applications.Perseus.Base.Types
{
    public readonly record struct ScanResolution(int Width, int Height);
}

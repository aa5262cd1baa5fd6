using System;
using Maps.Common.PerseusBase;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// The plugin's settings as the host stores them.
    /// </summary>
    public class ChemiSemSettings
    {
        public bool Enabled { get; set; }
    }

    public static class PluginGuidsHolder
    {
        /// <summary>
        /// The plugin's key, e.g. for its parameters in a template.
        /// </summary>
        public static readonly Guid Guid = new Guid("5a0e7c2d-3f41-4c8e-9b6a-2d7f1e8c4b90");
    }

    /// <summary>
    /// Reprocesses a tile set with its edited analysis parameters.
    /// </summary>
    public class EdsReprocessingJob : TileLayerJob, IEdsReprocessingJob
    {
        public EdsReprocessingJob(ITileLayer tileLayer) : base(tileLayer)
        { }
    }
}

// Stand-in for the host application's plugin interfaces (Maps.Plugins.Interfaces): layers, tiles,
// channels, templates, commands and the EDS target elements. Only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace Maps.Plugins.Interfaces
{
    public interface IMapsCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }

    public interface ILayer
    {
        Guid Guid { get; }
    }

    public interface IMultiChannelVisibleLayer : ILayer
    {
        IList<IChannelDefinition> ChannelDefinitions { get; }
    }

    /// <summary>
    /// A stitched image layer.
    /// </summary>
    public interface IImageLayer : IMultiChannelVisibleLayer
    { }

    /// <summary>
    /// A tile set: rows × columns tiles acquired one by one.
    /// </summary>
    public interface ITileLayer : IMultiChannelVisibleLayer, INotifyPropertyChanged
    {
        int Rows { get; }
        int Columns { get; }
        IReadOnlyList<ITile> Tiles { get; }
        bool HasAcquiredTiles { get; }
        bool AllTilesAreAcquired { get; }

        /// <summary>
        /// Raised with the name of a changed property that changes the data size, e.g. Rows.
        /// </summary>
        event EventHandler<string> DataSizeParameterChanged;
    }

    public interface ITile
    {
        bool Acquired { get; }
        bool Queued { get; }
    }

    public interface IChannelDefinition : INotifyPropertyChanged
    {
        string DisplayName { get; }
        System.Windows.Media.Color IntensityColor { get; set; }
        System.Windows.Media.Color DisplayColor { get; set; }
        IDictionary<string, string> Metadata { get; }
    }

    public interface ITileSetTemplate
    {
        IDictionary<Guid, object> ExternalPluginParameters { get; }
        void AddOrUpdateExternallParameters(Guid pluginGuid, object parameters);
        bool IsFactory { get; }
        ITileLayer TileLayer { get; }
    }

    public interface ITileSetTemplatesService
    { }
}

namespace Maps.Plugins.Interfaces.Eds
{
    /// <summary>
    /// The EDS target elements as the host's element picker reads and writes them, by symbol.
    /// </summary>
    public interface IEdsTargetElements
    {
        event EventHandler ElementsChanged;
        List<string> GetElements();
        bool TrySetElements(List<string> elements);
        Dictionary<string, System.Windows.Media.Color> GetElementColors();
        bool TrySetElementColors(Dictionary<string, System.Windows.Media.Color> elementColors);
    }
}

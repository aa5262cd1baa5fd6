// Stand-in for the host application's layer classes (tile sets, tiles, stitched image layers,
// channels, templates) and its per-layer data cache. Plain observable objects: the host's real
// layers hold image data, which the plugin's view models never touch.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.Services.Layers
{
    public class TileLayer : ViewModelBase, ITileLayer
    {
        private readonly List<Tile> tiles = new List<Tile>();

        public TileLayer(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public int Rows
        {
            get => Get<int>();
            set => SetSize(value);
        }

        public int Columns
        {
            get => Get<int>();
            set => SetSize(value);
        }

        public IReadOnlyList<ITile> Tiles => tiles;

        public bool HasAcquiredTiles => tiles.Any(t => t.Acquired);

        public bool AllTilesAreAcquired => tiles.All(t => t.Acquired);

        public IList<IChannelDefinition> ChannelDefinitions { get; } = new List<IChannelDefinition>();

        public event EventHandler<string> DataSizeParameterChanged;

        /// <summary>
        /// Keeps the first tiles and adds or drops tiles at the end, so there are rows × columns.
        /// </summary>
        private void SetSize(int value, [System.Runtime.CompilerServices.CallerMemberName] string key = null)
        {
            if (!Set(value, key))
            {
                return;
            }
            while (tiles.Count < Rows * Columns)
            {
                var tile = new Tile();
                tile.PropertyChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(HasAcquiredTiles));
                    OnPropertyChanged(nameof(AllTilesAreAcquired));
                };
                tiles.Add(tile);
            }
            tiles.RemoveRange(Rows * Columns, tiles.Count - Rows * Columns);
            DataSizeParameterChanged?.Invoke(this, key);
        }
    }

    public class Tile : ViewModelBase, ITile
    {
        public bool Acquired
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool Queued
        {
            get => Get<bool>();
            set => Set(value);
        }
    }

    public class ImageLayer : IImageLayer
    {
        public Guid Guid { get; } = Guid.NewGuid();

        public IList<IChannelDefinition> ChannelDefinitions { get; } = new List<IChannelDefinition>();
    }

    public class ChannelDefinition : ViewModelBase, IChannelDefinition
    {
        public ChannelDefinition(string displayName, System.Windows.Media.Color color, IDictionary<string, string> metadata)
        {
            DisplayName = displayName;
            IntensityColor = color;
            DisplayColor = color;
            Metadata = metadata;
        }

        public string DisplayName { get; }

        public System.Windows.Media.Color IntensityColor
        {
            get => Get<System.Windows.Media.Color>();
            set => Set(value);
        }

        public System.Windows.Media.Color DisplayColor
        {
            get => Get<System.Windows.Media.Color>();
            set => Set(value);
        }

        public IDictionary<string, string> Metadata { get; }
    }

    public class TileSetTemplate : ITileSetTemplate
    {
        public TileSetTemplate(ITileLayer tileLayer, bool isFactory)
        {
            TileLayer = tileLayer;
            IsFactory = isFactory;
        }

        public IDictionary<Guid, object> ExternalPluginParameters { get; } = new Dictionary<Guid, object>();

        public void AddOrUpdateExternallParameters(Guid pluginGuid, object parameters) => ExternalPluginParameters[pluginGuid] = parameters;

        public bool IsFactory { get; }

        public ITileLayer TileLayer { get; }
    }
}

namespace Maps.Plugins.Services.Layers.DataCache
{
    public class LayerDataArgs<T> : EventArgs
    {
        public LayerDataArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }

    /// <summary>
    /// Data that a plugin keeps for a layer, one T per layer.
    /// </summary>
    public interface ITileLayerDataCache<T>
    {
        event EventHandler<LayerDataArgs<T>> LayerDataCreated;

        /// <summary>
        /// The layer's data; default for a null layer or one without data.
        /// </summary>
        T GetParameters(ILayer layer);

        void AddParameters(ILayer layer, T parameters);
    }

    public class TileLayerDataCache<T> : ITileLayerDataCache<T>
    {
        private readonly Dictionary<Guid, T> data = new Dictionary<Guid, T>();

        public event EventHandler<LayerDataArgs<T>> LayerDataCreated;

        public T GetParameters(ILayer layer) => layer != null && data.TryGetValue(layer.Guid, out var value) ? value : default;

        public void AddParameters(ILayer layer, T parameters)
        {
            data[layer.Guid] = parameters;
            LayerDataCreated?.Invoke(this, new LayerDataArgs<T>(layer));
        }
    }
}

// Stand-in for the host application's services (Maps.Plugins.Interfaces.Services and the logging
// service): translation from the plugin's text file, layer locks, selection, layer resets, dialogs
// on the console and logging to standard error. Only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITranslationService
    {
        string Translate(string uid);
    }

    /// <summary>
    /// Reads "uid=text" lines from a translation file; an unknown uid translates to itself.
    /// </summary>
    public class TranslationService : ITranslationService
    {
        private readonly Dictionary<string, string> texts;

        public TranslationService(string path)
        {
            texts = File.ReadLines(path).Where(l => l.Contains('=')).Select(l => l.Split('=', 2))
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        }

        public string Translate(string uid) => texts.TryGetValue(uid, out var text) ? text : uid;
    }

    public class LockChangedEventArgs : EventArgs
    { }

    public interface ILayerLock
    {
        bool IsLocked { get; }
        event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }

    public interface ILayerLockService
    {
        /// <summary>
        /// The lock of a layer, made on first use; any Guid, Guid.Empty too.
        /// </summary>
        ILayerLock this[Guid layerGuid] { get; }
    }

    public class LayerLock : ILayerLock
    {
        private bool isLocked;

        public bool IsLocked
        {
            get => isLocked;
            set
            {
                if (isLocked != value)
                {
                    isLocked = value;
                    IsLockedChanged?.Invoke(this, new LockChangedEventArgs());
                }
            }
        }

        public event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }

    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        ILayerLock ILayerLockService.this[Guid layerGuid] => this[layerGuid];

        public LayerLock this[Guid layerGuid]
        {
            get
            {
                lock (locks)
                {
                    if (!locks.TryGetValue(layerGuid, out var layerLock))
                    {
                        locks[layerGuid] = layerLock = new LayerLock();
                    }
                    return layerLock;
                }
            }
        }
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        IEnumerable<ITile> SelectedTiles { get; }
        event EventHandler CurrentLayerChanged;
        event EventHandler SelectedTilesChanged;
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;
        private IEnumerable<ITile> selectedTiles = Enumerable.Empty<ITile>();

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<ITile> SelectedTiles
        {
            get => selectedTiles;
            set
            {
                selectedTiles = value;
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentLayerChanged;
        public event EventHandler SelectedTilesChanged;
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }
    }

    public interface ILayersManagerService
    {
        event EventHandler<TileLayerEventArgs> TileLayerReset;
    }

    public class LayersManagerService : ILayersManagerService
    {
        /// <summary>
        /// Resetting a tile set is the host's; nothing here raises it.
        /// </summary>
        public event EventHandler<TileLayerEventArgs> TileLayerReset { add { } remove { } }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    /// <summary>
    /// Makes the host's dialog windows; the plugin only hands it on.
    /// </summary>
    public interface IDialogFactoryService
    { }

    public class DialogFactoryService : IDialogFactoryService
    { }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum Result
        {
            Yes,
            No
        }

        public enum ButtonPreset
        {
            YesNo
        }

        public enum DialogIcon
        {
            Question,
            Error
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string text, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
    }

    /// <summary>
    /// Writes the message to standard output and reads the answer from a reader, standard input by
    /// default: "y" is Yes, anything else No.
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly TextReader answers;

        public DialogService(TextReader answers = null)
        {
            this.answers = answers ?? Console.In;
        }

        public MessageDialog.Result ShowMessage(string title, string text, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Console.WriteLine($"[{icon}] {title}: {text} (y/n)");
            return answers.ReadLine()?.Trim().ToLowerInvariant() == "y" ? MessageDialog.Result.Yes : MessageDialog.Result.No;
        }
    }
}

namespace Maps.LoggingService
{
    public interface IMixedLoggingService
    {
        void LogTrace(Type source, string message);
        void LogWarning(Type source, string message);
        void LogError(Type source, string message, Exception exception);
    }

    /// <summary>
    /// Writes level, source type and message to a writer, standard error by default.
    /// </summary>
    public class MixedLoggingService : IMixedLoggingService
    {
        private readonly TextWriter writer;

        public MixedLoggingService(TextWriter writer = null)
        {
            this.writer = writer ?? Console.Error;
        }

        public void LogTrace(Type source, string message) => Write("Trace", source, message);

        public void LogWarning(Type source, string message) => Write("Warning", source, message);

        public void LogError(Type source, string message, Exception exception) => Write("Error", source, $"{message}: {exception}");

        private void Write(string level, Type source, string message)
        {
            lock (writer)
            {
                writer.WriteLine($"{level} {source.Name}: {message}");
            }
        }
    }
}

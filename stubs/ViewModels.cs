// Stand-in for the host application's view model SDK (Maps.Plugins.ViewModels): the base classes,
// the command, the settings interface and the EDS element picker that the host puts in front of a
// plugin's view models. Only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Eds;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;

namespace Maps.Plugins.ViewModels
{
    /// <summary>
    /// Observable base: values kept by key (the caller's name by default), change notification and
    /// a dispose that runs once.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDisposed { get; private set; }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T Get<T>([CallerMemberName] string key = null)
        {
            lock (values)
            {
                return values.TryGetValue(key, out var value) ? (T)value : default;
            }
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged under the key; true only when it changed.
        /// </summary>
        protected bool Set<T>(T value, [CallerMemberName] string key = null)
        {
            lock (values)
            {
                if (values.TryGetValue(key, out var old) && EqualityComparer<T>.Default.Equals((T)old, value))
                {
                    return false;
                }
                values[key] = value;
            }
            OnPropertyChanged(key);
            return true;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            OnDispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnDispose(bool disposing)
        { }
    }

    public class MapsCommand : IMapsCommand
    {
        private readonly Action<object> execute;
        private readonly Func<bool> canExecute;

        public MapsCommand(Action<object> execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute();

        public void Execute(object parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Maps.Plugins.ViewModels.Validation.Base
{
    /// <summary>
    /// A view model with rules: the view reads, through IDataErrorInfo, the message of the first
    /// rule of a property that does not hold.
    /// </summary>
    public abstract class ValidationViewModelBase : ViewModelBase, IDataErrorInfo
    {
        public RuleCollection Rules { get; } = new RuleCollection();

        public string this[string columnName] =>
            Rules.Where(r => r.Property == columnName && !r.Holds()).Select(r => r.Message()).FirstOrDefault();

        public string Error => string.Join(Environment.NewLine, Rules.Where(r => !r.Holds()).Select(r => r.Message()));
    }

    public class Rule
    {
        public string Property { get; init; }
        public Func<string> Message { get; init; }
        public Func<bool> Holds { get; init; }
        public bool IsWarning { get; init; }
    }

    public class RuleCollection : List<Rule>
    {
        public void Add(string property, Func<string> message, Func<bool> holds, bool isWarning)
        {
            Add(new Rule { Property = property, Message = message, Holds = holds, IsWarning = isWarning });
        }
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    public enum ApplySettingsResult
    {
        NoAction,
        ApplyRestartRequired
    }

    /// <summary>
    /// A page of the host's settings dialog.
    /// </summary>
    public interface ISettings
    {
        bool IsValid { get; }
        ApplySettingsResult Apply();
        void ImportSettings();
        void RefreshSettings();
        event EventHandler AreSettingsChanged;
    }
}

namespace Maps.Plugins.ViewModels.EdsAcquisitionsParameters
{
    /// <summary>
    /// An EDS acquisition parameter editor shown in the EDS tab.
    /// </summary>
    public interface IEdsParametersViewModel : IDisposable
    { }

    /// <summary>
    /// The host's element picker: shows the target elements and sets them, giving each new element
    /// the next colour of the palette.
    /// </summary>
    public class EdsTargetElementsViewModel : ViewModelBase
    {
        private readonly IEdsTargetElements targetElements;
        private readonly List<System.Windows.Media.Color> palette;

        public EdsTargetElementsViewModel(IEdsTargetElements targetElements, IDialogFactoryService dialogFactoryService,
            bool showColors, List<System.Windows.Media.Color> palette)
        {
            this.targetElements = targetElements;
            this.palette = palette;
            targetElements.ElementsChanged += TargetElements_ElementsChanged;
        }

        public List<string> Elements
        {
            get => targetElements.GetElements();
            set
            {
                targetElements.TrySetElements(value);
                var names = targetElements.GetElements();
                var kept = targetElements.GetElementColors().Where(c => names.Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value);
                foreach (var name in names.Where(n => !kept.ContainsKey(n)))
                {
                    kept[name] = palette.Except(kept.Values).DefaultIfEmpty(palette[kept.Count % palette.Count]).First();
                }
                targetElements.TrySetElementColors(kept);
                OnPropertyChanged(nameof(ElementColors));
            }
        }

        public Dictionary<string, System.Windows.Media.Color> ElementColors => targetElements.GetElementColors();

        private void TargetElements_ElementsChanged(object sender, EventArgs e) => OnPropertyChanged(nameof(Elements));

        protected override void OnDispose(bool disposing)
        {
            targetElements.ElementsChanged -= TargetElements_ElementsChanged;
        }
    }
}

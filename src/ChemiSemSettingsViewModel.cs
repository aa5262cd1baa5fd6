/*
 * Keeps a pending on/off choice for ChemiSEM apart from the stored ChemiSemSettings until Apply
 * copies it across. ImportSettings loads the stored value into the pending flag, and changing the
 * flag marks the view model dirty. Each change to the dirty state raises AreSettingsChanged. Apply
 * reports ApplyRestartRequired only when the stored value actually changes.
 */
using System;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;

namespace Maps.Plugin.ChemiSem.ViewModels
{
    /// <summary>
    /// A view model which allows to activate/deactivate ChemiSEM
    /// </summary>
    public class ChemiSemSettingsViewModel : ViewModelBase, ISettings
    {
        private readonly ChemiSemSettings chemiSemSettings;
        private bool chemiSemIsEnabled;
        private bool isDirty;

        /// <summary>
        /// Constructor taking the settings instance
        /// </summary>
        /// <param name="chemiSemSettings"></param>
        public ChemiSemSettingsViewModel(ChemiSemSettings chemiSemSettings)
        {
            this.chemiSemSettings = chemiSemSettings;
        }

        /// <inheritdoc/>
        public bool IsValid => true;

        /// <inheritdoc/>
        public ApplySettingsResult Apply()
        {
            // The result must be worked out before the next line overwrites Enabled, or the two
            // values would always match. Example: stored false, pending true gives
            // ApplyRestartRequired; stored true, pending true gives NoAction.
            var applyResult = chemiSemSettings.Enabled != ChemiSemIsEnabled ? ApplySettingsResult.ApplyRestartRequired : ApplySettingsResult.NoAction;

            chemiSemSettings.Enabled = ChemiSemIsEnabled;
            IsDirty = false;
            return applyResult;
        }

        /// <inheritdoc/>
        public void ImportSettings()
        {
            ChemiSemIsEnabled = chemiSemSettings.Enabled;
            // Cleared after the assignment because the ChemiSemIsEnabled setter sets IsDirty to
            // true when the value differs.
            IsDirty = false;
        }

        /// <inheritdoc/>
        public void RefreshSettings()
        { }

        /// <summary>
        /// Gets/sets if ChemiSEM is enabled or not
        /// </summary>
        public bool ChemiSemIsEnabled
        {
            get => chemiSemIsEnabled;
            set
            {
                // Setting the same value again neither marks the settings dirty nor raises
                // PropertyChanged.
                if (chemiSemIsEnabled != value)
                {
                    chemiSemIsEnabled = value;
                    IsDirty = true;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets if the settings are changed
        /// </summary>
        public bool IsDirty
        {
            get => isDirty;
            private set
            {
                // AreSettingsChanged fires on every assignment, even when the value is unchanged.
                isDirty = value;
                OnAreSettingsChanged();
            }
        }

        /// <inheritdoc/>
        public event EventHandler AreSettingsChanged;
        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

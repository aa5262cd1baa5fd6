/*
 * Tests for the settings page's dirty tracking, for how EdsAnalysisParameters.CompareTo classifies
 * differences, and for the tile-layer limits. Each test drives one object directly, without a
 * host.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Maps.Plugin.ChemiSem.Manager;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.ChemiSem.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class SettingsAndRulesTests
    {
        [Fact]
        public void SettingsPageImportsTogglesAndApplies()
        {
            var stored = new ChemiSemSettings { Enabled = true };
            var vm = new ChemiSemSettingsViewModel(stored);
            // Importing reads the stored Enabled flag into the view model without marking it
            // dirty.
            vm.ImportSettings();
            Assert.True(vm.ChemiSemIsEnabled);
            Assert.False(vm.IsDirty);

            int raised = 0;
            vm.AreSettingsChanged += (s, e) => raised++;
            vm.ChemiSemIsEnabled = false;
            Assert.True(vm.IsDirty);
            // The change event fires once, on the first edit that makes the page dirty.
            Assert.Equal(1, raised);

            // Apply writes the value back to the stored settings, reports that a restart is needed
            // and clears the dirty flag.
            Assert.Equal(ApplySettingsResult.ApplyRestartRequired, vm.Apply());
            Assert.False(stored.Enabled);
            Assert.False(vm.IsDirty);
            vm.ChemiSemIsEnabled = true;
            // Toggling back to the stored value leaves nothing to apply, so the result is
            // NoAction.
            vm.ChemiSemIsEnabled = false;
            Assert.Equal(ApplySettingsResult.NoAction, vm.Apply());
        }

        [Fact]
        public void CompareToWithNothingAppliedIsNotProcessed()
        {
            // Comparing against null, meaning nothing was ever applied, reports NotProcessed and
            // never Equal.
            var d = new EdsAnalysisParameters().CompareTo(null);
            Assert.True(d.NotProcessed);
            Assert.False(d.Equal);
        }

        [Theory]
        [InlineData("", false, false, false)]
        [InlineData("elements", true, false, false)]
        [InlineData("count", true, false, false)]
        [InlineData("quant", true, false, false)]
        [InlineData("quantType", true, false, false)]
        [InlineData("segmentation", true, false, false)]
        [InlineData("normalize", true, false, false)]
        [InlineData("colors", false, true, false)]
        [InlineData("store", false, false, true)]
        public void CompareToFlagsWhatDiffers(string change, bool reprocess, bool colors, bool delete)
        {
            var applied = new EdsAnalysisParameters { Elements = new List<int> { 8, 26 } };
            // Element 26 gets a colour so that the "colors" case has an existing entry to change.
            applied.ElementColors[26] = Color.FromRgb(255, 0, 0);
            var edited = new EdsAnalysisParameters();
            edited.CopyFrom(applied);
            switch (change)
            {
                case "elements": edited.Elements = new List<int> { 8 }; break;
                case "count": edited.ProcessCountMap = false; break;
                case "quant": edited.ProcessQuantMap = false; break;
                case "quantType": edited.QuantMapsType = QuantMapsType.AtomicPercentage; break;
                case "segmentation": edited.SegmentationType = SegmentationType.ObjectBased; break;
                case "normalize": edited.NormalizeMaps = true; break;
                case "colors": edited.ElementColors[26] = Color.FromRgb(0, 0, 255); break;
                case "store": edited.StoreEdsData = false; break;
            }
            var d = edited.CompareTo(applied);
            Assert.Equal((false, reprocess, colors, delete, change == ""),
                (d.NotProcessed, d.AnyReprocessRequested, d.ColorsChanged, d.DeleteEdsDataRequested, d.Equal));
        }

        [Fact]
        public void LimitsHoldAtTheEdgesOnly()
        {
            var limits = new ChemiSemTileLayerLimits();
            Assert.True(limits.DwellTimeSecondsLimits.ValueIsInLimits(1e-6));
            Assert.True(limits.DwellTimeSecondsLimits.ValueIsInLimits(1e-2));
            Assert.False(limits.DwellTimeSecondsLimits.ValueIsInLimits(0.9e-6));
            Assert.False(limits.DwellTimeSecondsLimits.ValueIsInLimits(1.1e-2));
            Assert.False(limits.NumberOfFramesLimits.ValueIsInLimits(0));
            Assert.True(limits.NumberOfFramesLimits.ValueIsInLimits(1));
            Assert.True(limits.NumberOfFramesLimits.ValueIsInLimits(1000));
            Assert.False(limits.NumberOfFramesLimits.ValueIsInLimits(1001));
        }
    }
}

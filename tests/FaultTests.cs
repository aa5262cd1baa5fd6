using Maps.Plugins.Services.Layers;
using Xunit;

namespace Maps.Plugin.ChemiSem.Tests
{
    public class FaultTests
    {
        [Fact]
        public void TemplatePageOpensForSavedTemplateWithoutEdsParameters()
        {
            var page = Host.Page(Host.Template(null), false, current: new TileLayer(1, 1));

            Assert.False(page.PerformEdsAcquisition);
            Assert.Null(page.EdsParametersViewModel);
            page.Dispose();
        }
    }
}

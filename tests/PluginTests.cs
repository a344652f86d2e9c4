using edcPlugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class PluginTests
    {
        [Fact]
        public void ListedByTheHostWithNameDescriptionAndIcon()
        {
            snsDropboxUploader plugin = new snsDropboxUploader();

            Assert.Equal("Dropbox", plugin.GetSNSName());
            Assert.Equal("Upload image to Dropbox social network.", plugin.GetSNSDescription());
            Assert.Equal(16, plugin.GetSNSIcon().Width);
        }
    }
}

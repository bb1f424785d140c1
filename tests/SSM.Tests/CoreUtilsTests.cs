using Velvetia.Core.Utils;
using Xunit;

namespace SSM.Tests
{
    public class CoreUtilsTests
    {
        [Fact]
        public void GetConfigReadsAppSettingsAndFallsBackWhenAKeyIsMissing()
        {
            Assert.Equal("text", ConfigUtil.GetConfig("SSM.Tests.Text"));
            Assert.Null(ConfigUtil.GetConfig("SSM.Tests.Missing"));
            Assert.Equal("text", ConfigUtil.GetConfig("SSM.Tests.Text", "default"));
            Assert.Equal("default", ConfigUtil.GetConfig("SSM.Tests.Missing", "default"));
            Assert.Equal(42, ConfigUtil.GetConfig("SSM.Tests.Number", 5));
            Assert.Equal(5, ConfigUtil.GetConfig("SSM.Tests.Missing", 5));
        }

        [Fact]
        public void GetSizeStringPicksTheLargestUnitUpToTerabytes()
        {
            Assert.Equal("512 KB", IOUtil.GetSizeString(512));
            Assert.Equal("2 MB", IOUtil.GetSizeString(2048));
            Assert.Equal("1.5 GB", IOUtil.GetSizeString(1572864));
            Assert.Equal("2048 TB", IOUtil.GetSizeString(2048L * 1024 * 1024 * 1024));
        }
    }
}

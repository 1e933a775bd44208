/*
 * Checks that program strings resolve from the embedded resource, including a format string that
 * holds a %s placeholder.
 */
using Braribex.Tellemex.Globalization.Properties;
using Xunit;

namespace Braribex.Tests.Core
{
    public class ResourcesTests
    {
        [Fact]
        public void ProgramStringsReadFromEmbeddedResource()
        {
            Assert.Equal("Download", Resources.vivediag_category_download);
            Assert.Contains("%s", Resources.vivediag_checkitem_appinfo_start);
        }
    }
}

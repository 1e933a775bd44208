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

        [Fact]
        public void ReportFormHasItsMissingFieldMessagesAndDeviceModels()
        {
            // ReportBugViewModel.Send stops an empty form only when its message is not null.
            Assert.All(new[] { Resources.vivediag_msg_enter_name, Resources.vivediag_msg_enter_email, Resources.vivediag_msg_select_DeivceModel,
                               Resources.vivediag_msg_select_Location, Resources.vivediag_msg_enter_question, Resources.device_setup_title_vive_cosmos },
                       text => Assert.False(string.IsNullOrWhiteSpace(text)));
        }
    }
}

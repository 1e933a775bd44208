/*
 * Describes the helmet-abnormal sub-issue, second in HardwareTaskBase's list. Its confirm list
 * holds the same two localized messages as the controller and base-station tasks, in the same
 * order. Its static flags match theirs: the support link is shown, while the content list, report
 * button and app status are hidden. Check items are null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Hardware
{
    internal class HardwareHelmetTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_hardware_helmet_abnormal;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.hardware_helmet_abnormal_task;
        /// <summary>
        /// Evaluated on each access, so a new list is built and reformatted every time.
        /// </summary>
        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        public override List<CheckItemBase> CheckItems => null;

        public override bool ShowContentList => _showContentList;
        public override bool ShowReportIssueButton => _showReportIssueButton;
        public override bool ShowSupportUrl => _showSupportUrl;
        public override bool ShowAppInfoStatus => _showAppInfoStatus;

        private ReadOnlyCollection<string> createConfirmLists()
        {
            var items = new List<string>();

            var connection =
                Braribex.Tellemex.Globalization.Properties.Resources
                    .vivediag_issuepage_initial_msg_hardware_connection;
            var url = Braribex.Tellemex.Globalization.Properties.Resources
                .vivediag_issuepage_initial_msg_check_support_url;

            items.Add(connection);
            items.Add(url);

            return ReFormatConfirmLists(items);
        }

        /// <summary>
        /// These static flags are shared by every HardwareHelmetTask instance, and because they are
        /// not readonly, a runtime change applies to all of them.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = false;
        private static bool _showSupportUrl = true;
        private static bool _showAppInfoStatus = false;
    }
}

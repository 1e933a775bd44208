/*
 * Defines the launch-failed sub-issue, which ContentTaskBase adds first. Its confirm list holds
 * two localized messages, the antivirus check and then the force-close-context-helper message,
 * passed through ReFormatConfirmLists on each read. Check items are null, and the static flags
 * show only the content list and the report button.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentLaunchFailedTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content_launch_failed;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.content_launch_failed_task;

        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        public override List<CheckItemBase> CheckItems => null;
        public override bool ShowContentList => _showContentList;
        public override bool ShowReportIssueButton => _showReportIssueButton;
        public override bool ShowSupportUrl => _showSupportUrl;
        public override bool ShowAppInfoStatus => _showAppInfoStatus;

        private ReadOnlyCollection<string> createConfirmLists()
        {
            var items = new List<string>();

            // Both strings are read from the Resources class each time ConfirmLists is evaluated,
            // not once at construction.
            var antivirus =
                Braribex.Tellemex.Globalization.Properties.Resources.vivediag_issuepage_initial_msg_antivirus;
            var closeHelper =
                Braribex.Tellemex.Globalization.Properties.Resources
                    .vivediag_issuepage_initial_msg_force_close_contexthelper;

            // The antivirus message comes first and the close-helper message second, and this Add
            // order is the order of the resulting entries.
            items.Add(antivirus);
            items.Add(closeHelper);

            return ReFormatConfirmLists(items);
        }

        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

    }
}

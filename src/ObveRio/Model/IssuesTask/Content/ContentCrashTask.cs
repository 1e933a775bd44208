/*
 * Supplies the crash sub-issue under content problems, in the same shape as its siblings. It has a
 * localized description, the crash task type, and a one-item confirm list with the antivirus
 * message, reformatted by the base class. Check items are null, and the static flags show only the
 * content list and the report button.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentCrashTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content_crash;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.content_crash_task;
        /// <summary>
        /// Rebuilt on every read through createConfirmLists, with no cached result.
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

            var antivirus = Braribex.Tellemex.Globalization.Properties.Resources
                .vivediag_issuepage_initial_msg_antivirus;

            items.Add(antivirus);

            // ReFormatConfirmLists comes from SubCategoryBase and returns the
            // ReadOnlyCollection<string> that is exposed as ConfirmLists.
            return ReFormatConfirmLists(items);
        }

        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

    }
}

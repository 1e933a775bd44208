/*
 * Defines the black-screen sub-issue under content problems. It provides a localized description,
 * its IssueTaskTypes value, a confirm list holding the antivirus message, and no check items. Its
 * display flags show the content list and report button but hide the support link and app status.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentBlackscreenTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content_blackscreen;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.content_blackscreen_task;

        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        /// <summary>
        /// No check items are supplied, and the value is null rather than an empty list.
        /// </summary>
        public override List<CheckItemBase> CheckItems => null;
        public override bool ShowContentList => _showContentList;
        public override bool ShowReportIssueButton => _showReportIssueButton;
        public override bool ShowSupportUrl => _showSupportUrl;
        public override bool ShowAppInfoStatus => _showAppInfoStatus;

        private ReadOnlyCollection<string> createConfirmLists()
        {
            var items = new List<string>();

            var antivirus =
                Braribex.Tellemex.Globalization.Properties.Resources.vivediag_issuepage_initial_msg_antivirus;

            items.Add(antivirus);

            return ReFormatConfirmLists(items);
        }
        
        /// <summary>
        /// These flags are static and not readonly, so every instance of this class shares them,
        /// and a change made through one instance affects all of them.
        /// </summary>
        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

    }
}

/*
 * Describes the content-quality sub-issue for the diagnostics issue pages. It provides a localized
 * description, its issue type, a one-entry confirm list built from a fixed literal, no check
 * items, and four display flags kept in static fields.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentBadQualityTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content_quality;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.content_quality_task;
        /// <summary>
        /// Each read calls createConfirmLists again, so a new list is built and passed through
        /// ReFormatConfirmLists every time.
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

            // Unlike the sibling tasks, this entry is a hard-coded literal rather than a Resources
            // lookup, so it does not vary with the resource culture.
            var antivirus = "內容品質有待加強 第一版先不放";

            items.Add(antivirus);


            return ReFormatConfirmLists(items);
        }

        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

    }
}

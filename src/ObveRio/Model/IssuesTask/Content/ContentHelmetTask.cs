/*
 * Describes the no-picture-in-helmet sub-issue under content problems. Its confirm list holds
 * three localized checks in a fixed order: graphics-card connection, helmet resolution, then the
 * SteamVR message. The list passes through ReFormatConfirmLists on each read. Check items are
 * null, and the static flags show the content list and report button but hide the support link and
 * app status.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Content
{
    internal class ContentHelmetTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_content_no_pic_in_helmet;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.content_no_pic_in_helmet_task;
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
                    .vivediag_issuepage_initial_msg_graphic_card_connection;
            var resolution =
                Braribex.Tellemex.Globalization.Properties.Resources
                    .vivediag_issuepage_initial_msg_check_helmet_resolution;
            var graphics =
                Braribex.Tellemex.Globalization.Properties.Resources.vivediag_issuepage_initial_msg_steamvr;

            // The Add order sets the order of the entries in ConfirmLists, so reordering these
            // three calls reorders the resulting collection.
            items.Add(connection);
            items.Add(resolution);
            items.Add(graphics);
            
            return ReFormatConfirmLists(items);
        }

        /// <summary>
        /// These are shared static flags, so every ContentHelmetTask instance reads the same
        /// values.
        /// </summary>
        private static bool _showContentList = true;
        private static bool _showReportIssueButton = true;
        private static bool _showSupportUrl = false;
        private static bool _showAppInfoStatus = false;

    }
}

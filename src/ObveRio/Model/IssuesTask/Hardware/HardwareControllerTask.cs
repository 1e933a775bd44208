/*
 * Supplies the controller-abnormal sub-issue, the first entry HardwareTaskBase lists. It builds
 * the same two-message confirm list as the other hardware tasks, hardware connection then check
 * support URL, through ReFormatConfirmLists on each read. Check items are null. The flags turn off
 * the content list, report button and app status, and turn on the support link.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Hardware
{
    internal class HardwareControllerTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_hardware_controller_abnormal;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.hardware_controller_abnormal_task;
        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        /// <summary>
        /// The value is null rather than an empty list, because this sub-issue supplies no check
        /// items.
        /// </summary>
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

            // The Add order fixes the entry order: the connection message first, then the
            // support-URL message.
            items.Add(connection);
            items.Add(url);

            return ReFormatConfirmLists(items);
        }

        private static bool _showContentList = false;
        private static bool _showReportIssueButton = false;
        private static bool _showSupportUrl = true;
        private static bool _showAppInfoStatus = false;
    }
}

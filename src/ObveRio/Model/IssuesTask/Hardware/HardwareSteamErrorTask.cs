/*
 * Defines the SteamVR-error-code sub-issue, last in HardwareTaskBase's list. Its confirm list
 * reuses the hardware-connection and check-support-URL messages shared by the other hardware
 * tasks, and they are reformatted through the base class on each read. Check items are null, and
 * of the four flags only the support link is shown.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObveRio.Model.ItemsCheckImpl;

namespace ObveRio.Model.IssuesTask.Hardware
{
    internal class HardwareSteamErrorTask : SubCategoryBase
    {
        public override string Description =>
            Braribex.Tellemex.Globalization.Properties.Resources.vivediag_category_hardware_steamvr_error_code;

        public override IssueTaskTypes SubIssueType => IssueTaskTypes.hardware_steamvr_error_code_task;
        public override ReadOnlyCollection<string> ConfirmLists => createConfirmLists();
        /// <summary>
        /// The value is null rather than an empty list, so no check items are supplied.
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

            // Two entries in this order, and ReFormatConfirmLists receives them as added.
            items.Add(connection);
            items.Add(url);

            return ReFormatConfirmLists(items);
        }

        /// <summary>
        /// These are shared static flags, and only ShowSupportUrl is true for this task.
        /// </summary>
        private static bool _showContentList = false;
        private static bool _showReportIssueButton = false;
        private static bool _showSupportUrl = true;
        private static bool _showAppInfoStatus = false;
    }
}
